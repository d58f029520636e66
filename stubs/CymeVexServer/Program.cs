// Starts the CymeVex asset server stand-in:
//   mono CymeVexServer.exe <port> <folder> <client id> <client secret> <server client id> <server client secret>
using System;
using System.Collections.Generic;
using System.Threading;

namespace CymeVexServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: CymeVexServer.exe <port> <folder> <client id> <client secret> <server client id> <server client secret>");
                Environment.Exit(2);
            }
            var server = new AssetServer($"http://127.0.0.1:{args[0]}/", args[1], new Dictionary<string, string> { [args[2]] = args[3], [args[4]] = args[5] });
            server.Start();
            Console.WriteLine($"CymeVex asset server stand-in on http://127.0.0.1:{args[0]}/ serving {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
