/*
 * Checks the TCP layer under the protocols. GComm_TcpListen binds when started, refuses a port
 * already taken, and closes a connection no handler takes. QuaviVo2021Comm_TcpClient sends data
 * written at the moment it connects and notices the peer closing. Plain System.Net.Sockets
 * endpoints sit at the other end, so only one side of each link is the code under test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GeneralGommunication;
using Xunit;
using ZennoVia;

namespace Tests
{
    public class LinkTests
    {
        [Fact]
        public void Listener_BindsInStart_AndClosesASocketNobodyTakes()
        {
            int port = ModbusDevice.FreePort();
            var listen = new GComm_TcpListen { Addr = "127.0.0.1:" + port };
            listen.Start();
            var second = new GComm_TcpListen { Addr = listen.Addr };
            // The first listener already holds the port, so Start throws, and the second listener
            // is left not running.
            Assert.ThrowsAny<SocketException>(() => second.Start());
            Assert.False(second.IsRunning);
            try
            {
                using (var client = new TcpClient { ReceiveTimeout = 8000 })
                {
                    client.Connect(IPAddress.Loopback, port);
                    // With no NewConnection handler, the accepted socket is closed. Read returning
                    // 0 is end of stream, and ReceiveTimeout bounds the wait if the socket stays
                    // open.
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
                Socket taken = null;
                // Once a handler is attached, the socket is handed over and left open, so the test
                // owns it and closes it.
                listen.NewConnection += s => taken = s;
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    Assert.True(PumpHelper.Until(() => taken != null, 8000));
                }
                taken.Close();
            }
            finally { listen.Stop(); }
        }

        [Fact]
        public void BoardLink_SendRightAtConnect_IsSent_AndPeerCloseNoticed()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var link = new QuaviVo2021Comm_TcpClient { Addr = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port };
            link.PropertyChanged += (s, e) =>
            {
                // Sends from inside the IsConnected change notification.
                if (e.PropertyName == nameof(link.IsConnected) && link.IsConnected) link.SendMsg(new byte[] { 1 });
            };
            link.Start();
            try
            {
                using (var peer = listener.AcceptTcpClient())
                {
                    peer.ReceiveTimeout = 8000;
                    Assert.True(PumpHelper.Until(() => link.IsConnected, 8000));
                    link.SendMsg(new byte[] { 2 });
                    var got = new List<byte>();
                    var buf = new byte[2];
                    // TCP may deliver the two bytes in one read or in two, so reading goes on
                    // until both are in. A read of 0 means the link closed early.
                    while (got.Count < 2)
                    {
                        int n = peer.GetStream().Read(buf, 0, 2 - got.Count);
                        Assert.True(n > 0);
                        for (int i = 0; i < n; i++) got.Add(buf[i]);
                    }
                    // the SendMsg made at connect and the test's can come in either order
                    Assert.Equal(new byte[] { 1, 2 }, got.OrderBy(b => b));
                    // the link notices the board closing it
                    peer.Close();
                    Assert.True(PumpHelper.Until(() => !link.IsConnected, 8000));
                }
            }
            finally
            {
                link.Stop();
                listener.Stop();
            }
        }
    }
}
