using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Misc;

namespace GeneralGommunication {
    public class GComm_TcpListen {
        Socket fd_listen;
    
        CancellationTokenSource cts;
        
        /// <summary>Addr:Port 意味着监听那个IP地址来的TCP连接</summary>
        public string Addr { get; set; }
        IPEndPoint LocalEp { get { return StringConverter.ToIPEndPoint(Addr); } }

        public bool IsRunning { get; private set; }

        public event Action<Socket> NewConnection;

        /// <summary>
        /// Only one accept loop runs at a time; this returns at once while IsRunning is true. The
        /// socket is bound here, so a port in use or a bad address throws to the caller and
        /// leaves nothing open, and IsRunning is set before this returns.
        /// </summary>
        public void Start() {
            if (IsRunning) return;
            cts = new CancellationTokenSource();
            fd_listen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                fd_listen.Bind(LocalEp);
                // Up to 5 pending connections may queue before Accept takes them.
                fd_listen.Listen(5);
            }
            catch {
                fd_listen.Close();
                throw;
            }
            fd_listen.ReceiveTimeout = 1000;
            fd_listen.SendTimeout = 1000;
            fd_listen.Blocking = true;
            IsRunning = true;
            Task.Factory.StartNew(() => {
                while (true) {
                    if (cts.IsCancellationRequested) break;
                    Socket cltSoct;
                    try {
                        // Blocks until a client connects. Stop closes this socket, which makes
                        // Accept throw and ends the loop.
                        cltSoct = fd_listen.Accept();
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.TimedOut) {
                        // On Linux the 1 s receive timeout also ends a waiting Accept; keep waiting.
                        continue;
                    }
                    catch (Exception) {
                        break;
                    }
                    // Each accepted socket passes to the subscribers; with none it is closed.
                    if (NewConnection != null)
                        NewConnection(cltSoct);
                    else
                        cltSoct.Close();
                }
                fd_listen.Close();
                IsRunning = false;
            });
        }
        public void Stop() {
            if (!IsRunning) return;
            // Cancelling alone would not wake the blocking Accept, so the socket is closed first.
            fd_listen.Close();
            cts.Cancel();
        }
    }
}
