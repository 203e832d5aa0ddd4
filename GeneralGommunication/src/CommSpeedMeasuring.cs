/*
 * Measures received-byte and frame rates over windows of about one second. Callers feed counts
 * through IncRec and IncPack, which add nothing unless a measurement is running. StartMeasure
 * launches a background task that polls every 100 ms. Once a window passes one second, the task
 * takes the counters and zeroes them under a lock on the instance, then divides them by the
 * measured time. Reset, the increment methods and the task all share that lock. StopMeasure
 * cancels the task through its token and clears IsMeasuring.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GeneralGommunication
{
    public class CommSpeedMeasuring : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        int packCnt = 0;
        int recCnt = 0;

        public bool IsMeasuring { get; private set; } = false;
        public int CommSpeed { get; private set; } = 0;
        public int PackSpeed { get; private set; } = 0;

        protected CancellationTokenSource cancellationTokenSource;

        public void StartMeasure()
        {
            // A start while already running returns without launching another task.
            if (IsMeasuring)
                return;

            IsMeasuring = true;

            // Clears counts left from the partial last window of an earlier run, so they do not
            // inflate the first new rate.
            Reset();


            cancellationTokenSource = new CancellationTokenSource();

            // Each task gets its own token, so a task still in its delay after a quick stop and
            // start ends instead of reading the new one.
            var token = cancellationTokenSource.Token;
            Task.Factory.StartNew(() => this.MeasureTask(token), token);

        }

        public void StopMeasure()
        {
            cancellationTokenSource.Cancel();

            IsMeasuring = false;
        }

        void MeasureTask(CancellationToken token)
        {
            // Each run times its windows from zero on a stopwatch of its own.
            Stopwatch stopwatch = Stopwatch.StartNew();

            while (!token.IsCancellationRequested)
            {
                // With the 100 ms poll, a window closes somewhere between 1.0 and about 1.1
                // seconds.
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(1))
                {
                    int recCnt;
                    int packCnt;
                    double seconds;
                    lock (this)
                    {
                        // Reading the time and zeroing the counters in one locked step puts every
                        // IncRec count wholly in this window or the next.
                        seconds = stopwatch.Elapsed.TotalSeconds;
                        stopwatch.Restart();

                        recCnt = this.recCnt;
                        packCnt = this.packCnt;

                        this.recCnt = 0;
                        this.packCnt = 0;
                    }

                    // Dividing by the measured seconds corrects for late windows: 2200 bytes over
                    // 1.1 s gives 2000.
                    CommSpeed = (int)(recCnt / seconds);
                    PackSpeed = (int)(packCnt / seconds);
                }

                Task.Delay(100).Wait();
            }

            stopwatch.Stop();


        }

        public void Reset()
        {
            lock (this)
            {
                recCnt = 0;
                packCnt = 0;
            }
        }

        public void IncRec(int cnt)
        {
            if (!IsMeasuring)
                return;

            lock (this)
            {
                recCnt += cnt;
            }
        }


        public void IncPack(int cnt)
        {
            if (!IsMeasuring)
                return;

            lock (this)
            {
                packCnt += cnt;
            }
        }


    }
}
