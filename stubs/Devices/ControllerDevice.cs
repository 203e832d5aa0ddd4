// Stand-in for the scan controller that BriveNia's QuaviVo2021B2Core commands (the controller is not
// here), built on the project's Dev7EServer. It answers every request the core sends, with the
// prefixes and reply lengths the core declares, behind a leading byte with bit 7 set and the tick
// in bits 0-6. It keeps inputs, outputs, both encoder counts, the run parameters, the system
// parameter slots, the tick and the reset flag. A motion command (RF, RB, RO, RR) moves encoder 1,
// then pushes an RN result with the command's serial. Every 10 ms it pushes a data packet (tick,
// flags, AD, In and InChange, ENC1, ENC2, Out, AD2), leading byte with bit 7 clear.
using GeneralGommunication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Devices
{
    public class ControllerDevice : Dev7EServer
    {
        public ushort In = 0x0005;
        public ushort Out;
        public int Enc1;
        public int Enc2 = 100;
        public bool IsReseted;
        public readonly Dictionary<char, uint> RunParams = new Dictionary<char, uint> { ['V'] = 1000 };
        public readonly uint[] SysParams = new uint[5];

        // motion: status and serial of the last command, and where encoder 1 is heading
        byte runStatus;
        uint runSerial;
        int target;

        ushort lastIn;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly COMMREQInServer dataPack = new COMMREQInServer { Prefix = new byte[0] };
        readonly COMMREQInServer runResult = new COMMREQInServer { Prefix = COMMREQInServer.ToPrefix("RN") };

        byte Tick => (byte)(clock.ElapsedMilliseconds & 0x7F);

        public ControllerDevice()
        {
            On("IGI", (p, i) => BitConverter.GetBytes(In));
            On("IGO", (p, i) => BitConverter.GetBytes(Out));
            On("IGP0", (p, i) => BitConverter.GetBytes(Enc1));
            On("IGP1", (p, i) => BitConverter.GetBytes(Enc2));
            On("IGPA", (p, i) => BitConverter.GetBytes(Enc1).Concat(BitConverter.GetBytes(Enc2)).ToArray());
            On("ISO", (p, i) =>
            {
                ushort mask = BitConverter.ToUInt16(p, i);
                Out = (ushort)((Out & ~mask) | (BitConverter.ToUInt16(p, i + 2) & mask));
                return null;
            });
            foreach (char c in "VSUD12")
            {
                On("RP" + c, (p, i) => { RunParams[c] = BitConverter.ToUInt32(p, i); return null; });
                On("Rp" + c, (p, i) => BitConverter.GetBytes(RunParams.TryGetValue(c, out uint v) ? v : 0));
            }
            On("RN", (p, i) => RunResult());
            On("RF", (p, i) => Run(Enc1 + 1000, p, i));
            On("RB", (p, i) => Run(Enc1 - 1000, p, i));
            On("RO", (p, i) => Run(0, p, i));
            On("RR", (p, i) => Run(BitConverter.ToInt32(p, i + 1), p, i + 5));
            On("RS", (p, i) => { Finish(2); return null; });
            On("RT", (p, i) => { Finish(2); return null; });
            // the slot index follows the prefix and is echoed with the reply
            On("PG", (p, i) => p.Skip(i).Take(2).Concat(BitConverter.GetBytes(SysParams[BitConverter.ToUInt16(p, i)])).ToArray());
            On("PS", (p, i) =>
            {
                SysParams[BitConverter.ToUInt16(p, i)] = BitConverter.ToUInt32(p, i + 2);
                return p.Skip(i).Take(2).ToArray();
            });
            On("PA", (p, i) => null);
            On("ST", (p, i) => BitConverter.GetBytes((uint)clock.ElapsedMilliseconds));
            On("PR", (p, i) => { IsReseted = true; return null; });
            On("Pr", (p, i) => { IsReseted = false; return null; });
        }

        void On(string prefix, COMMREQInServer.ParseFuncPackHandler parse)
        {
            CommReqs.Add(new COMMREQInServer { Prefix = COMMREQInServer.ToPrefix(prefix), ParseFuncPack = parse });
        }

        byte[] RunResult() => new[] { runStatus }.Concat(BitConverter.GetBytes(runSerial)).ToArray();

        byte[] Run(int to, byte[] pack, int serialIndex)
        {
            target = to;
            runSerial = BitConverter.ToUInt32(pack, serialIndex);
            runStatus = 1;
            return null;
        }

        /// <summary>
        /// Ends the motion with the given status and pushes the RN result.
        /// </summary>
        void Finish(byte status)
        {
            if (runStatus != 1) return;
            runStatus = status;
            AddTran(new COMMREQInServer_Transaction { commReq = runResult, response = RunResult() });
        }

        protected override void ParsePackAfterCheckCRC8(byte[] buf)
        {
            ParseFuncPack(buf);
        }

        protected override byte[] GetSendPack(COMMREQInServer_Transaction tran)
        {
            var datas = new List<byte> { tran.commReq == dataPack ? Tick : (byte)(0x80 | Tick) };
            datas.AddRange(tran.commReq.Prefix);
            if (tran.response != null)
                datas.AddRange(tran.response);
            return GetSendPack(datas).ToArray();
        }

        /// <summary>
        /// Every 10 ms: moves encoder 1 toward its target at a tenth of velocity V a second, then
        /// pushes a data packet.
        /// </summary>
        public void Step()
        {
            if (runStatus == 1)
            {
                int step = (int)Math.Max(1, RunParams['V'] / 100);
                Enc1 = Math.Abs(target - Enc1) <= step ? target : Enc1 + Math.Sign(target - Enc1) * step;
                if (Enc1 == target) Finish(0);
            }

            var data = new List<byte> { (byte)(0b1111_1000 | (IsReseted ? 1 : 0)) };
            data.AddRange(BitConverter.GetBytes((ushort)(clock.ElapsedMilliseconds / 10 % 4096)));
            data.AddRange(BitConverter.GetBytes(In));
            data.AddRange(BitConverter.GetBytes((ushort)(In ^ lastIn)));
            data.AddRange(BitConverter.GetBytes((ushort)Enc1));
            data.AddRange(BitConverter.GetBytes((ushort)Enc2));
            data.AddRange(BitConverter.GetBytes(Out));
            data.AddRange(BitConverter.GetBytes((ushort)(4095 - clock.ElapsedMilliseconds / 10 % 4096)));
            lastIn = In;
            AddTran(new COMMREQInServer_Transaction { commReq = dataPack, response = data.ToArray() });
        }
    }
}
