/*
 * Wraps a SerialPort supplied through Init into the IGeneralComm interface and keeps it open on a
 * background worker. Start launches OnTask, which loops: ConnectTask retries Open every 2 s until
 * it succeeds or is cancelled. ReceiveTask then keeps the port attached to the SerialPort
 * DataReceived event until the connection is lost or cancelled, and closes it. The cycle restarts
 * after 2 s. Incoming bytes are forwarded from Sp_DataReceived. Write sends on the caller's
 * thread, and a failure clears IsConnected, which ends the receive wait and leads to a reconnect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using PropertyChanged;
using NLog;

namespace GeneralGommunication
{
    public class GComm_SerialPort : IGeneralComm, INotifyPropertyChanged
    {
        public Logger logger;

        public string Addr { get; set; }
        /// <summary>
        /// IsError comes only from ErrMsg: a null or empty message means no error, so each success
        /// path resets ErrMsg to null.
        /// </summary>
        public bool IsError { get => !string.IsNullOrEmpty(ErrMsg); }
        public string ErrMsg { get; private set; }
        public bool IsConnected { get; private set; }
        public bool IsRunning { get; private set; }

        public event IGeneralCommDataReceivedHandler DataReceived;
        public event PropertyChangedEventHandler PropertyChanged;

        SerialPort sp;

        public GComm_SerialPort()
        {
        }

        /// <summary>
        /// Start and the worker use sp without checking it for null, so this must run before Start;
        /// only DiscardInBuffer guards against a missing port.
        /// </summary>
        public void Init(SerialPort serialPort)
        {
            sp = serialPort;
        }

        public void Write(IEnumerable<byte> buf)
        {
            // Writes are dropped silently while not connected, so data sent during a reconnect is
            // lost rather than queued.
            if (IsConnected == false)
                return;

            try
            {
                var data = buf.ToArray();
                sp.Write(data, 0, data.Length);
                logger?.Debug($"serial W len={data.Length}");

                ErrMsg = null;
            }
            catch (Exception e)
            {
                ErrMsg = e.Message;
                // Clearing IsConnected here makes ReceiveTask leave its wait loop within about 1 s
                // and close the port, and OnTask then reopens it.
                IsConnected = false;
            }
        }

        System.Threading.CancellationTokenSource cancellation;
        Task task;
        void OnTask()
        {
            while (cancellation.IsCancellationRequested == false)
            {
                ConnectTask();

                if (IsConnected)
                {
                    ReceiveTask();
                }

                try
                {
                    // The 2 s pause paces reconnect cycles; a cancelled token makes Wait throw,
                    // which ends the worker.
                    Task.Delay(2000, cancellation.Token).Wait();
                }
                catch (Exception)
                {
                    break;
                }
            }

            IsConnected = false;
        }

        void ConnectTask()
        {
            // PortName is set again on each cycle so a changed Addr takes effect on reconnect;
            // SerialPort only accepts a new PortName while the port is closed.
            sp.PortName = Addr;

            while (cancellation.IsCancellationRequested == false)
            {
                try
                {
                    sp.Open();
                    IsConnected = true;
                    ErrMsg = null;
                    return;
                }
                catch (Exception e)
                {
                    ErrMsg = e.Message;
                }

                try
                {
                    Task.Delay(2000, cancellation.Token).Wait();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        void ReceiveTask()
        {
            // Bytes arrive through the SerialPort event, not this loop. The handler is removed and
            // the port closed on exit, so reconnect cycles never attach it twice and can set
            // PortName again.
            sp.DataReceived += Sp_DataReceived;

            while (cancellation.IsCancellationRequested == false)
            {
                if (IsConnected == false)
                {
                    break;
                }

                try
                {
                    // This loop reads nothing itself; it only checks IsConnected and cancellation
                    // about once a second.
                    Task.Delay(1000, cancellation.Token).Wait();
                }
                catch (Exception)
                {
                    break;
                }
            }

            sp.DataReceived -= Sp_DataReceived;
            sp.Close();
        }

        public void Start()
        {
            if (IsRunning)
                return;

            IsRunning = true;

            // After a quick Stop and Start the old worker may still be running, and it reads
            // cancellation to see it was cancelled, so it is waited for before that is replaced.
            try { task?.Wait(); } catch (AggregateException) { }
            sp.PortName = Addr;

            cancellation = new System.Threading.CancellationTokenSource();
            task = Task.Factory.StartNew(OnTask, cancellation.Token);

        }

        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The event can fire with nothing waiting to be read. A port closed or lost meanwhile
            // ends the read quietly.
            int n;
            byte[] buf;
            try
            {
                n = sp.BytesToRead;
                if (n <= 0)
                    return;

                buf = new byte[n];
                var len = sp.Read(buf, 0, n);
            }
            catch (Exception)
            {
                return;
            }
            logger?.Debug($"serial R len={n}");

            DataReceived?.Invoke(this, buf);
        }

        public void Stop()
        {
            if (IsRunning == false)
                return;
            IsRunning = false;
            IsConnected = false;

            cancellation.Cancel();
            // The port is closed here as well as in ReceiveTask, so Stop does not have to wait for
            // the worker's next poll to release it.
            sp.Close();
        }

        public void DiscardInBuffer()
        {
            if (sp == null)
                return;
            // Drops bytes already buffered by the driver but not yet read through DataReceived;
            // before Init it does nothing.
            sp.DiscardInBuffer();

        }
    }
}
