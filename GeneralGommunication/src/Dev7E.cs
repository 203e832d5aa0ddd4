/*
 * Runs the client side of a request/response link over 0x7E-delimited frames, with at most one
 * transaction in flight. Requests queued by AddTran, or grouped into one batch by BuildMultiTrans,
 * wait in a list. GetSendMsg moves the head into currTran, frames it, starts the response
 * stopwatch, and the bytes leave through SendMsgEvent. RecMsg splits incoming bytes into frames,
 * and ParsePack decodes and CRC-checks each one before handing it to the subclass's
 * ParsePackAfterCheckCRC8. ParseFuncPack matches a decoded response to currTran, runs callbacks
 * and sends the next queued request. A half-second timer resends unanswered requests and gives up
 * on the third expiry.
 */
using Newtonsoft.Json;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GeneralGommunication
{
    [AddINotifyPropertyChangedInterface]
    /// <summary>
    /// 主机的客户端的 PC 上的通信对象
    /// </summary>
    public abstract class Dev7E : IDev7E
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Incremented for each frame rejected for a one-byte decoded payload, a CRC mismatch or a
        /// response that fails to match; nothing in this class resets it.
        /// </summary>
        public int ErrCnt { get; protected set; } = 0;
        /// <summary>
        /// Set true by the first frame that passes its CRC and false by ResetMsg. While it is
        /// false, the timeout timer does nothing, so no resend or timeout happens before a valid
        /// frame has arrived.
        /// </summary>
        public bool IsConnected { get; private set; } = false;

   
        public CommSpeedMeasuring Csm
        {
            get { return csm; }
        }     


        /// <summary>
        /// Carries the framed bytes to be written out. It is raised on a first send, on each resend
        /// and when a finished response lets the next queued request go.
        /// </summary>
        public event SendDataEventHandler SendMsgEvent;
        /// <summary>
        /// Raised after ResetMsg once a request has gone unanswered through three expiries.
        /// </summary>
        public event TimeOutEventHandler TimeOutEvent;

        public NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// FIFO of requests not yet sent, holding single transactions and whole batches alike;
        /// GetSendMsg takes from the front.
        /// </summary>
        List<COMMREQ_TransactionBase> Transactions;
        /// <summary>
        /// The request in flight. While it is non-null, new requests only queue. It returns to null
        /// when its response completes or when ResetMsg runs.
        /// </summary>
        protected COMMREQ_TransactionBase currTran = null;

        System.Windows.Threading.Dispatcher dispatcher;

        /// <summary>
        /// Bytes of the frame being assembled. They are kept between RecMsg calls because a frame
        /// can arrive split across several buffers.
        /// </summary>
        List<byte> currPack = new List<byte>();

        public Dev7E()
        {
            Transactions = new List<COMMREQ_TransactionBase>();

            // 设定超时定时器
            stopwatch_timeOut = new Stopwatch();
            // A DispatcherTimer raises Tick through the dispatcher of the thread that creates this
            // object, so that thread needs a running dispatcher for timeouts to fire.
            timerTimeOut = new System.Windows.Threading.DispatcherTimer();
            timerTimeOut.Interval = TimeSpan.FromSeconds(0.5);
            timerTimeOut.Tick += TimerTimeOut_Tick;
            timerTimeOut.Start();

        }

        private void TimerTimeOut_Tick(object sender, EventArgs e)
        {
            // 如果未连接，则忽略
            if (!IsConnected)
                return;

            // 当前交易为 NULL ，表示发送准备的数据尚未准备
            if (currTran == null)
                return;

            // 当前交易没启动过定时器，表示无超时
            if (!stopwatch_timeOut.IsRunning)
                return;

            // 当前交易启动过了定时器，但是时间小于 1，则忽略定时器
            if (stopwatch_timeOut.Elapsed < TimeSpan.FromSeconds(1))
                return;


            // Worked count: a newly taken request has retryCnt 0. The first two expiries raise it
            // to 1 and 2, each with a resend, and the third reaches 3 and ends it. A request is
            // therefore sent three times, about a second apart, checked every half second.
            retryCnt++;

            // 如果不是发送，需要停止监控响应超时，如果进行了重发，定时器则重新启动
            stopwatch_timeOut.Stop();

            // 需要记录一下重发次数，如果达到了上限，则发生通信超时
            if (retryCnt >= 3)
            {
                // ResetMsg empties the whole queue, not just this request, and none of the dropped
                // transactions' callbacks are invoked.
                ResetMsg();
                TimeOutEvent?.Invoke(this);
            }
            else
            {
                // Because the stopwatch was just stopped, GetSendMsg rebuilds the frame of the
                // same currTran and restarts the stopwatch. For a batch, only the sub-requests
                // still unanswered go out again.
                byte[] sendMsg = GetSendMsg();
                this.SendMsgEvent?.Invoke(this, sendMsg);
            }

        }

        /// <summary>
        /// 超时定时器，
        /// 当向设备发送命令时，启动它，
        /// 当受到下位机信息时，重置他，
        /// 当定时器触发时，检查是否是超时了
        /// </summary>
        System.Windows.Threading.DispatcherTimer timerTimeOut;
        Stopwatch stopwatch_timeOut;
        int retryCnt = 0;

        CommSpeedMeasuring csm = new CommSpeedMeasuring();

        /// <summary>
        /// 添加一个交易到队列
        /// </summary>
        /// <param name="tran"></param>
        protected void AddTran(COMMREQ_Transaction tran)
        {
            // While a BuildMultiTrans action runs, requests join the pending batch, and nothing is
            // queued or sent until the batch is complete.
            if (this.transactionMulti != null)
            {
                this.transactionMulti.transactions.Add(tran);
            }
            else
            {
                // 将交易放入到队列
                Transactions.Add(tran);

                // Only when nothing is in flight does the new head go out now; otherwise the
                // completion of the current response sends it.
                if (currTran == null)
                {
                    byte[] sendMsg = GetSendMsg();
                    this.SendMsgEvent?.Invoke(this, sendMsg);
                }
            }

        }

        COMMREQ_TransactionMulti transactionMulti = null;
        private void BuildMultiTransAsync()
        {
            // A BuildMultiTrans called inside another one's action throws here. The exception then
            // passes through the outer action, whose catch drops the outer batch as well.
            if (transactionMulti != null)
            {
                throw new Exception("已经是 BuildMultiTrans, 不能再次执行, 必须调用 AddMultiTrans");
            }


            transactionMulti = new COMMREQ_TransactionMulti();

        }

        /// <summary>
        /// 创建批交易
        /// <code> 
        /// dev7EServer.BuildMultiTrans(() =>
        /// {
        ///        Vehicle_ReadDataArea_Request(3000, 300);
        ///        Vehicle_ReadDataArea_Request(3300, 300);
        /// }); 
        /// </code>
        /// </summary>
        /// <param name="action"></param>
        public void BuildMultiTrans(Action action)
        {
            BuildMultiTrans(action, null, null);
        }

        /// <summary>
        /// The action runs synchronously and every AddTran made inside it joins the batch; if it
        /// adds none, AddMultiTransAsync throws. A batch that throws is dropped, so later requests
        /// are sent as usual.
        /// </summary>
        public void BuildMultiTrans(Action action, CallBackHandler asyncDelegate, object asyncContext)
        {
            BuildMultiTransAsync();
            try
            {
                action();
            }
            catch
            {
                transactionMulti = null;
                throw;
            }
            AddMultiTransAsync(asyncDelegate, asyncContext);
        }

        private void AddMultiTransAsync(CallBackHandler asyncDelegate, object asyncContext)
        {
            // An empty batch is cleared before throwing, so a later BuildMultiTrans can start.
            if (transactionMulti.transactions.Count == 0)
            {
                transactionMulti = null;
                throw new Exception("MultiTrans 为空");
            }
            transactionMulti.asyncDelegate = asyncDelegate;
            transactionMulti.asyncContext = asyncContext;
            // The whole batch takes a single queue slot and later becomes currTran as one unit.
            Transactions.Add(transactionMulti);
            transactionMulti = null;

            if (currTran == null)
            {
                byte[] sendMsg = GetSendMsg();
                this.SendMsgEvent?.Invoke(this, sendMsg);
            }
        }

        /// <summary>
        /// 获取一个准备发送的数据包
        /// </summary>
        /// <returns></returns>
        public byte[] GetSendMsg()
        {
            // Returns null when the queue is empty, or when a current request is still within its
            // response window.
            if (currTran == null)
            {
                // 从发送队列中获取一个交易数据
                if (Transactions.Count == 0)
                    return null;

                // 获取新的交易数据
                currTran = Transactions.First();
                // A newly taken request starts with no retries, while resends of the same request
                // keep the count.
                retryCnt = 0;
                // 从队列中移除
                Transactions.RemoveAt(0);
            }
            else
            {
                // 如果监控时间还没有到，则退出
                if (stopwatch_timeOut.IsRunning)
                    return null;

            }

            // Anything that is not a single COMMREQ_Transaction is handled as a batch below.
            if (currTran is COMMREQ_Transaction)
            {
                var tran = currTran as COMMREQ_Transaction;

                // 拼合数据
                COMMREQ commReq = tran.commReq;
                List<byte> datas = new List<byte>();
                datas.AddRange(commReq.Prefix);
                if (tran.datas != null)
                    datas.AddRange(tran.datas);

                // GetSendPack appends the CRC to the list it is given, so a fresh datas list is
                // built on every call, including resends.
                List<byte> sendPack = GetSendPack(datas);

                if (tran.datasObj == null)
                    logger.Debug("REQ " + commReq.PrefixString + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(sendPack));
                else
                    logger.Debug("REQ " + commReq.PrefixString + " " + JsonConvert.SerializeObject(tran.datasObj) + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(sendPack));

                // 设定监控时间
                stopwatch_timeOut.Restart();

                return sendPack.ToArray();
            }
            else
            {
                // Frames of all sub-requests are joined into one buffer, each with its own CRC and
                // closing 0x7E, so the receiver splits them as separate frames.
                List<byte> packs = new List<byte>();

                COMMREQ_TransactionMulti multi = currTran as COMMREQ_TransactionMulti;

                // On a resend, sub-requests already answered are left out.
                var waitennedRespones = multi.transactions.FindAll(t => !t.hasRet);
                // Normally unreachable, because the last answer of a batch clears currTran before
                // another send.
                if (waitennedRespones.Count == 0)
                    throw new Exception("没有 [没接收到数据的交易]，程序写错");

                foreach (var tran in waitennedRespones)
                {
                    // 拼合数据
                    COMMREQ commReq = tran.commReq;
                    List<byte> datas = new List<byte>();
                    datas.AddRange(commReq.Prefix);
                    if (tran.datas != null)
                        datas.AddRange(tran.datas);

                    List<byte> sendPack = GetSendPack(datas);

                    packs.AddRange(sendPack);

                    if (tran.datasObj == null)
                        logger.Debug("REQ multi " + commReq.PrefixString + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(sendPack));
                    else
                        logger.Debug("REQ multi " + commReq.PrefixString + " " + JsonConvert.SerializeObject(tran.datasObj) + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(sendPack));
                }



                // 设定监控时间
                stopwatch_timeOut.Restart();
                return packs.ToArray();
            }
        }

        /// <summary>
        /// 重置通信
        /// </summary>
        public void ResetMsg()
        {
            // Returns the client to idle. The in-flight request and every queued one are dropped
            // without callbacks, the speed counters are cleared, and IsConnected becomes false,
            // which silences the timeout timer until a valid frame arrives again.
            currTran = null;
            stopwatch_timeOut.Stop();
            csm.Reset();
            IsConnected = false;
            Transactions.Clear();
        }

        /// <summary>
        ///  尝试提取主机发送来的数据包
        /// </summary>
        /// <param name="recBuf"></param>
        public void RecMsg(byte[] recBuf)
        {
            // Counts raw bytes, before any framing, for the speed measurement.
            csm.IncRec(recBuf.Count());

            // 通过 PDU 进行分割帧
            var packs = new List<byte[]>();
            // The lock covers only the partial frame; parsing runs after it is released, so
            // response callbacks run outside the lock.
            lock (currPack)
            {
                for (int i = 0; i < recBuf.Count(); i++)
                {
                    // Each 0x7E closes the frame gathered so far and is then added as the first
                    // byte of the next one, so every frame after the first starts with 0x7E.
                    // Example: bytes 7E 7E yield a frame of just [7E], which ParsePack drops.
                    if (recBuf[i] == 0x7E)
                    {
                        if (currPack.Count > 0)
                        {
                            var pack = currPack.ToArray();
                            packs.Add(pack);
                            currPack.Clear();

                            csm.IncPack(1);
                        }
                    }


                    currPack.Add(recBuf[i]);
                }
            }

            for (int i = 0; i < packs.Count; i++)
            {
                ParsePack(packs[i]);
            }
        }

        /// <summary>
        /// 数据包解释：解释数据包到发送请求
        /// </summary>
        /// <param name="pack"></param>
        void ParsePack(byte[] pack)
        {
            // A one-byte pack, such as a lone delimiter between two adjacent 0x7E bytes, is
            // skipped without counting an error.
            if (pack.Count() == 1)
            {
                return;
            }


            // 先从 PDU 获得原始数据    
            List<byte> recDatas;
            // A pack that fails to decode is dropped without counting an error.
            if (!Protocol7ECommon.Pdu2Data(pack, out recDatas))
            {
                return;
            }
            pack = recDatas.ToArray();
            if (pack.Count() == 1)
            {
                this.ErrCnt++;
                return;
            }

            // Check sum
            byte crcCal = Misc.CRC.CRC8(pack, 0, pack.Count() - 1);
            // The last byte must be the CRC8 of every byte before it, matching what GetSendPack
            // appends.
            if (pack.Last() != crcCal)
            {
                this.ErrCnt++;
                return;
            }


            // Any frame with a good CRC marks the link as connected, even one that does not match
            // the current request.
            this.IsConnected = true;


            ParsePackAfterCheckCRC8(pack);
        }

        protected abstract void ParsePackAfterCheckCRC8(byte[] buf);

        /// <summary>
        /// A response arriving while nothing is in flight is ignored without counting an error.
        /// </summary>
        protected virtual void ParseFuncPack(byte[] pack)
        {
            // 寻找对应的发送任务
            if (currTran == null)
                return;

            if (currTran is COMMREQ_Transaction)
            {
                ParseFuncPack_Single(pack);
            }
            else
            {
                ParseFuncPack_Multi(pack);
            }


        }

        protected bool ParseFuncPack_Single(byte[] pack)
        {


            // 寻找响应
            object retData = null;
            COMMREQ_Transaction tran = currTran as COMMREQ_Transaction;
            var commReq = tran.commReq;
            // The frame must have at least ResponseTotalLen bytes after the PrefixIndex leading
            // bytes. For example, with ResponseTotalLen 6 and PrefixIndex 1, a 6-byte frame fails
            // and a 7-byte one passes.
            if (commReq.ResponseTotalLen + PrefixIndex > pack.Count())
            {
                logger.Error(string.Format("ACK expect:{0} len={1}, but reponse len ={2} | {3}",
                        commReq.PrefixString,
                        commReq.ResponseTotalLen + 1,
                        pack.Count(),
                            ProtocolModbusCommon.ToString_Bytes2HexAndAscii(pack)

                        ));

                ErrCnt++;
                // On a rejected response, currTran and its running stopwatch stay unchanged, so
                // the timer will still resend the request.
                return false;
            }
            else
            {

                // A request's own IsMatch replaces both the prefix check and ParseFuncPack, and it
                // must fill retData itself.
                if (commReq.IsMatch != null)
                {
                    if (!commReq.IsMatch(commReq, pack, PrefixIndex, commReq.IsMatchContext, ref retData))
                    {
                        logger.Error(string.Format("ACK expect:{0} len={1}, but reponse len ={2} | {3}",
                                   commReq.PrefixString,
                                   commReq.ResponseTotalLen + 1,
                                   pack.Count(),
                                       ProtocolModbusCommon.ToString_Bytes2HexAndAscii(pack)

                                   ));

                        ErrCnt++;
                        return false;
                    }
                }
                else
                {
                    if (false == IsMatch(commReq, pack))
                    {
                        logger.Error(string.Format("ACK expect:{0} len={1}, but reponse len ={2} | {3}",
                                    commReq.PrefixString,
                                    commReq.ResponseTotalLen + 1,
                                    pack.Count(),
                                        ProtocolModbusCommon.ToString_Bytes2HexAndAscii(pack)

                                    ));

                        ErrCnt++;
                        return false;
                    }

                    // The parser gets the offset just past the prefix: with a 2-byte prefix and
                    // PrefixIndex 1, the payload starts at index 3.
                    if (commReq.ParseFuncPack != null)
                        retData = commReq.ParseFuncPack(pack, commReq.Prefix.Count() + PrefixIndex);
                }




                tran.hasRet = true;
                tran.retData = retData;
                if (retData == null)
                    logger.Debug("ACK " + commReq.PrefixString + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(pack));
                else
                    logger.Debug("ACK " + commReq.PrefixString + " " + JsonConvert.SerializeObject(retData) + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(pack));

                // With a dispatcher set, the callback is queued to run later on it; without one,
                // it runs right here, before currTran is cleared.
                if (tran.asyncDelegate != null)
                {
                    if (dispatcher != null)
                    {
                        dispatcher.BeginInvoke(tran.asyncDelegate, tran.asyncContext, retData);
                    }
                    else
                    {
                        tran.asyncDelegate(tran.asyncContext, retData);

                    }
                }

                // 如果处理完成了
                stopwatch_timeOut.Stop();
                // currTran is cleared only after a synchronous callback has run. An AddTran made
                // inside that callback therefore only queues, and the Transactions check below
                // then sends it.
                currTran = null;

                // 用户也可以在回调里进行定制操作（如调用方尝试 不断调用 Comm_Vale_Read(s1, s2) 来达到 自动刷新 的效果，不能认为不会太快了，这要和总线个数进行平衡）
                if (Transactions.Count > 0)
                {
                    // 先处理队列中的
                    byte[] sendMsg = GetSendMsg();
                    this.SendMsgEvent?.Invoke(this, sendMsg);
                }
                return true;
            }
        }

        /// <summary>
        /// Applies the same acceptance rules as ParseFuncPack_Single but without logging or error
        /// counting, so ParseFuncPack_Multi can try it against several sub-requests in turn.
        /// </summary>
        private bool IsMatch2(COMMREQ commReq, byte[] pack, ref object retData)
        {
            if (commReq.ResponseTotalLen + PrefixIndex > pack.Count())
            {
                return false;
            }
            else
            {

                if (commReq.IsMatch != null)
                {
                    if (!commReq.IsMatch(commReq, pack, PrefixIndex, commReq.IsMatchContext, ref retData))
                    {
                        return false;
                    }
                }
                else
                {
                    if (false == IsMatch(commReq, pack))
                    {
                        return false;
                    }

                    if (commReq.ParseFuncPack != null)
                        retData = commReq.ParseFuncPack(pack, commReq.Prefix.Count() + PrefixIndex);
                }

                return true;
            }
        }

        protected bool ParseFuncPack_Multi(byte[] pack)
        {


            // 寻找响应
            object retData = null;
            COMMREQ_TransactionMulti tran = currTran as COMMREQ_TransactionMulti;

            // 只挑选没有设定过的
            var sendedCommands = tran.transactions.FindAll(t => t.hasRet == false);


            // commReq 要被修改
            COMMREQ commReq = null;
            COMMREQ_Transaction searchedTran = null;
            // Unanswered sub-requests are tried in batch order and the first that accepts the
            // frame takes it, so sub-requests sharing a prefix are answered in the order they were
            // added.
            foreach (var st in sendedCommands)
            {
                searchedTran = st;
                commReq = searchedTran.commReq;
                if (IsMatch2(commReq, pack, ref retData))
                    break;
                else
                {
                    commReq = null;
                    searchedTran = null;
                }
            }


            // A frame that no unanswered sub-request accepts counts as an error. The batch stays
            // in flight, so the timer still resends whatever is missing.
            if (commReq == null)
            {
                logger.Error(string.Format("ACK multi reponse len ={0} | {1}",
                       pack.Count(),
                       ProtocolModbusCommon.ToString_Bytes2HexAndAscii(pack)
                   ));

                ErrCnt++;
                return false;
            }
            else
            {
                searchedTran.hasRet = true;
                searchedTran.retData = retData;

                if (retData == null)
                    logger.Debug("ACK multi " + commReq.PrefixString + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(pack));
                else
                    logger.Debug("ACK multi " + commReq.PrefixString + " " + JsonConvert.SerializeObject(retData) + " | " + ProtocolModbusCommon.ToString_Bytes2Hex(pack));


                if (searchedTran.asyncDelegate != null)
                {
                    if (dispatcher != null)
                    {
                        dispatcher.BeginInvoke(searchedTran.asyncDelegate, searchedTran.asyncContext, retData);
                    }
                    else
                    {
                        searchedTran.asyncDelegate(searchedTran.asyncContext, retData);

                    }
                }

                // 如果存在响应全部收到
                if (tran.transactions.All(t => t.hasRet))
                {
                    // The batch callback receives the batch object itself as its data, from which
                    // each sub-request's retData can be read.
                    if (tran.asyncDelegate != null)
                    {
                        if (dispatcher != null)
                        {
                            dispatcher.BeginInvoke(tran.asyncDelegate, tran.asyncContext, tran);
                        }
                        else
                        {
                            tran.asyncDelegate(tran.asyncContext, tran);

                        }
                    }

                    // 如果处理完成了
                    stopwatch_timeOut.Stop();
                    currTran = null;

                    // 用户也可以在回调里进行定制操作（如调用方尝试 不断调用 Comm_Vale_Read(s1, s2) 来达到 自动刷新 的效果，不能认为不会太快了，这要和总线个数进行平衡）
                    if (Transactions.Count > 0)
                    {
                        // 先处理队列中的
                        byte[] sendMsg = GetSendMsg();
                        this.SendMsgEvent?.Invoke(this, sendMsg);
                    }
                    return true;
                }




                // A partial batch also returns false, so true means only that the whole batch has
                // finished.
                return false;
            }
        }

        /// <summary>
        /// Compares the request prefix byte by byte, starting at PrefixIndex. It checks no length
        /// itself; in this class it is reached only after the ResponseTotalLen check.
        /// </summary>
        protected bool IsMatch(COMMREQ commreq, byte[] datas)
        {
            int prefixIndex = this.PrefixIndex;
            // 如果有帧头
            // 比较对应的帧头
            for (int i = 0; i < commreq.Prefix.Length; i++)
            {
                if (commreq.Prefix[i] != datas[prefixIndex + i])
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Builds a wire frame. The CRC8 of all bytes in datas is appended to that same list, the
        /// result is encoded by Protocol7ECommon.Data2Pdu, and a 0x7E delimiter closes it.
        /// </summary>
        protected virtual List<byte> GetSendPack(List<byte> datas)
        {
            // 获得 check sum
            byte crc = Misc.CRC.CRC8(datas, 0, datas.Count());
            datas.Add(crc);

            // 获取 PDU
            List<byte> pdu;
            Protocol7ECommon.Data2Pdu(datas, out pdu);

            // 添加帧标识头
            pdu.Add(0x7E);


            // 返回
            return pdu;

        }

        /// <summary>
        /// Number of leading bytes in a decoded frame before the request prefix; prefix matching
        /// and payload offsets both count from it.
        /// </summary>
        protected int PrefixIndex { get; set; } = 1;
    }



}
