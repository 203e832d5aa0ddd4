/*
 * Runs Modbus ASCII request/reply transactions over a byte transport, one at a time. Do_03, Do_04,
 * Do_06 and Do_10 build a transaction with a ready frame, AddTran queues it, and GetSendMsg hands
 * the frame out through SendMsgEvent. Incoming bytes arrive through RecMsg and are gathered until
 * ParsePack accepts or rejects a frame. An accepted frame goes to ParseReply, which decodes the
 * payload, posts the transaction's callback and sends the next queued frame. A 0.2 second timer
 * and RetrySendMsg resend on a timeout or a bad reply. The queue, the in-flight transaction and
 * the partial reply are guarded by a lock on Transactions, and events are posted to the
 * constructing thread's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace GeneralGommunication
{
    public class ModbusAsciiAsync : IModbusAsciiAsync, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public event SendDataEventHandler SendMsgEvent;
        public event DeviceConnectEventHander DeviceConnectEvent;

        /// <summary>
        /// Bytes of the current reply gathered across RecMsg calls. Cleared once a frame is
        /// accepted or rejected, before a resend and on ResetMsg.
        /// </summary>
        List<byte> currPack = new List<byte>();
        /// <summary>
        /// Incremented by every logged receive error and by every retry or give-up; ResetMsg does
        /// not clear it.
        /// </summary>
        public int ErrCnt { get; protected set; }

        /// <summary>
        /// Pending transactions in send order, and also the lock object for currTran and currPack.
        /// A resend goes back in at index 0, so it goes ahead of newer requests.
        /// </summary>
        List<Modbus_Transaction> Transactions;
        /// <summary>
        /// The transaction whose frame is on the wire, or null when idle. While it is set,
        /// GetSendMsg returns nothing, so at most one request is outstanding.
        /// </summary>
        Modbus_Transaction currTran;  //当前事务

        /// <summary>
        /// Counts received bytes and accepted frames; ResetMsg resets it.
        /// </summary>
        CommSpeedMeasuring csm = new CommSpeedMeasuring();
        public CommSpeedMeasuring Csm { get { return csm; } }

        // timer
        System.Windows.Threading.DispatcherTimer timerTimeOut;
        /// <summary>
        /// Failed attempts of the current transaction. It is reset to 0 on an accepted reply, on
        /// giving up and on ResetMsg.
        /// </summary>
        int retryCnt = 0;
        /// <summary>
        /// Dispatcher of the thread that built this object, taken from the timer. Events and
        /// callbacks are posted to it, so handlers run on that thread.
        /// </summary>
        System.Windows.Threading.Dispatcher dispatcher;

        /// <summary>
        /// A device enters on its first accepted reply, which raises a connected event. It leaves
        /// when retries give up or on ResetMsg, which raises a disconnected event. This list is
        /// read and changed outside the lock.
        /// </summary>
        List<int> deviceConnected = new List<int>();  //记录哪几个设备真正有通讯上, 在线 


        public ModbusAsciiAsync()
        {
            Transactions = new List<Modbus_Transaction>();

            timerTimeOut = new System.Windows.Threading.DispatcherTimer();
            // Reply timeout per attempt. RecMsg restarts it after each incomplete chunk, so the
            // window counts from the last bytes received, not from the send.
            timerTimeOut.Interval = TimeSpan.FromSeconds(0.2);
            timerTimeOut.Tick += TimerTimeOut_Tick;

            dispatcher = timerTimeOut.Dispatcher;
        }

        #region 对上接口
        /// <summary>
        /// 是否忙
        /// </summary>
        public bool IsBusy()
        {
            // Busy while a transaction is in flight or any is queued; holding the lock keeps the
            // two checks consistent with each other.
            lock (Transactions)
            {
                //当前事务不为null
                if (currTran != null) return true;
                //Transactions 中有没有
                if (Transactions.Count() > 0) return true;

                return false;
            }
        }

        /// <summary>
        /// Matches on both device number and description, so the same description queued for
        /// another device does not count.
        /// </summary>
        public bool Contain(int deviceNo, string desription)
        {
            lock (Transactions)
            {
                if (currTran != null)
                {
                    if (currTran.deviceNo == deviceNo && currTran.desription == desription) return true;
                }

                if (Transactions.Count() > 0)
                {
                    return Transactions.Any(t => t.deviceNo == deviceNo && t.desription == desription);
                }

                return false;
            }
        }
        #endregion

        /// <summary>
        /// 重试计时 ,在发送时开启
        /// </summary>
        private void TimerTimeOut_Tick(object sender, EventArgs e)
        {
            // Stopping first makes it fire once per attempt; the resend path starts it again
            // inside GetSendMsg.
            timerTimeOut.Stop();

            RetrySendMsg();
        }



        public bool IsConnected(byte deviceNo)
        {
            // True only from a device's first accepted reply until RetrySendMsg gives up on it or
            // ResetMsg runs.
            if (deviceConnected.Contains(deviceNo)) return true;
            else return false;
        }

        /// <summary>
        /// Handles a timeout or a rejected reply for currTran. Flags set inside the lock decide
        /// which event and send happen after the lock is released.
        /// </summary>
        private void RetrySendMsg()
        {
            bool isSendMsg = false;
            bool isConnectedErr = false;
            int deviceNo = 0;
            lock (Transactions)
            {
                if (currTran == null) return;

                // Part of a reply that timed out must not prefix the answer to the resend.
                currPack.Clear();
                retryCnt++;
                // Worked count: the first failure makes retryCnt 1 and requeues, the second makes
                // it 2 and requeues, and the third reaches 3 and gives up, so a request is sent
                // three times in all.
                if (retryCnt >= 3)
                {
                    AckErrNoRec($"第{retryCnt}次重试失败 放弃");

                    #region 判断是否之前收到过回复,后来不回复了 , 如果之前收到过, 抛出断连消息
                    if (deviceConnected.Contains(currTran.deviceNo))
                    {
                        deviceConnected.Remove(currTran.deviceNo);
                        isConnectedErr = true;
                        deviceNo = currTran.deviceNo;
                    }
                    #endregion

                    // Drops every queued transaction for the same device, not only this one, so
                    // none of that device's later requests are sent. Requests to other devices
                    // stay queued.
                    Transactions.RemoveAll(t => t.deviceNo == currTran.deviceNo);
                    currTran = null;

                    retryCnt = 0;

                    // Sends on only when something is left, since GetSendMsg returns null on an
                    // empty queue.
                    if (Transactions.Count() != 0)
                    {
                        isSendMsg = true;
                    }
                }
                else
                {
                    AckErrNoRec($"第{retryCnt + 1}次重试");
                    // Putting the transaction back at the front and clearing currTran lets
                    // GetSendMsg take it again and resend its stored sendBuf unchanged.
                    Transactions.Insert(0, currTran);
                    currTran = null;
                    isSendMsg = true;
                }
            }

            // Raised after the lock is released, like the send below.
            if (isConnectedErr)
            {
                TriggerDeviceConnectEvent(new DeviceConnectEventArgs()
                {
                    deviceNo = deviceNo,
                    isConnected = false,
                    errMsg = "无回复"
                });
            }

            #region 发送下一条消息
            if (isSendMsg)
            {
                byte[] buf = GetSendMsg();
                TriggerSendMsgEvent(buf);
            }
            #endregion
        }

        private void TriggerDeviceConnectEvent(DeviceConnectEventArgs e)
        {
            // Queues the event on the dispatcher and returns without waiting for handlers.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, DeviceConnectEvent, this, e);
        }

        /// <summary>
        /// 回调必须放在主线程上
        /// </summary>
        private void TriggerSendMsgEvent(byte[] data)
        {
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, SendMsgEvent, this, data);
        }


        //最好放在主线程中
        private void TriggerCurrTranAsyncDelegate()
        {
            // The arguments are read at this call, so ParseReply setting currTran to null right
            // after does not change what the callback receives.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, currTran.asyncDelegate, currTran.asyncContext, currTran.retData);
        }

        /// <summary>
        /// IModbusAsync接口, 用于通讯接收数据
        /// </summary>
        public void RecMsg(byte[] recBuf)
        {
            // The timeout is stopped while the new bytes are examined. It starts again below only
            // if the frame is still incomplete.
            timerTimeOut.Stop();

            // Counts every received byte, including bytes dropped when nothing is in flight.
            csm.IncRec(recBuf.Count());

            bool isRecPackOK = false;

            #region 添加数据
            bool isError = false;
            lock (Transactions)
            {
                // Bytes arriving with no transaction in flight are discarded, and the timer stays
                // stopped.
                if (currTran == null)
                {
                    //提供数据, 却找不到对应项
                    return;
                }

                if (currTran.EnableLog)
                {
                    AckDebug_Rec(recBuf);
                }

                // Only the newly appended positions are checked, because earlier ones were scanned
                // by previous calls. The scan stops at the first decision, so any later bytes in
                // this chunk are lost with the cleared buffer.
                int basedIndex = currPack.Count();
                currPack.AddRange(recBuf);

                for (int i = 0; i < recBuf.Count(); i++)
                {
                    if (ParsePack(basedIndex + i, out isError))
                    {
                        currPack.Clear();
                        isRecPackOK = true;

                        break;
                    }
                }
            }
            #endregion

            #region 解析接收报文 以及发送下一条指令
            //需要解析报文
            if (isRecPackOK)
            {
                // A rejected frame counts as a failed attempt and takes the same retry path as a
                // timeout.
                if (isError)
                {
                    RetrySendMsg();
                }
                else
                {
                    retryCnt = 0;

                    #region 解析报文 及 数据返回
                    ParseReply();

                    #endregion
                }
            }
            else
            {
                //重新开启超时定时器
                timerTimeOut.Start();
            }
            #endregion
        }

        /// <summary>
        /// 从队列中获取, 发送下一笔报文
        /// </summary>
        byte[] GetSendMsg()
        {
            // Stopped before picking; it is started again only when a frame is actually returned.
            timerTimeOut.Stop();

            lock (Transactions)
            {
                // Returns null if a transaction is already in flight or the queue is empty;
                // otherwise the head of the queue becomes currTran.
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

                if (currTran.EnableLog)
                {
                    ReqDebug();
                }

                //发送报文
                timerTimeOut.Start();

                // ToArray gives the caller a new array, so the stored frame used for resends
                // cannot be altered through it.
                return currTran.sendBuf.ToArray();
            }
        }

        /// <summary>
        /// Abandons all work. Queued and in-flight transactions are dropped without their
        /// callbacks, and every device marked connected gets a disconnected event.
        /// </summary>
        public void ResetMsg()
        {
            lock (Transactions)
            {
                Transactions.Clear();
                currTran = null;
                currPack.Clear();
            }

            retryCnt = 0;

            timerTimeOut.Stop();



            csm.Reset();

            // The snapshot lets the list be emptied first and the events raised from the copy.
            var keys = deviceConnected.ToArray();
            deviceConnected.Clear();
            foreach (var key in keys)
            {
                TriggerDeviceConnectEvent(new DeviceConnectEventArgs()
                {
                    deviceNo = key,
                    isConnected = false,
                    errMsg = "链路断开"
                });
            }

        }



        #region debug 显示
        void ReqDebug()
        {
            if (logger.IsDebugEnabled)
            {
                string debugMsg = ProtocolModbusCommon.ToString_Bytes2Hex(currTran.sendBuf);
                string debugMsg2 = ProtocolModbusCommon.ToString_Bytes2Ascii(currTran.sendBuf);
                logger.Debug($"REQ {currTran.deviceNo:00} {currTran.desription} | {debugMsg}| {debugMsg2}");
            }
        }
        void AckDebug_Rec(IEnumerable<byte> recBuf)
        {
            if (logger.IsDebugEnabled)
            {
                string debugMsg = ProtocolModbusCommon.ToString_Bytes2Hex(recBuf);
                string debugMsg2 = ProtocolModbusCommon.ToString_Bytes2Ascii(recBuf);
                logger.Debug($"rec {currTran.deviceNo:00} {currTran.desription} | {debugMsg}| {debugMsg2}");
            }
        }
        /// <summary>
        /// Logs a failure without frame bytes and counts it in ErrCnt; currTran must be set.
        /// </summary>
        void AckErrNoRec(string errMsg)
        {
            if (logger.IsErrorEnabled)
            {
                logger.Error($"ACK {currTran.deviceNo:00} {currTran.desription} {errMsg}");
            }
            ErrCnt++;
        }
        /// <summary>
        /// Called from ParsePack before currPack is cleared, so the rejected bytes appear in the
        /// log.
        /// </summary>
        void AckErr(string errMsg)
        {
            if (logger.IsErrorEnabled)
            {
                string debugMsg = ProtocolModbusCommon.ToString_Bytes2Hex(currPack);
                string debugMsg2 = ProtocolModbusCommon.ToString_Bytes2Ascii(currPack);
                logger.Error($"ACK {currTran.deviceNo:00} {currTran.desription} {errMsg} | {debugMsg}| {debugMsg2}");
            }
            ErrCnt++;
        }
        /// <summary>
        /// Logs the reply payload collected in funcData.
        /// </summary>
        void AckDebug(string debugMsg)
        {
            if (logger.IsDebugEnabled)
            {
                string debugMsg2 = ProtocolModbusCommon.ToString_Bytes2Hex(currTran.funcData);
                logger.Debug($"ACK {currTran.deviceNo:00} {currTran.desription} {debugMsg} | {debugMsg2}");
            }
        }
        #endregion

        #region 解析
        /// <summary>
        /// Checks the byte at index in currPack. It returns false to keep waiting, or true once the
        /// frame is decided, with isError marking a rejection. For an accepted frame the payload is
        /// appended to currTran.funcData.
        /// </summary>
        bool ParsePack(int index, out bool isError)
        {
            isError = false;
            // The first byte must be ':' (0x3a); anything else rejects at once.
            if (index == 0)
            {
                if (currPack[index] != 0x3a)
                {
                    AckErr("包头错");
                    isError = true;
                    return true;
                }
            }
            else
            {
                // A line feed (0x0a) ends a frame only when it follows a carriage return (0x0d).
                if (currPack[index] == 0x0a)
                {
                    if (currPack[index - 1] != 0x0d)
                    {
                        AckErr("包尾错");
                        isError = true;
                        return true;
                    }
                    int size = index + 1;
                    // size counts every byte from ':' through the line feed; frames under 10 bytes
                    // are rejected.
                    if (size < 10)
                    {
                        AckErr("字节数太少");
                        isError = true;
                        return true;
                    }
                    var deviceNo = ProtocolModbusCommon.Ascii2Hex(currPack, 1);
                    if (deviceNo == null)
                    {
                        AckErr("地址错");
                        isError = true;
                        return true;
                    }
                    // A reply from another device number is rejected like a bad frame, but without
                    // a log entry.
                    if (deviceNo != currTran.deviceNo)
                    {
                        isError = true;
                        return true;
                    }
                    // Converts the hex characters between ':' and CR LF (size - 3 of them) into
                    // bytes: address, function, data, then the LRC last.
                    byte[] buf = ProtocolModbusCommon.Ascii2Hex(currPack, 1, size - 3);
                    if (buf == null)
                    {
                        AckErr("不能翻译为 ASCII");
                        isError = true;
                        return true;
                    }
                    // The LRC is computed over every byte except the last and compared with that
                    // last byte.
                    byte lrc8_cal = ProtocolModbusCommon.LRC8(buf, 0, buf.Count() - 1);
                    byte lrc8_rec = buf[buf.Count() - 1];
                    if (lrc8_cal != lrc8_rec)
                    {
                        AckErr($"LRC 校验出错 接收:{lrc8_rec:X4} 计算:{lrc8_cal:X2}");
                        isError = true;
                        return true;
                    }
                    // A function code that differs from the request is logged with the following
                    // byte as the exception code.
                    if (buf[1] != currTran.func)
                    {
                        AckErr($"错误码:{buf[1]:X2} 异常码:{buf[2]:X2}");
                        isError = true;
                        return true;
                    }
                    // Keeps the bytes after address and function, minus the LRC. Example: bytes 01
                    // 03 04 00 0A 01 00 LRC give funcData 04 00 0A 01 00.
                    currTran.funcData.AddRange(buf.Skip(2).Take(buf.Count() - 3));
                    csm.IncPack(1);
                    return true;
                }
                else if (currPack[index - 1] == 0x0d)
                {
                    AckErr("包尾错");
                    isError = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs after an accepted frame, outside the RecMsg lock. It marks the device connected,
        /// decodes funcData into retData by function code, posts the callback and then sends the
        /// next queued frame.
        /// </summary>
        void ParseReply()
        {
            int deviceNo;
            lock (Transactions)
            {
                deviceNo = currTran.deviceNo;
            }
            if (!deviceConnected.Contains(deviceNo))
            {
                deviceConnected.Add(deviceNo);
                TriggerDeviceConnectEvent(new DeviceConnectEventArgs()
                {
                    deviceNo = deviceNo,
                    isConnected = true
                });
            }

            bool isAddTransaction = false;
            lock (Transactions)
            {
                switch (currTran.func)
                {
                    case 3:
                    case 4:
                        {
                            List<ushort> datas = new List<ushort>();
                            // For functions 3 and 4, funcData starts with the byte count, so
                            // registers are read as big-endian pairs from index 1. Example: 04 00
                            // 0A 01 00 yields 10 and 256.
                            for (int i = 1; i < currTran.funcData.Count();)
                            {
                                datas.Add(ProtocolModbusCommon.ToUInt16_Big_Endian(currTran.funcData, i));
                                i += 2;
                            }
                            // The transaction's own parser turns the raw register values into the
                            // object handed to the callback.
                            currTran.retData = currTran.parse16FuncPack(datas);
                            if (currTran.EnableLog)
                            {
                                if (currTran.retData != null)
                                {
                                    var debugMsg = Newtonsoft.Json.JsonConvert.SerializeObject(currTran.retData);
                                    AckDebug(debugMsg);
                                }
                            }
                        }
                        break;
                    // Write replies leave retData as it was; only the callback is posted.
                    case 6:
                        if (currTran.EnableLog)
                        {
                            AckDebug("OK");
                        }
                        break;
                    case 16:
                        if (currTran.EnableLog)
                        {
                            AckDebug("OK");
                        }
                        break;
                    default:
                        // Other function codes hand back the raw payload bytes.
                        currTran.retData = currTran.funcData;
                        if (currTran.EnableLog)
                        {
                            AckDebug("OK");
                        }
                        break;
                }
            }

            //当前事务对应异步函数指针
            if (currTran.asyncDelegate != null)
            {
                TriggerCurrTranAsyncDelegate();
            }

            isAddTransaction = false;
            lock (Transactions)
            {
                // Clearing currTran here is what lets GetSendMsg take the next queued transaction.
                currTran = null;
                if (Transactions.Count() > 0)
                {
                    isAddTransaction = true;
                }
            }
            if (isAddTransaction)
            {
                byte[] buf = GetSendMsg();
                TriggerSendMsgEvent(buf);
            }
        }
        #endregion

        #region 事务
        /// <summary>
        /// Appends to the end of the queue. With nothing in flight the frame is sent at once;
        /// otherwise it goes after the current transaction succeeds or is given up.
        /// </summary>
        public void AddTran(Modbus_Transaction tran)
        {
            bool isAddTransaction = false;
            lock (Transactions)
            {
                Transactions.Add(tran);
                if (currTran == null)
                {
                    isAddTransaction = true;
                }
            }
            if (isAddTransaction)
            {
                byte[] buf = GetSendMsg();
                TriggerSendMsgEvent(buf);
            }
        }

        public Modbus_Transaction Do_03(int deviceNo, int addr, int cnt, string desription, Modbus_Transaction.ParseU16FuncPackHandler parseU16FuncPack, CallBackHandler asyncDelegate, object asyncContext)
        {
            // Expected reply length in characters. The reply holds cnt * 2 data bytes plus
            // address, function, byte count and LRC, doubled for hex, plus ':' and CR LF. For cnt
            // = 2: (4 + 4) * 2 + 3 = 19.
            int expRecBytes = (cnt * 2 + 4) * 2 + 3;
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x3,
                addr = addr,
                cnt = cnt,
                expRecBytes = expRecBytes,
                desription = desription,
                parse16FuncPack = parseU16FuncPack,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext
            };
            // The request payload is the start address, then the register count, each as a
            // big-endian 16-bit value.
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)cnt));
            ToSendBuf(tran);
            return tran;
        }

        /// <summary>
        /// Same frame layout and expected length as Do_03, with function 4.
        /// </summary>
        public Modbus_Transaction Do_04(int deviceNo, int addr, int cnt, string desription, Modbus_Transaction.ParseU16FuncPackHandler parseU16FuncPack, CallBackHandler asyncDelegate, object asyncContext)
        {
            int expRecBytes = (cnt * 2 + 4) * 2 + 3;
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x4,
                addr = addr,
                cnt = cnt,
                expRecBytes = expRecBytes,
                desription = desription,
                parse16FuncPack = parseU16FuncPack,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext
            };
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)cnt));
            ToSendBuf(tran);
            return tran;
        }

        /// <summary>
        /// Computes the LRC over address, function and payload and appends it. All of these bytes
        /// become hex characters, framed by ':' and CR LF.
        /// </summary>
        public void ToSendBuf(Modbus_Transaction tran)
        {
            List<byte> tmp = new List<byte>();
            tmp.Add((byte)tran.deviceNo);
            tmp.Add(tran.func);
            tmp.AddRange(tran.funcData);
            byte lrc8 = ProtocolModbusCommon.LRC8(tmp, 0, tmp.Count());
            tmp.Add(lrc8);
            // Emptied because ParsePack later appends the reply payload into this same list.
            tran.funcData.Clear();
            byte[] buf = ProtocolModbusCommon.HexToAscii(tmp);
            tran.sendBuf.Add(0x3a);
            tran.sendBuf.AddRange(buf);
            tran.sendBuf.Add(0x0d);
            tran.sendBuf.Add(0x0a);
        }

        public Modbus_Transaction Do_06(int deviceNo, int addr, ushort value, string desription, CallBackHandler asyncDelegate, object asyncContext)
        {
            // The echo reply holds address, function, register address, value and LRC, 7 bytes,
            // giving 7 * 2 + 3 = 17 characters.
            int expRecBytes = 17;
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x6,
                addr = addr,
                expRecBytes = expRecBytes,
                desription = desription,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext
            };
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)addr));
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(value));
            ToSendBuf(tran);
            return tran;
        }

        /// <summary>
        /// The payload is the start address, the register count, the byte count (twice the register
        /// count, cast to a byte) and then each value big-endian.
        /// </summary>
        public Modbus_Transaction Do_10(int deviceNo, int addr, IEnumerable<ushort> datas, string desription, CallBackHandler asyncDelegate, object asyncContext)
        {
            int expRecBytes = 17;
            Modbus_Transaction tran = new Modbus_Transaction()
            {
                deviceNo = deviceNo,
                func = 0x10,
                addr = addr,
                expRecBytes = expRecBytes,
                desription = desription,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext
            };
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)tran.addr));
            tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian((ushort)datas.Count()));
            tran.funcData.Add((byte)(datas.Count() * 2));
            for (int i = 0; i < datas.Count(); i++)
            {
                tran.funcData.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(datas.ElementAt(i)));
            }
            ToSendBuf(tran);
            return tran;
        }
        #endregion
    }
}
