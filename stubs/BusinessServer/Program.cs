// Stand-in for the business server: runs BusinessServer.Server on 127.0.0.1:11432 from a terminal,
// printing the verification codes an SMS or mail would deliver, until Ctrl+C (SIGTERM also ends it).
using System;
using System.Threading;

namespace BusinessServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (Server server = new Server())
            using (ManualResetEvent stop = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };

                server.Start();
                Console.WriteLine("Business server stand-in listening on " + server.BaseUrl + " (Ctrl+C to stop)");
                stop.WaitOne();
                server.Stop();
                Console.WriteLine("Business server stand-in stopped");
            }
            return 0;
        }
    }
}
