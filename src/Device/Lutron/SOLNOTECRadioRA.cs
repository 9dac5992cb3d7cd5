using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Device.Lutron
{
  /// <summary>
  /// RadioRA 2 integration device and light maps
  /// </summary>
  public class SOLNOTECRadioRA : BaseClass.SOLNOTECBaseActions
  {
    /// <summary>
    /// The default TCP port number of the telnet integration API service
    /// </summary>
    public const int defaultPort = 23;
    /// <summary>
    /// Maximum zone population for a RadioRA 2 device map
    /// </summary>
    public const int zonesMax = 32;
    /// <summary>
    /// Maximum fade time for a RadioRA 2 device (seconds)
    /// </summary>
    public const int fadeMax = 240;
    /// <summary>
    /// locker guards lightsById, serialTimer and sysState; consoleLock guards isTesting and the
    /// console hand-off to the TCP link.
    /// </summary>
    readonly object locker = new object(), consoleLock = new object();
    readonly SOLNOTECTcp tcp = new SOLNOTECTcp() { autoReconnect = true };
    readonly PCQueue<string> rxQueue = new PCQueue<string>("RadioRA Rx", ThreadPriority.Normal, 100);
    readonly PCQueue<string> txQueue = new PCQueue<string>("RadioRA Tx", ThreadPriority.Normal, 200);
    /// <summary>
    /// Keyed by RadioRALight.makeId(system, zone), so one zone number can exist once per system.
    /// </summary>
    readonly Dictionary<string, RadioRALight> lightsById = new Dictionary<string, RadioRALight>();
    /// <summary>
    /// Set when a '!' prompt arrives; sendData waits on it so each command is acknowledged before
    /// the next is sent.
    /// </summary>
    readonly AutoResetEvent promptReceived = new AutoResetEvent(false);
    /// <summary>
    /// Set by any inbound frame; Link and LinkSerial wait on it to confirm the repeater is talking.
    /// </summary>
    readonly ManualResetEvent dataReceived = new ManualResetEvent(false);
    string hostAddress = string.Empty;
    int hostPort = defaultPort;
    SOLNOTECTimer serialTimer;
    bool isTesting = false, isSerialState = false, isBridgedState = false;
    volatile bool isLinked = false, isAlive = false, setupQueued = false, shutDown = false;
    /// <summary>
    /// Tick stamps read and written through Interlocked: lastRxTicks is the last inbound data,
    /// lastQueryTicks the last serial status query sent.
    /// </summary>
    long lastRxTicks = 0, lastQueryTicks = 0;
    /// <summary>
    /// Indexed by system number 0 to 2 as returned by whichSys; true while that system reports
    /// offline, and isAvailable requires the entry to be false.
    /// </summary>
    readonly bool[] sysState = new bool[3];
    /// <summary>
    /// Unterminated tail carried between receive calls, capped at 256 characters.
    /// </summary>
    string rxBuffer = string.Empty;

    /// <summary>
    /// Transmit interface for the serial passthrough link
    /// </summary>
    public Action<string> onSend;

    /// <summary>
    /// Initializes a new instance of the SOLNOTEC.Lutron.RadioRA class
    /// </summary>
    public SOLNOTECRadioRA()
    {
      tcp.onException = tcpException;
      tcp.onInvalidAddress = invalidAddress;
      tcp.onConnected = tcp_connected;
      tcp.onReconnected = tcp_reconnected;
      tcp.onDisconnected = tcp_disconnected;
      tcp.onRx = rxData;
      tcp.traceRx = false;

      // Over TCP the link's own heartbeat sends the status query; the serial path uses the
      // checkSerialLink timer instead.
      tcp.heartbeatInterval = 30;
      tcp.heartbeatTimeout = 5;
      tcp.onHeartbeat = liveness;

      // Inbound lines and outbound commands drain through separate queues, so parsing does not
      // wait on command pacing.
      rxQueue.onDequeued = dispatch;
      txQueue.onDequeued = sendData;
    }

    /// <summary>
    /// Gets a value indicating whether this link is connected to the main repeater serial port
    /// </summary>
    public bool isSerial => isSerialState;

    void setSerial(bool b) => isSerialState = b;

    /// <summary>
    /// Gets a value indicating whether the link is connected to an upstream RadioRA 2 Main Repeater
    /// </summary>
    public bool isBridged => isBridgedState;

    void setBridged(bool b) => isBridgedState = b;

    /// <summary>
    /// Gets the configured integration TCP port number
    /// </summary>
    public int Port => hostPort;

    /// <summary>
    /// Gets a value indicating whether the link is connected
    /// </summary>
    public bool isConnected => isLinked && isAlive && (isSerial || tcp.isConnected);

    /// <summary>
    /// Light Resource Collection
    /// </summary>
    public List<RadioRALight> Lights
    {
      get
      {
        // Returns a sorted copy, so callers can iterate without holding locker.
        lock (locker)
          return lightsById.Values.OrderBy(x => x.SystemNumber).ThenBy(x => x.Number).ToList();
      }
    }
    
    /// <summary>
    /// Dispose the service, associated resource maps and tasks
    /// </summary>
    public override void Dispose()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(Dispose)}");

      // Set before teardown so queue handlers and receive return early; they also catch
      // ObjectDisposedException for late calls.
      shutDown = true;
      isLinked = false;

      tcp.UnLink();
      stopSerialTimer();
      tcp.Dispose();
      rxQueue.Dispose();
      txQueue.Dispose();
      promptReceived.Dispose();
      dataReceived.Dispose();

      base.Dispose();
    }

    public void setTesting(bool testing)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(setTesting)}:{testing}");

      lock (consoleLock)
      {
        isTesting = testing;

        propagateConsole();
      }
    }

    /// <summary>
    /// Set the console writeline interface unconditionally
    /// </summary>
    /// <param name="console"></param>
    public void setConsole(Action<string> console)
    {
      lock (consoleLock)
      {
        onConsole = console;

        propagateConsole();
      }

      // Existing lights get the new console here; lights created later copy onConsole when they
      // are built.
      foreach (RadioRALight light in Lights)
        light.onConsole = console;
    }

    void propagateConsole()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(propagateConsole)}:{isTesting}");

      // TCP tracing only reaches the console while testing.
      lock (consoleLock)
        tcp.onConsole = isTesting ? onConsole : null;
    }

    /// <summary>
    /// Connect to a RadioRA 2 integration service
    /// </summary>
    /// <param name="host">IPv4 or host IP address (case sensitive)</param>
    /// <param name="port">TCP port number of integration service (0 for default)</param>
    /// <param name="testing">If true, dump diagnostics to the console writeline device</param>
    public bool Link(string host, int port, bool testing = false)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(Link)}:{host} {port}");

      lock (consoleLock)
      {
        isTesting = testing;

        propagateConsole();
      }

      try
      {
        string target = (host ?? string.Empty).Trim();
        // Out-of-range ports fall back to the default, e.g. 0 or 70000 becomes 23.
        int targetPort = port <= 0 || port > 65535 ? defaultPort : port;

        if (target.Length == 0)
        {
          onInvalidIP?.Invoke();

          return false;
        }

        // Same host and port already linked over TCP: no reconnect, just ask for status and wait
        // for any reply.
        if (!isSerial && isLinked && target == hostAddress && targetPort == hostPort && tcp.isLinked)
        {
          // Reset before sending so only a reply that arrives after this point releases the wait.
          dataReceived.Reset();

          sendTx("STATUS,LED");

          return waitForReply();
        }

        // Stop the serial timer, drop TCP, then mark lights unavailable before leaving serial
        // mode.
        stopSerialTimer();
        tcp.UnLink();
        disconnect();
        setSerial(false);

        hostAddress = target;
        hostPort = targetPort;
        Address = target;
        // Must be true before tcp.Link, since receive and sendData discard everything while it is
        // false.
        isLinked = true;

        dataReceived.Reset();

        bool linked = tcp.Link(hostAddress, hostPort, true);

        onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(Link)}: {linked}");

        // Success needs both the link and some inbound data within 5 seconds.
        return linked && waitForReply();
      }
      catch (Exception e)
      {
        onException?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(Link)}:", e);
      }

      return false;
    }

    /// <summary>
    /// Initiates a session through the COM port with an already connected (hub) Main Repeater
    /// </summary>
    /// <param name="testing">If true, dump diagnostics to the console writeline device</param>
    public bool LinkSerial(bool testing = false)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(LinkSerial)}");

      lock (consoleLock)
      {
        isTesting = testing;

        propagateConsole();
      }

      try
      {
        tcp.UnLink();
        stopSerialTimer();
        disconnect();

        setSerial(true);

        isLinked = true;
        hostAddress = string.Empty;
        Address = string.Empty;
        rxBuffer = string.Empty;

        dataReceived.Reset();

        // Serial mode gets no connect event, so this timer polls liveness and the setup commands
        // are queued right away.
        lock (locker)
          serialTimer = new SOLNOTECTimer(checkSerialLink, 5, true, false);

        sendSetup();

        bool replied = waitForReply();

        return replied;
      }
      catch (Exception e)
      {
        onException?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(LinkSerial)}", e);
      }

      return false;
    }

    /// <summary>
    /// Terminate the service connection
    /// </summary>
    public void UnLink()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(UnLink)}");

      // Cleared first so sendData and receive stop acting before the link is torn down.
      isLinked = false;

      tcp.UnLink();
      stopSerialTimer();
      disconnect();
    }

    bool waitForReply()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(waitForReply)}");

      try
      {
        // False on timeout, or if Dispose has already disposed dataReceived.
        bool replied = dataReceived.WaitOne(5000);

        onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(waitForReply)}:{replied}");

        return replied;
      }
      catch (ObjectDisposedException)
      {
      }

      return false;
    }

    void sendSetup()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendSetup)}");

      // Pending commands are dropped so the setup sequence goes out first and in this order.
      txQueue.Clear();

      // Marks setup as queued so markAlive does not queue it a second time.
      setupQueued = true;

      sendTx("STATUS,DETAIL,2");
      sendTx("PROMPT,1");
      sendTx("PROMPT,2");
      sendTx("MONITORING,3,1");
      sendTx("STATUS,LED");
      sendTx("MONITORING,5,1");
    }

    /// <summary>
    /// Request a fresh status report from the integration service
    /// </summary>
    public void refresh()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(refresh)}");

      if (isLinked)
        sendTx("STATUS,LED");
    }

    void checkSerialLink()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(checkSerialLink)}");

      if (!isLinked || !isSerial || shutDown)
        return;

      long now = DateTime.UtcNow.Ticks;
      long lastRx = Interlocked.Read(ref lastRxTicks), lastQuery = Interlocked.Read(ref lastQueryTicks);

      // Any data within the last 30 seconds proves the link alive; no query is needed.
      if (now - lastRx < TimeSpan.FromSeconds(30).Ticks)
        return;

      // A query went out after the last data: more than 5 seconds with no reply drops the link,
      // and no new query goes out until 30 seconds after the previous one. Example: data at 0 s,
      // query at 30 s, silence: disconnect at 35 s, next query at 60 s.
      if (lastQuery > lastRx)
      {
        if (isAlive && now - lastQuery >= TimeSpan.FromSeconds(5).Ticks)
          disconnect();

        if (now - lastQuery < TimeSpan.FromSeconds(30).Ticks)
          return;
      }

      // Stamped before sending so an overlapping timer tick sees the query as already sent.
      Interlocked.Exchange(ref lastQueryTicks, now);

      sendQuery();
    }

    void sendQuery()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendQuery)}:{isAlive}");

      // While the link is down, clearing setupQueued makes the next received frame re-send the
      // setup commands.
      if (!isAlive)
        setupQueued = false;

      sendTx("STATUS,LED");
    }

    void stopSerialTimer()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(stopSerialTimer)}");

      lock (locker)
      {
        serialTimer?.Dispose();
        serialTimer = null;
      }
    }

    void disconnect()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(disconnect)}");

      // With isAlive false, isAvailable is false for every light, so all listed lights go
      // offline.
      isAlive = false;
      setupQueued = false;

      updateAvailability();
    }

    void updateAvailability()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(updateAvailability)}:{isAlive}");

      // Changes are collected under the lock and events raised after it is released, so handlers
      // can call back into this object.
      var updates = new List<RadioRALight>();

      lock (locker)
      {
        foreach (RadioRALight light in lightsById.Values)
          if (light.setAvailable(isAvailable(light)))
            updates.Add(light);
      }

      foreach (RadioRALight updlight in updates)
        onUpdate?.Invoke(updlight);
    }

    bool isAvailable(RadioRALight light) => isLinked && isAlive && light.isListed && !sysState[light.SystemNumber];

    /// <summary>
    /// Queue a command for the integration service
    /// </summary>
    /// <param name="command">Integration command</param>
    public void sendTx(string command)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendTx)}:{command}");

      // A full queue drops the command; it is only logged.
      if (!txQueue.TryEnqueue(command))
        onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendTx)}:not queued:{command}");
    }

    void sendData(string command)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendData)}:{command}");

      try
      {
        // Commands dequeued while unlinked are discarded, not held.
        if (!isLinked || shutDown)
          return;

        // Reset before sending so a prompt from an earlier command does not count as this one's
        // acknowledgement.
        promptReceived.Reset();

        if (isSerial)
        {
          Action<string> send = onSend;

          if (send == null)
            return;

          send($"{command}\r\n");
        }
        else
        {
          if (!tcp.isConnected)
            return;

          tcp.TxAppend(command, "\r\n");
        }

        // Waits at most 1 s for the prompt and sends the next command either way, plus a 100 ms
        // gap, so each command takes at most about 1.1 s.
        bool acked = promptReceived.WaitOne(1000);

        onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendData)}:{command} acked={acked}");

        Thread.Sleep(100);
      }
      catch (ObjectDisposedException)
      {
      }
      catch (ThreadAbortException)
      {
      }
      catch (Exception e)
      {
        onException?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendData)}", e);
      }
    }

    /// <summary>
    /// Receive framed data from the Bridge Serial Port
    /// </summary>
    public void Received(string data)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(Received)}:{data?.Length}");

      // Only used in serial mode; TCP data arrives through rxData.
      if (!isSerial || String.IsNullOrEmpty(data))
        return;

      receive(data);
    }

    void receive(string data)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(receive)}:{data.Length}");

      if (shutDown || !isLinked)
        return;

      // Any received data counts as activity for checkSerialLink.
      Interlocked.Exchange(ref lastRxTicks, DateTime.UtcNow.Ticks);

      int i, start = 0;

      string text = rxBuffer + data;

      rxBuffer = string.Empty;

      for (i = 0; i < text.Length; i++)
      {
        char c = text[i];

        // CR, LF and '!' all end a frame, and '!' also acknowledges the waiting command. Example:
        // "ZMP,010\r\n!" queues "ZMP,010" plus two empty frames that enqueueFrame drops, then
        // releases sendData.
        if (c == '\r' || c == '\n' || c == '!')
        {
          enqueueFrame(text.Substring(start, i - start));

          if (c == '!')
          {
            markAlive();

            try
            {
              promptReceived.Set();
            }
            catch (ObjectDisposedException)
            {
            }
          }

          start = i + 1;
        }
      }

      // The remaining text is kept for the next call; anything over 256 characters is discarded.
      var tail = text.Substring(start);

      // Bounded cache of the inbound unterminated frame
      if (tail.Length <= 256)
        rxBuffer = tail;
      else
        onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(receive)} dropped oversize unterminated frame:{tail.Length}");
    }

    void enqueueFrame(string frame)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(enqueueFrame)}:{frame}");

      string trimmed = frame.Trim();

      if (trimmed.Length == 0)
        return;

      // Any non-empty line marks the link alive before it is parsed.
      markAlive();

      rxQueue.Enqueue(trimmed);
    }

    void markAlive()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(markAlive)}:{isAlive}");

      try
      {
        dataReceived.Set();
      }
      catch (ObjectDisposedException)
      {
        return;
      }

      // Only the first traffic after a loss re-evaluates light availability and re-runs setup if
      // it is not already queued.
      if (isAlive)
        return;

      isAlive = true;

      updateAvailability();

      if (!setupQueued)
        sendSetup();
    }

    void dispatch(string line)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(dispatch)}:{line}");

      if (shutDown)
        return;

      try
      {
        // Fields are trimmed, the prefix is matched case-insensitively, and unknown prefixes are
        // ignored.
        string[] fields = line.Split(',').Select(x => x.Trim()).ToArray();

        switch (fields[0].ToUpperInvariant())
        {
          case "ZMP":
            handleZoneMap(fields);
            break;

          case "LZC":
            handleZoneChange(fields);
            break;

          case "SYS":
            handleSystemResponse(fields);
            break;
        }
      }
      catch (ThreadAbortException)
      {
      }
      catch (Exception e)
      {
        onException?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(dispatch)}", e);
      }
    }

    void handleZoneMap(string[] fields)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(handleZoneMap)}:{string.Join(",", fields)}");

      if (fields.Length < 2)
        return;

      // Field 2 holds one character per zone, spaces removed: '1' on, '0' off, anything else means
      // the zone is absent. Only the first 32 are read. Example "01 1X" gives zone 1 off, zones 2
      // and 3 on, zone 4 unlisted.
      string map = fields[1].Replace(" ", string.Empty).ToUpperInvariant();
      int system = fields.Length > 2 ? whichSys(fields[2]) : 0;

      // A report naming system S1 or S2 marks the link as bridged.
      if (system > 0)
        setBridged(true);

      var adds = new List<RadioRALight>();
      var updates = new List<RadioRALight>();

      lock (locker)
      {
        for (int i = 1; i <= Math.Min(zonesMax, map.Length); i++)
        {
          char state = map[i - 1];
          string addr = RadioRALight.makeId(system, i);

          lightsById.TryGetValue(addr, out RadioRALight light);

          if (state != '0' && state != '1')
          {
            if (light != null && light.isListed)
            {
              light.setListed(false);

              light.setAvailable(false);

              updates.Add(light);
            }

            continue;
          }

          if (light == null)
          {
            light = new RadioRALight(this, system, i)
            {
              onConsole = onConsole,
              onException = onException
            };

            lightsById[addr] = light;

            adds.Add(light);
          }
          else if (!light.isListed)
          {
            light.setListed(true);

            adds.Add(light);
          }

          // Holds whether availability changed, not the availability itself.
          bool available = light.setAvailable(isAvailable(light));

          // Added or relisted lights get onAdd only, never onUpdate in the same pass.
          if (light.feedbackOn(state == '1') || available)
            if (!adds.Contains(light))
              updates.Add(light);
        }
      }

      // Additions are bracketed by onBegin and onEnd, and are raised after the lock is released.
      if (adds.Count > 0)
      {
        onBegin?.Invoke();

        foreach (RadioRALight newlight in adds)
          onAdd?.Invoke(newlight);

        onEnd?.Invoke();
      }

      foreach (RadioRALight updlight in updates)
        onUpdate?.Invoke(updlight);
    }

    void handleZoneChange(string[] fields)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(handleZoneChange)}:{string.Join(",", fields)}");

      // NumberStyles.None accepts digits only: no sign and no whitespace.
      if (fields.Length < 3 || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int integrationID))
        return;

      int system = fields.Length > 3 ? whichSys(fields[3]) : 0;
      string code = fields[2].ToUpperInvariant();

      RadioRALight light;

      lock (locker)
        if (!lightsById.TryGetValue(RadioRALight.makeId(isBridged && system == 0 ? 1 : system, integrationID), out light))
          return;

      // CHG counts as on; other codes are ignored.
      if (code == "ON" || code == "CHG" || code == "OFF")
        if (light.feedbackOn(code != "OFF"))
          onUpdate?.Invoke(light);
    }

    void handleSystemResponse(string[] fields)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(handleSystemResponse)}:{string.Join(",", fields)}");

      if (fields.Length < 3 || !fields[1].Equals("ONLINE", StringComparison.OrdinalIgnoreCase))
        return;

      bool online = fields[2].Equals("TRUE", StringComparison.OrdinalIgnoreCase);
      // When bridged the system index is at least 1.
      int system = Math.Max(fields.Length > 3 ? whichSys(fields[3]) : 0, isBridged ? 1 : 0);

      lock (locker)
      {
        // Only a change re-evaluates lights; an offline report also asks for fresh status.
        if (online != sysState[system])
          return;

        sysState[system] = !online;
      }

      updateAvailability();

      if (!online)
        sendTx("STATUS,LED");
    }

    static int whichSys(string x)
    {
      // Null or unrecognised input maps to system 0.
      switch ((x ?? string.Empty).Trim().ToUpperInvariant())
      {
        case "S1":
          return 1;

        case "S2":
          return 2;

        default:
          return 0;
      }
    }

    internal void sendCommand(string command, RadioRALight light)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(sendCommand)}:{command} {light.ID}");

      // The system number is appended only for systems 1 and 2, e.g. command T on system 2 goes
      // out as "T,2".
      sendTx(light.SystemNumber > 0 ? $"{command},{light.SystemNumber}" : command);
    }

    internal void notifyChanged(RadioRALight light)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(notifyChanged)}:{light.ID}");

      onUpdate?.Invoke(light);
    }

    void tcpException(string message, Exception e) => onException?.Invoke(message, e);

    void invalidAddress(Exception e)
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(invalidAddress)}:{e.Message}");

      onInvalidIP?.Invoke();
    }

    void tcp_connected()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(tcp_connected)}");

      // A partial frame from the previous connection is discarded, and setup is queued on every
      // connect.
      rxBuffer = string.Empty;
      sendSetup();
    }

    void tcp_reconnected()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(tcp_reconnected)}");
    }

    void tcp_disconnected()
    {
      onConsole?.Invoke($"{nameof(SOLNOTECRadioRA)}.{nameof(tcp_disconnected)}");

      disconnect();
    }

    void rxData(byte[] data)
    {
      byte[] clean = SOLNOTECLutron.StripTelnetCommands(tcp, data, onConsole);

      // When filtering leaves nothing, no parsing happens; the bytes are decoded as ASCII.
      if (clean.Length != 0)
        receive(Encoding.ASCII.GetString(clean));
    }

    void liveness() => sendQuery();
  }

  /// <summary>
  /// Lutron HomeWorks Light Device (Dimmer or Switch)
  /// </summary>
  public class HomeWorksLight : SOLNOTEC.BaseClass.SOLNOTECLightDevice
  {
    /// <summary>
    /// HomeWorks Dimmer display model
    /// </summary>
    public const string cDimmer = "Dimmer";
    /// <summary>
    /// HomeWorks Switch display model
    /// </summary>
    public const string cSwitch = "Switch";
    readonly SOLNOTECHomeWorks device;
    bool isSw;                  // Is a switch
    double currentLevel;        // Current level
    readonly object lutronLock = new object();
    double _fadeLevel = 100;    // Last level on
    bool listed = true;         // Set if listed by the HomeWorks system

    /// <summary>
    /// Initializes a new instance of the Lutron.HomeWorksLight class
    /// </summary>
    /// <param name="hwqs">Lutron HomeWorks QS</param>
    /// <param name="number">Integration ID</param>
    internal HomeWorksLight(SOLNOTECHomeWorks hwqs, int number)
    {
      device = hwqs;
      Number = number;
      // Index is zero-based; Number is the integration ID.
      Index = number - 1;
      ID = $"HomeWorksLight#{number}";
      Name = $"HomeWorks Light {number}";
      Manufacturer = "Lutron";
      Model = cDimmer;
      isDimmable = true;
      IScale.deviceMax = 100;
      IScale.deviceMin = 0;
      // Transition times are in milliseconds and sent to the device as whole seconds.
      TTunitMs = 1000;
      isAvailable = false;
      isInitialized = true;
    }

    /// <summary>
    /// Valid address types
    /// </summary>
    public static readonly string[] types = new string[] { cDimmer, cSwitch };

    /// <summary>
    /// The device is a switch
    /// </summary>
    public bool isSwitch => isSw;

    void setSwitch(bool b) => isSw = b;

    /// <summary>
    /// Set if the device has a legal Address
    /// </summary>
    public bool isPlaced => Address.Length > 0 && isListed;

    /// <summary>
    /// Set if listed by HomeWorks system
    /// </summary>
    public bool isListed => listed;

    internal void setListed(bool b) => listed = b;

    /// <summary>
    /// Current Level
    /// </summary>
    public double Level => currentLevel;

    void storeLevel(double b) => currentLevel = b;

    public override string ToString() => $"[{ID}] {Name} ({(Address.Length > 0 ? Address : "Unplaced")}) [{(isSwitch ? cSwitch : cDimmer)}] {(isOn ? "On" : "Off")} {Level} {(isAvailable ? "Online" : "Offline")} {(isListed ? string.Empty : "Missing")}";
    /// <summary>
    /// Set lutron address
    /// </summary>
    /// <param name="address">HomeWorks device address</param>
    /// <param name="type">Dimmer or Switch</param>
    /// <returns>Empty or Error Description</returns>
    public string setAddress(string address, string type)
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setAddress)}:{ID} {address}:{type}");

      return device.setAddress(this, address, type);
    }

    internal void setAddress(string address, bool isSwitchType)
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setAddress)}:{ID} {address}:{(isSwitchType ? cSwitch : cDimmer)}");
      
      Address = address;
      setSwitch(isSwitchType);
      Model = isSwitchType ? cSwitch : cDimmer;
    }

    internal void clearAddress()
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(clearAddress)}:{ID} {Address}");

      Address = string.Empty;
    }

    /// <summary>
    /// Set availability
    /// </summary>
    /// <param name="b">Logic Connection</param>
    /// <returns>True if changed</returns>
    internal bool setAvailable(bool b)
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setAvailable)}:{ID} {b}");

      bool d = !(b == isAvailable);

      isAvailable = b;

      return d;
    }

    /// <summary>
    /// Set light level and state based on known values
    /// </summary>
    /// <param name="level">0 - 100</param>
    /// <returns>True for a change</returns>
    internal bool setLevel(double level)
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setLevel)}:{ID} {level}");

      lock (lutronLock)
      {
        // Clamped to 0 to 100; a switch is forced to 0 or 100, so 37.4 becomes 100.
        level = Math.Max(0, Math.Min(100, level));

        if (isSwitch)
          level = level > 0 ? 100 : 0;

        bool on = level > 0;
        // Counts as changed when the on state flips or the level moves by more than 0.001.
        bool changed = on != isOn || Math.Abs(level - this.Level) > .001;

        storeLevel(level);

        // Remembers the last non-zero level for setOn, e.g. 40, then off, then setOn gives 40.
        if (on)
          _fadeLevel = level;

        I = level / 100;
        isOn = on;

        return changed;
      }
    }

    public override void setOn()
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setOn)}:{ID}:{_fadeLevel}");

      setLevel(isSwitch ? 100 : _fadeLevel, TT);
    }

    public override void setOff()
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setOff)}:{ID}");

      setLevel(0, TT);
    }

    public override void setI()
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setI)}:{ID}:{I}");

      setLevel(Math.Max(0, Math.Min(1, I)) * 100, TT);
    }

    void setLevel(double level, long ms)
    {
      onConsole?.Invoke($"{nameof(HomeWorksLight)}.{nameof(setLevel)}:{ID}:{Address}:{level}:{ms}");

      // Unplaced or unlisted lights send nothing.
      if (!isPlaced)
        return;

      // Dimmer levels round half away from zero (49.5 becomes 50); switches send 0 or 100.
      int percent = isSwitch ? level > 0 ? 100 : 0 : (int) Math.Round(level, MidpointRounding.AwayFromZero);
      // Milliseconds become seconds rounded half away from zero, e.g. 1500 becomes 2; negatives
      // become 0, and switches always get 0.
      int seconds = isSwitch ? 0 : (int) Math.Round(Math.Max(0, ms) / 1000.0, MidpointRounding.AwayFromZero);

      device.sendTx($"FADEDIM,{percent},{SOLNOTECHomeWorks.fadeTime(seconds)},,,{Address}");

      // The level is recorded locally only while available; otherwise only the command goes out.
      if (isAvailable)
        device.setLevel(Address, percent);
    }
  }
}
