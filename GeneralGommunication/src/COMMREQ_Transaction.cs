/*
 * Carries requests in flight. A single transaction pairs a COMMREQ with the bytes and object sent
 * and the parsed reply. A multi transaction groups several single ones. Both carry the callback
 * and context to hand over on completion.
 */
using System.Collections.Generic;

namespace GeneralGommunication {
    public abstract class COMMREQ_TransactionBase {
        /// <summary>回调时候传送给回调函数</summary>
        public CallBackHandler asyncDelegate;
        /// <summary>回调时候传送给回调函数</summary>
        public object asyncContext;
    }
    public class COMMREQ_TransactionMulti : COMMREQ_TransactionBase {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<COMMREQ_Transaction> transactions = new List<COMMREQ_Transaction>() ;

    }
    public class COMMREQ_Transaction : COMMREQ_TransactionBase {
        /// <summary>指向原始COMMREQ</summary>
        public COMMREQ commReq;
        /// <summary>发送的 bytes</summary>
        public byte[] datas;
        /// <summary>发送的实际对象</summary>
        public object datasObj;

        /// <summary>是否有数据需要返回</summary>
        public bool hasRet;
        /// <summary>响应的实际对象</summary>
        public object retData;

        /// <summary>
        /// Prints the command's bracketed prefix followed by the flag, for example "[AT]
        /// hasRet=True".
        /// </summary>
        public override string ToString() {
            return string.Format("{0} hasRet={1}", commReq.ToString(), hasRet);
        }
    }
}
