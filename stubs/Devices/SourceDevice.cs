// Stand-in for the Modbus ASCII high-voltage source that ZaldaTo drives (the device is not here).
// Holding registers 0 to 12 are served by the project's ModbusAsciiServer: 0 takes the save
// command, 1 to 12 hold HvSet, IanSet, IlimSet, HvMax, IanMax and IpreSet, 32 bits each, low word
// first. Function 04, which ModbusAsciiServer lacks, is answered here: input registers 1 to 4 are
// the live voltage and current, which follow the set ones (voltage = HvSet, current = IanSet).
using GeneralGommunication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Devices
{
    public class SourceDevice
    {
        public readonly ushort[] Regs = new ushort[13];
        readonly int port;
        readonly int station;
        GComm_TcpListen listen;

        public SourceDevice(int port, int station)
        {
            this.port = port;
            this.station = station;
        }

        public void Start()
        {
            listen = new GComm_TcpListen { Addr = "127.0.0.1:" + port };
            listen.NewConnection += sock =>
            {
                var server = new GComm_TcpServer(sock);
                new ModbusAsciiServer().Init(Access(false), Access(true), buf => server.Write(buf), out var recMsg);
                var frame = new List<byte>();
                server.DataReceived += (s, buf) =>
                {
                    foreach (byte b in buf)
                    {
                        frame.Add(b);
                        if (b != 0x0A) continue;
                        var pack = frame.ToArray();
                        frame.Clear();
                        if (!AnswerInputRegisters(pack, server)) recMsg(pack);
                    }
                };
                server.Start();
            };
            listen.Start();
        }

        public void Stop()
        {
            listen.Stop();
        }

        ModbusRegReadWriteHandler Access(bool write) => (deviceNo, regAddr, values) =>
        {
            if (deviceNo != station || regAddr + values.Length > Regs.Length) return false;
            lock (Regs)
            {
                if (write) Array.Copy(values, 0, Regs, regAddr, values.Length);
                else Array.Copy(Regs, regAddr, values, 0, values.Length);
            }
            return true;
        };

        /// <summary>
        /// Answers a function 04 frame for this station; returns false for any other frame.
        /// </summary>
        bool AnswerInputRegisters(byte[] pack, IGeneralComm comm)
        {
            if (pack.Length < 11 || pack[0] != ':') return false;
            byte[] bin = ProtocolModbusCommon.Ascii2Hex(pack, 1, pack.Length - 3);
            if (bin == null || bin.Length != 7 || bin[1] != 0x04) return false;
            int addr = ProtocolModbusCommon.ToUInt16_Big_Endian(bin, 2);
            int cnt = ProtocolModbusCommon.ToUInt16_Big_Endian(bin, 4);
            if (bin[0] != station || ProtocolModbusCommon.LRC8(bin, 0, 6) != bin[6] || addr < 1 || cnt < 1 || addr + cnt > 5)
                return true;

            var ack = new List<byte> { bin[0], 0x04, (byte)(cnt * 2) };
            lock (Regs)
            {
                for (int i = addr; i < addr + cnt; i++)
                    ack.AddRange(ProtocolModbusCommon.GetBytes_Big_endian(Regs[i]));
            }
            ack.Add(ProtocolModbusCommon.LRC8(ack, 0, ack.Count));
            comm.Write(new byte[] { 0x3A }.Concat(ProtocolModbusCommon.HexToAscii(ack)).Concat(new byte[] { 0x0D, 0x0A }));
            return true;
        }
    }
}
