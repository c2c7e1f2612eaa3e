// Part of the stand-in for the service's server (see StandInServer.cs): its console start.
using System;
using System.Threading;

namespace StandIn
{
    /// <summary>
    /// The stand-in's console start: --port N, --http-port N, --account NAME:PASSWORD (repeatable).
    /// Accounts answer "require payment" at login; nothing here marks one paid.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 7500, httpPort = 0;
            var accounts = new System.Collections.Generic.List<string[]>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--http-port": httpPort = int.Parse(args[i + 1]); break;
                    case "--account": accounts.Add(args[i + 1].Split(new[] { ':' }, 2)); break;
                    default:
                        Console.Error.WriteLine("usage: StandInServer.exe [--port N] [--http-port N] [--account NAME:PASSWORD]...");
                        return 2;
                }
            }
            var server = new StandInServer(port, httpPort);
            foreach (string[] account in accounts)
                server.AddAccount(account[0], account.Length > 1 ? account[1] : "");
            server.Start();
            Console.WriteLine("Stand-in server on 127.0.0.1:" + server.Port + ", HTTP on 127.0.0.1:" + server.HttpPort +
                ", " + accounts.Count + " account(s)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
