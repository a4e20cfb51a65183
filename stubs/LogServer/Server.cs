// Stand-in for the log server: it takes the program's packets and sends remote messages back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LogServer
{
    /// <summary>
    /// One packet: the type byte (1 a log entry, 2 Connected) and the UTF-8 payload.
    /// </summary>
    public class Packet
    {
        public byte Type { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Listens for the program's connections, decodes the packets that come in and sends remote
    /// messages to the connected programs, in the same frame.
    /// </summary>
    public class Server
    {
        private const int HEADER_LENGTH = 5;

        private readonly IPEndPoint _endpoint;
        private readonly object _lock = new object();
        private readonly List<Packet> _received = new List<Packet>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public event Action<Packet> PacketReceived;

        public Server(IPAddress address, int port)
        {
            _endpoint = new IPEndPoint(address, port);
        }

        /// <summary>
        /// The port that it listens on (the one picked by the system when it was given 0).
        /// </summary>
        public int Port
        {
            get { return _endpoint.Port; }
        }

        public Packet[] Received
        {
            get { lock (_lock) { return _received.ToArray(); } }
        }

        public void Start()
        {
            var listener = new TcpListener(_endpoint);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _endpoint.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            lock (_lock)
            {
                _listener = listener;
            }
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "LogServer accept" }.Start();
        }

        /// <summary>
        /// Stops listening and drops the connected programs.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    _listener.Stop();
                    _listener = null;
                }
                foreach (var client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        /// <summary>
        /// Sends one remote message to each connected program.
        /// </summary>
        public void Send(string message)
        {
            var frame = Frame(1, message);
            lock (_lock)
            {
                foreach (var client in _clients)
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
            }
        }

        /// <summary>
        /// The frame of DockWorksLogEntry.ToPacket: the type byte, the payload length (high
        /// byte first), the low byte of the payload's byte sum and its complement, the payload.
        /// </summary>
        public static byte[] Frame(byte type, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            int sum = 0;
            foreach (byte b in payload)
            {
                sum += b;
            }
            var frame = new byte[HEADER_LENGTH + payload.Length];
            frame[0] = type;
            frame[1] = (byte)(payload.Length >> 8);
            frame[2] = (byte)payload.Length;
            frame[3] = (byte)sum;
            frame[4] = (byte)~sum;
            Buffer.BlockCopy(payload, 0, frame, HEADER_LENGTH, payload.Length);
            return frame;
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (_lock)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Read(client)) { IsBackground = true, Name = "LogServer read" }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // Stopped.
            }
        }

        private void Read(TcpClient client)
        {
            var data = new List<byte>();
            var buffer = new byte[65536];
            try
            {
                var stream = client.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    data.AddRange(new ArraySegment<byte>(buffer, 0, read));
                    while (data.Count >= HEADER_LENGTH && data.Count >= HEADER_LENGTH + ((data[1] << 8) | data[2]))
                    {
                        int length = (data[1] << 8) | data[2];
                        byte[] payload = data.GetRange(HEADER_LENGTH, length).ToArray();
                        var packet = new Packet { Type = data[0], Text = Encoding.UTF8.GetString(payload) };
                        int sum = payload.Sum(b => b);
                        bool fits = data[3] == (byte)sum && data[4] == (byte)~sum;
                        data.RemoveRange(0, HEADER_LENGTH + length);
                        if (!fits)
                        {
                            Console.Error.WriteLine("dropped a packet whose check bytes don't fit");
                            continue;
                        }
                        lock (_lock)
                        {
                            _received.Add(packet);
                        }
                        PacketReceived?.Invoke(packet);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // Dropped.
            }
            finally
            {
                lock (_lock)
                {
                    _clients.Remove(client);
                }
                client.Close();
            }
        }
    }
}
