/*
 * Acts as a Modbus RTU master: it queues request frames, sends them one at a time through
 * SendMsgEvent, and puts each reply back together from the received chunks. Do_03, Do_06 and Do_10
 * build a transaction with its CRC-terminated frame, and AddTran queues it and sends it at once if
 * nothing is in flight. RecMsg appends bytes to currPack and restarts a 30 ms silence timer. When
 * that timer fires, ParsePack checks the reply's address, function, length and CRC, passes the
 * data to the transaction's callback, marks the device connected and sends the next queued frame.
 * A 500 ms timeout or a rejected reply resends the request once; a second failure drops every
 * request for that device and reports it disconnected. The queue, the in-flight transaction, the
 * receive buffer and the retry count are shared with the timer threads under a lock on
 * Transactions.
 */
namespace GeneralGommunication
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Timers;

    public class ModbusRtuAsync : INotifyPropertyChanged
    {
        #region 属性字段
        /// <summary>
        /// When set, ParsePack posts reply callbacks through BeginInvoke on this dispatcher instead
        /// of calling them directly on the timer thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher;

        /// <summary>
        /// Incremented once for each reply that ParsePack rejects.
        /// </summary>
        private int _ErrCnt;
        public int ErrCnt
        {
            get
            {
                return _ErrCnt;
            }
            protected set
            {
                if (_ErrCnt != value)
                {
                    _ErrCnt = value;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region 数据通讯统计计算
        public NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Collects the chunks passed to RecMsg until the silence timer fires; every outcome of
        /// ParsePack clears it.
        /// </summary>
        List<byte> currPack = new List<byte>();
        CommSpeedMeasuring csm = new CommSpeedMeasuring();
        public CommSpeedMeasuring Csm => csm;
        /// <summary>
        /// Failed attempts for the request now in flight: 1 means one resend has been made. It is
        /// reset on a good reply, when the device is dropped, and by ResetMsg.
        /// </summary>
        int retryCnt = 0;
        public event SendDataEventHandler SendMsgEvent;     //委托：发送消息
        public event DeviceConnectEventHander DeviceConnectEvent;     //委托：slave断开或连接消息
        /// <summary>
        /// Requests not yet sent, in FIFO order; the list also serves as the lock object for the
        /// shared state.
        /// </summary>
        List<Modbus_Transaction> Transactions;    //待发送数据队列
        /// <summary>
        /// Non-null while a request is on the wire awaiting its reply; GetSendMsg dequeues only
        /// when it is null, so at most one request is outstanding.
        /// </summary>
        Modbus_Transaction currTran;              //正发送数据
        Timer timer3d5t;                          //延时
        Timer timerTimeOut;                       //超时 
        /// <summary>
        /// Addresses that have answered with a valid frame; a second failure for an address, or
        /// ResetMsg, removes it.
        /// </summary>
        List<int> deviceConnected = new List<int>();   //当前连接设备清单
        #endregion

        #region 构造函数
        public ModbusRtuAsync()
        {
            Transactions = new List<Modbus_Transaction>();
            timer3d5t = new Timer();
            // RecMsg restarts this timer on every chunk, so a reply that arrives split into pieces
            // is parsed only after 30 ms pass with no new data; AutoReset false makes it fire once
            // per gap.
            timer3d5t.Interval = 30;//UART9600bps->30ms之内没有ACK认为待确认状态结束
            timer3d5t.AutoReset = false;
            timer3d5t.Elapsed += Timer3d5t_Elapsed;

            timerTimeOut = new Timer();
            // Started on each send and stopped by RecMsg at the first byte, so once data starts
            // arriving, the parse path rather than this timer judges the reply.
            timerTimeOut.Interval = 500;
            timerTimeOut.AutoReset = false;
            // Both timers fire on pool threads, so they take the same lock as the callers.
            timerTimeOut.Elapsed += (s, e) => { lock (Transactions) TimerTimeOut_Elapsed(s, e); };
        }
        #endregion

        #region Private Property&Method
        /// <summary>
        /// 设备是否连接
        /// </summary>
        /// <param name="deviceNo"></param>
        /// <returns></returns>
        public bool IsConnected(Byte deviceNo)
        {
            if (deviceConnected.Contains(deviceNo)) return true;
            else return false;
        }
        public bool IsBusy
        {
            get
            {
                // True while a request awaits its reply or any request is still queued.
                if (currTran != null) return true;
                else if (Transactions.Count() > 0) return true;
                else return false;
            }
        }

        #endregion
        #region TimerEvent
        //3d5t延时完成事件
        void Timer3d5t_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (Transactions) ParsePack();//解析数据
        }

        /// <summary>
        /// 响应超时事件
        /// </summary>
        void TimerTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer can fire after a reply or ResetMsg has already cleared currTran; there is
            // nothing to retry then.
            if (currTran == null) return;                     //没有发送就直接返回

            retryCnt++;
            logger.Error($"TIMEOUT 第{retryCnt}次超时");

            // Trace: the first failure raises retryCnt to 1 and resends the same frame; a second
            // failure raises it to 2 and gives up on the device.
            if (retryCnt >= 2)//不重发则未收到响应，断开Slave物理连接
            {
                if (deviceConnected.Contains(currTran.deviceNo))
                {
                    deviceConnected.Remove(currTran.deviceNo);
                    DeviceConnectEvent?.Invoke(this, new DeviceConnectEventArgs { deviceNo = currTran.deviceNo, isConnected = false });
                }
                // Drops the queued requests for the same address as well, so no further 500 ms
                // waits are spent on it; callbacks of the dropped requests are never called.
                Transactions.RemoveAll(t => t.deviceNo == currTran.deviceNo); //从发送清单和当前发送状态栏去除
                currTran = null;
                retryCnt = 0;
                if (Transactions.Count() != 0)
                {
                    byte[] sendBuffer = GetSendMsg();         //发送队列里面的其它项目
                    SendMsgEvent?.Invoke(this, sendBuffer);
                }
            }
            else
            {                                              //MAX_RETRY以内认为发送没有成功，本次发的是下一个发送队列项//插入当前项目重发
                // Putting the request back at the head and clearing currTran lets GetSendMsg pick
                // it up again, which resends the same frame and restarts the timeout.
                Transactions.Insert(0, currTran);
                currTran = null;
                byte[] sendBuffer = GetSendMsg();
                SendMsgEvent?.Invoke(this, sendBuffer);
            }
        }
        #endregion

        #region 数据通迅协议
        //接收响应数据(每次RS485端口收到数据调用)
        //每次Rs485正确收到数据调用一次，没有数据时就不会调用这个方法，因为一般一包数据根据协议是不会拆分的(无论多少个BYTE)
        //但是由于RS485中断方式接收数据也有可能把不同SLAVE的数据分割成几个阶段接收
        public void RecMsg(byte[] recBuf)
        {
            timerTimeOut.Stop();                            //收到数据马上停止超时定时器
            timer3d5t.Stop();

            csm.IncRec(recBuf.Count());
            // Locked because ParsePack clears this buffer on a timer thread.
            lock (Transactions) currPack.AddRange(recBuf);
            if (logger.IsDebugEnabled)
            {
                String txt = ProtocolModbusCommon.ToString_Bytes2Hex(recBuf);
                logger.Debug($"ACK {txt}");
            }

            timer3d5t.Start();                              //超过延时没接收到数据视为帧间隔结束
        }
        //************************************************
        //准备发送数缓冲区(发送第一个项目)
        private byte[] GetSendMsg()
        {
            // Returns null when a request is already in flight or the queue is empty.
            if (currTran == null)
            {
                if (Transactions.Count() == 0) return null;
                currTran = Transactions.First();
                Transactions.RemoveAt(0);
            }
            else
            {
                return null;
            }
            Modbus_Transaction tran = currTran;
            if (logger.IsDebugEnabled)
            {
                String txt = ProtocolModbusCommon.ToString_Bytes2Hex(tran.sendBuf);
                if (tran.desription == null) logger.Debug($"REQ {txt}");
                else logger.Debug($"REQ {tran.desription} {txt}");
            }
            timerTimeOut.Start();                           //发送数据就启动超时监视
            // ToArray hands the caller a copy of the frame.
            return tran.sendBuf.ToArray();
        }
        //************************************************
        //清除所有发送与接收状态为初始化状态
        public void ResetMsg()
        {
            // The queue and the in-flight state are cleared under the lock; the timers are stopped
            // afterwards.
            lock (Transactions)
            {
                Transactions.Clear();
                currTran = null;
                retryCnt = 0;
                currPack.Clear();
            }
            timer3d5t.Stop();
            timerTimeOut.Stop();
            csm.Reset();
            //向所有连接设备发送disconnect消息
            int[] list = deviceConnected.ToArray();
            deviceConnected.Clear();
            foreach (int deviceNo in list)
            {
                DeviceConnectEvent?.Invoke(this, new DeviceConnectEventArgs { deviceNo = deviceNo, isConnected = false });
            }

        }
        //************************************************
        //解析接收到的数据
        private void ParsePack()
        {
            // Bytes that arrive with no request in flight are discarded.
            if (currTran == null)
            {
                currPack.Clear();
            }
            else if (currPack.Count() < 3)
            {                          //小于3byte ADDR CMD ERRCODE
                logger.Error($"ACK 接收数据小于3个byte");
                ErrCnt++;
                currPack.Clear();
                TimerTimeOut_Elapsed(null, null);
            }
            else if (currPack[0] != currTran.deviceNo)
            {                       //数据包的发送方不是该get_SendMsg()发送出去的包ADDR
                logger.Error($"ACK 接收的SLAVE地址{currPack[0]}与发送的{currTran.deviceNo}不一致");
                ErrCnt++;
                currPack.Clear();
                TimerTimeOut_Elapsed(null, null);
            }
            else if (currPack[1] != currTran.func)
            {                        //数据包的发送方不是该CMD发送出去的包
                logger.Error($"ACK 错误码:{currPack[1]:X2} 异常码:{currPack[2]:X2}");
                ErrCnt++;
                currPack.Clear();
                TimerTimeOut_Elapsed(null, null);
            }
            else if (currPack.Count() < currTran.expRecBytes)
            {
                logger.Error($"ACK 数据还没接收完");
                ErrCnt++;
                currPack.Clear();
                TimerTimeOut_Elapsed(null, null);
            }
            else
            {
                // Example: reading 2 registers gives expRecBytes 9 (address, function, byte count,
                // 4 data bytes, 2 CRC bytes); the CRC is computed over the first 7 bytes and
                // compared with the little-endian value at index 7.
                ushort crc1 = ProtocolModbusCommon.CRC16(currPack, 0, currTran.expRecBytes - 2);
                ushort crc2 = ProtocolModbusCommon.ToUInt16_Little_Endian(currPack, currTran.expRecBytes - 2);
                if (crc1 != crc2)
                {
                    logger.Error($"ACK 指令码:{currTran.func:X2} CRC 校验出错 接收:{crc2:X4} 计算:{crc1:X4}");
                    ErrCnt++;
                    currPack.Clear();
                    TimerTimeOut_Elapsed(null, null);
                }
                else
                {//数据检验没问题
                    // Keeps everything between the function byte and the CRC. For 0x03 that is the
                    // byte count plus the data; for 0x06 and 0x10 it is the 4 echoed bytes.
                    // funcData was emptied in ToSendBuf, so it now holds only reply bytes.
                    currTran.funcData.AddRange(currPack.Skip(2).Take(currTran.expRecBytes - 4));
                    csm.IncPack(1);
                    currPack.Clear();
                    // A good reply ends the retries of this request.
                    retryCnt = 0;
                    if (!deviceConnected.Contains(currTran.deviceNo))
                    {
                        deviceConnected.Add(currTran.deviceNo);
                        DeviceConnectEvent?.Invoke(this, new DeviceConnectEventArgs { deviceNo = currTran.deviceNo, isConnected = true });
                    }

                    switch (currTran.func)
                    {
                        case 03:
                            List<UInt16> piList = new List<UInt16>();
                            // Starting at 1 skips the count byte: with 5 payload bytes, i takes
                            // the values 1 and 3, which gives two register values.
                            for (int i = 1; i < currTran.funcData.Count(); i += 2)
                            {       //第0个byte是长度byte
                                piList.Add(ProtocolModbusCommon.ToUInt16_Big_Endian(currTran.funcData, i));   //2连续byte变成10进制short
                            }
                            // parse16FuncPack is called without a null check for 0x03 replies;
                            // other function codes leave retData untouched.
                            currTran.retData = currTran.parse16FuncPack(piList);
                            break;
                    }

                    if (logger.IsDebugEnabled)
                    {
                        if (currTran.retData == null)
                        {
                            logger.Debug("ACK");
                        }
                        else
                        {
                            logger.Debug($"ACK {Newtonsoft.Json.JsonConvert.SerializeObject(currTran.retData)}");
                        }
                    }

                    if (currTran.asyncDelegate != null)
                    {//若有回调委托代表APP需要回传数据给发送者
                        if (Dispatcher != null)
                        {
                            Dispatcher.BeginInvoke(currTran.asyncDelegate, currTran.asyncContext, currTran.retData);
                        }
                        else
                        {
                            currTran.asyncDelegate(currTran.asyncContext, currTran.retData);
                        }
                    }
                    // Must be cleared before calling GetSendMsg, which dequeues only when no
                    // request is in flight.
                    currTran = null;
                    if (Transactions.Count() > 0)
                    {
                        byte[] sendBuffer = GetSendMsg();
                        SendMsgEvent?.Invoke(this, sendBuffer);
                    }
                }
            }
        }

        #endregion

        #region Transaction
        /// <summary>
        /// Sends immediately only when idle; otherwise the request waits until the reply or timeout
        /// path calls GetSendMsg.
        /// </summary>
        public void AddTran(Modbus_Transaction tran)
        {
            // Callers and the timer threads share the queue and currTran under this lock.
            lock (Transactions)
            {
                Transactions.Add(tran);
                if (currTran == null)
                {
                    byte[] sendBuffer = GetSendMsg();
                    SendMsgEvent?.Invoke(this, sendBuffer);
                }
            }
        }

        //0x03 读
        public Modbus_Transaction Do_03(byte deviceNo, int addr, int cnt, String desription, Modbus_Transaction.ParseU16FuncPackHandler parseU16FuncPack, CallBackHandler asyncDelegate, object asyncContext)
        {
            // Builds the frame but does not queue it; the returned transaction has to be passed to
            // AddTran. Example: cnt 10 gives expRecBytes 25.
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x03,
                addr = addr,
                cnt = cnt,
                expRecBytes = cnt * 2 + 5,
                desription = desription,
                parse16FuncPack = parseU16FuncPack,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext,
            };
            //将寄存器的起始地址和个数构成发送命令
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)addr));
            // The frame becomes address, 0x03, start (2 bytes), count (2 bytes) and CRC, 8 bytes
            // in all.
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)cnt));
            ToSendBuf(tran);
            return tran;
        }

        //组成buffer
        private void ToSendBuf(Modbus_Transaction tran)
        {
            // The CRC over address, function and data is appended low byte first, as Modbus RTU
            // requires; funcData is then emptied so that ParsePack can fill it with the reply
            // payload.
            List<byte> buf = tran.sendBuf;
            buf.Add((Byte)tran.deviceNo);
            buf.Add(tran.func);
            buf.AddRange(tran.funcData);
            UInt16 crc = ProtocolModbusCommon.CRC16(buf, 0, buf.Count());
            buf.AddRange(ProtocolModbusCommon.GetBytes_Little_Endian(crc));
            tran.funcData.Clear();
        }
        //0x06 写（单个寄存器）
        //addr=寄存器地址 value=16进制整数
        public Modbus_Transaction Do_06(int deviceNo, int addr, UInt16 value, String desription, CallBackHandler asyncDelegate, object asyncContext)
        {
            // The reply to 0x06 echoes address, function, register, value and CRC, which is 8
            // bytes.
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x06,
                addr = addr,
                expRecBytes = 8,
                desription = desription,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext,
            };
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)addr));
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(value));
            ToSendBuf(tran);
            return tran;
        }
        //0x10写（多个寄存器）
        //addr=寄存器地址 datas=16进制整数列表
        public Modbus_Transaction Do_10(int deviceNo, int addr, IEnumerable<UInt16> datas, String desription, CallBackHandler asyncDelegate, object asyncContext)
        {
            // The reply to 0x10 carries address, function, start, quantity and CRC, which is 8
            // bytes. Example request with 3 values: quantity 3, byte count 6, 15 bytes in total
            // with the CRC.
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x10,
                addr = addr,
                expRecBytes = 8,
                desription = desription,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext,
            };
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)tran.addr));
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((UInt16)datas.Count()));
            tran.funcData.Add((byte)(datas.Count() * 2));
            for (int i = 0; i < datas.Count(); i++)
                tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(datas.ElementAt(i)));
            ToSendBuf(tran);
            return tran;
        }
        #endregion

    }
}
