/*
 * Receives Modbus RTU request bytes and waits for a 30 ms quiet gap before treating the collected
 * bytes as one or more frames. It checks each frame's CRC and answers function codes 03, 06 and 10
 * through the register callbacks given to Init. RecMsg appends to recBuf and rearms a one-shot
 * timer. When the timer fires, ParsePack runs under a lock on recBuf and repeatedly hands the
 * buffer to the handler for its function byte. Each handler returns how many bytes it consumed
 * plus an optional reply, which ParsePack passes to Modbus_AddCrcAndSend. Init must run first,
 * since it creates the timer that RecMsg uses.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;


namespace GeneralGommunication
{
    public class ModbusRtuServer : IModbusServer
    {
        public Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These codes go in the third byte of an error reply built by Modbus_DefaultCallback.
        /// </summary>
        const byte MB_ERR_LRC = 4;
        const byte MB_ERR_LEN = 1;
        const byte MB_ERR_NUM_0 = 2;
        const byte MB_ERR_CNT = 3;
        const byte MB_ERR_NOFUNC = 5;

        /// <summary>
        /// Frame-gap timer; RecMsg stops it on every chunk and rearms it for 30 ms afterwards, so
        /// ParsePack runs once the line falls quiet, on a pool thread, under a lock on recBuf.
        /// </summary>
        private System.Threading.Timer timer3d5t;

        private List<byte> recBuf = new List<byte>();

        private ModbusRegReadWriteHandler regRead;
        private ModbusRegReadWriteHandler regWrite;
        private Action<IEnumerable<byte>> sendMsg;

        /// <summary>
        /// Stores the callbacks and returns RecMsg through recMsg. It creates the frame-gap timer
        /// disabled (due time -1), so the timer only runs once RecMsg arms it.
        /// </summary>
        public void Init(ModbusRegReadWriteHandler regRead, ModbusRegReadWriteHandler regWrite, Action<IEnumerable<byte>> sendMsg, out Action<IEnumerable<byte>> recMsg)
        {
            this.regRead = regRead;
            this.regWrite = regWrite;
            this.sendMsg = sendMsg;
            recMsg = RecMsg;

            timer3d5t = new System.Threading.Timer(Timer3d5t_Elapsed, null, -1, -1);

        }

        private void Timer3d5t_Elapsed(object state)
        {
            lock (recBuf) ParsePack();
        }

        /// <summary>
        /// Handles read holding registers on an 8-byte frame: address, function, then start and
        /// count big endian, then the CRC of the first 6 bytes, low byte first. It returns the
        /// bytes consumed, which is 8 for a well-formed frame.
        /// </summary>
        int Modbus_Func03(IEnumerable<byte> buf, int startIndex, int len, out byte[] sendBuf)
        {
            int searchLen = 8;
            if (len < searchLen)
            {
                //数据长度不足
                logger.Error("REQ 指令字节数不足");
                // On a short frame or a bad CRC it returns len, so the caller drops everything
                // received so far; a bad CRC gets no reply, as its bytes cannot be trusted.
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return len;
            }

            int parseLen = searchLen - 2;
            // The CRC covers the six bytes before it and is read little endian at offset 6.
            var calcCrc = ProtocolModbusCommon.CRC16(buf, startIndex, searchLen - 2);
            var readCrc = ProtocolModbusCommon.ToUInt16_Little_Endian(buf, startIndex + searchLen - 2);
            if (calcCrc != readCrc)
            {
                //数据校验不通过
                logger.Error($"REQ CRC 校验出错 接收:{readCrc:X4} 计算:{calcCrc:X4}");
                sendBuf = null;
                return len;
            }
            byte addr = recBuf[0];
            ushort regFirstAddr = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 2);
            ushort regCount = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 4);
            if (regCount == 0)
            {
                //请求寄存器数为0
                logger.Error("REQ 没有任何寄存器");
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_NUM_0);
                return searchLen;
            }
            // The count is capped at 50 registers so the reply's byte count, regCount * 2, fits in
            // one byte.
            if (regCount > 50)
                regCount = 50;

            List<byte> ackBuf = new List<byte>();
            ackBuf.Add(addr);
            ackBuf.Add(03);
            ackBuf.Add((byte)(regCount * 2));

            ushort[] vals = new ushort[regCount];
            // When regRead returns false, the 8-byte frame is still consumed but no reply is
            // produced.
            var b = regRead(addr, regFirstAddr, vals);
            if (!b) //没有设备
            {
                logger.Debug("REQ 读取失败，没有设备，不用回复");
                sendBuf = null;
                return searchLen;
            }

            for (int i = 0; i < regCount; i++)
            {
                ackBuf.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(vals[i]));
            }

            sendBuf = ackBuf.ToArray();

            return searchLen;
        }
        /// <summary>
        /// Handles write single register on an 8-byte frame laid out like function 03. The value at
        /// +4 is written through regWrite, and the reply echoes the first six request bytes.
        /// </summary>
        int Modbus_Func06(IEnumerable<byte> buf, int startIndex, int len, out byte[] sendBuf)
        {
            int searchLen = 8;
            if (len < searchLen)
            {
                //数据长度不足
                logger.Error("REQ 指令字节数不足");
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return len;
            }

            int parseLen = searchLen - 2;
            var calcCrc = ProtocolModbusCommon.CRC16(buf, startIndex, searchLen - 2);
            var readCrc = ProtocolModbusCommon.ToUInt16_Little_Endian(buf, startIndex + searchLen - 2);
            if (calcCrc != readCrc)
            {
                //数据校验不通过
                logger.Error($"REQ CRC 校验出错 接收:{readCrc:X4} 计算:{calcCrc:X4}");
                sendBuf = null;
                return len;
            }
            byte addr = recBuf[0];
            ushort regFirstAddr = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 2);
            ushort regContent = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 4);
            var vals = new ushort[] { regContent };
            var b = regWrite(addr, regFirstAddr, vals);
            if (!b) //没有设备
            {
                logger.Debug("REQ 写入失败，没有设备，不用回复");
                sendBuf = null;
                return searchLen;
            }

            List<byte> ackBuf = new List<byte>();
            ackBuf.AddRange(buf.Skip(startIndex).Take(6));

            sendBuf = ackBuf.ToArray();

            return searchLen;
        }
        /// <summary>
        /// Handles write multiple registers. The 9-byte minimum is the 7-byte header plus the CRC.
        /// Once the byte count at +6 is read, the full length becomes 9 + byte count, e.g. 13 for
        /// two registers.
        /// </summary>
        int Modbus_Func10(IEnumerable<byte> buf, int startIndex, int len, out byte[] sendBuf)
        {
            int searchLen = 9;
            if (len < searchLen)
            {
                //数据长度不足
                logger.Error("REQ 指令字节数不足");
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return len;
            }
            byte addr = recBuf[0];
            ushort regFirstAddr = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 2);
            ushort regCount = ProtocolModbusCommon.ToUInt16_Big_Endian(buf, startIndex + 4);
            byte regByteCount = buf.ElementAt(startIndex + 6);

            searchLen = 9 + regByteCount;
            if (len < searchLen)
            {
                //数据长度不足
                logger.Error("REQ 指令字节数不足");
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_LEN);
                return len;
            }

            // The CRC is checked before the count fields, so a frame with a corrupted count gets
            // no reply instead of an error code.
            int parseLen = searchLen - 2;
            var calcCrc = ProtocolModbusCommon.CRC16(buf, startIndex, searchLen - 2);
            var readCrc = ProtocolModbusCommon.ToUInt16_Little_Endian(buf, startIndex + searchLen - 2);
            if (calcCrc != readCrc)
            {
                //数据校验不通过
                logger.Error($"REQ CRC 校验出错 接收:{readCrc:X4} 计算:{calcCrc:X4}");
                sendBuf = null;
                return len;
            }

            // After a valid CRC, a zero count or a byte count that is not twice the register count
            // gets an error reply. It still consumes the searchLen bytes of the frame.
            if (regCount == 0)
            {
                //请求寄存器数为0
                logger.Error("REQ 没有任何寄存器");
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_NUM_0);
                return searchLen;
            }
            if (regByteCount != regCount * 2)
            {
                //请求的寄存器字节数 错误
                logger.Error("REQ 字节数!=寄存器数*2");
                sendBuf = Modbus_DefaultCallback(buf, startIndex, MB_ERR_CNT);
                return searchLen;
            }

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
                logger.Debug("REQ 写入失败，没有设备，不用回复");
                sendBuf = null;
                return searchLen;
            }

            List<byte> ackBuf = new List<byte>();
            ackBuf.AddRange(buf.Skip(startIndex).Take(6));

            sendBuf = ackBuf.ToArray();

            return searchLen;
        }
        /// <summary>
        /// Builds an error reply without sending it: address, function code with its top bit set
        /// (0x03 becomes 0x83) and the error code. The CRC is added later by Modbus_AddCrcAndSend.
        /// </summary>
        byte[] Modbus_DefaultCallback(IEnumerable<byte> buf, int startIndex, byte err)
        {
            List<byte> sendBuf = new List<byte>();

            sendBuf.Add(buf.ElementAt(startIndex));
            sendBuf.Add((byte)(buf.ElementAt(startIndex + 1) | 0x80));
            sendBuf.Add(err);

            return sendBuf.ToArray();
        }

        /// <summary>
        /// Called by the transport for each received chunk. The timer is stopped first so it cannot
        /// fire and parse while bytes are being appended.
        /// </summary>
        void RecMsg(IEnumerable<byte> buf)
        {
            timer3d5t.Change(-1, -1);

            lock (recBuf) recBuf.AddRange(buf);

            if (logger.IsDebugEnabled)
            {
                string str = ProtocolModbusCommon.ToString_Bytes2Hex(recBuf);
                logger.Debug($"REQ {str}");
            }

            // Rearms a one-shot 30 ms timer; if no more bytes arrive, the elapsed handler parses
            // recBuf, so a request split across reads is parsed whole.
            timer3d5t.Change(30, -1);
        }

        /// <summary>
        /// Runs on the timer thread under the recBuf lock. Fewer than 5 bytes cannot hold a frame,
        /// so they are dropped.
        /// </summary>
        private void ParsePack()
        {
            if(recBuf.Count()<5)//包长小于5
            {
                recBuf.Clear();
                return;
            }
            // Each pass removes either the whole buffer or at least 8 bytes, so the loop always
            // ends.
            while (true)
            {
                // recBuf[1] is the function code. Each handler returns how many bytes of recBuf
                // belong to its frame, and an unknown code consumes everything.
                byte cmd = recBuf[1];
                byte[] sendBuf;
                int searchBufLen;
                switch (cmd)
                {
                    case 0x03:
                        searchBufLen = Modbus_Func03(recBuf, 0, recBuf.Count(), out sendBuf);
                        break;
                    case 0x06:
                        searchBufLen = Modbus_Func06(recBuf, 0, recBuf.Count(), out sendBuf);
                        break;
                    case 0x10:
                        searchBufLen = Modbus_Func10(recBuf, 0, recBuf.Count(), out sendBuf);
                        break;
                    default:
                        logger.Error("REQ 不支持功能号");
                        sendBuf = Modbus_DefaultCallback(recBuf, 0, MB_ERR_NOFUNC);
                        searchBufLen = recBuf.Count();
                        break;
                }
                // Consumed bytes are removed so the next pass starts at the following frame. A
                // remainder under 5 bytes is discarded as too short.
                recBuf.RemoveRange(0, searchBufLen);
                if (recBuf.Count < 5)//剩余包长小于5
                {
                    recBuf.Clear();
                }
                // A reply is sent only on the pass that leaves recBuf empty. sendBuf from an
                // earlier pass is overwritten by the next pass before any send.
                if (recBuf.Count == 0)
                {
                    if (sendBuf != null)
                    {
                        Modbus_AddCrcAndSend(sendBuf);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Appends the CRC16 of the whole reply, logs the frame at debug level and passes it to
        /// sendMsg.
        /// </summary>
        void Modbus_AddCrcAndSend(IEnumerable<byte> buf)
        {
            //末尾两个字节是crc 高位在后 低位在前
            var crc = ProtocolModbusCommon.CRC16(buf, 0, buf.Count());
            //需要将CRC作为buf的一部分 加入到最后才能输出.
            List<byte> sendBuf = new List<byte>();
            sendBuf.AddRange(buf);
            sendBuf.AddRange(ProtocolModbusCommon.GetBytes_Little_Endian(crc));

            if (logger.IsDebugEnabled)
            {
                string str = ProtocolModbusCommon.ToString_Bytes2Hex(sendBuf);
                logger.Debug($"ACK {str}");
            }
            sendMsg?.Invoke(sendBuf);
        }
    }
}
