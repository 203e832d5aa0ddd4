// The libraries' one short example: a high-voltage source read and set through ZaldaTo, and the
// scan controller commanded through BriveNia, as a caller would join them. Start the stand-ins
// first (see README); addresses come from the arguments:
//   mono Example.exe [source 127.0.0.1:1502] [controller 127.0.0.1:20007]
using BriveNia;
using BriveNia.Inc;
using GeneralGommunication;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using ZaldaTo;

namespace Example
{
    /// <summary>
    /// Runs both demos in turn on the main thread, whose dispatcher every wait pumps.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Returns 0 when both demos finish and 1 when a wait passes its 10-second limit; any other
        /// exception is not caught here.
        /// </summary>
        static int Main(string[] args)
        {
            string sourceAddr = args.Length > 0 ? args[0] : "127.0.0.1:1502";
            string controllerAddr = args.Length > 1 ? args[1] : "127.0.0.1:20007";
            try
            {
                HighVoltageSource(sourceAddr);
                ScanController(controllerAddr);
                return 0;
            }
            catch (TimeoutException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        static void HighVoltageSource(string addr)
        {
            Console.WriteLine($"== high-voltage source at {addr}");
            var connector = new ModbusAsciiAsyncConnector();
            connector.Init();
            connector.Connect(addr);
            // Pumps the dispatcher until IsConnected turns true, or throws after 10 s.
            Wait(() => connector.IsConnected, "the source did not connect");

            var unit = new ZaldaToUnit();
            unit.Init(connector, TimeSpan.FromMilliseconds(200));
            unit.ID = 1;

            bool set = false;
            // The six values go in the order the next print names them; the callback only marks
            // that an answer came.
            unit.Core.SetParam(30000, 150, 200, 60000, 300, 10, (ctx, ret) => set = true, null);
            Wait(() => set, "SetParam was not answered");
            Console.WriteLine("SetParam: HvSet=30000 IanSet=150 IlimSet=200 HvMax=60000 IanMax=300 IpreSet=10");

            GetParam_Response param = null;
            // The answer arrives as object and is cast; param staying null means no answer yet.
            unit.Core.GetParam((ctx, ret) => param = (GetParam_Response)ret, null);
            Wait(() => param != null, "GetParam was not answered");
            Console.WriteLine($"GetParam: HvSet={param.HvSet} IanSet={param.IanSet} IlimSet={param.IlimSet} HvMax={param.HvMax} IanMax={param.IanMax} IpreSet={param.IpreSet}");

            // Three 250 ms pumps let the unit's polling run between prints, so each line can show
            // newer values.
            for (int i = 0; i < 3; i++)
            {
                Pump(250);
                Console.WriteLine($"polled: IsConnected={unit.IsConnected} HvCurrent={unit.HvCurrent} IanCurrent={unit.IanCurrent}");
            }
            connector.Disconnect();
        }

        static void ScanController(string addr)
        {
            Console.WriteLine($"== scan controller at {addr}");
            var core = new QuaviVo2021B2Core();
            var client = new GComm_TcpClient { Addr = addr };
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Each buffer the core builds is written to the socket; a null buffer is skipped.
            core.SendMsgEvent += (s, buf) => { if (buf != null) client.Write(buf); };
            // Received bytes are queued onto the main thread's dispatcher, so RecMsg and the
            // callbacks it fires run on the pumping thread, not on the thread that raised
            // DataReceived.
            client.DataReceived += (s, buf) => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => core.RecMsg(buf)));
            client.Start();
            Wait(() => client.IsConnected, "the controller did not connect");

            // Call pumps until the reply, and X4 prints the returned value as four hex digits.
            Console.WriteLine($"GetIn: {Call(cb => core.GetIn(cb, null)):X4}");
            // Only the bits in mask 0x00FF take the bits of 0x0055; the GetOut below reads the
            // result back.
            Call(cb => core.SetOutPorts(0x00FF, 0x0055, cb, null));
            Console.WriteLine("SetOutPorts: mask=00FF value=0055");
            Console.WriteLine($"GetOut: {Call(cb => core.GetOut(cb, null)):X4}");

            // the pushed data, timed by the controller's tick, fills the 1 ms data pool
            var helper = new TimeGridAdvHelper();
            DateTime time = DateTime.Now;
            byte? lastTick = null;
            core.PushDataEvent += (s, e) =>
            {
                // SysTick has 7 bits and wraps at 128, so adding 128 before the modulo keeps the
                // step positive: a tick of 3 after 125 gives (3 - 125 + 128) % 128 = 6 ms.
                if (lastTick != null) time = time.AddMilliseconds((e.SysTick - lastTick.Value + 128) % 128);
                lastTick = e.SysTick;
                // A missing encoder or input value is stored as 0.
                helper.AddData(time, e.AD, e.AD2, e.ENC1 ?? 0, e.ENC2 ?? 0, e.In ?? 0);
            };

            PushRunResultEventArgs result = null;
            core.PushRunResultEvent += (s, e) => result = e;
            // The reply to RunTo only acknowledges the command; the end of the move arrives later
            // as a pushed run result.
            Call(cb => core.RunTo(300, 1, cb, null));
            Console.WriteLine("RunTo: target=300 serial=1");
            Wait(() => result != null, "no run result was pushed");
            Console.WriteLine($"PushRunResultEvent: serial={result.Serial} status={result.Status}");
            // Another 100 ms lets the last pushed samples reach the pool before it is gridded.
            Pump(100);

            TimeGridAdvHelperExt.ToGrid(helper.DataPool, 10, 100, out int start, out int end, out int[] ads, out int[] ad2s, true);
            Console.WriteLine($"data pool: {helper.DataPool.Count} samples of 1 ms");
            Console.WriteLine($"grid {start}..{end} (10 counts a cell), AD: {string.Join(" ", ads)}");
            client.Stop();
        }

        /// <summary>
        /// Turns a callback request into a blocking call: the callback stores the reply and sets
        /// done, and Wait pumps until then; the reply can be null.
        /// </summary>
        static object Call(Action<CallBackHandler> request)
        {
            object ret = null;
            bool done = false;
            request((ctx, r) => { ret = r; done = true; });
            Wait(() => done, "no answer");
            return ret;
        }

        /// <summary>
        /// Checks the condition before each 10 ms pump, so a condition that is already true returns
        /// at once; after 10 s it throws the TimeoutException that Main reports.
        /// </summary>
        static void Wait(Func<bool> condition, string error)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > 10000) throw new TimeoutException(error);
                Pump(10);
            }
        }

        /// <summary>
        /// Runs this thread's dispatcher for a while, so timers tick and queued calls run.
        /// </summary>
        static void Pump(int ms)
        {
            // A nested frame runs the dispatcher until the one-shot timer clears Continue;
            // stopping the timer in its own Tick keeps it from firing after this call returns.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
