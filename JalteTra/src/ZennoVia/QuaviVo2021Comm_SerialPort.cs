using System;
using System.ComponentModel;
using System.IO.Ports;
using Misc;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoVia
{
    /// <summary>
    /// Serial transport for the board. A background loop opens the port named by Addr, passes
    /// received bytes out through RecMsg, and retries every 2 s until Stop.
    /// </summary>
    public class QuaviVo2021Comm_SerialPort : IQuaviVo2021Comm
    {
        public string Addr { get; set; }
        public bool IsError => !string.IsNullOrEmpty(ErrMsg);
        public string ErrMsg { get; private set; }

        public bool IsConnected { get; private set; }
        public bool IsRunning { get; private set; }

        public event Action<byte[]> RecMsg;

        private SerialPort sp;
        private CancellationTokenSource cancellation;
        private Task task;
        private CancellationTokenSource cancellation_waitforSend;
        public event PropertyChangedEventHandler PropertyChanged;

        public QuaviVo2021Comm_SerialPort()
        {
            sp = new SerialPort();
            sp.BaudRate = 230400;
            sp.Parity = Parity.None;
            sp.StopBits = StopBits.One;
        }

        /// <summary>
        /// Messages are dropped while not connected. A write failure stores the message and clears
        /// IsConnected, which ends ReceiveTask so that OnTask reconnects.
        /// </summary>
        public void SendMsg(byte[] msg)
        {
            if (!IsConnected)
                return;
            try
            {
                sp.Write(msg, 0, msg.Length);

                ErrMsg = null;
            }
            catch (Exception ex)
            {
                ErrMsg = ex.Message;

                IsConnected = false;
            }
        }

        /// <summary>
        /// Runs on a pool thread until cancelled. Each pass connects (retrying inside ConnectTask),
        /// waits in ReceiveTask until the link is lost, then pauses 2 s. A cancelled delay throws,
        /// which ends the loop, and IsConnected is cleared on the way out.
        /// </summary>
        private void OnTask()
        {
            while (!cancellation.IsCancellationRequested)
            {
                ConnectTask();
                if (IsConnected)
                {
                    ReceiveTask();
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
        /// Retries Open every 2 s until it succeeds or is cancelled. The last failure message stays
        /// in ErrMsg until a successful open clears it.
        /// </summary>
        private void ConnectTask()
        {
            sp.PortName = Addr;

            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    sp.Open();

                    IsConnected = true;
                    ErrMsg = null;
                    break;
                }
                catch (Exception ex)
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

        /// <summary>
        /// Data arrives through the port's DataReceived event, not in this loop. The loop only
        /// keeps the handler attached while connected and checks IsConnected once a second. The
        /// handler is detached before returning so the next connection does not attach it twice,
        /// and the port is closed so the next connection can set its name and open it again.
        /// </summary>
        private void ReceiveTask()
        {
            sp.DataReceived += Sp_DataReceived;
            while (!cancellation.IsCancellationRequested)
            {
                if (!IsConnected)
                {
                    break;
                }
                try
                {
                    Task.Delay(1000, cancellation.Token).Wait();//延时1秒
                }
                catch (Exception)
                {
                    break;
                }
            }
            sp.DataReceived -= Sp_DataReceived;
            sp.Close();
        }


     

        #region Task
        /// <summary>
        /// A second call while running does nothing.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
                return;


            IsRunning = true;

            // After a quick Stop and Start the old worker may still be running, and it reads
            // cancellation to see it was cancelled, so it is waited for before that is replaced.
            try { task?.Wait(); } catch (AggregateException) { }
            sp.PortName = Addr;
            cancellation = new CancellationTokenSource();
            task = Task.Factory.StartNew(OnTask, cancellation.Token);
        }

        /// <summary>
        /// Reads whatever is buffered at this moment. Chunks are not aligned to frames; the
        /// receiver reassembles them. A port closed or lost meanwhile ends the read quietly.
        /// </summary>
        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] recBuf;
            try
            {
                var bufSize = sp.BytesToRead;
                if (bufSize <= 0)
                    return;

                recBuf = new byte[bufSize];
                sp.Read(recBuf, 0, bufSize);
            }
            catch (Exception)
            {
                return;
            }

            RecMsg?.Invoke(recBuf);
        }

        /// <summary>
        /// Cancels first so the loops stop retrying, then closes the port.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
                return;

            IsRunning = false;

            cancellation.Cancel();

            this.sp.Close();
        }
        #endregion

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
