/*
 * Implements a Modbus RTU master on top of an IGeneralComm link, with one public method per
 * function code (01, 03, 05, 06, 0F, 10). Each request method builds a Pack_Proto with its
 * address, count and data in big-endian order, then hands it to SendAndWaitForReponse. That method
 * frames and writes the packet and blocks for up to 300 ms. Meanwhile Serial_DataReceived collects
 * the reply into the same Pack_Proto, validates it and cancels the wait. The two sides share
 * currProto, IsInComm, claimed and stopwatch_lastRecPack, and report results through Error, ErrMsg
 * and RXDs. Init must run before any request, because it sets serial and subscribes to its data
 * event.
 */
using Misc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GeneralGommunication
{
    public class ModbusRtu : IModbusBase, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsInComm { get; private set; }
        public TimeSpan Elapsed { get; private set; }
        /// <summary>
        /// Peak successful round-trip time in ms over a window of roughly 10 s. It is only
        /// published when a success arrives after the window has passed.
        /// </summary>
        public int MaxElapsedms10s { get; private set; }
        public ErrorType Error { get; private set; }
        /// <summary>
        /// True whenever ErrMsg is non-empty. After a successful exchange ErrMsg takes the packet's
        /// default "", so this reads false again.
        /// </summary>
        public bool IsError { get => !String.IsNullOrEmpty(ErrMsg); }

        public string ErrMsg { get; private set; }
        /// <summary>
        /// Raw reply bytes of the last exchange that reached the wait, including partial replies
        /// that ended in a timeout.
        /// </summary>
        public byte[] RXDs { get; private set; }
        /// <summary>
        /// Minimum gap, in ms, between the last received chunk and the next send.
        /// </summary>
        public int PackIntervalms { get; private set; } = 10;
        public bool IsCommConnected { get; private set; }
        public string CommErrMsg { get; private set; }


        public IGeneralComm serial;

        /// <summary>
        /// Restarted on every received chunk, even outside an exchange, and stopped when a send
        /// begins. While it runs, the next send must honour PackIntervalms.
        /// </summary>
        Stopwatch stopwatch_lastRecPack = new Stopwatch();
        Stopwatch stopwatch_maxElapsed = new Stopwatch();

        public void Init(IGeneralComm serial)
        {
            this.serial = serial;
            this.serial.DataReceived += Serial_DataReceived;

            BindingOperations.SetBinding(this.serial, nameof(IGeneralComm.IsConnected), this, nameof(IsCommConnected));
            BindingOperations.SetBinding(this.serial, nameof(IGeneralComm.ErrMsg), this, nameof(CommErrMsg));


        }


        public ModbusRtu()
        {
        }



        /// <summary>
        /// 读线圈，从机地址文档和实际是一样的
        /// </summary>
        /// <param name="device_no"></param>
        /// <param name="addr">读出的线圈起始地址</param>
        /// <param name="cnt">读出的线圈数量</param>
        /// <returns></returns>
        public bool Do_01(byte device_no, int addr, int cnt, out IEnumerable<bool> values)
        {
            values = null;
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            // The reply is address, function, byte count, data and a 2-byte CRC. For cnt = 10 that
            // is ceil(10/8) = 2 data bytes + 5 = 7.
            Pack_Proto p = new Pack_Proto()
            {
                device_no = device_no,
                func = 0x01,
                addr = addr,
                cnt = cnt,
                expRecBytes = (int)Math.Ceiling((double)cnt / 8) + 5
            };

            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));
            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)cnt));

            if (!SendAndWaitForReponse(p)) return false;

            //解析返回的数据，查找拼装返回值
            List<bool> v = new List<bool>();
            // After a good reply, funcData holds the reply minus address, function and CRC. Index
            // 0 is therefore the byte count and the coil bytes start at 1.
            int n = p.funcData[0];//字节数
            int bufPtr = 1;
            //每个字节
            for (int i = 0; i < n; i++)
            {
                byte b = p.funcData[bufPtr];
                //每个字节的8位
                for (int j = 0; j < 8; j++)
                {
                    // Bits are read least significant first, so bit j of data byte i is coil addr
                    // + 8*i + j.
                    if ((b & (0x01 << j)) != 0) v.Add(true);
                    else v.Add(false);
                    // Drops the padding bits of the last byte. With cnt = 10, only bits 0 and 1 of
                    // the second byte are kept.
                    if (v.Count() >= cnt) break;
                }
                bufPtr++;
            }
            values = v;

            return true;
        }




        private void Serial_DataReceived(IGeneralComm sender, byte[] buf)
        {
            
            // Counted before the IsInComm check, so traffic outside an exchange also delays the
            // next send.
            stopwatch_lastRecPack.Restart();
            // Bytes arriving when no exchange is in progress are discarded.
            if (!IsInComm) return;

            Pack_Proto p = currProto;
            p.recBuf.AddRange(buf);

            // Three bytes are enough to read the address, the function and, for an exception
            // reply, the exception code.
            if (p.recBuf.Count() < 3)
                return;   //先收够至少3个字节,以确保Data和功能码都OK


            //看看从机地址对不对
            byte device_no = p.recBuf[0];
            if (device_no != p.device_no)
            {
                p.error = ErrorType.Unknown;
                p.errMsg = $"接收的SLAVE地址{p.recBuf[0]}与发送的{p.device_no}不一致";
                IsInComm = false;
                // Cancelling ends the sender's wait early. The sender then copies p.error and
                // p.errMsg into Error and ErrMsg.
                p.cancellationTokenSource.Cancel();
                return;
            }


            int func = p.recBuf[1];
            // A Modbus exception reply has the high bit of the function code set, so it lands
            // here, with the exception code in the third byte.
            if (func != p.func)
            {
                p.error = ErrorType.Unknown;
                p.errMsg = $"错误码: {func} 异常码: {p.recBuf[2]}";
                IsInComm = false;
                p.cancellationTokenSource.Cancel();
                return;
            }


            // Only the first expRecBytes bytes are checked; extra bytes are ignored. For Do_03
            // with cnt = 2 (9 bytes), the CRC covers bytes 0–6 and the received CRC is read
            // little-endian from bytes 7–8. The payload is then Skip(2).Take(5): the byte count
            // plus four data bytes.
            if (p.recBuf.Count() >= p.expRecBytes) //应答够了还多
            {
                ushort crc = ProtocolModbusCommon.CRC16(p.recBuf, 0, p.expRecBytes - 2);
                ushort recCRC = ProtocolModbusCommon.ToUInt16_Little_Endian(p.recBuf, p.expRecBytes - 2);
                if (crc != recCRC)
                {
                    p.error = ErrorType.CRCError;
                    p.errMsg = $"指令码:{func:X2} CRC 校验出错 接收:{recCRC:X4} 计算:{crc:X4}";
                }
                else
                {
                    //请求的数据
                    p.funcData.AddRange(p.recBuf.Skip(2).Take(p.expRecBytes - 2 - 2));
                    p.error = ErrorType.OK;
                }
                IsInComm = false;
                p.cancellationTokenSource.Cancel();
            }

        }

        TimeSpan maxElapsed;
        Pack_Proto currProto;
        /// <summary>
        /// 1 from the moment a request claims the line until its exchange ends.
        /// </summary>
        int claimed;


        /// <summary>
        /// Frames p, writes it and blocks until the reply handler cancels p's token or 300 ms pass.
        /// Returns true only when the handler marked the reply OK.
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
            // The receive handler writes into whatever currProto points to, so this must be set
            // before the write.
            currProto = p;

            //发送           
            List<byte> buf = p.sendBuf;
            // Frame layout is address, function, funcData, then the CRC16 of all of those,
            // little-endian. Do_06(1, 0x10, 0x1234) gives 01 06 00 10 12 34 followed by 2 CRC
            // bytes, 8 in total.
            buf.Add(p.device_no);
            buf.Add(p.func);                // 功能码
            buf.AddRange(p.funcData);
            ushort crc = ProtocolModbusCommon.CRC16(buf, 0, buf.Count());
            buf.AddRange(ProtocolModbusCommon.GetBytes_Little_Endian(crc));
            // Cleared so the reply payload that the handler appends is not mixed with the request
            // fields.
            p.funcData.Clear();



            //先观察一下收包间隔，如果上次接收包时间到现在不超过 PackIntervalms  充足等待
            while (stopwatch_lastRecPack.IsRunning)
            {
                // Waits out the rest of the gap. A chunk arriving meanwhile restarts the stopwatch
                // and lengthens the wait. If nothing was received since the last send, the
                // stopwatch is stopped and there is no wait.
                var t = (int)(PackIntervalms - stopwatch_lastRecPack.ElapsedMilliseconds);
                if (t > 0)
                    Task.Delay(t).Wait();
                else
                    break;
            }
            stopwatch_lastRecPack.Stop();


            //开始发送并等待应答
            // Set before writing, so a reply arriving at once is not dropped.
            IsInComm = true;
            serial.Write(p.sendBuf.ToArray());
            // Connection state is checked after the write. On failure the claim is released so
            // later requests are not refused as Busy.
            if (!serial.IsConnected)
            {
                IsInComm = false;
                claimed = 0;
                Error = ErrorType.Disconnected;
                ErrMsg = serial.ErrMsg;
                return false;
            }

            p.stopwatch.Start();

            try
            {
                int tmout = 300;
                // Fixed 300 ms reply window. When the handler cancels the token, Wait throws; the
                // empty catch below turns that into the normal completion path.
                Task.Delay(tmout, p.cancellationTokenSource.Token).Wait();
            }
            catch (Exception)
            {

            }

            p.stopwatch.Stop();
            IsInComm = false;
            claimed = 0;


            RXDs = p.recBuf.ToArray();
            // p.error is only changed by the receive handler. If it still reads Idle, nothing
            // complete or rejected arrived in time, which covers a short reply too; this is
            // reported as a timeout.
            if (p.error == ErrorType.Idle)
            {
                Error = ErrorType.TimeOut;
                ErrMsg = "通讯超时";

                return false;
            }
            else
            {
                Error = p.error;
                ErrMsg = p.errMsg;
                if (p.error == ErrorType.OK)
                {
                    // Window example: if successes of 20, 35 and 25 ms fall inside one 10 s
                    // window, the first success after it publishes 35. The maximum then restarts
                    // from that success's own time.
                    Elapsed = p.stopwatch.Elapsed;
                    if (Elapsed > maxElapsed)
                    {
                        maxElapsed = Elapsed;
                    }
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
                else
                    return false;
            }

        }


        public bool Do_03(byte device_no, int addr, int cnt, out List<ushort> values)
        {
            values = null;
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }
            Pack_Proto p = new Pack_Proto()
            {
                device_no = device_no,
                func = 0x03,
                addr = addr,
                cnt = cnt,
                expRecBytes = cnt * 2 + 5,
            };

            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));
            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)cnt));

            if (!SendAndWaitForReponse(p))
                return false;
            else
            {
                List<ushort> tmp = new List<ushort>();
                // Starts at 1 to skip the byte count. For cnt = 2, funcData holds 5 bytes and the
                // reads at 1 and 3 yield two registers.
                int i = 1;
                while (i < p.funcData.Count())
                {
                    tmp.Add(ProtocolModbusCommon.ToUInt16_Big_Endian(p.funcData, i));
                    i += 2;
                }
                values = tmp;
                return true;
            }
        }




        /// <summary>
        /// 写线圈，真，假
        /// </summary>
        /// <param name="device_no"></param>
        /// <param name="addr"></param>
        /// <param name="dat"></param>
        /// <returns></returns>
        public bool Do_05(byte device_no, int addr, bool dat)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }

            Pack_Proto p = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x05,
                // The reply echoes the request: address, function, address, value and CRC.
                expRecBytes = 8
            };

            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));

            // Modbus encodes coil on as 0xFF00 and off as 0x0000.
            ushort t = dat ? (ushort)0xFF00 : (ushort)0x0000;
            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(t));

            return SendAndWaitForReponse(p);

        }
        /// <summary>
        /// Writes one holding register. The reply echoes address, function, register address and
        /// value, plus CRC, for 8 bytes.
        /// </summary>
        public bool Do_06(byte device_no, int addr, ushort dat)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }

            Pack_Proto p = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x06,
                expRecBytes = 8
            };

            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));
            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(dat));

            return SendAndWaitForReponse(p);

        }
        public bool Do_0F(byte device_no, int addr, List<bool> datas)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }

            Pack_Proto p = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x0F,
                // The reply is address, function, start address, coil count and CRC.
                expRecBytes = 8
            };

            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)p.addr));
            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)datas.Count()));
            // Byte count for the packed coils. For 10 coils, ceil(10/8) = 2.
            p.funcData.Add((byte)Math.Ceiling(datas.Count() / 8d));   //字节数

            //对每8位按顺序装进一个byte
            byte bs = 0;
            int i = 0;
            for (int j = 0; j < datas.Count(); j++)
            {
                // Packs least significant bit first, matching the unpacking in Do_01. Coil j goes
                // into bit j % 8 of byte j / 8.
                if (datas.ElementAt(j)) { bs |= (byte)(1 << i); }

                i++;
                if (i == 8)
                {
                    p.funcData.Add(bs);
                    bs = (byte)0;
                    i = 0;
                }
            }
            // Flushes a partly filled last byte. With 10 coils, the second byte carries only bits
            // 0 and 1.
            if (i != 0) p.funcData.Add(bs);

            return SendAndWaitForReponse(p);
        }
        /// <summary>
        /// Writes consecutive holding registers. The request carries start address, register count,
        /// byte count (2 per register) and each value big-endian. The reply is address, function,
        /// start address, count and CRC, 8 bytes.
        /// </summary>
        public bool Do_10(byte device_no, int addr, IEnumerable<ushort> datas)
        {
            if (IsInComm)
            {
                Error = ErrorType.Busy;
                ErrMsg = "线路忙";
                return false;
            }

            Pack_Proto p = new Pack_Proto()
            {
                device_no = device_no,
                addr = addr,
                func = 0x10,
                expRecBytes = 8
            };

            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)p.addr));
            p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)datas.Count()));
            p.funcData.Add((byte)(datas.Count() * 2));
            for (int i = 0; i < datas.Count(); i++)
            {
                p.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(datas.ElementAt(i)));
            }

            return SendAndWaitForReponse(p);
        }




        /// <summary>
        /// One instance per request, carrying the request fields, reply buffer, result, timing and
        /// cancellation between the sender and the receive handler. Its token source is cancelled
        /// at most once, so an instance serves a single exchange.
        /// </summary>
        public class Pack_Proto
        {
            //收发通用
            public byte device_no;
            public byte func;
            public int addr;
            public int cnt;
            /// <summary>
            /// Full reply length including address, function and CRC. The handler waits for this
            /// many bytes before checking the CRC.
            /// </summary>
            public int expRecBytes;//期待接收字节长度


            //接收处理
            public ErrorType error;//返回码

            //发送数据截取
            public List<byte> sendBuf = new List<byte>();

            //接收缓存
            public List<byte> recBuf = new List<byte>();

            //接收DATA部分
            public List<byte> funcData = new List<byte>();


            //发送结果
            public string errMsg = "";


            public Stopwatch stopwatch = new Stopwatch();
            public CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();


        }



    }
}
