using Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GeneralGommunication
{
    /// <summary>
    /// Checksums, byte order and hex/ASCII conversions shared by the Modbus ASCII and RTU masters
    /// and slaves.
    /// </summary>
    public static class ProtocolModbusCommon
    {
        /// <summary>
        /// Modbus ASCII LRC: the two's complement of the 8-bit sum of len bytes from start.
        /// </summary>
        public static byte LRC8(IEnumerable<byte> buf, int start, int len)
        {
            byte sum = 0;
            foreach (byte b in buf.Skip(start).Take(len))
                sum += b;
            return (byte)(-sum);
        }

        /// <summary>
        /// Modbus RTU CRC: initial 0xFFFF, reflected polynomial 0xA001; sent low byte first.
        /// </summary>
        public static ushort CRC16(IEnumerable<byte> buf, int start, int len)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in buf.Skip(start).Take(len))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }

        public static byte[] GetBytes_Big_endian(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] GetBytes_Little_Endian(ushort value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8) };
        }

        public static ushort ToUInt16_Big_Endian(IEnumerable<byte> buf, int index)
        {
            return (ushort)((buf.ElementAt(index) << 8) | buf.ElementAt(index + 1));
        }

        public static ushort ToUInt16_Little_Endian(IEnumerable<byte> buf, int index)
        {
            return (ushort)(buf.ElementAt(index) | (buf.ElementAt(index + 1) << 8));
        }

        /// <summary>
        /// Two registers make one 32-bit value; values[index] is the low word.
        /// </summary>
        public static uint U16ToU32_Little_Endian(IEnumerable<ushort> values, int index)
        {
            return (uint)(values.ElementAt(index) | (values.ElementAt(index + 1) << 16));
        }

        /// <summary>
        /// Splits a 32-bit value into two registers, low word first.
        /// </summary>
        public static ushort[] U32ToU16_Little_Endian(uint value)
        {
            return new ushort[] { (ushort)value, (ushort)(value >> 16) };
        }

        /// <summary>
        /// Reads the characters at index and index+1 as one hex byte, giving null if they are not
        /// hex.
        /// </summary>
        public static byte? Ascii2Hex(IEnumerable<byte> ascii, int index)
        {
            int hi = HexValue(ascii.ElementAt(index));
            int lo = HexValue(ascii.ElementAt(index + 1));
            if (hi < 0 || lo < 0) return null;
            return (byte)((hi << 4) | lo);
        }

        /// <summary>
        /// Two characters make one byte, so an odd length, or any character that is not hex,
        /// gives null.
        /// </summary>
        public static byte[] Ascii2Hex(IEnumerable<byte> ascii, int index, int len)
        {
            if (len % 2 != 0) return null;
            byte[] bin = new byte[len / 2];
            for (int i = 0; i < bin.Length; i++)
            {
                byte? v = Ascii2Hex(ascii, index + i * 2);
                if (v == null) return null;
                bin[i] = v.Value;
            }
            return bin;
        }

        static int HexValue(byte c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        public static byte[] HexToAscii(IEnumerable<byte> hex) => HexToAscii(hex, 0, hex.Count());

        /// <summary>
        /// Each byte becomes two upper-case hex characters; 0x1A becomes "1A".
        /// </summary>
        public static byte[] HexToAscii(IEnumerable<byte> hex, int start, int len)
        {
            return Encoding.ASCII.GetBytes(string.Concat(hex.Skip(start).Take(len).Select(b => b.ToString("X2"))));
        }

        public static byte[] HexToAscii(byte hex) => HexToAscii(new byte[] { hex });

        public static string ToString_Bytes2Hex(IEnumerable<byte> buf) => HexAndStr.Hex2Str2(buf.ToArray());

        public static string ToString_Bytes2HexAndAscii(IEnumerable<byte> buf) => HexAndStr.Hex2Str(buf.ToArray());

        public static string ToString_Bytes2Ascii(IEnumerable<byte> buf) => Encoding.ASCII.GetString(buf.ToArray());
    }
}
