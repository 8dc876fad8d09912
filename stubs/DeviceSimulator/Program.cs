// Stand-in for the power supply: the console entry point, for starting the device by hand.
using System;
using System.Threading;

namespace DeviceSimulator
{
    public static class Program
    {
        /// <summary>Usage: DeviceSimulator.exe [--port N] [--old] [--low] [--data file]; Enter or Ctrl-C stops.</summary>
        public static int Main(string[] args)
        {
            int port = 1502;
            bool old = false, low = false;
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
                    case "--old": old = true; break;
                    case "--low": low = true; break;
                    case "--data" when i + 1 < args.Length: data = args[++i]; break;
                    default:
                        Console.Error.WriteLine("usage: DeviceSimulator.exe [--port N] [--old] [--low] [--data file]");
                        return 2;
                }
            }

            var simulator = new Simulator(data) { OldDevice = old, LowRegistersOnly = low };
            simulator.Log += line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
            simulator.Start(port);
            Console.WriteLine("data " + simulator.DataFile + "; Enter or Ctrl-C stops");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // Enter stops; with no console input (stdin closed) only Ctrl-C does.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            simulator.Stop();
            return 0;
        }
    }
}
