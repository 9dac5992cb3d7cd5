/*
 * Runs a line-based telnet session to a lighting processor over a reconnecting TCP client: it logs
 * in, turns on monitoring, polls output levels and turns "~OUTPUT" and "~DEVICE" feedback into
 * level and availability updates on a set of numbered light objects. Received bytes go from
 * rxData, which strips telnet commands and splits lines, through rxItem and rxQueue into
 * processRx, which runs the login state machine and passes feedback on through processFeedback to
 * setLevel. Outgoing commands go from sendTx through txQueue to sendData, which writes only once
 * the session is live. Link must configure the lights and host first. Each connect arms a timer
 * that assumes no login is needed if no prompt arrives in time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Lutron
{
   public class SOLNOTECHomeWorks : SOLNOTEC.BaseClass.SOLNOTECBaseActions
   {
      // MARK: public constant

      public const int defaultPort                                = 23;
      /// <summary>
      /// Upper bound on the light count accepted by Link.
      /// </summary>
      public const int lightsMax                                  = 500;
      /// <summary>
      /// 14400 seconds, the cap that fadeTime applies.
      /// </summary>
      public const int fadeMax                                    = 4 * 60 * 60;

      // MARK: public properties

      public int Port                                             { get { return linkPort; } }

      /// <summary>
      /// True only once the telnet phase is live, after a "GNET&gt;" prompt or a banner line, not
      /// merely when the TCP socket is open.
      /// </summary>
      public bool isConnected                                     { get { return Volatile.Read(ref telnetPhase) == TELNETLIVE; } }

      /// <summary>
      /// Returns a copy sorted by ID, built under lightsLock, so callers can loop over it without
      /// holding the lock.
      /// </summary>
      public List<HomeWorksLight> Lights                          { get { lock (lightsLock) return lightsById.Values.OrderBy(b => b.ID).ToList(); } }

      // MARK: private constant
      private const int TELNETNONE                                = 0;
      /// <summary>
      /// Credentials have been sent and the reply is awaited.
      /// </summary>
      private const int TELNETPASSWORD                            = 1;
      /// <summary>
      /// The timeout fired with no login prompt and a bare carriage return was sent.
      /// </summary>
      private const int TELNETBANNER                              = 2;
      /// <summary>
      /// Session is open; only now does sendData write queued commands.
      /// </summary>
      private const int TELNETLIVE                                = 3;

      /// <summary>
      /// Sub-steps inside the password phase that let one "invalid" reply and a second login prompt
      /// pass before the login counts as failed.
      /// </summary>
      private const int TELNETLOGIN_NONE                          = 0;
      private const int TELNETLOGIN_USERNAME                      = 1;
      private const int TELNETLOGIN_PASSWORD                      = 2;

      /// <summary>
      /// The prompt text is matched both at the end of a partial line in rxData and as a leading
      /// prefix stripped in processRx.
      /// </summary>
      private static readonly string[] prompts                    = new [] { "\r", "login:" };

      // MARK: private threads
      private SOLNOTEC.Support.SOLNOTECTimer timeoutTimer;

      // MARK: private fields
      private bool isTesting;

      /// <summary>
      /// Written under phaseLock and read without it through Volatile.Read.
      /// </summary>
      private int telnetPhase;

      /// <summary>
      /// Bumped on every connect and disconnect; a timer callback carries the value it was armed
      /// with and does nothing once that value is stale.
      /// </summary>
      private int timeoutGeneration;

      /// <summary>
      /// Latches so loginInvalid reports once, and processRx ignores input until connected clears
      /// it.
      /// </summary>
      private bool loginFailed;

      /// <summary>
      /// One of the TELNETLOGIN values, meaningful only in the password phase.
      /// </summary>
      private int loginStep;

      /// <summary>
      /// Read by the timer callback and sendData, which can run after Dispose has started.
      /// </summary>
      private volatile bool disposed;

      // MARK: private locks
      private readonly object lightsLock                          = new Object();
      /// <summary>
      /// Pairs isTesting with onConsole so client tracing is switched as one change.
      /// </summary>
      private readonly object consoleLock                         = new Object();
      /// <summary>
      /// Guards telnetPhase, loginStep, loginFailed and timeoutGeneration together.
      /// </summary>
      private readonly object phaseLock                           = new Object();

      // MARK: private collections
      private readonly SOLNOTEC.Support.SOLNOTECTcp client              = new SOLNOTEC.Support.SOLNOTECTcp() { autoReconnect = true };
      /// <summary>
      /// Received lines and outgoing commands pass through separate queues whose handlers are set
      /// in the constructor.
      /// </summary>
      private readonly SOLNOTEC.Support.PCQueue<string> rxQueue      = new SOLNOTEC.Support.PCQueue<string>("HomeWorks Rx", ThreadPriority.Normal, 100);
      private readonly SOLNOTEC.Support.PCQueue<string> txQueue      = new SOLNOTEC.Support.PCQueue<string>("HomeWorks Tx", ThreadPriority.Normal, 2000);
      /// <summary>
      /// Keyed by ID; entries are never removed, only unlisted, so a light object is reused when
      /// the count grows again.
      /// </summary>
      private readonly Dictionary<int, HomeWorksLight> lightsById = new Dictionary<int, HomeWorksLight>();

      // MARK: private strings
      private string linkHost                                     = string.Empty;
      /// <summary>
      /// Link compares these stored settings with new ones to decide whether the connection must be
      /// rebuilt.
      /// </summary>
      private int linkPort                                        = defaultPort;
      private string linkUsername                                 = string.Empty;
      private string linkPassword                                 = string.Empty;

      // MARK: private buffers
      private string rxBuffer                                     = string.Empty;

      // MARK: public override call

      public SOLNOTECHomeWorks()
      {
         // Every client event is routed to the handlers below.
         client.onException        = tcpException;
         client.onInvalidAddress   = invalidAddress;
         client.onConnected        = connected;
         client.onReconnected      = reconnected;
         client.onDisconnected     = disconnected;
         client.onRx               = rxData;

         client.traceRx            = false;
         // While live, each heartbeat sends an empty command, which sendData writes as a bare
         // carriage return.
         client.heartbeatInterval  = 30;
         client.heartbeatTimeout   = 5;
         client.onHeartbeat        = sendHeartbeat;

         // Parsing and sending run from the queues' dequeue handlers, not from the socket
         // callback.
         rxQueue.onDequeued        = processRx;
         txQueue.onDequeued        = sendData;
      }

      /// <summary>
      /// disposed is set and the phase dropped first, so a timer or queued send already in flight
      /// finds the session closed before the client and queues are disposed.
      /// </summary>
      public override void Dispose()
      {
         onConsole?.Invoke("HomeWorks.Dispose()");
         disposed = true;
         Volatile.Write(ref telnetPhase, TELNETNONE);
         client.UnLink();
         killTimeout();
         client.Dispose();
         rxQueue.Dispose();
         txQueue.Dispose();
         base.Dispose();
      }

      // MARK: public methods call

      public void setTesting( bool testing )
      {
         // Client-level tracing follows this flag through setConsoleLog.
         onConsole?.Invoke($"HomeWorks.setTesting({testing})");

         lock (consoleLock)
         {
            isTesting = testing;
            setConsoleLog();
         }
      }

      /// <summary>
      /// The lights get the new console after consoleLock is released, because Lights takes
      /// lightsLock.
      /// </summary>
      public void setConsole( Action<string> console )
      {
         lock (consoleLock)
         {
            onConsole = console;
            setConsoleLog();
         }

         foreach (var b in Lights)
            b.onConsole = console;
      }

      /// <summary>
      /// Called from inside consoleLock as well; Monitor locks are reentrant, so the nested lock
      /// does not block.
      /// </summary>
      private void setConsoleLog()
      {
         onConsole?.Invoke($"HomeWorks.SetConsoleLog()\ntesting={isTesting}");
         lock (consoleLock)
            client.onConsole = isTesting ? onConsole : null;
      }

      /// <summary>
      /// Checks the input, builds or trims the light set, then either keeps the current session or
      /// relinks. A port of 0 or 70000 becomes 23. It returns false on an empty host, after
      /// onInvalidIP, or on a count outside 1 to 500.
      /// </summary>
      public bool Link( string host, int port, string username, string password, int lights, bool testing = false )
      {
         onConsole?.Invoke($"HomeWorks.Link({host},{port},{username},{lights})");

         lock (consoleLock) { isTesting = testing; setConsoleLog(); }

         try
         {
            host = (host ?? string.Empty).Trim();
            port = port <= 0 || port > 65535 ? defaultPort : port;
            username = (username ?? string.Empty).Trim();
            password = password ?? string.Empty;

            if (host.Length == 0)
            {
               onInvalidIP?.Invoke();
               return false;
            }

            if (lights < 1 || lights > lightsMax)
            {
               onError?.Invoke($"Lights out of range, must be 1 to {lightsMax}");
               return false;
            }

            onBegin?.Invoke();

            // Lights to announce are gathered under the lock, and onAdd and onUpdate are raised
            // only after it is released.
            var created = new List<HomeWorksLight>();
            var rescan = new List<HomeWorksLight>();
            lock (lightsLock)
            {
               for (var id = 1; id <= lights; id++)
               {
                  HomeWorksLight b;
                  if (!lightsById.TryGetValue(id, out b))
                  {
                     b = new HomeWorksLight(this, id);
                     lightsById[id] = b;
                     created.Add(b);
                  }

                  // Existing lights also pick up the current console and exception handlers.
                  b.onConsole = onConsole;
                  b.onException = onException;

                  // A light that had been unlisted is listed again and is reported through onAdd.
                  if (!b.isListed)
                  {
                     b.setListed(true);
                     if (lightsById.Values.Any(x => x.isListed))
                        b.clearAddress();
                     created.Add(b);
                  }
               }

               // Lights whose Number is above the new count are unlisted and marked unavailable
               // but kept for reuse, then reported through onUpdate.
               foreach (var b in lightsById.Values.Where(x => x.Number > lights))
               {
                  b.setListed(false);
                  b.setAvailable(false);
                  rescan.Add(b);
               }
            }

            foreach (var b in created)
               onAdd?.Invoke(b);
            foreach (var b in rescan)
               onUpdate?.Invoke(b);

            onEnd?.Invoke();

            // Same settings and the client is still linked: the session is kept, only new lights
            // are queried, and the TCP state is returned.
            if (host == linkHost && port == linkPort && username == linkUsername && password == linkPassword && client.isLinked)
            {
               foreach (var b in created)
                  sendStatus(b);

               return client.isConnected;
            }

            linkHost = host;
            linkPort = port;
            linkUsername = username;
            linkPassword = password;

            // Otherwise the old link is dropped and disconnect resets the phase and marks lights
            // unavailable before linking to the new host.
            Address = host;
            client.UnLink();
            disconnect();
            var link = client.Link(linkHost, linkPort, true);
            onConsole?.Invoke($"HomeWorks.Link: link = {link}");
            return link;
         }
         catch (Exception ex) { onException?.Invoke("Platform.SOLNOTECHomeWorks.Link", ex); }

         return false;
      }

      /// <summary>
      /// Returns an empty string on success and an error message otherwise. For example "1,4,12"
      /// becomes "[01:04:12]" and is refused if any light already holds it.
      /// </summary>
      internal string setAddress( HomeWorksLight b, string address, string status )
      {
         onConsole?.Invoke($"HomeWorks.SetAddress: id={b.ID}, {address}, {status}");

         var resolved = normalize(address);
         if (resolved == null)
            return $"Invalid device {address}";

         var type = HomeWorksLight.types.FirstOrDefault(s => s == status);
         if (type == null)
            return $"Device type not supported. Supported types are {string.Join(" or ", HomeWorksLight.types)}";

         // The duplicate check and the assignment share one lock, so two calls cannot claim the
         // same address.
         lock (lightsLock)
         {
            var device = lightsById.Values.FirstOrDefault(d => d.Address == resolved);
            if (device != null)
               return $"{resolved} assigned to {device.Name}.";

            b.setAddress(resolved, type == HomeWorksLight.cSwitch);
         }

         // Sent outside the lock; it is a no-op until the session is live.
         sendStatus(b);
         return string.Empty;
      }

      private void sendStatus(HomeWorksLight b)
      {
         onConsole?.Invoke($"HomeWorks.SendStatus: id={b.ID}, telnetPhase={telnetPhase}");

         // Lights without an address have nothing to query.
         if (!isConnected || !b.isPlaced)
            return;

         sendTx($"?OUTPUT,{b.Address}");
      }

      /// <summary>
      /// Runs on each TCP connect. It clears the partial line and both queues so nothing from the
      /// old session is parsed or sent.
      /// </summary>
      private void connected()
      {
         onConsole?.Invoke("HomeWorks.Connected()");

         rxBuffer = string.Empty;
         rxQueue.Clear();
         txQueue.Clear();

         int generation;
         lock (phaseLock)
         {
            telnetPhase = TELNETNONE;
            loginFailed = false;
            loginStep = TELNETLOGIN_NONE;
            // A timer still pending from the previous connection is invalidated by the new
            // generation.
            generation = ++timeoutGeneration;
         }

         // The wait is 1500 ms without a username and 5000 ms with one, passed as 1.5 or 5.0
         // seconds.
         var waitMs = linkUsername.Length == 0 ? 1500 : 5000;

         lock (lightsLock)
         {
            timeoutTimer?.Dispose();
            // Built under lightsLock, the same lock killTimeout uses, so creation and disposal do
            // not interleave.
            timeoutTimer = new SOLNOTECTimer(() => timeout(generation), waitMs / 1000.0, false, false);
         }
      }

      /// <summary>
      /// Fires when no login prompt arrived in the wait. It assumes no login, moves to the banner
      /// phase and sends a bare carriage return; the next ordinary line then makes the session live
      /// in processRx.
      /// </summary>
      private void timeout( int generation )
      {
         onConsole?.Invoke($"HomeWorks.Timeout: generation = {generation}, telnetPhase = {telnetPhase}");

         lock (phaseLock)
            if (generation != timeoutGeneration || disposed || telnetPhase != TELNETNONE)
               return;
            else
               telnetPhase = TELNETBANNER;

         try
         {
            // Written straight to the client, because sendData drops anything sent before the live
            // phase.
            client.TxAppend("", "\r");
         }
         catch (Exception ex) { onException?.Invoke("HomeWorks.Timeout", ex);  }
      }

      /// <summary>
      /// Compare-and-set under phaseLock; only the caller that wins the transition gets true, so
      /// sendRequest runs once per session.
      /// </summary>
      private bool setTelnetPhase( int current, int next )
      {
         onConsole?.Invoke($"HomeWorks.SetTelnetPhase: current = {current}, next = {next}, telnetPhase = {telnetPhase}");

         lock (phaseLock)
         {
            if (telnetPhase != current)
               return false;

            telnetPhase = next;
            return true;
         }
      }

      private void killTimeout()
      {
         onConsole?.Invoke("HomeWorks.KillTimeout()");

         lock (lightsLock)
         {
            timeoutTimer?.Dispose();
            timeoutTimer = null;
         }
      }

      /// <summary>
      /// Runs once when the session turns live. It stops the login timer, sends the two monitoring
      /// commands and queries every placed light.
      /// </summary>
      private void sendRequest()
      {
         onConsole?.Invoke("HomeWorks.SendRequest()");

         killTimeout();
         sendTx("#MONITORING,3,0");
         sendTx("#MONITORING,4,0");
         refresh();
      }

      /// <summary>
      /// Public re-poll; a no-op until the session is live.
      /// </summary>
      public void refresh()
      {
         onConsole?.Invoke($"HomeWorks.Refresh: telnetPhase = {telnetPhase}");

         if (!isConnected)
            return;

         foreach (var b in Lights.Where(x => x.isPlaced))
            sendTx($"?OUTPUT,{b.Address}");
      }

      /// <summary>
      /// The generation bump makes any pending timeout callback do nothing.
      /// </summary>
      private void disconnect()
      {
         onConsole?.Invoke("HomeWorks.DisConnect()");

         lock (phaseLock)
         {
            telnetPhase = TELNETNONE;
            ++timeoutGeneration;
         }

         killTimeout();

         // onUpdate is raised only for lights whose setAvailable call returns true.
         foreach (var b in Lights)
            if (b.setAvailable(false))
               onUpdate?.Invoke(b);
      }

      private void sendHeartbeat()
      {
         onConsole?.Invoke($"HomeWorks.SendHeartbeat: telnetPhase = {telnetPhase}");

         if (isConnected)
            sendTx("");
      }

      /// <summary>
      /// The check-and-set under phaseLock makes a second call in the same session return at once.
      /// </summary>
      private void loginInvalid()
      {
         onConsole?.Invoke("HomeWorks.Invalid()");

         lock (phaseLock)
         {
            if (loginFailed)
               return;

            loginFailed = true;
         }

         // Names the configured user, or a fixed phrase when none is set.
         onError?.Invoke($"Unable to connect to {linkHost}:{(linkUsername.Length == 0 ? "logged in as initial user" : linkUsername)}");
         onInvalidLogin?.Invoke();
         // The client is unlinked and disconnect resets the phase, so a failed login does not
         // leave lights marked available.
         client.UnLink();

         disconnect();
      }

      // MARK: private call processing

      private static string loginLine( string token, string line )
      {
         // Username and password go on one line separated by a space: ("u","p") gives "u p", and
         // an empty password gives "u".
         return string.IsNullOrEmpty(line) ? token : $"{token} {line}";
      }

      /// <summary>
      /// Tests credentials on a separate connection without touching session state. It returns true
      /// if no login prompt appears in the wait or "GNET&gt;" follows the credentials, and false if
      /// a prompt appears with no username or the reply holds "invalid" or another "login:". It
      /// returns null if the link fails, an exception is thrown or there is no verdict within 5 s.
      /// </summary>
      public bool? checkLogin( string host, int port, string username, string password )
      {
         onConsole?.Invoke($"HomeWorks.CheckLogin({host},{port},{username})");

         var text = new StringBuilder();
         using (var sync = new AutoResetEvent(false))
         using (var tcp = new SOLNOTECTcp() { autoReconnect = false })
         {
            tcp.onConsole = isTesting ? onConsole : null;
            tcp.onException = (msg, ex) => { onException?.Invoke(msg, ex); };
            // The receive callback appends to text, so every read and clear of text takes its
            // lock.
            tcp.onRx = bytes => { lock (text) text.Append(Encoding.ASCII.GetString(bytes)); sync.Set(); };

            try
            {
               if (!tcp.Link((host ?? string.Empty).Trim(), port <= 0 || port > 65535 ? defaultPort : port, true))
                  return null;

               var wait = DateTime.UtcNow.AddMilliseconds((string.IsNullOrEmpty((username ?? string.Empty).Trim()) ? 1500 : 5000));
               var prompt = false;
               // Short waits on the event let the loop recheck the deadline even when no data
               // arrives.
               while (DateTime.UtcNow < wait && !prompt)
               {
                  lock (text) prompt = text.ToString().IndexOf("login:", StringComparison.OrdinalIgnoreCase) >= 0;
                  if (!prompt)
                     sync.WaitOne(100);
               }

               if (!prompt)
                  return true;

               if (string.IsNullOrEmpty((username ?? string.Empty).Trim()))
                  return false;

               // Cleared so the first prompt is not taken as a rejection.
               lock (text)
                  text.Clear();

               tcp.TxAppend(loginLine((username ?? string.Empty).Trim(), password), "\r");
               wait = DateTime.UtcNow.AddSeconds(5);
               while (DateTime.UtcNow < wait)
               {
                  string result;
                  lock (text) result = text.ToString();

                  if (result.IndexOf("GNET>", StringComparison.OrdinalIgnoreCase) >= 0)
                     return true;

                  if (result.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 || result.IndexOf("login:", StringComparison.OrdinalIgnoreCase) >= 0)
                     return false;

                  sync.WaitOne(250);
               }
            }
            catch (Exception ex) { onException?.Invoke("HomeWorks.CheckLogin", ex); }
            finally { tcp.UnLink(); }
         }

         return null;
      }

      /// <summary>
      /// Digits are read and written as decimal. For example "[1:4:12]" or "1,4,12" gives
      /// "[01:04:12]". Dots are not separators, so "1.4.12" becomes one part and gives null. The
      /// address needs 3 to 5 parts of at most two digits each, and the first part must be 1 to 16.
      /// </summary>
      public static string normalize( string address )
      {
         if (address == null)
            return null;

         // Characters that are neither digits nor listed separators are dropped, so "1 4 12"
         // becomes "1412", one part, and gives null.
         var digits = new StringBuilder();
         foreach (var c in address)
            if (char.IsDigit(c))
               digits.Append(c);
            else if ("[]<>:,;/".IndexOf(c) >= 0)
               digits.Append(':');

         // Empty pieces are removed, so doubled separators such as "[1::4]:12" still give three
         // parts.
         var parts = digits.ToString().Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
         if (parts.Length < 3 || parts.Length > 5)
            return null;

         var numbers = new List<int>();
         foreach (var s in parts)
         {
            int n;
            // NumberStyles.None rejects signs, and the length test rejects parts such as "123".
            if (s.Length > 2 || !int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n))
               return null;

            numbers.Add(n);
         }

         if (numbers[0] < 1 || numbers[0] > 16)
            return null;

         // D2 pads each part to two digits.
         return $"[{string.Join(":", numbers.Select(n => n.ToString("D2")))}]";
      }

      internal static string fadeTime( int fade )
      {
         // Clamped to 0 through 14400. For example 45 gives "45", 3725 gives "1:02:05", -5 gives
         // "0" and 20000 gives "4:00:00".
         var seconds = Math.Max(0, Math.Min(fadeMax, fade));
         return seconds < 60 ? seconds.ToString(CultureInfo.InvariantCulture) : $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}";
      }

      /// <summary>
      /// Does not block; if the queue refuses the command, it is logged and lost.
      /// </summary>
      public void sendTx( string command )
      {
         onConsole?.Invoke($"HomeWorks.SendTx: {command}");
         if (!txQueue.TryEnqueue(command))
            onConsole?.Invoke($"HomeWorks.SendTx dropped: {command}");
      }

      private void sendData( string command )
      {
         onConsole?.Invoke($"HomeWorks.SendData: {command}");
         try
         {
            // Checked when sending, not when queued, so commands queued before the session is live
            // are discarded rather than held.
            if (!isConnected || disposed)
               return;

            client.TxAppend(command, "\r");
         }
         catch (Exception ex) { onException?.Invoke("HomeWorks.SendData", ex); }
      }

      /// <summary>
      /// Adds new text to the held partial line and splits at the last CR or LF. For example
      /// "~OUTPUT,[01:04:12],50\r\nGN" yields one line and keeps "GN" for the next call.
      /// </summary>
      private void rxData( byte[] b )
      {
         onConsole?.Invoke($"RxData({b?.Length})");
         if (b == null || b.Length == 0)
            return;

         b = SOLNOTECLutron.StripTelnetCommands(client, b, onConsole);
         if (b.Length == 0)
            return;

         var s = rxBuffer + Encoding.ASCII.GetString(b);

         rxBuffer = string.Empty;
         var i = s.LastIndexOfAny(new [] { '\r', '\n' });
         var z = s.Substring(i + 1);

         if (i >= 0)
            foreach (var line in s.Substring(0, i).Split(new [] { '\r', '\n' }))
               rxItem(line);

         var p = z.Trim();
         if (p.Length == 0)
            return;

         // Login prompts arrive with no line end, so they are handled at once rather than held.
         if (p.EndsWith("login:", StringComparison.OrdinalIgnoreCase) || prompts.Any(p.EndsWith))
         {
            rxItem(p);
            return;
         }

         // The buffer is already cleared, so a tail over 512 characters is dropped.
         if (z.Length > 512)
         {
            onConsole?.Invoke($"Rx buffer overflow, {z.Length} bytes");
            return;
         }

         rxBuffer = z;
      }

      private void rxItem( string token )
      {
         // Trimming and skipping blanks removes the empty pieces left between CR and LF.
         var item = token.Trim();
         if (item.Length == 0)
            return;

         onConsole?.Invoke($"RxItem[{item}]");
         rxQueue.Enqueue(item);
      }

      private void processRx( string item )
      {
         onConsole?.Invoke($"HomeWorks.ProcessRx[{item}]");

         try
         {
            string prefix;
            // Strips leading prompt text while more follows, so "login: GNET>" becomes "GNET>". A
            // bare "login:" is kept because its length is not greater.
            while ((prefix = prompts.FirstOrDefault(x => item.Length > x.Length && item.StartsWith(x))) != null)
               item = item.Substring(prefix.Length).Trim();

            if (item.Length == 0)
               return;

            // After a failed login, all input is ignored until connected clears the flag.
            lock (phaseLock) if (loginFailed) return;

            // If a username is set and no credentials have been sent yet, they are sent. If a
            // second prompt follows one tolerated "invalid" reply, the login step is reset. Any
            // other prompt after credentials, or any prompt with no username, is a failed login.
            if (item.EndsWith("login:", StringComparison.OrdinalIgnoreCase))
            {
               killTimeout();

               var needsLogin = linkUsername.Length == 0;
               lock (phaseLock)
               {
                  if (!needsLogin && telnetPhase == TELNETPASSWORD && loginStep == TELNETLOGIN_PASSWORD)
                     loginStep = TELNETLOGIN_NONE;
                  else if (telnetPhase == TELNETPASSWORD || needsLogin)
                     needsLogin = true;
                  else
                  {
                     // Example: banner phase, then prompt, then step USERNAME; an "invalid" reply
                     // moves it to PASSWORD; the next prompt resets it with no failure.
                     loginStep = (telnetPhase == TELNETBANNER) ? TELNETLOGIN_USERNAME : TELNETLOGIN_NONE;
                     telnetPhase = TELNETPASSWORD;

                     // Sent directly and inside phaseLock, so the phase change and the send stay
                     // together.
                     try { client.TxAppend(loginLine(linkUsername, linkPassword), "\r"); }
                     catch (Exception ex) { onException?.Invoke("HomeWorks.ProcessRx", ex); }
                  }
               }

               if (needsLogin)
                  loginInvalid();

               return;
            }

            // Only promotes from the password phase; a "GNET>" in any other phase is ignored.
            if (item.StartsWith("GNET>", StringComparison.OrdinalIgnoreCase))
            {
               if (setTelnetPhase(TELNETPASSWORD, TELNETLIVE))
                  sendRequest();

               return;
            }

            if (item.StartsWith("invalid", StringComparison.OrdinalIgnoreCase))
            {
               var needsLogin = false;
               // The first "invalid" after credentials from the banner path is tolerated; any
               // other "invalid" in the password phase is a failed login.
               lock (phaseLock)
                  if (telnetPhase == TELNETPASSWORD && loginStep == TELNETLOGIN_USERNAME)
                     loginStep = TELNETLOGIN_PASSWORD;
                  else if (telnetPhase == TELNETPASSWORD)
                     needsLogin = true;

               if (needsLogin)
                  loginInvalid();

               return;
            }

            // In the banner phase any other line, such as the reply to the carriage return, means
            // the session opened without login. The same line still goes on to the feedback check.
            if (Volatile.Read(ref telnetPhase) == TELNETBANNER && setTelnetPhase(TELNETBANNER, TELNETLIVE))
               sendRequest();

            if (item.StartsWith("~OUTPUT,", StringComparison.OrdinalIgnoreCase) || item.StartsWith("~DEVICE,", StringComparison.OrdinalIgnoreCase))
               processFeedback(item);
         }
         catch (ThreadAbortException) { }
         catch (Exception ex) { onException?.Invoke("HomeWorks.ProcessRx", ex); }
      }

      /// <summary>
      /// For example "~OUTPUT,[01:04:12],75.00" gives the address "[01:04:12]" and 75.0. Extra
      /// fields are ignored, and a bad address or number drops the line.
      /// </summary>
      private void processFeedback( string item )
      {
         onConsole?.Invoke($"HomeWorks.ProcessFeedback: {item}");

         var parts = item.Split(new [] { ',' });
         if (parts.Length < 3)
            return;

         string address;
         double value;
         if ((address = normalize(parts[1])) == null || !double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return;

         setLevel(address, value);
      }

      internal void setLevel( string address, double value )
      {
         onConsole?.Invoke($"HomeWorks.SetLevel: {address} = {value}");

         // Only placed lights with a matching normalized address are updated.
         foreach (var b in Lights.Where(x => x.isPlaced && x.Address == address))
         {
            // Short-circuited, so a light is marked available only while the session is live.
            var cameBack = isConnected && b.setAvailable(true);
            if (b.setLevel(value) || cameBack)
               onUpdate?.Invoke(b);
         }
      }

      private void tcpException( string msg, Exception ex )
      {
         onException?.Invoke(msg, ex);
      }

      // MARK: private callback processing

      private void invalidAddress( Exception ex )
      {
         onConsole?.Invoke($"HomeWorks.InvalidIP: {ex.Message}");
         onInvalidIP?.Invoke();
      }

      /// <summary>
      /// Only logs; connected handles the session reset.
      /// </summary>
      private void reconnected()
      {
         onConsole?.Invoke($"HomeWorks.Reconnect()");
      }

      private void disconnected()
      {
         onConsole?.Invoke($"HomeWorks.DisConnected()");
         // Resets the phase and marks every light unavailable.
         disconnect();
      }
   }
}
