/*
 * Describes one command of a byte-level protocol: a byte prefix that identifies it, the data
 * length expected after that prefix, and optional caller-supplied delegates that parse a frame or
 * check a match. Setting Prefix rebuilds PrefixString, a readable form that ToString returns.
 * ToPrefix builds such a prefix from a mix of strings, characters and integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GeneralGommunication {
    public class COMMREQ {
        public delegate object ParseFuncPackHandler(byte[] pack, int dataIdx);
        /// <summary>对于写指令, 会将整帧数据传过去给你, 你自己想怎么处理怎么处理, 最后返回整数或者true或false。0或false表示ERROR, 1或true表示SUCESSED, 大于1的整数表示ERROR code</summary>
        public ParseFuncPackHandler ParseFuncPack;
        
        /// <summary>可自定义操作, 在根据指令查询到了某个指令后, 在最终返回结果前调用以检查结果是否对(全靠自己)</summary>
        /// <param name="pack">pack是不带结束字符的</param>
        public delegate bool IsMatchHandler(COMMREQ commReq, byte[] pack, int dataIdx, object context, ref object retData);
        /// <summary>可自定义操作, 不完全匹配prefix, 但是包含instruct's prefix, 则调用该函数</summary>
        public IsMatchHandler IsMatch;
        
        public object IsMatchContext;

        byte[] prefix;
        /// <summary>4个字节, 指令前缀, 具有唯一性, 包含数据段start</summary>
        public byte[] Prefix {
            get { return prefix; }
            // PrefixString changes only through this setter, so editing bytes of the assigned
            // array in place leaves the text stale.
            set { prefix = value; updatePrefixString(); }
        }

        void updatePrefixString() {
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < Prefix.Count(); ++i) {
                // Printable ASCII from '!' to '~' is shown as characters; a space, control bytes
                // and bytes above 0x7E are shown as " XX" hex, so {'A','T',0x0D} gives "[AT 0D]".
                if (Prefix[i] >= 0x21 && Prefix[i] <= 0x7e)
                    sb.Append((char)Prefix[i]);
                else
                    sb.AppendFormat(" {0:X2}", Prefix[i]);
            }
            sb.Append(']');
            PrefixString = sb.ToString();
        }
        /// <summary>调用updatePrefixString更新一次</summary>
        public string PrefixString { get; private set; }

        /// <summary>
        /// 请求或响应数据长度, 不包含指令(Prefix or PrefixRes &lt;- PrefixLen)<br />
        /// 1, 请求该值表示将该长度当做请求长度<br />
        /// 2, 响应该值可能为0, 表示该请求的响应长度不固定或某个范围
        /// </summary>
        public int ResponseLen;

        /// <summary>请求或响应数据长度, 包含了指令(Prefix or PrefixRes &lt;- PrefixLen)</summary>
        public int ResponseTotalLen { get { return Prefix.Length + ResponseLen; } }

        /// <summary>
        /// Joins the arguments' bytes in argument order. Multi-byte integers use BitConverter,
        /// which follows the machine's byte order, so on a little-endian machine ToPrefix("AB",
        /// (UInt16)0x0102) gives 41 42 02 01. A bare literal such as 5 is boxed as Int32 and adds
        /// four bytes; cast it to byte to add one.
        /// </summary>
        public static byte[] ToPrefix(params object[] commands) {
            List<byte> instructByteList = new List<byte>();
            foreach (object command in commands) {
                if (command is string) {
                    string str = command as string;
                    instructByteList.AddRange(Encoding.ASCII.GetBytes(str));
                } else if (command is char) {
                    // The cast keeps only the low 8 bits of the character.
                    char ch = (char)command;
                    instructByteList.Add((byte)ch);
                } else if (command is byte) {
                    byte byt = (byte)command;
                    instructByteList.Add(byt);
                } else if (command is UInt16) {
                    UInt16 uint16 = (UInt16)command;
                    byte[] uint16Bs = BitConverter.GetBytes(uint16);
                    instructByteList.AddRange(uint16Bs);
                } else if (command is UInt32) {
                    UInt32 uint32 = (UInt32)command;
                    byte[] uint32Bs = BitConverter.GetBytes(uint32);
                    instructByteList.AddRange(uint32Bs);
                } else if (command is Int32) {
                    Int32 int32 = (Int32)command;
                    byte[] int32Bs = BitConverter.GetBytes(int32);
                    instructByteList.AddRange(int32Bs);
                } else if (command is byte[]) {
                    byte[] instructBs = command as byte[];
                    instructByteList.AddRange(instructBs);
                } else {
                    // Any other type, for example Int16 or Int64, throws.
                    throw new Exception("不支持该类型");
                }
            }
            // The check covers the total, so "A" plus (byte)1 passes while a lone "A" throws.
            if (instructByteList.Count < 2) throw new Exception("指令少于 2bytes");
            return instructByteList.ToArray();
        }

        /// <summary>
        /// Returns null until Prefix has been set.
        /// </summary>
        public override string ToString() {
            return PrefixString;
        }
    }
}
