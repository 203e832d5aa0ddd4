using Misc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoVia
{
    /// <summary>
    /// TCP transport. Addr is converted with ToIPEndPoint on every connect attempt.
    /// </summary>
    public class QuaviVo2021Comm_TcpClient : IQuaviVo2021Comm
    {
        public event Action<byte[]> RecMsg;

        public string Addr { get; set; }
        private IPEndPoint RemoteEp => Addr.ToIPEndPoint();

        public bool IsError => !string.IsNullOrEmpty(ErrMsg);
        public string ErrMsg { get; private set; }

        public bool IsRunning { get; private set; }
        public bool IsConnected { get; private set; }

        private Socket sock;
        private CancellationTokenSource cancellation;
        private AutoResetEvent sendSignal = new AutoResetEvent(false);
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Outgoing bytes waiting to be written. SendMsg appends to this list and SendTask drains
        /// it, each under a lock on the list.
        /// </summary>
        List<byte> sendBuf = new List<byte>();

        public QuaviVo2021Comm_TcpClient()
        {
        }

        public void Start()
        {
            if (IsRunning)
                return;

            IsRunning = true;
            cancellation = new CancellationTokenSource();
            // Each run is handed its own token source, so a run still ending after a quick Stop
            // and Start sees its own cancellation, not the new run's.
            var runCancellation = cancellation;
            Task.Factory.StartNew(() => OnTask(runCancellation), cancellation.Token);
        }

        /// <summary>
        /// The socket is closed here only if it is connected. Otherwise the loops end through the
        /// cancelled token.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
                return;

            IsRunning = false;

            cancellation.Cancel();

            if (sock != null && sock.Connected)
            {
                sock.Close();
                sock = null;
            }
        }

        /// <summary>
        /// Each connection starts with an empty send buffer, emptied before connecting so nothing
        /// sent once connected is lost, and its own SendTask. ReceiveTask blocks until the link
        /// drops, then SendTask is woken so it ends, and the loop pauses 2 s before reconnecting.
        /// </summary>
        private void OnTask(CancellationTokenSource cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                lock (sendBuf) sendBuf.Clear();
                ConnectTask(cancellation);

                if (IsConnected)
                {
                    Task.Factory.StartNew(() => SendTask(cancellation), cancellation.Token);
                    ReceiveTask(cancellation);
                    sendSignal.Set();
                }

                try
                {
                    Task.Delay(2000, cancellation.Token).Wait();//延时2秒
                }
                catch (Exception)
                {
                    break;
                }
            }
            IsConnected = false;
        }

        /// <summary>
        /// A new socket is created for every connection, because a closed socket cannot be reused.
        /// The 1 s receive timeout makes the receive loop wake at least once a second to check for
        /// cancellation.
        /// </summary>
        private void ConnectTask(CancellationTokenSource cancellation)
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Blocking = true;
            sock.ReceiveTimeout = 1000;
            sock.SendTimeout = 1000;

            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // Only SocketException is caught here; any other failure is not retried.
                    sock.Connect(RemoteEp);

                    IsConnected = true;
                    ErrMsg = null;
                    break;
                }
                catch (SocketException ex)
                {
                    ErrMsg = ex.Message;
                }

                try
                {
                    Task.Delay(2000, cancellation.Token).Wait();//延时2秒
                }
                catch (Exception)
                {
                    break;
                }
            }
        }



        private void ReceiveTask(CancellationTokenSource cancellation)
        {
            // 64 KiB receive buffer. Each chunk is copied out before RecMsg is raised, so the
            // buffer can be reused.
            Byte[] recv = new byte[65536];

            // A failed send clears IsConnected, which also ends this loop.
            while (!cancellation.IsCancellationRequested && IsConnected)
            {
                int recvLen;

                try
                {
                    recvLen = sock.Receive(recv);
                    if (recvLen == 0)
                    {//对方关闭了连接

                        break;
                    }

                }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {   //阻塞模式下，超时，说明网络通畅，对方无数据

                        continue;
                    }
                    else if (ex.SocketErrorCode == SocketError.ConnectionAborted || ex.SocketErrorCode == SocketError.ConnectionRefused || ex.SocketErrorCode == SocketError.ConnectionReset)
                    {//服务器主动关闭，视情况重连

                        IsConnected = false;


                        break;
                    }
                    else
                    {//网络异常，跳出

                        IsConnected = false;


                        break;
                    }
                }

                // Copies exactly recvLen bytes, not the whole buffer.
                RecMsg?.Invoke(recv.Take(recvLen).ToArray());
            }

            if (sock != null)
            {
                sock.Close();
            }
            IsConnected = false;
        }

        /// <summary>
        /// Writes the queued bytes and removes only the count that Send reports. After a partial
        /// send, the rest stays at the head of the buffer. It then waits without limit until
        /// SendMsg or the end of the connection sets sendSignal; a signal set before the wait is
        /// kept, so none is lost. It ends with the connection.
        /// </summary>
        private void SendTask(CancellationTokenSource cancellation)
        {
            while (!cancellation.IsCancellationRequested && IsConnected)
            {
                while (sendBuf.Count > 0)
                {
                    int sendCnt;

                    try
                    {
                        byte[] data;
                        lock (sendBuf) data = sendBuf.ToArray();
                        sendCnt = sock.Send(data);
                    }
                    catch (Exception)
                    {
                        IsConnected = false;
                        break;
                    }

                    // A send that reports zero bytes is treated as a lost connection.
                    if (sendCnt > 0)
                        lock (sendBuf) sendBuf.RemoveRange(0, sendCnt);
                    else
                    {
                        IsConnected = false;

                        break;
                    }
                }


                sendSignal.WaitOne();//延时永久
            }

        }

        /// <summary>
        /// Messages are dropped while not connected. Otherwise the bytes are queued and SendTask is
        /// woken through sendSignal.
        /// </summary>
        public void SendMsg(byte[] msg)
        {
            if (!IsConnected)
                return;

            lock (sendBuf) sendBuf.AddRange(msg);

            sendSignal.Set();


        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

    }

}
