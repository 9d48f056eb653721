// A plain stand-in for the world server that the agents talk to. The real world server is a
// separate simulation program that is not in this repository; this one keeps a small world and
// does what the agents ask, so that the project can be run and tested.
using System;
using System.Threading;

namespace WorldServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the port (default 4011) and the address to listen on (default 127.0.0.1).
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4011;
            string host = args.Length > 1 ? args[1] : "127.0.0.1";
            Console.WriteLine("A plain stand-in for the world server that the agents talk to (the real one is a separate simulation program, not in this repository).");
            Server server = new Server(host, port);
            server.Start();
            Console.WriteLine("Listening on {0}:{1}", host, server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
