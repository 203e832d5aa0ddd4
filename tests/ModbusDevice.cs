using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using GeneralGommunication;

namespace Tests
{
    /// <summary>
    /// Device side of the Modbus tests, joined as a device program would join it: GComm_TcpListen
    /// hands each socket to a GComm_TcpServer feeding a Modbus slave whose registers live in an
    /// array. Only the station numbers in Answers are served.
    /// </summary>
    class ModbusDevice : IDisposable
    {
        public ushort[] Regs = new ushort[100];
        public HashSet<int> Answers = new HashSet<int> { 1 };
        public readonly string Addr;
        GComm_TcpListen listen;
        public readonly List<GComm_TcpServer> Servers = new List<GComm_TcpServer>();

        public ModbusDevice(Func<IModbusServer> newSlave)
        {
            Addr = "127.0.0.1:" + FreePort();
            listen = new GComm_TcpListen { Addr = Addr };
            listen.NewConnection += sock =>
            {
                var server = new GComm_TcpServer(sock);
                newSlave().Init(Access(false), Access(true), buf => server.Write(buf), out var recMsg);
                server.DataReceived += (s, buf) => recMsg(buf);
                lock (Servers) Servers.Add(server);
                server.Start();
            };
            listen.Start();
        }

        ModbusRegReadWriteHandler Access(bool write) => (deviceNo, regAddr, values) =>
        {
            if (!Answers.Contains(deviceNo)) return false;
            if (write) Array.Copy(values, 0, Regs, regAddr, values.Length);
            else Array.Copy(Regs, regAddr, values, 0, values.Length);
            return true;
        };

        static int nextPort = 21000;

        /// <summary>
        /// A free port below the ephemeral range, so no outgoing connection can take it before the
        /// listener binds it.
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                int port = System.Threading.Interlocked.Increment(ref nextPort);
                var l = new TcpListener(IPAddress.Loopback, port);
                try { l.Start(); l.Stop(); return port; }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            listen.Stop();
            lock (Servers) Servers.ForEach(s => s.Stop());
        }
    }
}
