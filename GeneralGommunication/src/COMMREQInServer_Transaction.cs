using Misc;

namespace GeneralGommunication {
    /// <summary>
    /// Pairs a server-side request with the response bytes built for it.
    /// </summary>
    public class COMMREQInServer_Transaction {
        /// <summary>
        /// 指向原始数据
        /// </summary>
        public COMMREQInServer commReq;
        /// <summary>
        /// 响应数据
        /// </summary>
        public byte[] response;
    }
}
