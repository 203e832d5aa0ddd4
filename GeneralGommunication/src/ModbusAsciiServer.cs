/*
 * Receives Modbus ASCII request bytes in chunks, assembles them into frames that run from ':' to
 * CR LF, decodes the hex text to binary, checks its LRC and answers function codes 03, 06 and 10
 * through the register callbacks given to Init. RecMsg collects bytes in recBuf and hands them one
 * index at a time to Modbus_SingleRec. It keeps the last scanned index in last_index, so a frame
 * split across chunks is not scanned again from its start. A complete frame goes to Modbus_Handle,
 * which dispatches to a function handler. Every reply, normal or error, leaves through
 * Modbus_AddLrcAndSend and the sendMsg delegate.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;


namespace GeneralGommunication
{
    public class ModbusAsciiServer : IModbusServer
    {
        public Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// MBA_STATUS_0A marks that a ':' was seen and a frame is in progress, and MBA_STATUS_3A
        /// means waiting for a new ':'. Modbus_IntervalCb reads it to decide whether there is a
        /// partial frame to drop.
        /// </summary>
        enum ModbusAsciiStatus
        {
            MBA_STATUS_3A = 0,
            MBA_STATUS_0A = 2
        }
        ModbusAsciiStatus status;

        /// <summary>
        /// These codes go in the third byte of an error reply built by Modbus_DefaultCallback.
        /// MB_ERR_FORMAT is sent when a character pair cannot be decoded as hex.
        /// </summary>
        const byte MB_ERR_LRC = 4;
        const byte MB_ERR_LEN = 1;
        const byte MB_ERR_NUM_0 = 2;
        const byte MB_ERR_CNT = 3;
        const byte MB_ERR_NOFUNC = 5;
        const byte MB_ERR_FORMAT = 6;

        private List<byte> recBuf = new List<byte>();
        /// <summary>
        /// This is the index in recBuf of the last byte Modbus_SingleRec examined, and -1 means
        /// scanning restarts at index 0. It is reset whenever recBuf is emptied, so the two stay in
        /// step.
        /// </summary>
        private int last_index = -1;


        private ModbusRegReadWriteHandler regRead;
        private ModbusRegReadWriteHandler regWrite;
        private Action<IEnumerable<byte>> sendMsg;

        /// <summary>
        /// Holds the arrival time of the previous chunk. It stays DateTime.MinValue until the first
        /// chunk arrives, which makes RecMsg skip the one-second gap check on that first call.
        /// </summary>
        private DateTime lastRecMsgTime;
        /// <summary>
        /// Returns RecMsg through recMsg so the transport can push received bytes in. It also sets
        /// the framing state to waiting for ':', so it must run before any bytes arrive.
        /// </summary>
        public void Init(ModbusRegReadWriteHandler regRead, ModbusRegReadWriteHandler regWrite, Action<IEnumerable<byte>> sendMsg, out Action<IEnumerable<byte>> recMsg)
        {
            this.regRead = regRead;
            this.regWrite = regWrite;
            this.sendMsg = sendMsg;
            recMsg = RecMsg;

            status = ModbusAsciiStatus.MBA_STATUS_3A;
        }

        /// <summary>
        /// Timer handler that forwards to Modbus_IntervalCb so a stalled partial frame is dropped.
        /// </summary>
        private void T_Elapsed(object sender, ElapsedEventArgs e)
        {
            Modbus_IntervalCb();
        }

        /// <summary>
        /// Handles read holding registers on a decoded binary frame laid out as address, function,
        /// start register (big endian at +2) and count (big endian at +4), so at least 6 bytes are
        /// needed.
        /// </summary>
        void Modbus_Func03(IEnumerable<byte> buf, int startIndex, int len)
        {
            if (len < 6)
            {
                //数据长度不足
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return;
            }

            byte addr = buf.ElementAt(startIndex);
            ushort regFirstAddr = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 2);
            ushort regCount = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 4);
            if (regCount == 0)
            {
                //请求寄存器数为0
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_NUM_0);
                return;
            }
            // The count is capped at 50 so the reply's byte count, regCount * 2, is at most 100
            // and fits its single byte. A request for 60 registers is answered with 50.
            if (regCount > 50)
                regCount = 50;

            List<byte> ackBuf = new List<byte>();
            ackBuf.Add(addr);
            ackBuf.Add(03);
            ackBuf.Add((byte)(regCount * 2));

            ushort[] vals = new ushort[regCount];
            // regRead fills vals. When it returns false, no reply of any kind is sent.
            var b = regRead(addr, regFirstAddr, vals);
            if (!b) //没有设备
            {
                return;
            }

            for (int i = 0; i < regCount; i++)
            {
                ackBuf.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(vals[i]));
            }

            Modbus_AddLrcAndSend(ackBuf);
        }

        /// <summary>
        /// Handles write single register. The value at +4 is passed to regWrite as a one-element
        /// array, and the reply echoes the first six request bytes: address, function, register and
        /// value.
        /// </summary>
        void Modbus_Func06(IEnumerable<byte> buf, int startIndex, int len)
        {
            if (len < 6)
            {
                //数据长度不足
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return;
            }

            byte addr = buf.ElementAt(startIndex);
            ushort regFirstAddr = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 2);
            ushort regContent = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 4);

            var vals = new ushort[] { regContent };
            var b = regWrite(addr, regFirstAddr, vals);
            if (!b) //没有设备
            {
                return;
            }

            List<byte> ackBuf = new List<byte>();
            ackBuf.AddRange(buf.Skip(startIndex).Take(6));

            Modbus_AddLrcAndSend(ackBuf);
        }
        /// <summary>
        /// Handles write multiple registers: a 7-byte header (address, function, start, count, byte
        /// count) followed by byte-count data bytes. For 2 registers the byte count must be 4 and
        /// len at least 11.
        /// </summary>
        void Modbus_Func10(IEnumerable<byte> buf, int startIndex, int len)
        {
            if (len < 7)
            {
                //数据长度不足
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return;
            }

            byte addr = buf.ElementAt(startIndex);
            ushort regFirstAddr = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 2);
            ushort regCount = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 4);
            byte regByteCount = buf.ElementAt(startIndex + 6);
            if (regCount == 0)
            {
                //请求寄存器数为0
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_NUM_0);
                return;
            }
            if (regByteCount != regCount * 2)
            {
                //请求的寄存器字节数 错误
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_CNT);
                return;
            }
            if (len < 7 + regByteCount)
            {
                //数据长度不足
                Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return;
            }
            // Register values start right after the header at offset 7, with two big-endian bytes
            // each.
            int parseIndex = 7;
            ushort[] vals = new ushort[regCount];
            for (int i = 0; i < regCount; i++)
            {
                ushort val = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + parseIndex);
                parseIndex += 2;
                vals[i] = val;
            }

            var b = regWrite(addr, regFirstAddr, vals);
            if (!b) //没有设备
            {
                return;
            }

            List<byte> ackBuf = new List<byte>();
            // The reply echoes address, function, start register and count, which are the first
            // six request bytes.
            ackBuf.AddRange(buf.Skip(startIndex).Take(6));

            Modbus_AddLrcAndSend(ackBuf);
        }
        /// <summary>
        /// Builds an error reply of address, function code with its top bit set (0x06 becomes 0x86)
        /// and the error code. It needs the first two bytes, so a frame whose hex failed to decode
        /// before the function byte gets no reply.
        /// </summary>
        void Modbus_DefaultCallback(IEnumerable<byte> buf, int startIndex, byte err)
        {
            if (buf.Count() < startIndex + 2)
                return;

            List<byte> sendBuf = new List<byte>();

            sendBuf.Add(buf.ElementAt(startIndex));
            sendBuf.Add((byte)(buf.ElementAt(startIndex + 1)|0x80));
            sendBuf.Add(err);

            Modbus_AddLrcAndSend(sendBuf);
        }

        void RecMsg(IEnumerable<byte> buf)
        {
            // A gap of more than a second since the previous chunk makes any buffered partial
            // frame stale. That frame is discarded before the new bytes are appended.
            if (lastRecMsgTime != DateTime.MinValue)
            {
                if (DateTime.Now - lastRecMsgTime > TimeSpan.FromSeconds(1))
                {
                    // The scan index is reset too, so the new frame is scanned from its start.
                    ClearRecMsg();
                }
            }
            lastRecMsgTime = DateTime.Now;

            recBuf.AddRange(buf);

            bool b = false;
            // Scans from the byte after last_index to the end of recBuf. If no frame end is found,
            // last_index stays on the final byte so the next chunk resumes there.
            while(true)
            {
                int index = last_index + 1;
                if (index >= recBuf.Count())
                    break;

                b = Modbus_SingleRec(recBuf, index);
                if (b)
                {
                    last_index = -1;
                    break;
                }
                last_index = index;
            }
            // Once Modbus_SingleRec reports a finished or rejected frame, the whole buffer is
            // emptied, including any bytes after the frame in this chunk.
            if (b)
                recBuf.Clear();
        }

        void ClearRecMsg()
        {
            recBuf.Clear();
            last_index = -1;
        }

        /// <summary>
        /// Checks one byte and returns true to end the current frame or false to keep scanning.
        /// Index 0 must be ':' or the buffer is rejected. From index 3 on, an LF after a CR
        /// completes the frame from 0 through index, and an LF without CR rejects it.
        /// </summary>
        private bool Modbus_SingleRec(IEnumerable<byte> buf,int index)
        {
            if(index == 0)
            {
                if (buf.ElementAt(index) != 0x3A)
                {
                    return true;
                }
                status = ModbusAsciiStatus.MBA_STATUS_0A;
            }
            else if (index >= 3)
            {
                if (buf.ElementAt(index) == 0x0A)
                {
                    if (buf.ElementAt(index - 1) == 0x0D)
                    {
                        Modbus_Handle(buf, 0, index + 1);
                        status = ModbusAsciiStatus.MBA_STATUS_3A;
                        return true;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops a partial frame only when a frame was in progress. When already waiting for ':',
        /// it leaves the buffer alone.
        /// </summary>
        void Modbus_IntervalCb()
        {
            if (status == ModbusAsciiStatus.MBA_STATUS_3A)
                return;
            status = ModbusAsciiStatus.MBA_STATUS_3A;
            ClearRecMsg();
        }
        /// <summary>
        /// The frame length counts ':', the hex pairs, two LRC characters and CR LF, so it must be
        /// odd, and 11 is the smallest with three data bytes. For a 17-byte frame, searchRealLen =
        /// (17 - 1 - 2 - 2) / 2 = 6 data bytes, decoded from characters 1 to 12, with the LRC at 13
        /// and 14.
        /// </summary>
        void Modbus_Handle(IEnumerable<byte> buf,int startIndex,int len)
        {
            if (len < 11)
                return;
            if (len % 2 != 1)
                return;

            int searchRealLen = (len - 1 - 2 - 2) / 2;

            //1.转换ascii数据->hex
            List<byte> lst = new List<byte>();

            int j = 1;

            for (int i = 0; i < searchRealLen; i++)
            {
                byte val;
                byte? b = ProtocolModbusCommon.Ascii2Hex(buf, startIndex + j);
                if (b == null)
                {
                    // The error reply is built from the bytes decoded so far.
                    // Modbus_DefaultCallback sends nothing if fewer than two were decoded.
                    Modbus_DefaultCallback(lst, 0, MB_ERR_FORMAT);
                    return;
                }
                val = b.Value;
                lst.Add(val);
                j += 2;
            }
            byte? c = ProtocolModbusCommon.Ascii2Hex(buf, startIndex + j);
            if (c == null)
            {
                Modbus_DefaultCallback(lst, 0, MB_ERR_FORMAT);
                return;
            }
            byte lrc = c.Value;



            //2.校验值 校验
            byte calLrc = ProtocolModbusCommon.LRC8(lst, 0, lst.Count());
            // The LRC is computed over the decoded data bytes only, not over the ASCII text or the
            // received LRC pair.
            if (lrc != calLrc)
            {
                // A frame with a bad LRC gets no reply, as its bytes cannot be trusted.
                return;
            }

            // lst[1] is the function code. lst holds at least three bytes here, since len is at
            // least 11.
            byte cmd = lst[1];
            //3.解析功能码
            switch (cmd)
            {
                case 0x03:
                    Modbus_Func03(lst, 0, searchRealLen);
                    return;
                case 0x06:
                    Modbus_Func06(lst, 0, searchRealLen);
                    return;
                case 0x10:
                    Modbus_Func10(lst, 0, searchRealLen);
                    return;
            }

            //默认回复错误功能码
            Modbus_DefaultCallback(lst, 0, MB_ERR_NOFUNC);
        }

        /// <summary>
        /// Computes the LRC over the binary reply, then wraps it as ':', the ASCII hex of the data,
        /// the ASCII hex of the LRC, and CR LF before handing it to sendMsg.
        /// </summary>
        void Modbus_AddLrcAndSend(IEnumerable<byte> buf)
        {
            int startIndex = 0;
            int len = buf.Count();
            byte lrc = ProtocolModbusCommon.LRC8(buf, startIndex, len);
            //需要将LRC作为buf的一部分 加入到最后才能输出.
            List<byte> sendBuf = new List<byte>();
            sendBuf.Add(0x3A);
            sendBuf.AddRange(ProtocolModbusCommon.HexToAscii(buf, startIndex, len));
            sendBuf.AddRange(ProtocolModbusCommon.HexToAscii(lrc));

            sendBuf.Add(0x0D);
            sendBuf.Add(0x0A);
            sendMsg?.Invoke(sendBuf);
        }

    }
}
