/*
 * Keeps one outgoing TCP connection up and hands received bytes to onRx. Link checks the host
 * through DNS, then starts a thread running Run: Connect with a 5 s limit publishes client and
 * stream under sync, Read runs until the link drops, Release clears them, and with autoReconnect
 * the loop retries every 2 s until its token is cancelled. UnLink clears the same fields under
 * sync and cancels the token. Tx takes the stream under sync but writes under txSync. Callback
 * exceptions go to onException, whose own exceptions are dropped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// TCP client with a background reader thread, an optional heartbeat and automatic reconnect.
    /// All callbacks run on the reader thread.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        /// <summary>
        /// Limits each connect attempt; Link with wait allows this plus 1 s for the first outcome.
        /// </summary>
        private const int ConnectTimeoutMs = 5000;
        /// <summary>
        /// Pause before the next attempt; it waits on the token's handle, so UnLink ends the pause
        /// at once.
        /// </summary>
        private const int RetryDelayMs = 2000;
        /// <summary>
        /// 0.5 s: Read wakes at least this often to check cancellation and heartbeat timing.
        /// </summary>
        private const int PollMicroseconds = 500000;

        /// <summary>
        /// Read by the thread after each failed attempt or disconnect; false ends the thread there.
        /// </summary>
        public bool autoReconnect;
        public bool traceRx;
        /// <summary>Seconds without received data before onHeartbeat is called; 0 disables the heartbeat.</summary>
        public int heartbeatInterval;
        /// <summary>Seconds after onHeartbeat to wait for data before the connection is dropped.</summary>
        public int heartbeatTimeout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        public Action onConnected;
        public Action onReconnected;
        public Action onDisconnected;
        public Action onHeartbeat;
        public Action<byte[]> onRx;

        /// <summary>
        /// sync guards linkCts, client and stream; txSync only orders writes, so a slow Write does
        /// not hold up UnLink or isConnected.
        /// </summary>
        private readonly object sync = new object();
        private readonly object txSync = new object();
        private CancellationTokenSource linkCts;
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// True from a Link that passed the address check until UnLink, whether or not a connection
        /// is currently up; isConnected tells that.
        /// </summary>
        private volatile bool linked;

        public bool isLinked => linked;

        public bool isConnected
        {
            get
            {
                lock (sync)
                {
                    return stream != null;
                }
            }
        }

        /// <summary>
        /// Starts connecting to host:port. With wait, blocks until the first attempt succeeds or
        /// fails and returns its outcome; otherwise returns true at once.
        /// </summary>
        public bool Link(string host, int port, bool wait)
        {
            // Cancels any earlier thread and closes its connection before a new one starts.
            UnLink();
            try
            {
                if (string.IsNullOrWhiteSpace(host))
                {
                    throw new ArgumentException("No host address.", nameof(host));
                }
                // Name resolution runs on the caller's thread; an empty result counts as
                // HostNotFound. On failure no thread starts and linked stays false.
                if (Dns.GetHostAddresses(host).Length == 0)
                {
                    throw new SocketException((int)SocketError.HostNotFound);
                }
            }
            catch (Exception ex)
            {
                Log("invalid address '" + host + "': " + ex.Message);
                try
                {
                    // Runs on the caller's thread, not on the reader thread.
                    onInvalidAddress?.Invoke(ex);
                }
                catch (Exception cex)
                {
                    Report("SOLNOTECTcp.onInvalidAddress", cex);
                }
                return false;
            }

            var cts = new CancellationTokenSource();
            // Run completes it with the outcome of the first attempt only.
            var firstAttempt = new TaskCompletionSource<bool>();
            lock (sync)
            {
                linkCts = cts;
                linked = true;
            }
            var thread = new Thread(() => Run(host, port, cts.Token, firstAttempt))
            {
                IsBackground = true,
                Name = "SOLNOTECTcp " + host + ":" + port
            };
            thread.Start();
            if (!wait)
            {
                return true;
            }
            // An unreachable host makes Connect fail within 5000 ms, so this returns false; the
            // thread still runs and, with autoReconnect, keeps retrying until UnLink.
            return firstAttempt.Task.Wait(ConnectTimeoutMs + 1000) && firstAttempt.Task.Result;
        }

        /// <summary>Closes the connection and stops reconnecting; onDisconnected is not called.</summary>
        public void UnLink()
        {
            CancellationTokenSource cts;
            TcpClient old;
            lock (sync)
            {
                linked = false;
                cts = linkCts;
                linkCts = null;
                old = client;
                client = null;
                stream = null;
            }
            // Cancel comes before Dispose, so any exception the reader then hits is not logged,
            // and Run stops before raising onDisconnected.
            cts?.Cancel();
            old?.Dispose();
        }

        public void Tx(byte[] data)
        {
            NetworkStream ns;
            lock (sync)
            {
                // The stream is captured under sync but written outside it; if it is closed
                // meanwhile, Write throws and the error goes to onException.
                ns = stream;
            }
            if (ns == null)
            {
                // With no connection the data is dropped.
                return;
            }
            try
            {
                lock (txSync)
                {
                    ns.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Report("SOLNOTECTcp.Tx", ex);
            }
        }

        /// <summary>Sends the ASCII bytes of text followed by terminator.</summary>
        public void TxAppend(string text, string terminator)
        {
            // Characters outside ASCII are sent as '?'.
            Tx(Encoding.ASCII.GetBytes(text + terminator));
        }

        public void Dispose()
        {
            UnLink();
        }

        private void Run(string host, int port, CancellationToken token, TaskCompletionSource<bool> firstAttempt)
        {
            // onConnected fires on every connection; onReconnected also fires from the second one
            // on.
            bool everConnected = false;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    TcpClient tcp = Connect(host, port, token);
                    // Later calls are no-ops, so only the first attempt decides what Link returns.
                    firstAttempt.TrySetResult(tcp != null);
                    if (tcp != null)
                    {
                        bool reconnect = everConnected;
                        everConnected = true;
                        Log("connected to " + host + ":" + port);
                        Call(onConnected, "SOLNOTECTcp.onConnected");
                        if (reconnect)
                        {
                            Call(onReconnected, "SOLNOTECTcp.onReconnected");
                        }
                        Read(tcp, token);
                        // Released on every exit from Read, including cancellation.
                        Release(tcp);
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        Log("disconnected from " + host + ":" + port);
                        Call(onDisconnected, "SOLNOTECTcp.onDisconnected");
                    }
                    if (!autoReconnect || token.WaitHandle.WaitOne(RetryDelayMs))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Report("SOLNOTECTcp.Run", ex);
            }
            finally
            {
                // Releases a waiting Link with false if Run throws before the first attempt
                // completes.
                firstAttempt.TrySetResult(false);
            }
        }

        /// <summary>Returns the connected client, or null when the attempt failed or UnLink came first.</summary>
        private TcpClient Connect(string host, int port, CancellationToken token)
        {
            var tcp = new TcpClient();
            try
            {
                // The linked source is cancelled by UnLink or after 5000 ms, whichever comes
                // first.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(ConnectTimeoutMs);
                    tcp.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                }
                lock (sync)
                {
                    // Rechecked under sync so that a client connecting just as UnLink runs is
                    // disposed instead of being published after the fields were cleared.
                    if (!token.IsCancellationRequested)
                    {
                        client = tcp;
                        stream = tcp.GetStream();
                        return tcp;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    Log("connect to " + host + ":" + port + " failed: " + ex.Message);
                }
            }
            tcp.Dispose();
            return null;
        }

        /// <summary>Reads until the connection drops, the heartbeat times out or UnLink closes it.</summary>
        private void Read(TcpClient tcp, CancellationToken token)
        {
            // Each chunk is copied out of this shared buffer, so onRx keeps an array the next read
            // does not overwrite.
            byte[] buffer = new byte[4096];
            // The heartbeat counts from the moment of connection until the first data.
            long lastRx = Environment.TickCount64;
            long beatAt = 0;
            bool beatSent = false;
            try
            {
                Socket socket = tcp.Client;
                NetworkStream ns = tcp.GetStream();
                while (!token.IsCancellationRequested)
                {
                    if (!socket.Poll(PollMicroseconds, SelectMode.SelectRead))
                    {
                        // Read on each pass, so changes take effect live. With interval 10 and
                        // timeout 5, onHeartbeat fires after 10 s of silence and the link drops at
                        // 15 s unless data arrives; checks run every 0.5 s.
                        int interval = heartbeatInterval;
                        long now = Environment.TickCount64;
                        if (interval <= 0)
                        {
                            beatSent = false;
                        }
                        else if (!beatSent && now - lastRx >= interval * 1000L)
                        {
                            beatSent = true;
                            beatAt = now;
                            Call(onHeartbeat, "SOLNOTECTcp.onHeartbeat");
                        }
                        else if (beatSent && now - beatAt >= heartbeatTimeout * 1000L)
                        {
                            Log("heartbeat timed out");
                            return;
                        }
                        continue;
                    }

                    int count = ns.Read(buffer, 0, buffer.Length);
                    // Zero bytes means the peer closed the connection.
                    if (count <= 0)
                    {
                        Log("closed by remote");
                        return;
                    }
                    lastRx = Environment.TickCount64;
                    // Any data clears a pending heartbeat, so the timeout starts over.
                    beatSent = false;
                    byte[] chunk = new byte[count];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, count);
                    if (traceRx)
                    {
                        Log("Rx[" + count + "]: " + Encoding.ASCII.GetString(chunk).Replace("\r", "\\r").Replace("\n", "\\n"));
                    }
                    try
                    {
                        onRx?.Invoke(chunk);
                    }
                    catch (Exception ex)
                    {
                        // An onRx failure is reported and reading continues.
                        Report("SOLNOTECTcp.onRx", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    Log("read failed: " + ex.Message);
                }
            }
        }

        private void Release(TcpClient tcp)
        {
            lock (sync)
            {
                // Clears the fields only if they still hold this client; after UnLink and a new
                // Link they may belong to another connection.
                if (client == tcp)
                {
                    client = null;
                    stream = null;
                }
            }
            tcp.Dispose();
        }

        private void Call(Action callback, string name)
        {
            try
            {
                callback?.Invoke();
            }
            catch (Exception ex)
            {
                Report(name, ex);
            }
        }

        private void Log(string message)
        {
            try
            {
                onConsole?.Invoke("SOLNOTECTcp: " + message);
            }
            catch (Exception ex)
            {
                // A failing onConsole is reported instead of breaking the caller.
                Report("SOLNOTECTcp.onConsole", ex);
            }
        }

        private void Report(string message, Exception ex)
        {
            try
            {
                onException?.Invoke(message, ex);
            }
            catch
            {
            }
        }
    }
}
