// Stand-in for the log server: it takes the program's packets and sends remote messages back.
using System;
using System.Net;

namespace LogServer
{
    internal static class Program
    {
        /// <summary>
        /// LogServer.exe [ip:port]: listens there (by default where ObdeDor's settings point,
        /// 127.0.0.1:9527), prints each packet, and sends each line typed on standard input to
        /// the connected programs as a remote message, e.g. IsAutoSwitchEnabled=false.
        /// </summary>
        private static int Main(string[] args)
        {
            var address = IPAddress.Loopback;
            int port = 9527;
            if (args.Length > 0)
            {
                string[] parts = args[0].Split(':');
                if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out address) || !int.TryParse(parts[1], out port))
                {
                    Console.Error.WriteLine("usage: LogServer.exe [ip:port]");
                    return 2;
                }
            }

            var server = new Server(address, port);
            server.PacketReceived += packet => Console.WriteLine("[{0}] {1}", packet.Type, packet.Text);
            server.Start();
            Console.WriteLine("listening on {0}:{1}", address, server.Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                server.Send(line);
            }
            server.Stop();
            return 0;
        }
    }
}
