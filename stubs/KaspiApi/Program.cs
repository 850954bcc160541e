// Starts the Kaspi QR API stand-in: KaspiApi.exe PORT TRADEPOINT[,TRADEPOINT...] [POLL SCANWAIT CONFIRMWAIT]
using System;
using System.Threading;

namespace KaspiApi
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: KaspiApi.exe PORT TRADEPOINT[,TRADEPOINT...] [POLL SCANWAIT CONFIRMWAIT]");
                return;
            }
            int Option(int i, int fallback) => args.Length > i ? int.Parse(args[i]) : fallback;
            var server = new KaspiApiServer(args[1].Split(','), Option(2, 1), Option(3, 30), Option(4, 30));
            server.Start(int.Parse(args[0]));
            Console.WriteLine($"Kaspi QR API stand-in at {server.Url}, trade points {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
