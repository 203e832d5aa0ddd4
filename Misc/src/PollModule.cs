using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Misc
{
    /// <summary>
    /// Calls each configured action at its interval on the dispatcher of the thread that configured
    /// it; that thread must pump its dispatcher (a UI thread does).
    /// </summary>
    public class PollModule
    {
        public static PollModule Current { get; } = new PollModule();

        List<DispatcherTimer> timers = new List<DispatcherTimer>();

        public void Poll_Config(Action onPoll, TimeSpan interval)
        {
            var timer = new DispatcherTimer { Interval = interval };
            timer.Tick += (s, e) => onPoll();
            timer.Start();
            timers.Add(timer);
        }
    }
}
