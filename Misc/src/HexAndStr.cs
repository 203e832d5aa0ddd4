/*
 * Formats byte arrays as display text and parses a space-separated text form back into bytes.
 * Hex2Str2 writes two-digit uppercase hex for each byte. Hex2Str3 writes the printable character
 * for each byte in columns of the same width, so its output lines up under Hex2Str2's. Hex2Str
 * combines both views. Str2Hex reads each token as a hex byte, a backslash escape or literal text,
 * and uses intTryParse for escape values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Misc
{
    public static class HexAndStr
    {


        /// <summary>
        /// 十六进制数组类型转换为可显示的str类型数据
        /// </summary>
        /// <param name="buf">输入的字节数组</param>
        /// <returns>输出字符串</returns>
        public static string Hex2Str2(byte[] buf)
        {
            string str = "";
            for (int i = 0; i < buf.Count(); i++)
            {
                // str is empty only before the first byte, because each byte adds two digits, so
                // one space goes between bytes and none at either end: {0x0A, 0xFF} gives "0A FF".
                if (!string.IsNullOrEmpty(str))
                    str += " ";
                str += string.Format("{0:X2}", buf[i]);
            }
            return str;
        }

        /// <summary>
        /// 十六进制数组类型转换为可显示的str类型数据 仅显示可见字符
        /// </summary>
        /// <param name="buf">输入的字节数组</param>
        /// <returns>输出字符串</returns>
        public static string Hex2Str3(byte[] buf)
        {
            string str = "";
            for (int i = 0; i < buf.Count(); i++)
            {
                byte temp = buf[i];
                if (i != 0)
                    str += " ";
                // Only 0x21 to 0x7E count as printable, so space itself shows as blank; {0x41,
                // 0x00} gives " A   ", which sits under "41 00".
                if (temp >= 0x21 && temp <= 0x7E)
                    str += string.Format(" {0}", (char)temp);
                else
                    str += "  "; // 2 个空格宽度
            }
            return str;
        }

        /// <summary>
        /// 十六进制数组类型转换为可显示的str类型数据
        /// </summary>
        /// <param name="buf">输入的字节数组</param>
        /// <returns>输出字符串</returns>
        public static string Hex2Str(byte[] buf)
        {
            string str = "";
            for (int i = 0; i < buf.Count(); i++)
            {
                if (i != 0)
                    str += " ";
                str += string.Format("{0:X2}", buf[i]);
            }

            // The bracketed part repeats each byte with its character, e.g. {0x41, 0x0A} yields
            // "41 0A [41(A) 0A( )]".
            str += " [";
            for (int i = 0; i < buf.Count(); i++)
            {
                byte temp = buf[i];
                if (i != 0)
                    str += " ";
                str += string.Format("{0:X2}", temp);
                if (temp >= 0x21 && temp <= 0x7E)
                    str += string.Format("({0})", (char)temp);
                else
                    str += "( )";
            }
            str += "]";


            return str;
        }

        /// <summary>
        /// 十进制或十六进制数转换为定长整型
        /// </summary>
        /// <param name="value">字符串</param>
        /// <param name="data">转换后的定长整型</param>
        /// <returns>是否转换成功</returns>
        static bool intTryParse(string value, out int data)
        {
            // Only a lowercase "0x" prefix selects hex, so "0x1F" gives 31, while "0X1F" goes to
            // the decimal parse and fails.
            if (value.StartsWith("0x"))    //value是十六进制数
            {
                if (!int.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out data))
                {
                    return false;
                }
            }
            else     //value是十进制数
            {
                if (!int.TryParse(value, out data))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 将字符串转换为字节类相应的数据
        /// </summary>
        /// <param name="str">输入的字符串</param>
        /// <param name="buf">输出的字节类</param>
        /// <returns>转换是否成功</returns>
        public static bool Str2Hex(string str, out List<byte> buf, out string errMsg)
        {
            errMsg = null;
            // Matches a backslash, one non-space function character and a parenthesized value:
            // "\2(0x1234)" gives function "2" and value "0x1234". The match is not anchored, so
            // extra text around it in the token is ignored.
            Regex r = new Regex(@"\\(\S)\((\S+)\)");
            buf = new List<byte>();
            // Repeated spaces produce empty tokens, which fail the byte parse and add nothing;
            // because tokens never contain spaces, escaped text cannot contain them either.
            string[] strArray = str.Split(' ');
            foreach (string value in strArray)
            {
                if (value.StartsWith("\\"))     //转移序列
                {
                    Match m = r.Match(value);
                    if (!m.Success)
                    {
                        errMsg = "转义格式出错。 应该为 \\功能号(数值)";
                        return false;
                    }

                    string function = m.Groups[1].Value;
                    string valueStr = m.Groups[2].Value;
                    if (new string[] { "1", "2", "4" }.Contains(function))     // 功能1/2/4 - 转义数值
                    {
                        int valueInt;
                        if (!intTryParse(valueStr, out valueInt))
                        {
                            errMsg = "不支持转义数值无效 " + value;
                            return false;
                        }
                        // Function 1 keeps the low 8 bits, 2 the low 16 and 4 all 32. BitConverter
                        // writes them in the machine's byte order, so on a little-endian machine
                        // "\2(0x1234)" adds 0x34 then 0x12.
                        if (function == "1")
                            buf.Add((byte)valueInt);
                        else if (function == "2")
                        {
                            byte[] b = BitConverter.GetBytes((UInt16)valueInt);
                            buf.AddRange(b);
                        }
                        else
                        {
                            byte[] b = BitConverter.GetBytes((UInt32)valueInt);
                            buf.AddRange(b);
                        }
                    }
                    else if (function == "S" || function == "s")   // 功能S - 转义文本
                    {
                        for (int i = 0; i < valueStr.Length; i++)
                        {
                            // Each UTF-16 char is cast to a byte that keeps its low 8 bits, so
                            // "\S(AB)" adds 0x41 0x42.
                            byte b = (byte)valueStr[i];
                            buf.Add(b);
                        }
                    }
                    else
                    {
                        errMsg = "不支持转义 " + value;
                        return false;
                    }
                }
                else    //不是转移序列
                {
                    byte b;
                    // Any one- or two-digit hex token is a single byte, so "ab" gives 0xAB and is
                    // never taken as text; "1FF" overflows and is added as three characters.
                    if (byte.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out b))  //转换成功，视为有效的字节数据
                    {
                        buf.Add(b);
                    }
                    else     //转换不成功，视为无效的字节数据，直接添加ascii字符
                    {
                        for (int i = 0; i < value.Length; i++)
                        {
                            b = (byte)value[i];
                            buf.Add(b);
                        }
                    }
                }
            }
            return true;
        }
    }
}
