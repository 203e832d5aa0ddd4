using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

// The links' timeouts are a few hundred milliseconds, and test classes run side by side keep
// enough threads blocked to delay timer callbacks past them: the classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Pumps this thread's dispatcher (so DispatcherTimers tick and BeginInvoke calls run) until a
    /// condition holds or the time runs out.
    /// </summary>
    static class PumpHelper
    {
        static PumpHelper()
        {
            // Every link, listener and server holds a pool thread while it blocks on its socket.
            ThreadPool.SetMinThreads(200, 200);
        }

        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                For(10);
            }
            return true;
        }

        public static void For(int ms)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
