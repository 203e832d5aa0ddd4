// Serves the 0x7E-framed device stand-ins (board, controller) over TCP on 127.0.0.1.
using GeneralGommunication;
using System;
using System.Threading;

namespace Devices
{
    public static class Dev7EHost
    {
        /// <summary>
        /// Gives each accepted connection a device of its own and calls step every 10 ms while the
        /// connection lasts.
        /// </summary>
        public static GComm_TcpListen Listen<T>(int port, Action<T> step) where T : Dev7EServer, new()
        {
            var listen = new GComm_TcpListen { Addr = "127.0.0.1:" + port };
            listen.NewConnection += sock =>
            {
                var server = new GComm_TcpServer(sock);
                var dev = new T();
                dev.SendMsgEvent += s => server.Write(dev.GetSendMsg());
                server.DataReceived += (s, buf) => { lock (dev) dev.RecMsg(buf); };
                server.Start();
                // a thread of its own, so the pushes keep their pace when the pool is busy
                new Thread(() =>
                {
                    while (server.IsConnected)
                    {
                        Thread.Sleep(10);
                        lock (dev) step(dev);
                    }
                }) { IsBackground = true }.Start();
            };
            listen.Start();
            return listen;
        }
    }
}
