/*
 * Describes one request command that the server side recognises in received data: a byte prefix,
 * the data length expected after it, and two delegates that callers plug in to decode a packet and
 * to test whether a packet matches. Setting Prefix rebuilds a readable PrefixString, and ToPrefix
 * builds prefix bytes from mixed values.
 */
using System;
using System.Collections.Generic;
using Misc;
using System.Linq;
using System.Text;

namespace GeneralGommunication {
    //配置请求指令的到的数据包
    public class COMMREQInServer {
        //定义指令前缀头
        byte[] prefix;
        public byte[] Prefix {
            get { return prefix; }
            set {
                prefix = value;
                // Keeps PrefixString in step with the prefix; a null value makes
                // updatePrefixString throw.
                updatePrefixString();
            }
        }
        public string PrefixString { get; private set; }
        void updatePrefixString() {
            var sb = new StringBuilder();
            for ( int i = 0; i < Prefix.Count(); i++ ) {
                // Printable ASCII from 33 to 126 is shown as text and every other byte as hex, so
                // {'A', 0x02} gives "A 0x02 ". A space (32) also shows as hex.
                if ( Prefix[ i ] >= 33 && Prefix[ i ] <= 126 )//可见字符
                    sb.Append( (char)Prefix[ i ] );
                else
                    sb.Append( string.Format( " 0x{0:X2} ", Prefix[ i ] ) );
            }
            PrefixString = sb.ToString();
        }
        //定义指令数据长度.其内容根据对方通讯情况定制
        public int RequestLen;
        public int RequestTotalLen {
            // For a 2-byte prefix and RequestLen 10 this gives 12.
            get { return Prefix.Length + RequestLen; }
        }

        /// <summary>
        /// 针对对方数据包,解析出的功能性数据包
        /// 根据设置做出解析,目的用于针不同的方式传送引起数据的处理
        /// 例:
        /// 字符转化:将某些字源编码转化为其它非编码字
        /// </summary>
        public delegate byte[] ParseFuncPackHandler( byte[] pack, int dataIdx );
        public ParseFuncPackHandler ParseFuncPack;
        //规范为字符串转化为指令代码格式的功能
        public static byte[] ToPrefix( params object[] commands ) {
            List<byte> data = new List<byte>();
            foreach ( var c in commands ) {
                if ( c is string ) {
                    string temp = (string)c;
                    foreach ( var tmp in temp ) {
                        // Each char is cast to a byte, which keeps only its low 8 bits.
                        data.Add( (byte)tmp );
                    }
                } else if ( c is char ) {
                    char temp = (char)c;
                    data.Add( (byte)temp );
                } else if ( c is byte ) {
                    byte temp = (byte)c;
                    data.Add( temp );
                } else if ( c is int ) {
                    int temp = (int)c;
                    // Only the low byte is kept, so 0x1FF becomes 0xFF.
                    data.Add( (byte)temp );
                } else {
                    throw new Exception( "不支持该类型" );
                }

            }
            // The rule applies to the combined bytes from all arguments, not to each argument
            // alone.
            if ( data.Count < 2 )
                throw new Exception( "指令少于 2bytes" );
            return data.ToArray();
        }
        public delegate bool IsMatchHandler( COMMREQ commReq, byte[] pack, int dataIdx, object context, ref object retData );
        public IsMatchHandler IsMatch;
        public object IsMatchContext;
    }
}
