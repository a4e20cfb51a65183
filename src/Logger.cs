/*
 * Sends log entries as encoded packets over TCP to a log server and reconnects after failures.
 * Entries are dropped until the tag has a model name, and they are queued until it also has a MAC
 * address. Packets collect in a memory buffer that one SendAsync at a time flushes while the
 * socket is connected. Connect, send and receive completions arrive through one handler, which
 * uses a per-Open token to ignore stale events and a socket status to defer closing until a
 * pending send ends. Received bytes are parsed and raised through MessageReceived, and a single
 * lock guards all shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WDK.NET;

namespace ObdeDor
{
    /// <summary>
    /// Contract implemented by both the network logger below and DummyDockWorksLogger, so callers
    /// can use either.
    /// </summary>
    interface IDockWorksLogger
    {
        event RemoteMessage.MessageReceivedEventHandler MessageReceived;

        void Close();
        void Open();
        void SetTag(DockWorksLogger.Tag tag);
        void WriteEntries(DockWorksLogEntry[] entries);
        void WriteEntry(DockWorksLogEntry entry);
    }

    internal class DockWorksLogger : IDockWorksLogger
    {
        /// <summary>
        /// The default server, used only when no command-line argument parses as an IP endpoint.
        /// The address must be accepted by IPAddress.Parse, or Open throws.
        /// </summary>
        public static string LogServerIPAddress { get; set; }
        public static int LogServerPort { get; set; }

        /// <summary>
        /// Identifies the docking station. ToString joins the fields with a hyphen: model "D1" and
        /// MAC "00-11" give "D1-00-11".
        /// </summary>
        public struct Tag
        {
            public string DockingStationModelName;
            public string EthernetMacOnDockingStation;

            public override string ToString()
            {
                return string.Format("{0}-{1}", this.DockingStationModelName, this.EthernetMacOnDockingStation);
            }
        }

        /// <summary>
        /// The delay before each reconnect attempt, read once per instance from application
        /// settings and passed to Thread.Sleep, so it is in milliseconds.
        /// </summary>
        readonly int WAIT_TIME_FOR_RECONNECTION = Properties.Settings.Default.WaitingTimeForReconnection;

        /// <summary>
        /// Guards every field below. Completion callbacks and the reconnect task take it before
        /// touching socket state.
        /// </summary>
        readonly Object _lock = new Object();
        /// <summary>
        /// Holds entries that arrived while the tag had a model name but no MAC; SetTag encodes
        /// them once the MAC is known.
        /// </summary>
        Queue<DockWorksLogEntry> _logQueue = new Queue<DockWorksLogEntry>();
        /// <summary>
        /// Cleared on the first successful Open, so the startup entry goes into the buffer only
        /// once per logger instance.
        /// </summary>
        bool _openForFirstTime = true;

        Tag _tag;
        /// <summary>
        /// Encoded packets waiting to be sent, including bytes carried over from a dropped
        /// connection.
        /// </summary>
        MemoryStream _logBuffer;
        Socket _socket;
        /// <summary>
        /// A new object on each Open, set as UserToken on both event args. A completion whose token
        /// differs comes from an earlier session, or arrives after Close has set this to null, and
        /// is ignored.
        /// </summary>
        Object _socketToken;
        /// <summary>
        /// Sending means a SendAsync is pending. The two Closing values mean the socket must be
        /// closed once that send, or the pending receive, completes: with a reconnect for
        /// ClosingToReconnect and without one for Closing.
        /// </summary>
        SocketStatus _socketStatus;
        SocketAsyncEventArgs _socketSendAsyncEventArgs;
        SocketAsyncEventArgs _socketReceiveAsyncEventArgs;
        /// <summary>
        /// Close waits for this delayed reconnect so that no new socket is created during teardown.
        /// </summary>
        Task _reconnectTask;
        DockWorksLoggerStatus _status = DockWorksLoggerStatus.Closed;

        public event RemoteMessage.MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Ignored unless the logger is opened. An empty model name discards every queued entry. A
        /// model name with a MAC encodes the queue with the new tag, appends it to the buffer and
        /// attempts a send. A model name without a MAC leaves the queue as it is.
        /// </summary>
        public void SetTag(Tag tag)
        {
            lock (this._lock)
            {
                if (this._status != DockWorksLoggerStatus.Opened) return;
                this._tag = tag;

                if (string.IsNullOrEmpty(tag.DockingStationModelName))
                {
                    this._logQueue.Clear();
                }
                else if (!string.IsNullOrEmpty(tag.EthernetMacOnDockingStation))
                {
                    foreach (var entry in this._logQueue)
                    {
                        var packet = entry.ToPacket(this._tag);
                        this._logBuffer.Write(packet, 0, packet.Length);
                    }
                    this._logQueue.Clear();
                    SendLogToServer();
                }
            }
        }
        /// <summary>
        /// Acts only from Closed; calls made while opened or closing do nothing. Resets all state,
        /// seeds the buffer with a Connected entry (and, on the first Open, the startup entry)
        /// encoded with the empty tag, and starts the first connect.
        /// </summary>
        public void Open()
        {
            lock (this._lock)
            {
                if (this._status != DockWorksLoggerStatus.Closed) return;

                this._tag.DockingStationModelName = String.Empty;
                this._tag.EthernetMacOnDockingStation = String.Empty;
                this._logQueue.Clear();
                this._logBuffer = null;
                this._socket = null;
                this._socketToken = new object();
                this._socketStatus = SocketStatus.NULL;
                this._socketSendAsyncEventArgs = null;
                this._socketReceiveAsyncEventArgs = null;
                this._reconnectTask = null;

                bool succeeded = false;

                try
                {
                    this._logBuffer = new MemoryStream();

                    var entry = new ConnectedLogEntry();
                    var packet = entry.ToPacket(this._tag);
                    this._logBuffer.Write(packet, 0, packet.Length);

                    if (this._openForFirstTime)
                    {
                        var firstLaunchEntry = new AppStartupLogEntry();
                        packet = firstLaunchEntry.ToPacket(this._tag);
                        this._logBuffer.Write(packet, 0, packet.Length);
                    }

                    this._socketSendAsyncEventArgs = new SocketAsyncEventArgs();
                    // The send args carry no data until SendLogToServer sets a buffer. CloseSocket
                    // relies on a Count of zero to tell that no bytes were in flight.
                    this._socketSendAsyncEventArgs.SetBuffer(null, 0, 0);
                    this._socketSendAsyncEventArgs.UserToken = this._socketToken;
                    this._socketSendAsyncEventArgs.Completed += SocketAsyncEventArgs_Completed;

                    IPEndPoint endpoint = null;

                    // GetCommandLineArgs includes the program path as its first element. The first
                    // argument that parses as an endpoint overrides the configured server.
                    foreach (var str in Environment.GetCommandLineArgs())
                    {
                        IPEndPoint endpoint_tmp;
                        if (NetworkUtility.TryParseIPEndPoint(str, out endpoint_tmp))
                        { endpoint = endpoint_tmp; break; }
                    }

                    if (endpoint == null)
                    {
                        // If IPAddress.Parse throws here, the finally block disposes what was
                        // created and the status stays Closed.
                        endpoint = new IPEndPoint(IPAddress.Parse(LogServerIPAddress), LogServerPort);
                    }
                    
                    this._socketSendAsyncEventArgs.RemoteEndPoint = endpoint;

                    this._socketReceiveAsyncEventArgs = new SocketAsyncEventArgs();
                    // One 64 KiB receive buffer serves the whole session; ProcessReceive keeps
                    // unparsed bytes at its start.
                    this._socketReceiveAsyncEventArgs.SetBuffer(new byte[65536], 0, 65536);
                    this._socketReceiveAsyncEventArgs.UserToken = this._socketToken;
                    this._socketReceiveAsyncEventArgs.Completed += SocketAsyncEventArgs_Completed;

                    this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    this._socketStatus = SocketStatus.Connecting;
                    this._status = DockWorksLoggerStatus.Opened;
                    this._openForFirstTime = false;

                    // Set before ConnectToServer, so a failed connect is handled by that method's
                    // own close-and-reconnect path rather than by the cleanup below.
                    succeeded = true;

                    Debug.i("connect to server ...");
                    ConnectToServer();
                }
                finally
                {
                    if (!succeeded)
                    {
                        if (this._socketReceiveAsyncEventArgs != null)
                        { this._socketReceiveAsyncEventArgs.Dispose(); this._socketReceiveAsyncEventArgs = null; }

                        if (this._socketSendAsyncEventArgs != null)
                        { this._socketSendAsyncEventArgs.Dispose(); this._socketSendAsyncEventArgs = null; }

                        if (this._logBuffer != null)
                        { this._logBuffer.Dispose(); this._logBuffer = null; }
                    }
                }
            }
        }
        /// <summary>
        /// Marks Closing under the lock, then waits for any reconnect task outside the lock. That
        /// task needs the lock to run, so waiting while holding it would deadlock. Once running,
        /// the task sees Closing and opens no new socket.
        /// </summary>
        public void Close()
        {
            lock (this._lock)
            {
                if (this._status != DockWorksLoggerStatus.Opened) return;

                this._status = DockWorksLoggerStatus.Closing;
            }

            if (this._reconnectTask != null)
            {
                try
                {
                    this._reconnectTask.Wait();
                }
                catch (Exception ex)
                {
                    Debug.e("{0}", ex.ToString());
                }
                finally
                {
                    this._reconnectTask = null;
                }
            }

            lock (this._lock)
            {
                // Closes any existing socket without scheduling a reconnect, then releases both
                // event args, the buffer and the queue. The status returns to Closed, ready for
                // another Open.
                if (this._socketStatus != SocketStatus.NULL)
                {
                    CloseSocket(false);
                }

                // With the token cleared, any completion still in flight for this session returns
                // immediately.
                this._socketToken = null;
                this._socketSendAsyncEventArgs.Dispose();
                this._socketSendAsyncEventArgs = null;
                this._socketReceiveAsyncEventArgs.Dispose();
                this._socketReceiveAsyncEventArgs = null;

                this._logBuffer.Dispose();
                this._logBuffer = null;
                this._logQueue.Clear();

                this._status = DockWorksLoggerStatus.Closed;
            }
        }

        /// <summary>
        /// Closes the current socket. When reconnect is true, it rebuilds the buffer in this order:
        /// a Connected entry (only if this socket had connected), the bytes of an unfinished send,
        /// then the waiting log bytes. It then schedules a new connect after the wait time.
        /// Example: a 40-byte entry, 100 unsent bytes and 60 buffered bytes give a 200-byte buffer.
        /// Callers hold the lock.
        /// </summary>
        private void CloseSocket(bool reconnect)
        {
            // A socket that never connected leaves the Connected entry of its attempt waiting
            // in the buffer, so the next attempt needs no other.
            bool connected = this._socketStatus != SocketStatus.Connecting;
            // Shutdown throws on a socket that never connected. The error is ignored because the
            // socket is closed next anyway.
            try { this._socket.Shutdown(SocketShutdown.Send); }
            catch { }
            this._socket.Close();
            this._socket = null;
            this._socketStatus = SocketStatus.NULL;
            this._socketSendAsyncEventArgs.AcceptSocket = null;
            this._socketReceiveAsyncEventArgs.AcceptSocket = null;

            if (reconnect)
            {
                var packet = connected ? new ConnectedLogEntry().ToPacket(this._tag) : new byte[0];
                var buffer = new byte[packet.Length + this._socketSendAsyncEventArgs.Count + this._logBuffer.Length];

                Buffer.BlockCopy(packet, 0, buffer, 0, packet.Length);

                if (this._socketSendAsyncEventArgs.Count > 0)
                    Buffer.BlockCopy(this._socketSendAsyncEventArgs.Buffer, 0, buffer, packet.Length, this._socketSendAsyncEventArgs.Count);

                if (this._logBuffer.Length > 0)
                    Buffer.BlockCopy(this._logBuffer.GetBuffer(), 0, buffer, packet.Length + this._socketSendAsyncEventArgs.Count, (int)this._logBuffer.Length);

                // The unsent bytes now sit in the log buffer, so the send args are emptied to keep
                // them from being copied in again on a later close.
                this._socketSendAsyncEventArgs.SetBuffer(null, 0, 0);
                this._logBuffer.SetLength(0);
                this._logBuffer.Write(buffer, 0, buffer.Length);

                // Runs on a pool thread and sleeps without holding the lock. It reconnects only if
                // the logger is still opened when it wakes.
                this._reconnectTask = Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(WAIT_TIME_FOR_RECONNECTION);

                    lock (this._lock)
                    {
                        if (this._status == DockWorksLoggerStatus.Opened)
                        {
                            this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            this._socketStatus = SocketStatus.Connecting;

                            Debug.i("reconnect to server ...");
                            ConnectToServer();
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Starts an asynchronous connect with the send args, which carry the remote endpoint. When
        /// ConnectAsync completes synchronously, the Completed event is not raised, so the result
        /// is handled here. A synchronous failure, or a SocketException, closes the socket and
        /// schedules a reconnect.
        /// </summary>
        private void ConnectToServer()
        {
            bool needToCloseSocket = false;
            bool succeeded = false;
            bool completFunctionRightNow = false;

            try
            {
                completFunctionRightNow = !this._socket.ConnectAsync(this._socketSendAsyncEventArgs);
                succeeded = true;

                if (completFunctionRightNow)
                {
                    if (this._socketSendAsyncEventArgs.SocketError == SocketError.Success)
                    {
                        succeeded = true;
                    }
                    else
                    {
                        needToCloseSocket = true;
                        succeeded = false;//error
                        Debug.w("ConnectAsync: {0}", this._socketSendAsyncEventArgs.SocketError.ToString());
                        return;
                    }                    
                }
            }
            catch (SocketException ex)
            {
                needToCloseSocket = true;
                Debug.w("{0}", ex.ToString());
            }
            finally
            {
                if (!succeeded)
                {
                    CloseSocket(needToCloseSocket);
                }              
            }

            // Placed after the try so that a successful synchronous connect goes on to receiving
            // and sending; the failure paths return from inside the try and never get here.
            if (completFunctionRightNow)
            {
                OnConnectCompleted();
            }
        }

        public void WriteEntry(DockWorksLogEntry entry)
        {
            WriteEntries(new DockWorksLogEntry[] { entry });
        }
        /// <summary>
        /// Entries are dropped unless the logger is opened and the tag has a model name. Without a
        /// MAC they wait in the queue for SetTag. With a MAC they are encoded and appended to the
        /// buffer, and a send is attempted, which does nothing unless the socket is Connected. A
        /// pending send picks up the rest when it completes.
        /// </summary>
        public void WriteEntries(DockWorksLogEntry[] entries)
        {
            lock (this._lock)
            {
                if (this._status != DockWorksLoggerStatus.Opened ||
                    string.IsNullOrEmpty(this._tag.DockingStationModelName)) return;

                if (string.IsNullOrEmpty(this._tag.EthernetMacOnDockingStation))
                {
                    foreach (var entry in entries)
                    {
                        this._logQueue.Enqueue(entry);
                    }
                }
                else
                {
                    foreach (var entry in entries)
                    {
                        var packet = entry.ToPacket(this._tag);
                        this._logBuffer.Write(packet, 0, packet.Length);
                    }
                    SendLogToServer();
                }
            }
        }

        /// <summary>
        /// Handles completions of both event args on socket threads, ignoring events whose token is
        /// stale. Parsing of received data runs after the lock is released, so MessageReceived
        /// handlers do not run under the logger lock.
        /// </summary>
        void SocketAsyncEventArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            bool needToProcessReceive = false;

            lock (this._lock)
            {
                if (e.UserToken != this._socketToken) return;

                switch (e.LastOperation)
                {
                    case SocketAsyncOperation.Connect:
                        if (e.SocketError != SocketError.Success)
                        {
                            Debug.w("ConnectAsync: {0}", e.SocketError.ToString());
                            CloseSocket(true);
                        }
                        else
                        {
                            OnConnectCompleted();
                        }
                        break;

                    case SocketAsyncOperation.Send:
                        // The send args keep their buffer, so CloseSocket copies the unsent bytes
                        // into the next connection. If no close is pending yet, the socket is only
                        // marked, and the receive path performs the close when its receive
                        // completes.
                        if (e.SocketError != SocketError.Success)
                        {
                            Debug.w("SendAsync: {0}", e.SocketError.ToString());

                            if (this._socketStatus == SocketStatus.ClosingToReconnect || this._socketStatus == SocketStatus.Closing)
                            {
                                CloseSocket(this._socketStatus == SocketStatus.ClosingToReconnect);
                            }
                            else
                            {
                                this._socketStatus = SocketStatus.ClosingToReconnect;
                            }
                        }
                        else
                        {
                            // Clearing the args stops CloseSocket from resending bytes already
                            // delivered. The status then returns to Connected, and anything
                            // buffered meanwhile is sent.
                            this._socketSendAsyncEventArgs.SetBuffer(null, 0, 0);

                            if (this._socketStatus == SocketStatus.ClosingToReconnect || this._socketStatus == SocketStatus.Closing)
                            {
                                CloseSocket(this._socketStatus == SocketStatus.ClosingToReconnect);
                            }
                            else
                            {
                                this._socketStatus = SocketStatus.Connected;
                                SendLogToServer();
                            }
                        }
                        break;

                    case SocketAsyncOperation.Receive:
                        // A receive that completes while a close is pending performs that close
                        // instead of processing its data.
                        if (this._socketStatus == SocketStatus.ClosingToReconnect || this._socketStatus == SocketStatus.Closing)
                        {
                            CloseSocket(this._socketStatus == SocketStatus.ClosingToReconnect);
                        }
                        else
                        {
                            needToProcessReceive = OnReceiveCompleted(e);
                        }
                        break;
                }
            }

            // ProcessReceive takes the lock itself before it posts the next receive.
            if (needToProcessReceive)
            {
                ProcessReceive(e);
            }
        }
        /// <summary>
        /// Called under the lock after a successful connect. Resets the receive window to the whole
        /// buffer, starts receiving, then flushes the buffer. A receive that fails synchronously,
        /// or returns zero bytes because the peer closed, closes the socket and reconnects without
        /// sending.
        /// </summary>
        void OnConnectCompleted()
        {
            this._socketStatus = SocketStatus.Connected;

            Debug.i("already connected to server");

            bool needToCloseSocket = false;
            bool succeeded = false;

            // Resets the window because ProcessReceive may have left a nonzero offset from an
            // earlier connection.
            this._socketReceiveAsyncEventArgs.SetBuffer(0, 65536);

            try
            {
                if (!this._socket.ReceiveAsync(this._socketReceiveAsyncEventArgs))
                {
                    var err = this._socketReceiveAsyncEventArgs.SocketError;

                    if (this._socketReceiveAsyncEventArgs.BytesTransferred == 0 || err != SocketError.Success)
                    {
                        if (this._socketReceiveAsyncEventArgs.BytesTransferred == 0)
                        {
                            err = SocketError.ConnectionReset;
                        }

                        Debug.w("ReceiveAsync: {0}", err.ToString());
                        needToCloseSocket = true;

                        return;//error
                    }

                    // Received at once: handled as a completed receive, outside this lock.
                    var receiveArgs = this._socketReceiveAsyncEventArgs;
                    Task.Run(() => SocketAsyncEventArgs_Completed(this._socket, receiveArgs));
                }

                succeeded = true;
            }
            catch (SocketException ex)
            {
                needToCloseSocket = true;
                Debug.w("{0}", ex.ToString());
                return;
            }
            finally
            {
                if (!succeeded)
                {
                    CloseSocket(needToCloseSocket);
                }
            }

            // Reached only when receiving has started, so the Connected entry and anything
            // buffered go out right after connecting.
            SendLogToServer();
        }
        /// <summary>
        /// Sends the whole buffer as one array, but only when the buffer has data and the socket is
        /// Connected. During Sending or a closing state it waits, and the send completion calls it
        /// again. The buffer is emptied first, and the bytes in flight stay in the send args until
        /// the send succeeds.
        /// </summary>
        void SendLogToServer()
        {
            if (this._logBuffer.Length == 0 || this._socketStatus != SocketStatus.Connected) return;

            var buffer = this._logBuffer.ToArray();
            this._logBuffer.SetLength(0);

            bool needToCloseSocket = false;
            bool succeeded = false;

            try
            {
                this._socketSendAsyncEventArgs.SetBuffer(buffer, 0, buffer.Length);

                if (!this._socket.SendAsync(this._socketSendAsyncEventArgs))
                {
                    if (this._socketSendAsyncEventArgs.SocketError != SocketError.Success)
                    {
                        needToCloseSocket = true;
                        Debug.w("SendAsync: {0}", this._socketSendAsyncEventArgs.SocketError.ToString());
                        return;
                    }
                    // On synchronous success the Completed event is not raised, so the args are
                    // cleared here and the status stays Connected.
                    this._socketSendAsyncEventArgs.SetBuffer(null, 0, 0);
                }
                else
                {
                    // The Send case of the Completed handler clears the args and sends whatever
                    // built up in the meantime.
                    this._socketStatus = SocketStatus.Sending;
                }

                succeeded = true;
            }
            catch (SocketException ex)
            {
                needToCloseSocket = true;
                Debug.w("{0}", ex.ToString());
            }
            finally
            {
                if (!succeeded)
                {
                    // A failed send does not close the socket here; the status tells the next
                    // completion to close it. needToCloseSocket is false only when a non-socket
                    // exception escapes, which marks Closing, a close without reconnect.
                    this._socketStatus = needToCloseSocket ? SocketStatus.ClosingToReconnect : SocketStatus.Closing;
                }
            }
        }
        /// <summary>
        /// Returns true when data arrived. Zero bytes means the peer closed, which is reported as
        /// ConnectionReset. On failure with a send pending, closing is deferred to that send's
        /// completion; otherwise the socket is closed and a reconnect is scheduled.
        /// </summary>
        bool OnReceiveCompleted(SocketAsyncEventArgs e)
        {
            var err = e.SocketError;

            if (e.BytesTransferred > 0 && err == SocketError.Success)
                return true;

            if (e.BytesTransferred == 0)
            {
                err = SocketError.ConnectionReset;
            }

            Debug.w("ReceiveAsync: {0}", err.ToString());

            if (this._socketStatus == SocketStatus.Sending)
            {
                this._socketStatus = SocketStatus.ClosingToReconnect;
            }
            else
            {
                CloseSocket(true);
            }

            return false;
        }
        /// <summary>
        /// Loops for as long as receives complete synchronously. Each pass parses from the buffer
        /// start up to Offset + BytesTransferred, moves any unparsed tail to the front, and points
        /// the next receive just after it. It raises MessageReceived without the lock, then posts
        /// the next receive under the lock. An asynchronous receive ends the loop, and its
        /// completion re-enters through the Completed handler.
        /// </summary>
        void ProcessReceive(SocketAsyncEventArgs e)
        {
            bool ok;

            do
            {
                // Example: with offset 10 (a 10-byte tail kept from before) and 50 new bytes, 60
                // bytes are parsed. If the parser reports 52 processed and 8 remaining, the 8
                // bytes move to the front and the next receive writes from offset 8 into the other
                // 65528 bytes.
                var available = e.Offset + e.BytesTransferred;

                RemoteMessage.ParseResult result;
                RemoteMessage.Parse(e.Buffer, available, out result);

                if (result.BytesRemain > 0)
                {
                    if (result.BytesProcessed > 0)
                    {
                        Buffer.BlockCopy(e.Buffer, result.BytesProcessed, e.Buffer, 0, result.BytesRemain);
                    }

                    e.SetBuffer(result.BytesRemain, e.Buffer.Length - result.BytesRemain);
                }
                else
                {
                    e.SetBuffer(0, e.Buffer.Length);
                }

                if (result.Messages.Length > 0)
                {
                    this.MessageReceived?.Invoke(this, new RemoteMessage.MessageReceivedEventArgs(result.Messages));
                }

                lock (this._lock)
                {
                    // Stops if Open or Close replaced the token while the messages were being
                    // handled.
                    if (e.UserToken != this._socketToken) return;

                    if (this._socketStatus == SocketStatus.ClosingToReconnect || this._socketStatus == SocketStatus.Closing)
                    {
                        CloseSocket(this._socketStatus == SocketStatus.ClosingToReconnect);
                        return;
                    }

                    bool needToCloseSocket = false;
                    bool succeeded = false;
                    bool completeFunctionRightNow = false;

                    try
                    {
                        completeFunctionRightNow = !this._socket.ReceiveAsync(e);
                        succeeded = true;

                        if (!completeFunctionRightNow)
                        {
                            return;
                        }
                    }
                    catch (SocketException ex)
                    {
                        needToCloseSocket = true;
                        Debug.w("{0}", ex.ToString());
                        return;
                    }
                    finally
                    {
                        if (!succeeded)
                        {
                            // With a send pending, the close is deferred to its completion;
                            // otherwise the socket is closed now.
                            if (this._socketStatus == SocketStatus.Sending)
                            {
                                this._socketStatus = needToCloseSocket ? SocketStatus.ClosingToReconnect : SocketStatus.Closing;
                            }
                            else
                            {
                                CloseSocket(needToCloseSocket);
                            }
                        }
                    }
                    
                    // Checks the result of a synchronous completion: data loops back to parsing,
                    // while a failure closes the socket or defers the close and ends the loop.
                    ok = OnReceiveCompleted(e);
                }
            } while (ok);
        }

        /// <summary>
        /// NULL means no socket exists.
        /// </summary>
        private enum SocketStatus
        {
            NULL,
            Connecting,
            Connected,
            Sending,
            ClosingToReconnect,
            Closing
        }
        /// <summary>
        /// Closing lasts while Close waits for the reconnect task; Open and writes are refused
        /// during it.
        /// </summary>
        private enum DockWorksLoggerStatus
        {
            Closed,
            Opened,
            Closing
        }
    }
}
