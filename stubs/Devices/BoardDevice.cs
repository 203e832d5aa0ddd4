// Stand-in for the acquisition board that ZennoVia's QuaviVo2021ServiceClient reads (the board is
// not here), built on the project's Dev7EServer for the 0x7E framing and CRC-8. It sends data
// packets as ParseDataPack reads them: a 7-bit millisecond tick with bit 7 clear, the presence
// flags, AD, ENC1, ENC2, In, Out, AD2, then the CRC; ten packets every 10 ms, 1 ms apart. The
// values move with each packet (AD steps by 37, ENC1 counts, ENC2 = 1000 - ENC1), so bytes 0x7E
// and 0x7D occur and are escaped. Each function frame it receives is answered with a frame whose
// first byte has bit 7 set, echoing the payload.
using GeneralGommunication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Devices
{
    public class BoardDevice : Dev7EServer
    {
        public ushort Out = 0x00F0;
        int sample;
        byte tick;
        readonly COMMREQInServer dataPack = new COMMREQInServer { Prefix = new byte[0] };
        readonly COMMREQInServer funcPack = new COMMREQInServer { Prefix = new byte[0] };

        protected override void ParsePackAfterCheckCRC8(byte[] buf)
        {
            if ((buf[0] & 0x80) == 0) return;
            AddTran(new COMMREQInServer_Transaction { commReq = funcPack, response = buf.Skip(1).Take(buf.Length - 2).ToArray() });
        }

        protected override byte[] GetSendPack(COMMREQInServer_Transaction tran)
        {
            var datas = new List<byte> { tran.commReq == dataPack ? tick : (byte)(0x80 | tick) };
            datas.AddRange(tran.response);
            return GetSendPack(datas).ToArray();
        }

        public void Step()
        {
            for (int i = 0; i < 10; i++)
            {
                tick = (byte)((tick + 1) & 0x7F);
                sample++;
                var data = new List<byte> { 0b1111_1000 };
                foreach (int v in new[] { sample * 37, sample, 1000 - sample, sample / 50, Out, sample * 2 })
                    data.AddRange(BitConverter.GetBytes((ushort)v));
                AddTran(new COMMREQInServer_Transaction { commReq = dataPack, response = data.ToArray() });
            }
        }
    }
}
