/*
 * Acts as a Modbus ASCII master over an IGeneralComm link. Each public Do_ method builds a
 * Pack_Proto holding the function code, the expected reply length in characters and the request
 * data, then hands it to SendAndWaitForReponse. That method claims the line, frames the request as
 * ':' plus uppercase hex of address, function, data and LRC, then CR LF, writes it and blocks for
 * up to 300 ms. Serial_DataReceived passes each arriving byte to Modbus_Rec, which checks header,
 * address, tail and LRC at fixed positions and cancels the wait once the exchange is decided. The
 * outcome lands in Error, ErrMsg, RXDs and the timing properties, and Do_01 and Do_03 then decode
 * values from the reply payload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Misc;
using NLog;

namespace GeneralGommunication
{
    public class ModbusAscii : IModbusBase, INotifyPropertyChanged
    {
        /// <summary>
        /// State of one request/reply exchange, shared through currProto between the calling thread
        /// in SendAndWaitForReponse and the receive handler.
        /// </summary>
        public class Pack_Proto
        {
            public byte device_no;
            public byte func;
            public int addr;
            public int cnt;

            /// <summary>
            /// The full ASCII frame written to the line, built by SendAndWaitForReponse.
            /// </summary>
            public List<byte> sendBuf = new List<byte>();
            /// <summary>
            /// Characters received for this exchange; Modbus_Rec replaces them with the decoded
            /// binary bytes once the last expected character arrives.
            /// </summary>
            public List<byte> recBuf = new List<byte>();
            /// <summary>
            /// Holds the request data until framing, then is cleared and, on a valid reply,
            /// refilled with the reply bytes after address and function, without the LRC.
            /// </summary>
            public List<byte> funcData = new List<byte>();
            public ErrorType error;
            public string errMsg = "";
            /// <summary>
            /// Length of the whole reply in characters, counting ':' and CR LF; Modbus_Rec runs its
            /// final checks when the character at this length minus one arrives.
            /// </summary>
            public int expRecBytes;

            /// <summary>
            /// Times from the write to the end of the wait; read as Elapsed after a success.
            /// </summary>
            public Stopwatch stopwatch = new Stopwatch();
            /// <summary>
            /// Cancelled by Modbus_Rec to end the 300 ms wait early.
            /// </summary>
            public CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Minimum gap in milliseconds between the last received chunk and the next write.
        /// </summary>
        public int PackIntervalms { get;private set; } = 10;
        public IGeneralComm serial;
        public bool IsInComm { get; private set; } = false;

        public TimeSpan Elapsed { get; private set; }
        /// <summary>
        /// Largest successful exchange time of the previous window of at least 10 seconds, updated
        /// only when a success arrives after that window has passed.
        /// </summary>
        public int MaxElapsedms10s { get; private set; }
        public DateTime LastCommTime { get; private set; }
        public ErrorType Error { get; private set; }
        /// <summary>
        /// True while ErrMsg holds text; a successful request sets ErrMsg to the empty errMsg of
        /// its Pack_Proto.
        /// </summary>
        public bool IsError => ErrMsg != null && ErrMsg != "";
        public string ErrMsg { get; private set; }
        /// <summary>
        /// Frame kept from the last exchange: decoded binary after a complete reply, raw characters
        /// after a failed check, or the partial characters after a timeout.
        /// </summary>
        public byte[] RXDs { get; private set; }

        public bool IsCommConnected { get; private set; } = false;
        public string CommErrMsg { get; private set; }

        /// <summary>
        /// Restarted by every received chunk, even outside an exchange, and stopped before each
        /// write; SendAndWaitForReponse uses it to keep PackIntervalms.
        /// </summary>
        Stopwatch stopwatch_lastRecPack = new Stopwatch();
        Stopwatch stopwatch_maxElapsed = new Stopwatch();
        TimeSpan maxElapsed;
        /// <summary>
        /// The exchange the receive handler works on; replaced only after the line has been
        /// claimed.
        /// </summary>
        Pack_Proto currProto;
        /// <summary>
        /// 1 from the moment a request claims the line until its exchange ends.
        /// </summary>
        int claimed;
        public ModbusAscii()
        {
        }
        /// <summary>
        /// Must be called before any Do_ method, because requests write through serial and replies
        /// arrive only through the DataReceived handler attached here.
        /// </summary>
        public void Init(IGeneralComm serial)
        {
            this.serial = serial;
            this.serial.DataReceived += Serial_DataReceived;
            BindingOperations.SetBinding(serial, nameof(serial.IsConnected), this, nameof(this.IsCommConnected));
            BindingOperations.SetBinding(serial, nameof(serial.ErrMsg), this, nameof(this.CommErrMsg));
        }

        /// <summary>
        /// Reads cnt coils with function 0x01 and returns them in address order.
        /// </summary>
        public bool Do_01(byte device_no,int addr, int cnt, out IEnumerable<bool> values)
        {
            values = null;
            // Quick refusal while an exchange runs; SendAndWaitForReponse still claims the line
            // itself.
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            // Reply bytes are address, function, byte count, ceil(cnt/8) data bytes and LRC; +5
            // then -1 gives that count, and *2+3 turns it into hex characters plus ':' and CR LF.
            // For cnt = 10: 2+5 = 7, minus 1 is 6 bytes, so 15 characters.
            int expRecBytes = (int)Math.Ceiling(cnt / 8d) + 5;
            expRecBytes--;
            expRecBytes = expRecBytes * 2 + 3;
            Pack_Proto proto = new Pack_Proto()
            {
                device_no = device_no,
                func = 0x01,
                addr = addr,
                cnt = cnt,
                expRecBytes = expRecBytes,
            };
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)addr));
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)cnt));
            if (!SendAndWaitForReponse(proto)) return false;

            List<bool> list = new List<bool>();
            // funcData starts with the reply's byte count, and the coil bits follow it, lowest bit
            // first in each byte.
            int byteCnt = proto.funcData[0];
            int k = 1;
            for (int m = 0; m < byteCnt; m++)
            {
                byte b = proto.funcData[k];
                for (int j = 0; j < 8; j++)
                {
                    if ((b & (1 << j)) != 0) list.Add(true);
                    else list.Add(false);
                    // Stops once cnt values are kept, dropping the padding bits of the last byte;
                    // for cnt = 10 and data 0x05 0x01 the result is T,F,T,F,F,F,F,F,T,F.
                    if (list.Count() >= cnt) break;
                }
                k++;
            }
            values = list;
            return true;
        }

        /// <summary>
        /// Runs on each chunk from the link. Outside an exchange the bytes are dropped, though the
        /// chunk still restarts the packet-interval timer.
        /// </summary>
        private void Serial_DataReceived(IGeneralComm sender, byte[] buf)
        {
            stopwatch_lastRecPack.Restart();
            if (!IsInComm)
            {
                return;
            }
            var proto = currProto;
            int currIndex = proto.recBuf.Count();
            proto.recBuf.AddRange(buf);
            // Each new byte is checked at its position in the whole reply, so a frame split across
            // chunks is checked the same way as one that arrives whole.
            for (int i = 0; i < buf.Count(); i++)
            {
                //多次回车，尝试获取完整的一包数据
                if (Modbus_Rec(currIndex + i))
                {
                    // Once Modbus_Rec ends the exchange, the frame is kept in RXDs and any bytes
                    // left in this chunk are ignored.
                    RXDs = proto.recBuf.ToArray();
                    proto.recBuf.Clear();
                    return;
                }
            }
        }
        /// <summary>
        /// Checks the byte at index and returns true once the exchange is decided, after setting
        /// error and errMsg and cancelling the wait. Only index 0, index 2 and the last expected
        /// index are checked; other bytes just accumulate.
        /// </summary>
        bool Modbus_Rec(int index)
        {
            var proto = currProto;
            var recBuf = proto.recBuf;

            if (index == 0)
            {
                if (recBuf[index] != 0x3a)
                {
                    proto.error = ErrorType.Unknown;
                    proto.errMsg = $"指令码:{proto.func:X2} 包头错";
                    proto.cancellationTokenSource.Cancel();
                    return true;
                }
            }
            else if (index == 2)
            {
                //接收地址判断
                var addr = Ascii2Hex(recBuf, 1);
                // Characters 1 and 2 hold the replying address in hex and are checked at index 2,
                // when both have arrived; a pair that is not hex, or an address other than
                // device_no, ends the exchange.
                if (addr == null)
                {
                    proto.error = ErrorType.Unknown;
                    proto.errMsg = $"指令码:{proto.func:X2} 地址错";
                    proto.cancellationTokenSource.Cancel();
                    return true;
                }
                if (addr != proto.device_no)
                {
                    proto.error = ErrorType.Unknown;
                    proto.errMsg = $"指令码:{proto.func:X2} 地址错";
                    proto.cancellationTokenSource.Cancel();
                    return true;
                }
            }
            else if (index == proto.expRecBytes - 1)
            {
                //判断结束报尾部是否正确
                if (recBuf[index - 1] != '\r' || recBuf[index] != '\n')
                {
                    proto.error = ErrorType.Unknown;
                    proto.errMsg = $"指令码:{proto.func:X2} 包尾错";
                    proto.cancellationTokenSource.Cancel();
                    return true;
                }

                // Decode the characters between ':' and CR LF. A 15-character reply gives 12
                // characters, so 6 bytes, the last of which is the received LRC. A non-hex
                // character gives null.
                byte[] ascii2Bin = Ascii2Hex(proto.recBuf, 1, proto.expRecBytes - 3);
                if (ascii2Bin == null)
                {
                    proto.error = ErrorType.Unknown;
                    proto.errMsg = $"指令码:{proto.func:X2} 数据错";
                    proto.cancellationTokenSource.Cancel();
                    return true;
                }
                // From here recBuf holds binary bytes, so RXDs receives the decoded frame rather
                // than the characters.
                proto.recBuf.Clear();
                proto.recBuf.AddRange(ascii2Bin);

                // LRC8 runs over every decoded byte except the last, and the result is compared
                // with that last byte.
                var calcLrc = ProtocolModbusCommon.LRC8(ascii2Bin, 0, ascii2Bin.Count() - 1);
                var recLrc = ascii2Bin[ascii2Bin.Count() - 1];
                if (calcLrc != recLrc)
                {
                    proto.error = ErrorType.CRCError;
                    proto.errMsg = $"指令码:{proto.func:X2} LRC 校验出错 接收:{recLrc:X4} 计算:{calcLrc:X2}";
                }
                else
                {
                    // Skip(2) drops address and function, and Count-3 also drops the LRC: the 6
                    // bytes of the cnt = 10 coil reply leave 3, the byte count and two data bytes.
                    // On an LRC mismatch funcData stays empty.
                    proto.funcData.AddRange(proto.recBuf.Skip(2).Take(ascii2Bin.Count() - 3));
                    proto.error = ErrorType.OK;
                }
                // Cancelled on both outcomes, so the sender returns as soon as the last character
                // has been checked.
                proto.cancellationTokenSource.Cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the two characters at index and index+1 as one hex byte, or gives null if they do
        /// not parse; 'A' followed by '3' gives 0xA3.
        /// </summary>
        byte? Ascii2Hex(IEnumerable<byte> ascii, int index)
        {
            string ss = "";
            ss = Encoding.ASCII.GetString(new byte[] { ascii.ElementAt(index), ascii.ElementAt(index + 1) });
            try
            {
                var v = (byte)int.Parse(ss, System.Globalization.NumberStyles.HexNumber);
                return v;
            }
            catch
            {
                return null;
            }
        }
        byte[] Ascii2Hex(IEnumerable<byte> ascii, int index, int len)
        {
            // Two characters make one byte, so an odd length gives null, and so does a pair that
            // is not hex.
            if (len % 2 != 0) return null;
            List<byte> bin = new List<byte>();
            for (int i = 0; i < len / 2; i++)
            {
                var v = Ascii2Hex(ascii, index + i * 2);
                if (v == null) return null;
                bin.Add(v.Value);
            }
            return bin.ToArray();
        }
        /// <summary>
        /// Writes each byte as two uppercase hex characters, so 0x01 0x03 becomes the characters
        /// '0','1','0','3'.
        /// </summary>
        byte[] HexToAscii(IEnumerable<byte> hex) => HexToAscii(hex, 0, hex.Count());
        byte[] HexToAscii(IEnumerable<byte> hex, int index, int len)
        {
            string ss = "";
            for (int i = 0; i < len; i++)
            {
                ss += hex.ElementAt(index + i).ToString("X2");
            }
            var bin = Encoding.ASCII.GetBytes(ss);
            return bin;
        }

        /// <summary>
        /// Sends one request and blocks the caller until the reply is decided or 300 ms pass;
        /// returns true only when Modbus_Rec accepted the reply, and also leaves the outcome in
        /// Error and ErrMsg.
        /// </summary>
        bool SendAndWaitForReponse(Pack_Proto p)
        {
            // Claimed at once, before currProto is replaced: of two callers that both passed the
            // IsInComm check, only one goes on and the other gets Busy.
            if (Interlocked.CompareExchange(ref claimed, 1, 0) != 0)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            currProto = p;

            // The LRC covers address, function and data in binary form, before they are turned
            // into hex characters.
            List<byte> buf = new List<byte>();
            buf.Add(p.device_no);
            buf.Add(p.func);
            buf.AddRange(p.funcData);
            var lrc = ProtocolModbusCommon.LRC8(buf, 0, buf.Count());
            buf.Add(lrc);

            p.sendBuf.Add(0x3a);
            p.sendBuf.AddRange(HexToAscii(buf));
            p.sendBuf.Add(0x0D);
            p.sendBuf.Add(0x0A);

            // funcData is emptied after framing because Modbus_Rec adds the reply payload to the
            // same list.
            p.funcData.Clear();
            // Waits until PackIntervalms have passed since the last received chunk; a chunk
            // arriving during the delay restarts the timer and extends the wait. With the last
            // chunk 4 ms ago, it waits 6 ms.
            while (stopwatch_lastRecPack.IsRunning)
            {
                int extraMs = (int)(PackIntervalms - stopwatch_lastRecPack.ElapsedMilliseconds);
                if (extraMs > 0)
                    Task.Delay(extraMs).Wait();
                else
                    break;
            }
            // Stopped so that the next request waits only if new data arrives in between.
            stopwatch_lastRecPack.Stop();


            // Set before writing, so a reply arriving at once is not dropped.
            IsInComm = true;
            serial.Write(p.sendBuf.ToArray());
            // If the link reports disconnected after the write, the claim and IsInComm are
            // released and the link's own error message is reported.
            if (!serial.IsConnected)
            {
                IsInComm = false;
                claimed = 0;
                Error = ErrorType.Disconnected;
                ErrMsg = serial.ErrMsg;
                return false;
            }
            p.stopwatch.Start();
            int spanms = 300;  //每发送一组数据最大允许等待时间
            try
            {
                // Cancellation by Modbus_Rec makes Wait throw, and the empty catch absorbs it;
                // either way control continues below.
                Task.Delay(spanms, p.cancellationTokenSource.Token).Wait();
            }
            catch (Exception e)
            {
            }
            p.stopwatch.Stop();
            // Released only after the wait ends, so the receive handler ignores bytes that arrive
            // later.
            IsInComm = false;
            claimed = 0;
            // Modbus_Rec sets error on every path that cancels, so an error still Idle means no
            // complete reply arrived within the wait. The receive handler took RXDs for an ended
            // exchange; here it keeps whatever part arrived.
            if (p.error == ErrorType.Idle)
            {
                RXDs = p.recBuf.ToArray();
                //等待响应超时
                Error = ErrorType.TimeOut;
                ErrMsg = "通讯超时";
                return false;
            }
            Error = p.error;
            ErrMsg = p.errMsg;
            if (p.error == ErrorType.OK)
            {
                Elapsed = p.stopwatch.Elapsed;
                LastCommTime = DateTime.Now;
                if (Elapsed > maxElapsed)
                {
                    maxElapsed = Elapsed;
                }
                // maxElapsed tracks the slowest success in the current window. The first success
                // starts the window timer; a success more than 10 s after the window began
                // publishes the maximum to MaxElapsedms10s and opens a new window seeded with the
                // current Elapsed.
                if (!stopwatch_maxElapsed.IsRunning)
                {
                    stopwatch_maxElapsed.Start();
                }
                else if (stopwatch_maxElapsed.Elapsed > TimeSpan.FromSeconds(10))
                {
                    stopwatch_maxElapsed.Restart();
                    MaxElapsedms10s = (int)maxElapsed.TotalMilliseconds;
                    maxElapsed = Elapsed;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads cnt holding registers with function 0x03 and returns their raw 16-bit values.
        /// </summary>
        public bool Do_03(
            byte device_no,
            int addr,
            int cnt,
            out List<UInt16> values)
        {
            values = null;
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";

                return false;
            }

            // The reply is address, function, byte count, 2*cnt data bytes and LRC, so cnt*2+4
            // bytes; for cnt = 2 that is 8 bytes, or 19 characters.
            int expRecBytes = cnt * 2 + 5;
            expRecBytes--;
            expRecBytes *= 2;
            expRecBytes += 3;

            Pack_Proto proto = new Pack_Proto()
            {
                device_no = device_no,
                func = 0x03,
                addr = addr,
                cnt = cnt,
                expRecBytes = expRecBytes,
            };
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)addr));
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)cnt));
            if (!SendAndWaitForReponse(proto)) return false;

            List<UInt16> _values = new List<UInt16>();
            // Index 0 is the byte count, and registers follow as big-endian pairs, so 04 00 0A 01
            // 02 gives 0x000A and 0x0102.
            int i = 1;
            while (i < proto.funcData.Count())
            {
                _values.Add(ProtocolModbusCommon.ToUInt16_Big_Endian(proto.funcData, i));
                i += 2;
            }
            values = _values;
            return true;
        }
        /// <summary>
        /// Writes one coil with function 0x05. Success means a reply of the expected length with
        /// matching address, CR LF and LRC; its content is not compared with the request.
        /// </summary>
        public bool Do_05(byte device_no,int addr,bool dat)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            // The reply is address, function, two address bytes, two value or count bytes and LRC:
            // 7 bytes, so 17 characters.
            int expRecBytes = 8;
            expRecBytes--;
            expRecBytes *= 2;
            expRecBytes += 3;
            Pack_Proto proto = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x05,
                expRecBytes = expRecBytes,
            };
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)addr));
            // 0xFF00 switches the coil on and 0x0000 switches it off, the two values function 0x05
            // uses.
            ushort value = dat ? (UInt16)0xff00 : (UInt16)0x0;
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(value));
            return SendAndWaitForReponse(proto);
        }
        /// <summary>
        /// Writes one register with function 0x06; the 17-character reply is checked as in Do_05.
        /// </summary>
        public bool Do_06(byte device_no,int addr,ushort dat)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            int expRecBytes = 8;
            expRecBytes--;
            expRecBytes *= 2;
            expRecBytes += 3;
            Pack_Proto proto = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x06,
                expRecBytes = expRecBytes,
            };
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)addr));
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(dat));
            return SendAndWaitForReponse(proto);
        }
        /// <summary>
        /// Writes datas to consecutive coils with function 0x0F; the reply is checked only for
        /// length, address, CR LF and LRC.
        /// </summary>
        public bool Do_0F(byte device_no, int addr,List<bool> datas)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            // The reply is address, function, two address bytes, two value or count bytes and LRC:
            // 7 bytes, so 17 characters.
            int expRecBytes = 8;
            expRecBytes--;
            expRecBytes *= 2;
            expRecBytes += 3;
            Pack_Proto proto = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x0F,
                expRecBytes = expRecBytes,
            };
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)proto.addr));
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)datas.Count()));
            // The byte count is ceil(n/8), so 10 coils need 2 bytes.
            proto.funcData.Add((byte)Math.Ceiling(datas.Count() / 8d));
            byte val = 0;
            int bitIndex = 0;
            // Packs coils lowest bit first, eight per byte, and the partial byte at the end is
            // added below; 10 values give one full byte and one byte holding the last two bits.
            for (int i = 0; i < datas.Count(); i++)
            {
                if (datas.ElementAt(i)) val |= (byte)(1 << bitIndex);
                bitIndex++;
                if (bitIndex == 8)
                {
                    proto.funcData.Add(val);
                    val = 0;
                    bitIndex = 0;
                }
            }
            if (bitIndex != 0)
                proto.funcData.Add(val);

            return SendAndWaitForReponse(proto);
        }
        /// <summary>
        /// Writes consecutive registers with function 0x10; the reply is checked as for the other
        /// writes.
        /// </summary>
        public bool Do_10(byte device_no, int addr, IEnumerable<UInt16> datas)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            int expRecBytes = 8;
            expRecBytes--;
            expRecBytes *= 2;
            expRecBytes += 3;
            Pack_Proto proto = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x10,
                expRecBytes = expRecBytes,
            };
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)proto.addr));
            proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)datas.Count()));
            // The byte count is two per register, and each value is then sent big-endian.
            proto.funcData.Add((byte)(datas.Count() * 2));
            for (int i=0;i<datas.Count();i++)
            {
                proto.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(datas.ElementAt(i)));
            }
            return SendAndWaitForReponse(proto);
        }
    }
}
