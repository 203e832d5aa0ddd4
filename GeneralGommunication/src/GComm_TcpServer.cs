/*
 * Serves one connection accepted elsewhere, whose Socket is passed to the constructor, so the
 * object starts out connected. Start launches OnTask once, which runs SendTask on its own task and
 * ReceiveTask on the worker until the peer closes, an error occurs or Stop cancels. OnTask then
 * stops the sender, waits for it, closes the socket and clears IsConnected and IsRunning. It never
 * reconnects. Write only appends to sendBuf and wakes SendTask through cts_waitForSend, and
 * sendBuf's lock guards both the queue and that wake-up source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using PropertyChanged;

namespace GeneralGommunication
{
    public class GComm_TcpServer : IGeneralComm, INotifyPropertyChanged, IDisposable
    {
        public string Addr { get; set; }
        IPEndPoint LocalEp { get => Misc.StringConverter.ToIPEndPoint(Addr); }


        public bool IsError { get => !string.IsNullOrEmpty(ErrMsg); }

        public string ErrMsg { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsConnected { get; private set; }

        public event IGeneralCommDataReceivedHandler DataReceived;
        public event PropertyChangedEventHandler PropertyChanged;

        Socket sock;
        System.Threading.CancellationTokenSource cts_readTask;

        public GComm_TcpServer(Socket sock)
        {
            this.sock = sock;
            IsConnected = true;
        }
        public void Start()
        {
            if (IsRunning)
                return;
            IsRunning = true;

            cts_readTask = new System.Threading.CancellationTokenSource();
            // The task is not kept: Stop reaches it through cts_readTask and the socket.
            Task.Factory.StartNew(OnTask, cts_readTask.Token);
        }

        public void Stop()
        {
            if (IsRunning == false)
                return;
            IsRunning = false;
            IsConnected = false;

            cts_readTask.Cancel();

            if (sock != null)
            {
                if (sock.Connected)
                {
                    sock.Close();
                    sock = null;
                }
            }
        }

        List<byte> sendBuf = new List<byte>();

        void OnTask()
        {
            // Bytes queued before this run are discarded, so each run starts with an empty queue.
            sendBuf.Clear();


            cts_sendTask = new System.Threading.CancellationTokenSource();
            var sendTask = Task.Factory.StartNew(SendTask, cts_sendTask.Token);
            ReceiveTask();

            cts_sendTask.Cancel();
            // Waiting for SendTask before closing the socket keeps the sender from using a socket
            // that is about to be closed and set to null.
            sendTask.Wait();


            if (sock != null)
            {
                sock.Close();
                sock = null;
            }

            IsConnected = false;
            // Clearing IsRunning here lets Start be called again after the connection ends on its
            // own, not only after Stop.
            IsRunning = false;
        }

        void ReceiveTask()
        {
            // Each Receive reads up to 64 KiB. Every chunk is copied out before DataReceived, so
            // the buffer can be reused.
            var buf = new byte[65536];
            // A failed send clears IsConnected, which also ends this loop.
            while (cts_readTask.IsCancellationRequested == false && IsConnected)
            {
                int len = 0;
                try
                {
                    len = sock.Receive(buf);
                    if (len == 0)
                    {
                        // The peer closed the connection.
                        break;
                    }
                }
                catch (SocketException e)
                {
                    // A timeout only means no data arrived, so the loop goes on. Every other error
                    // clears IsConnected and ends the receive: the three connection errors by
                    // return and the rest by break, with the same end state.
                    if (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    {
                        continue;
                    }
                    else if (e.SocketErrorCode == SocketError.ConnectionAborted ||
                    e.SocketErrorCode == SocketError.ConnectionRefused ||
                    e.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        IsConnected = false;
                        return;
                    }
                    else
                    {
                        IsConnected = false;
                        break;
                    }
                }
                DataReceived?.Invoke(this, buf.Take(len).ToArray());
            }
            IsConnected = false;
        }

        System.Threading.CancellationTokenSource cts_sendTask;

        void SendTask()
        {
            while (cts_sendTask.IsCancellationRequested == false)
            {

                while (true)
                {
                    byte[] data;
                    lock (sendBuf)
                    {
                        if (sendBuf.Count <= 0)
                        {
                            break;
                        }

                        // The whole queue is copied under the lock and sent outside it, so Write
                        // can keep appending while Send blocks.
                        data = sendBuf.ToArray();
                    }
                    int n = 0;
                    try
                    {
                        n = sock.Send(data);
                    }
                    catch (Exception)
                    {
                        IsConnected = false;
                        break;
                    }
                    if (n <= 0)
                    {
                        IsConnected = false;
                        break;
                    }
                    lock (sendBuf)
                    {
                        // Only the n bytes actually sent are removed from the front, which keeps
                        // anything appended meanwhile. For example, with 10 bytes queued, a send
                        // of 6 leaves 4 plus any new bytes for the next pass.
                        sendBuf.RemoveRange(0, n);
                    }
                }
                System.Threading.CancellationTokenSource cts_sendDelayTask;
                lock (sendBuf)
                {
                    if (cts_waitForSend == null)
                    {
                        cts_waitForSend = new System.Threading.CancellationTokenSource();
                    }
                    // The wait ends when Write cancels cts_waitForSend or OnTask cancels
                    // cts_sendTask. If Write ran after the queue was drained, it already left a
                    // cancelled source here. The linked token is then already cancelled and the
                    // wait returns at once, so queued bytes are not left waiting.
                    cts_sendDelayTask = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cts_waitForSend.Token, cts_sendTask.Token);
                }
                try
                {
                    // A delay of -1 waits with no time limit; the resulting cancellation exception
                    // is swallowed because it is the normal wake-up.
                    Task.Delay(-1, cts_sendDelayTask.Token).Wait();
                }
                catch (Exception)
                {
                }
                // Disposing unregisters the linked source from cts_sendTask's token.
                cts_sendDelayTask.Dispose();


                lock (sendBuf)
                {
                    // The source is cleared so the next pass gets a fresh, uncancelled one. Bytes
                    // written before this point are still sent, because the loop drains sendBuf
                    // again before waiting.
                    cts_waitForSend = null;
                }
            }

        }

        System.Threading.CancellationTokenSource cts_waitForSend;
        public void Write(IEnumerable<byte> buf)
        {
            if (IsConnected == false)
                return;

            lock (sendBuf)
            {
                sendBuf.AddRange(buf);
                // The source is created and cancelled under the same lock, so a Write that comes
                // before SendTask starts waiting still leaves a cancelled token for it to find.
                if (cts_waitForSend == null)
                {
                    cts_waitForSend = new System.Threading.CancellationTokenSource();
                }

                cts_waitForSend.Cancel();
            }
        }


        public void DiscardInBuffer()
        {
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
