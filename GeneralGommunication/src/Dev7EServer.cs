/*
 * Runs the server side of the same 0x7E-framed protocol, answering requests rather than sending
 * them. RecMsg splits incoming bytes into frames and parses each one as soon as its closing
 * delimiter arrives. ParsePack decodes and CRC-checks the frame and passes the payload to the
 * subclass's ParsePackAfterCheckCRC8. ParseFuncPack finds the request by prefix in CommReqs,
 * builds the reply with that entry's handler, and queues it through AddTran, which raises
 * SendMsgEvent. GetSendMsg then removes and frames the oldest queued reply.
 */
using Newtonsoft.Json;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;

namespace GeneralGommunication
{
    [AddINotifyPropertyChangedInterface]
    public abstract class Dev7EServer : IDev7EServer, IDisposable
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public int ErrCnt { get; protected set; } = 0;
        public Dispatcher Dispatcher;

        public CommSpeedMeasuring Csm
        {
            get { return csm; }
        }


        public event SendMsgEventHander SendMsgEvent;

        protected NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Requests this server can answer, searched in list order.
        /// </summary>
        protected List<COMMREQInServer> CommReqs;
        /// <summary>
        /// FIFO of replies waiting to be taken by GetSendMsg.
        /// </summary>
        List<COMMREQInServer_Transaction> Transactions;

        List<byte> currPack = new List<byte>();

        CommSpeedMeasuring csm = new CommSpeedMeasuring();

        public Dev7EServer()
        {
            Transactions = new List<COMMREQInServer_Transaction>();

            CommReqs = new List<COMMREQInServer>();



        }


        /// <summary>
        /// 获取一个准备发送的数据包
        /// </summary>
        /// <returns></returns>
        public byte[] GetSendMsg()
        {
            // Returns null when no reply is waiting; otherwise each call removes and frames
            // exactly one reply.
            if (Transactions.Count == 0)
                return null;

            var tran = Transactions.First();
            Transactions.RemoveAt(0);


            return GetSendPack(tran);
        }


        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="tran"></param>
        protected virtual byte[] GetSendPack(COMMREQInServer_Transaction tran)
        {

            // 拼合数据
            COMMREQInServer commReq = tran.commReq;
            List<byte> datas = new List<byte>();
            datas.AddRange(commReq.Prefix);
            // A reply with no content bytes still echoes the request prefix before the CRC.
            if (tran.response != null)
                datas.AddRange(tran.response);

            List<byte> sendPack = GetSendPack(datas);

            return sendPack.ToArray();
        }

        /// <summary>
        /// 接收客户端请求
        /// </summary>
        /// <param name="recBuf"></param>
        public void RecMsg(byte[] recBuf)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("REQ " + ProtocolModbusCommon.ToString_Bytes2Hex(recBuf));
            }

            csm.IncRec(recBuf.Count());

            // Frames are split as on the client side: each 0x7E ends the frame so far and starts
            // the next one. A frame is parsed inside this loop, so its reply can be queued before
            // the rest of the buffer is read.
            for (int i = 0; i < recBuf.Count(); i++)
            {
                if (recBuf[i] == 0x7E)
                {
                    if (currPack.Count > 0)
                    {
                        var pack = currPack.ToArray();
                        ParsePack(pack);
                        currPack.Clear();


                        // The frame is counted only after it has been parsed.
                        csm.IncPack(1);
                    }
                }

                currPack.Add(recBuf[i]);
            }
        }

        void ParsePack(byte[] pack)
        {
            // A one-byte pack, such as a lone delimiter between two 0x7E bytes, is skipped without
            // counting an error.
            if (pack.Count() == 1)
            {
                return;
            }


            // 先从 PDU 获得原始数据    
            List<byte> recDatas;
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
            // The last byte must be the CRC8 of every byte before it.
            if (pack.Last() != crcCal)
            {
                this.ErrCnt++;
                return;
            }


            ParsePackAfterCheckCRC8(pack);
        }

        protected abstract void ParsePackAfterCheckCRC8(byte[] buf);

        protected virtual void ParseFuncPack(byte[] pack)
        {
            // 寻找对应的发送任务
            COMMREQInServer commReq = CommReqs.Find(c => IsMatch(c, pack));

            if (commReq == null)
            {
                ErrCnt++;
                logger.Error("ACK 收到不支持的请求");
            }
            else
            {
                // The handler gets the offset just past the prefix and returns the reply content,
                // which may be null.
                byte[] contentBytes = commReq.ParseFuncPack(pack, commReq.Prefix.Count() + PrefixIndex);


                if (logger.IsDebugEnabled)
                {
                    if (contentBytes != null)
                        logger.Debug("ACK " + commReq.PrefixString + " " + ProtocolModbusCommon.ToString_Bytes2Hex(contentBytes));
                    else
                        logger.Debug("ACK " + commReq.PrefixString);
                }



                // Each accepted request queues exactly one reply.
                AddTran(new COMMREQInServer_Transaction() { commReq = commReq, response = contentBytes });

            }
        }

        protected bool IsMatch(COMMREQInServer commreq, byte[] datas)
        {
            int prefixIndex = this.PrefixIndex;
            // A frame too short to hold the prefix does not match.
            if (datas.Length < prefixIndex + commreq.Prefix.Length)
                return false;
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
        /// Frames a reply: the CRC8 of all bytes is appended to datas itself,
        /// Protocol7ECommon.Data2Pdu encodes the result, and a closing 0x7E ends it.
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
        /// 添加一个交易到队列
        /// </summary>
        /// <param name="tran"></param>
        protected void AddTran(COMMREQInServer_Transaction tran)
        {
            // 将交易放入到队列
            Transactions.Add(tran);

            // The event carries no bytes; the queued reply is obtained through GetSendMsg.
            SendMsgEvent?.Invoke(this);
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Number of leading bytes in a decoded frame before the request prefix; both matching and
        /// the handler's offset count from it.
        /// </summary>
        protected int PrefixIndex { get; set; } = 1;
    }
}
