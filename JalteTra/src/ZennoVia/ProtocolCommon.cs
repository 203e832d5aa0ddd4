/*
 * Converts between payload bytes and framed PDUs using byte stuffing. Data2Pdu writes a leading
 * 0x7E flag and replaces every 0x7E or 0x7D in the data with 0x7D followed by 0x5E or 0x5D.
 * Pdu2Data drops the first byte and reverses that substitution, so Pdu2Data applied to the output
 * of Data2Pdu gives back the original data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoVia
{
    public static class ProtocolCommon
    {
        //从Pdu中提反转义数据
        public static bool Pdu2Data(IEnumerable<byte> pdu, out List<byte> datas)
        {
            datas = new List<byte>();
            // Starting at index 1 skips the leading flag, whatever its value. For example, 7E 01
            // 7D 5E 02 decodes to 01 7E 02.
            for (int i = 1; i < pdu.Count(); i++)
            {
                byte bt = pdu.ElementAt(i);
                if (bt == 0x7d)
                {
                    if (i + 1 < pdu.Count())
                    {
                        i += 1;
                        bt = pdu.ElementAt(i);
                        if (bt == 0x5E)
                        {
                            datas.Add(0x7E);
                        }
                        else if (bt == 0x5D)
                        {
                            datas.Add(0x7D);
                        }
                        else
                        {
                            // An escape followed by any byte other than 0x5E or 0x5D rejects the
                            // whole PDU, and datas then holds only the bytes decoded so far.
                            return false;
                        }
                    }
                    else
                    {
                        //最后一个字符为0x7d
                        return false;
                    }
                }
                else
                {
                    datas.Add(bt);
                }
            }

            return true;
        }

        //从数据转为Pdu
        public static bool Data2Pdu(IEnumerable<byte> datas, out List<byte> pdu)
        {
            pdu = new List<byte>();
            pdu.Add(0x7E);

            // For example, data 01 7E 7D becomes 7E 01 7D 5E 7D 5D. No closing flag is appended,
            // and the method returns true for any input.
            for (int i = 0; i < datas.Count(); i++)
            {
                byte bt = datas.ElementAt(i);
                if (bt == 0x7E)
                {
                    pdu.Add(0x7D);
                    pdu.Add(0x5E);
                }
                else if (bt == 0x7D)
                {
                    pdu.Add(0x7D);
                    pdu.Add(0x5D);
                }
                else
                {
                    pdu.Add(bt);
                }
            }

            return true;
        }
    }
}
