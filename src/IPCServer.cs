using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace ObdeDor
{
    /// <summary>
    /// Takes the remote messages of other programs: they write them, framed as the log server
    /// does, to the named pipe, one client after another.
    /// </summary>
    internal class IPCServer
    {
        public const string PipeName = "DockWorksIPC";

        private readonly object _lock = new object();
        private Thread _thread;
        private NamedPipeServerStream _pipe;
        private volatile bool _stopping;

        public event RemoteMessage.MessageReceivedEventHandler MessageReceived;

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null)
                {
                    return;
                }
                _stopping = false;
                _thread = new Thread(Run) { IsBackground = true, Name = "IPCServer" };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                if (thread == null)
                {
                    return;
                }
                _stopping = true;
                if (_pipe != null)
                {
                    // Ends the wait for a client, or the read, that is in progress.
                    _pipe.Dispose();
                }
            }

            thread.Join();
            _thread = null;
        }

        private void Run()
        {
            var buffer = new byte[65536];

            while (true)
            {
                NamedPipeServerStream pipe;
                lock (_lock)
                {
                    if (_stopping)
                    {
                        _pipe = null;
                        return;
                    }
                    // Any number of instances: a restarting program overlaps the one that ends.
                    pipe = _pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }

                try
                {
                    using (pipe)
                    {
                        pipe.WaitForConnection();

                        int available = 0;
                        int read;
                        while ((read = pipe.Read(buffer, available, buffer.Length - available)) > 0)
                        {
                            RemoteMessage.ParseResult result;
                            RemoteMessage.Parse(buffer, available + read, out result);

                            Buffer.BlockCopy(buffer, result.BytesProcessed, buffer, 0, result.BytesRemain);
                            available = result.BytesRemain;

                            if (result.Messages.Length > 0)
                            {
                                MessageReceived?.Invoke(this, new RemoteMessage.MessageReceivedEventArgs(result.Messages));
                            }
                        }
                    }
                }
                catch (Exception ex) when (_stopping || ex is IOException)
                {
                    // Once stopping, whatever the disposed pipe throws ends the wait or the read.
                    if (!_stopping)
                    {
                        Debug.w("{0}", ex.ToString());
                    }
                }
            }
        }
    }
}
