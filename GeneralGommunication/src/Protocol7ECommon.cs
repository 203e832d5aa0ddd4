/*
 * Frames data with a leading 0x7E and escapes 0x7E and 0x7D inside it, so 0x7E only marks a
 * frame's start; Pdu2Data reverses Data2Pdu and returns the original bytes.
 */
namespace GeneralGommunication
{
    using System.Collections.Generic;
    using System.Linq;

    public static class Protocol7ECommon
    {
        /// <summary>
        /// 將封包轉換成data
        /// 去除首字元
        /// 7D 5E  -->  7E 
        /// 7D 5D  -->  7D 
        /// </summary>
        public static bool Pdu2Data(IEnumerable<byte> pdu, out List<byte> datas)
        {
            datas = new List<byte>();
            // Index 1 skips the first byte without checking that it is 0x7E; an empty or one-byte
            // pdu gives empty data and true.
            for(int index = 1; index < pdu.Count(); index++)
            {
                byte tmp = pdu.ElementAt(index);
                if (tmp == 0x7d)
                {
                    // A trailing 0x7D has no second byte, so decoding fails; for example, 7E 01 7D
                    // 5E decodes to 01 7E.
                    if (index + 1 < pdu.Count())
                    {
                        index++;
                        tmp = pdu.ElementAt(index);
                        // Any second byte other than 5E or 5D fails, leaving datas with the bytes
                        // decoded so far.
                        if (tmp == 0x5e)
                            datas.Add(0x7e);
                        else if (tmp == 0x5d)
                            datas.Add(0x7d);
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    datas.Add(tmp);
            }
            return true;
        }

        /// <summary>
        /// 將data轉換成封包
        /// 加上首字元 7E
        /// 7E  -->  7D 5E
        /// 7D  -->  7D 5D
        /// </summary>
        public static bool Data2Pdu(IEnumerable<byte> datas, out List<byte> pdu)
        {
            pdu = new List<byte>();
            pdu.Add(0x7e); // 頭

            // Example: data 41 7E becomes 7E 41 7D 5E.
            for(int index = 0; index < datas.Count(); index++)
            {
                byte tmp = datas.ElementAt(index);
                if (tmp == 0x7e)
                {
                    pdu.Add(0x7d);
                    pdu.Add(0x5e);
                }
                else if(tmp == 0x7d)
                {
                    pdu.Add(0x7d);
                    pdu.Add(0x5d);
                }
                else
                {
                    pdu.Add(tmp);
                }
            }
            
            // Every byte value can be encoded, so this never fails.
            return true;
        }
    }
}
