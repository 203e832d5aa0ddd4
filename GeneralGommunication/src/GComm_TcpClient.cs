/*
 * Keeps a TCP client connection to the endpoint parsed from Addr alive on one background worker
 * and exposes it through IGeneralComm. OnTask loops: ConnectTask creates a fresh socket and tries
 * to connect within 2 s, retrying every 2 s. Once connected, ReceiveTask blocks in Receive and
 * raises DataReceived with a copy of each chunk until the peer closes, an error occurs or Stop
 * cancels. The socket is then disposed and the cycle waits 2 s before reconnecting. Write sends on
 * the caller's thread, and a failure clears IsConnected, which the receive loop sees on its next
 * pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using PropertyChanged;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace GeneralGommunication
{
    public class GComm_TcpClient : IGeneralComm, INotifyPropertyChanged
    {
        public Logger logger;


        public string Addr { get; set; }
        /// <summary>
        /// The endpoint is parsed again on each read, so a new Addr is used by the next connect
        /// attempt.
        /// </summary>
        IPEndPoint RemoteEp { get => Misc.StringConverter.ToIPEndPoint(Addr); }
        public bool IsError { get => !string.IsNullOrEmpty(ErrMsg); }

        public string ErrMsg { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsConnected { get; private set; }

        public event IGeneralCommDataReceivedHandler DataReceived;
        public event PropertyChangedEventHandler PropertyChanged;

        Socket sock;
        System.Threading.CancellationTokenSource cts_readTask;
        object sock_lock = new object();
        Task task = null;

        public GComm_TcpClient()
        {
        }

        public void Start()
        {
            if (IsRunning)
                return;
            IsRunning = true;

            // Stop does not wait for the worker, so after a quick Stop and Start the old OnTask
            // may still be running and reading cts_readTask. It is waited for before that field is
            // replaced.
            if (task == null || task.IsCompleted)
            {
                cts_readTask = new System.Threading.CancellationTokenSource();
                task = Task.Factory.StartNew(OnTask, cts_readTask.Token);
            }
            else
            {
                task.Wait();
                cts_readTask = new System.Threading.CancellationTokenSource();
                task = Task.Factory.StartNew(OnTask, cts_readTask.Token);
            }
        }

        public void Stop()
        {
            if (IsRunning == false)
                return;
            IsRunning = false;
            IsConnected = false;

            cts_readTask.Cancel();
            // Stop only closes the socket and keeps the reference; setting sock to null is left to
            // the worker through disposeSock.
            closeSock();
        }

        private void closeSock()
        {
            // Closes only a connected socket and leaves sock set. disposeSock, by contrast, closes
            // any socket and sets sock to null. Both take sock_lock so Stop and the worker do not
            // change the field at the same time.
            lock (sock_lock)
            {
                if (sock != null)
                {
                    if (sock.Connected)
                    {
                        sock.Close();
                    }
                }
            }
            Console.WriteLine($"{DateTime.Now} closeSock");
        }

        private void disposeSock()
        {
            lock (sock_lock)
            {
                if (sock != null)
                {
                    sock.Close();
                    sock = null;
                }
            }
            Console.WriteLine($"{DateTime.Now} disposeSock");
        }

        private void OnTask()
        {
            while (cts_readTask.IsCancellationRequested == false)
            {
                ConnectTask();

                if (IsConnected == true)
                {
                    ReceiveTask();
                    // Each connection gets its own socket: it is released here before the next
                    // ConnectTask creates a new one.
                    disposeSock();

                }

                try
                {
                    Task.Delay(2000, cts_readTask.Token).Wait();
                }
                catch (Exception)
                {
                    break;
                }
            }

            // This also runs after cancellation, so the socket is released whenever the worker
            // ends.
            this.disposeSock();
            IsConnected = false;
        }

        private void ConnectTask()
        {
            while (cts_readTask.IsCancellationRequested == false)
            {
                try
                {
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sock.Blocking = true;
                    // With a 1 s receive timeout, Receive gives up at least once a second, which
                    // gives ReceiveTask a chance to check cancellation and IsConnected.
                    sock.ReceiveTimeout = 1000;
                    sock.SendTimeout = 1000;
                    var result = sock.BeginConnect(RemoteEp, null, null);
                    // Waiting at most 2 s on BeginConnect bounds how long an attempt can hang. On
                    // timeout the pending socket is disposed, an error message is set and the
                    // attempt is retried after 2 s.
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2));
                    if (success)
                    {
                        // EndConnect can still throw, for example when the peer refuses; the catch
                        // below then disposes the socket and keeps the exception message.
                        sock.EndConnect(result);
                        Console.WriteLine($"{DateTime.Now} connect success");
                        IsConnected = true;
                        ErrMsg = null;
                        return;
                    }
                    else
                    {
                        disposeSock();
                        Console.WriteLine($"{DateTime.Now} connect timeout");
                        ErrMsg = "连接超时";
                    }
                }
                catch (Exception e)
                {
                    disposeSock();
                    ErrMsg = e.Message;
                }
                try
                {
                    Task.Delay(2000, cts_readTask.Token).Wait();
                }
                catch (Exception)
                {
                    return;
                }
            }

        }


        void ReceiveTask()
        {
            // The buffer is sized to the socket's receive buffer. Each chunk is copied out with
            // Take(len) before DataReceived, so subscribers can keep it while buf is reused.
            var buf = new byte[sock.ReceiveBufferSize];
            // A failed Write clears IsConnected, which also ends this loop.
            while (cts_readTask.IsCancellationRequested == false && IsConnected)
            {

                int len = 0;
                try
                {
                    len = sock.Receive(buf);
                    if (len == 0)
                    {
                        // The peer closed the connection; OnTask reconnects.
                        break;
                    }
                }
                catch (SocketException e)
                {
                    // A timeout (WouldBlock on Linux) only means no data arrived. Any other socket
                    // error ends the connection, and OnTask reconnects after 2 s.
                    if (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    {
                        continue;
                    }
                    else
                    {
                        IsConnected = false;
                        ErrMsg = e.Message;
                        Console.WriteLine($"{DateTime.Now} ReceiveTask end for (Exception {e.SocketErrorCode})");
                        return;
                    }
                }


                logger?.Debug($"tcp R len={len}");
                DataReceived?.Invoke(this, buf.Take(len).ToArray());
            }
            Console.WriteLine($"{DateTime.Now} ReceiveTask end for (cts_readTask.IsCancellationRequested == true)");
            // IsConnected is cleared on every exit by break, including a peer close with len 0, so
            // Write stops sending until the next connect succeeds.
            IsConnected = false;
        }

        public void Write(IEnumerable<byte> buf)
        {
            // As with the serial port, data written while disconnected is dropped, not queued.
            if (IsConnected == false)
                return;

            int n;
            try
            {
                n = sock.Send(buf.ToArray());
                logger?.Debug($"tcp W len={n}");
            }
            catch (Exception e)
            {
                IsConnected = false;
                ErrMsg = e.Message;
                return;
            }
            // A send that reports no bytes is treated as a broken connection, which ends
            // ReceiveTask on its next pass.
            if (n <= 0)
            {
                IsConnected = false;
                ErrMsg = "发送数量小于0";
            }
        }

        /// <summary>
        /// This does nothing, since the worker hands each received chunk to subscribers as soon as
        /// it arrives.
        /// </summary>
        public void DiscardInBuffer()
        {
        }
    }
}
