// Starts one device stand-in on 127.0.0.1 and runs until the process is ended:
//   mono Devices.exe board [port]                (acquisition board, default port 20006)
//   mono Devices.exe source [port] [station]     (high-voltage source, default 1502, station 1)
//   mono Devices.exe controller [port]           (scan controller, default 20007)
using System;
using System.Threading;

namespace Devices
{
    static class Program
    {
        static int Main(string[] args)
        {
            string kind = args.Length > 0 ? args[0] : "";
            // every link and server holds a pool thread while it blocks on its socket
            ThreadPool.SetMinThreads(32, 32);
            int Arg(int i, int def) => args.Length > i ? int.Parse(args[i]) : def;
            switch (kind)
            {
                case "source":
                    new SourceDevice(Arg(1, 1502), Arg(2, 1)).Start();
                    break;
                case "board":
                    Dev7EHost.Listen<BoardDevice>(Arg(1, 20006), d => d.Step());
                    break;
                case "controller":
                    Dev7EHost.Listen<ControllerDevice>(Arg(1, 20007), d => d.Step());
                    break;
                default:
                    Console.Error.WriteLine("usage: Devices.exe board|source|controller [port]");
                    return 1;
            }
            Console.WriteLine($"{kind} stand-in listening on 127.0.0.1");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
