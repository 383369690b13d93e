// Stand-in for the HockeyApp crash upload and App Center ingestion servers, which can't be had:
// mono CrashServer.exe <prefix, e.g. http://localhost:5080/> <folder>, running until stopped.
using System;
using System.Threading;

namespace CrashServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: CrashServer.exe <prefix, e.g. http://localhost:5080/> <folder>");
                return 2;
            }

            using (new Server(args[0], args[1]))
            {
                Console.WriteLine("Listening on " + args[0] + ", saving to " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
