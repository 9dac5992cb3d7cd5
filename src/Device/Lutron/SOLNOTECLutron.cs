/*
 * Connects to a Lutron controller and mirrors its shades and shade groups. Link first fetches an
 * XML device database over HTTP, builds or updates shade and group objects and announces the
 * listed ones, then opens an auto-reconnecting TCP session. Received bytes have Telnet negotiation
 * removed, are decoded and split into lines, and are queued to ProcessCommand. ProcessCommand runs
 * the username/password login and turns ~OUTPUT and ~GROUP reports into device state. Outgoing
 * commands pass through a bounded transmit queue that writes only after login. _lockDevices guards
 * the device dictionaries, refresh list and timer, and _lockTesting guards console wiring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Lutron
{
	/// <summary>
	/// Raises the inherited onAdd, onUpdate, onError, onInvalidIP and onInvalidLogin callbacks as
	/// devices are imported and as their state changes.
	/// </summary>
	public class SOLNOTECLutron : SOLNOTECBaseActions
	{
		/// <summary>
		/// Action numbers go in the third field of outgoing commands and are matched against the
		/// third token of replies; the group tilt variants are chosen when shade.isGroup is true.
		/// </summary>
		public const int cLevel = 1;
		public const int cRaise = 2;
		public const int cLower = 3;
		public const int cStop = 4;
		public const int cTilt = 9;
		public const int cLiftTilt = 10;
		public const int cTiltStop = 13;
		public const int cGroupTilt = 14;
		public const int cGroupLiftTilt = 15;
		public const int cGroupTiltStop = 18;
		/// <summary>
		/// Used only as a label inside error messages.
		/// </summary>
		public const string cDatabase = "DbXmlInfo.xml";

		/// <summary>
		/// Values of _loginState: cIdle after a connect or reset, cUser after the username is sent,
		/// cPass after the password is sent, and cProcessing once a login marker is seen; only
		/// cProcessing lets queued commands out.
		/// </summary>
		private const int cIdle = 0;
		private const int cUser = 1;
		private const int cPass = 2;
		private const int cProcessing = 3;

		private SOLNOTECTimer						_refreshTimer;
		private bool							_testing;
		/// <summary>
		/// Volatile because the queue handlers, heartbeat and timer callbacks read and write it
		/// without taking a lock.
		/// </summary>
		private volatile int					_loginState;
		/// <summary>
		/// Counts username prompts since the last connect; the fifth prompt is treated as an
		/// invalid login.
		/// </summary>
		private int								_loginAttempts;
		private readonly object					_lockDevices = new object();
		private readonly SOLNOTECTcp				_tcp = new SOLNOTECTcp {autoReconnect = true};
		/// <summary>
		/// sendTx uses TryEnqueue, so a full transmit queue drops the command and logs it instead
		/// of blocking.
		/// </summary>
		private readonly PCQueue<string>		_commandReceiveQueue = new PCQueue<string>("CommandReceiveQueue", ThreadPriority.Normal, 100);
		private readonly PCQueue<string>		_commandTransmitQueue = new PCQueue<string>("CommandTransmitQueue", ThreadPriority.Normal, 2000);
		private readonly Dictionary<int, LutronShade>	_shades = new Dictionary<int, LutronShade>();
		private readonly Dictionary<int, LutronShade>	_groups = new Dictionary<int, LutronShade>();
		/// <summary>
		/// A set, so repeated refresh requests for one group before the timer fires become a single
		/// read.
		/// </summary>
		private readonly HashSet<int>			_refreshList = new HashSet<int>();
		/// <summary>
		/// Groups that have reported their own lift level since the last StopTimer;
		/// ReadGroupChildren stops averaging member levels for these.
		/// </summary>
		private readonly HashSet<int>			_seenGroupIDs = new HashSet<int>();
		private string							_user = string.Empty;
		private string							_pass = string.Empty;
		private string							_host = string.Empty;
		private readonly object					_lockTesting = new object();
		/// <summary>
		/// Text after the last newline, carried into the next HandleRx call and capped at 512
		/// characters.
		/// </summary>
		private string							_receiveBuffer = string.Empty;
		/// <summary>
		/// A stateful decoder, so a multibyte UTF-8 character split across two reads is decoded
		/// whole; it is replaced on every connect.
		/// </summary>
		private Decoder							_decoder = Encoding.UTF8.GetDecoder();

		public SOLNOTECLutron()
		{
			_tcp.onException = ReportError;
			_tcp.onInvalidAddress = ReportInvalid;
			_tcp.onConnected = ProcessConnected;
			_tcp.onReconnected = ProcessReconnected;
			_tcp.onDisconnected = ProcessDisconnected;
			_tcp.onRx = HandleRx;
			// CheckConn runs on the heartbeat and sends a keepalive only once logged in.
			_tcp.heartbeatInterval = 30;
			_tcp.heartbeatTimeout = 5;
			_tcp.onHeartbeat = CheckConn;
			_commandReceiveQueue.onDequeued = ProcessCommand;
			_commandTransmitQueue.onDequeued = DequeueCommand;
		}
		
		/// <summary>
		/// Finding any of these markers in received text means login succeeded; checkLogin,
		/// HandleRx and ProcessCommand all rely on this.
		/// </summary>
		private static readonly string[]		_loginPrompts = {"-mylink", "-shade"};
		/// <summary>
		/// Only device elements whose type attribute is in this set become shades, and the match is
		/// case-sensitive.
		/// </summary>
		private static readonly HashSet<string>	_shadeDeviceTypes = new HashSet<string> {"AURORA", "CASETA", "QSJACK121", "SRJ", "TIMEPIECE"};

		/// <summary>
		/// Returns a copied list, so callers can enumerate it without holding _lockDevices.
		/// </summary>
		public List<LutronShade> Shades
		{
			get
			{ lock (_lockDevices) {return _shades.Values.ToList();}}
		}
		public List<LutronShade> Groups
		{
			get
			{ lock (_lockDevices) { return _groups.Values.ToList();} }
		}
		private List<LutronShade> AllDevices
		{
			get
			{ lock (_lockDevices) { return _shades.Values.Concat(_groups.Values).ToList();} }
		}
		public bool isLoggedIn
		{
			get { return _loginState == cProcessing; }
		}
		
		public override void Dispose()
		{
			onConsole?.Invoke("Dispose");

			// Setting idle first makes DequeueCommand discard anything still queued while the link
			// is torn down.
			_loginState = cIdle;
			_tcp.UnLink();
			StopTimer();
			_tcp.Dispose();
			_commandReceiveQueue.Dispose();
			_commandTransmitQueue.Dispose();
			base.Dispose();
		}

		public void setTesting(bool testing)
		{
			onConsole?.Invoke("setTesting :: " + testing);

			lock (_lockTesting)
			{
				_testing = testing;
				applyTesting();
			}
		}
		
		/// <summary>
		/// Console output reaches the TCP driver only in testing mode; the lock is re-entrant, so
		/// calls from setTesting and Link do not deadlock.
		/// </summary>
		private void applyTesting()
		{
			onConsole?.Invoke("applyTesting :: " + _testing);

			lock (_lockTesting)
			{_tcp.onConsole = _testing ? onConsole : null;}
		}

		/// <summary>
		/// The return value reflects the device import; the TCP link result is only logged, and
		/// login then continues asynchronously through ProcessCommand.
		/// </summary>
		public bool Link(string host, int port, string username, string password, bool testing = false)
		{
			onConsole?.Invoke("Link :: host: " + host + " port: " + port + " username: " + username);
			onBegin?.Invoke();
			lock (_lockTesting)
			{
				_testing = testing;
				applyTesting();
			}

			try
			{
				string validatedHost = (host ?? string.Empty).Trim();
				// A failed import also drops any existing session and marks every known device
				// unavailable.
				if (!ProcessLocalXmlImport(validatedHost))
				{
					_tcp.UnLink();
					LoginReset();
					return false;
				}

				_host = validatedHost;
				_user = username ?? string.Empty;
				_pass = password ?? string.Empty;
				// Marks all devices unavailable and clears the refresh timer before they are
				// announced for the new session.
				LoginReset();
				// Only listed devices are announced to the host.
				foreach (LutronShade device in AllDevices.Where(d => d.isListed))
				{
					onAdd?.Invoke(device);
				}
				onEnd?.Invoke();

				// A port of zero or less falls back to 23.
				bool result = _tcp.Link(_host, port <= 0 ? 23 : port, false);
				onConsole?.Invoke("Link :: result: " + result);
				
				return true;
			}
			catch (Exception ex)
			{
				onException?.Invoke("Link Exception", ex);
			}
			
			return false;
		}

		/// <summary>
		/// Runs in two phases, an HTTP fetch whose client is disposed even on early return and then
		/// XML parsing. It returns false on no answer (also raising onInvalidIP), an unsuccessful
		/// status, a blank body or any parse exception.
		/// </summary>
		private bool ProcessLocalXmlImport(string host)
		{
			onConsole?.Invoke("ProcessLocalXmlImport :: host: " + host);

			SOLNOTECHttp http = new SOLNOTECHttp(false, true);
			string xml;
			try
			{
				http.onConsole = _testing ? onConsole : null;
				http.onException = ReportError;
				http.Link("http://" + host + Constants.ControllerPort, 60, "/");
				http.AddDefaultHeader(Constants.XmlImportAuthorizationHeader, Constants.XmlImportAuthorizationValue);
				xml = http.getString(Constants.XmlImportPath, 1);
				if (!http.Answered)
				{
					onError?.Invoke("Link :: " + host + " :: " + cDatabase + " :: No Answer :: " + http.NoAnswerReason);
					onInvalidIP?.Invoke();
					return false;
				}
				if (!http.Succeeded || string.IsNullOrWhiteSpace(xml))
				{
					onError?.Invoke(string.Format("Link :: {0} :: " + cDatabase + " :: HTTP {1}", host, http.Status));
					return false;
				}
			}
			finally { http.Dispose(); }

			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				// A leading BOM or whitespace would otherwise make LoadXml fail when the text
				// begins with an XML declaration.
				doc.LoadXml(xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'));
				HashSet<int> seenIds = new HashSet<int>();

				var pendingJoined = new List<KeyValuePair<System.Xml.XmlElement, string>>();
				int skippedCount = 0;
				// Devices sitting directly in a Devices element under a device category are
				// imported at once. Devices found inside an Area's Devices element are deferred to
				// pendingJoined. Because seenIds rejects a second placement, a device listed both
				// ways keeps the serial from its direct placement.
				foreach (System.Xml.XmlElement dev in doc.GetElementsByTagName(Constants.XmlDevice))
				{
					string type = dev.GetAttribute(Constants.XmlDeviceType);
					if (!_shadeDeviceTypes.Contains(type)) continue;
					string parentSerial = NestedDeviceParentSerial(dev, Constants.XmlDevices);
					if (parentSerial != null) { ProcessShadeDevice(dev, parentSerial, seenIds); continue; }
					// Takes the area's category name only when the parent is a Devices element and
					// the grandparent is an Area element; any other placement is counted as
					// skipped.
					string section = dev.ParentNode?.ParentNode as System.Xml.XmlElement is System.Xml.XmlElement a && a.Name == Constants.XmlArea && (dev.ParentNode as System.Xml.XmlElement)?.Name == Constants.XmlDevices
						? NestedDeviceParentSerial(a, Constants.XmlAreas)
						: null;
					if (section != null) pendingJoined.Add(new KeyValuePair<System.Xml.XmlElement, string>(dev, section));
					else skippedCount++;
				}
				foreach (KeyValuePair<System.Xml.XmlElement, string> pair in pendingJoined)
					ProcessShadeDevice(pair.Key, pair.Value, seenIds);

				HashSet<int> seenGroupIdsBatch = new HashSet<int>();
				foreach (System.Xml.XmlElement area in doc.GetElementsByTagName(Constants.XmlArea))
				{
					string serial = NestedDeviceParentSerial(area, Constants.XmlAreas);
					int areaId;
					// Areas outside a category, or with a non-numeric ID, are skipped and counted.
					if (serial == null || !int.TryParse(area.GetAttribute(Constants.XmlDeviceIdKey), out areaId))
					{ skippedCount++; continue; }

					var memberIds = new List<int>();
					foreach (System.Xml.XmlElement member in area.GetElementsByTagName(Constants.XmlAreaMember))
					{
						int memberId;
						// Member IDs are deduplicated and keep document order.
						if (int.TryParse(member.GetAttribute(Constants.XmlDeviceIdKey), out memberId) && !memberIds.Contains(memberId)) memberIds.Add(memberId);
					}

					lock (_lockDevices)
					{
						// Members not found among the imported shades are left out of the blind
						// flags but stay in memberIds. Members 5 (blind) and 7 (not blind) give
						// allBlinds and allLifts both false, and no known members also give both
						// false.
						var members = memberIds.Where(m => _shades.ContainsKey(m)).Select(m => _shades[m]).ToList();
						bool allBlinds = members.Count > 0 && members.All(m => m.isBlind);
						bool allLifts = members.Count > 0 && members.All(m => !m.isBlind);
						LutronShade group;
						// An existing group object is updated in place; a new one is created only
						// for an area ID not yet in _groups.
						if (!_groups.TryGetValue(areaId, out group)) { group = new LutronShade(this, areaId, true); _groups[areaId] = group; }
						group.onConsole = onConsole;
						group.onException = onException;
						group.set(area.GetAttribute(Constants.XmlName), serial, memberIds, allBlinds, allLifts);
					}
					seenGroupIdsBatch.Add(areaId);
				}

				lock (_lockDevices)
				{
					// Entries missing from this import are kept in the dictionaries but flagged
					// through setListed(false).
					foreach (LutronShade shade in _shades.Values) shade.setListed(seenIds.Contains(shade.IntegrationID));
					foreach (LutronShade group in _groups.Values) group.setListed(seenGroupIdsBatch.Contains(group.IntegrationID));
				}

				onConsole?.Invoke(string.Format("ProcessLocalXmlImport :: Shades={0} | Groups={1} | skippedItems={2}", seenIds.Count, seenGroupIdsBatch.Count, skippedCount));
				return true;
			}
			catch (Exception ex)
			{
				onException?.Invoke("ProcessLocalXmlImport Exception", ex);
				onError?.Invoke("Link :: " + host + " :: " + cDatabase + " :: " + ex.Message);
			}

			return false;
		}

		/// <summary>
		/// Returns false for a non-numeric ID or an ID already placed in this import, so the first
		/// placement wins.
		/// </summary>
		private bool ProcessShadeDevice(System.Xml.XmlElement el, string serial, HashSet<int> seenIds)
		{
			onConsole?.Invoke("ProcessShadeDevice :: id: " + el.GetAttribute(Constants.XmlDeviceIdKey) + " || serial: " + serial);
			int deviceId;
			if (!int.TryParse(el.GetAttribute(Constants.XmlDeviceIdKey), out deviceId)) return false;
			if (seenIds.Contains(deviceId)) return false;
			lock (_lockDevices)
			{
				LutronShade shade;
				if (!_shades.TryGetValue(deviceId, out shade)) { shade = new LutronShade(this, deviceId, false); _shades[deviceId] = shade; }
				shade.onConsole = onConsole;
				shade.onException = onException;
				shade.set(el.GetAttribute(Constants.XmlName), serial, el.GetAttribute(Constants.XmlDeviceType));
			}
			seenIds.Add(deviceId);
			return true;
		}

		/// <summary>
		/// Returns the grandparent's name when the parent is named parentTag and the grandparent is
		/// a device category. GetAttribute yields an empty string for a missing name, so null means
		/// only a structural mismatch.
		/// </summary>
		private string NestedDeviceParentSerial(System.Xml.XmlElement el, string parentTag)
		{
			onConsole?.Invoke("NestedDeviceParentSerial :: parentTag: " + el.Name + " :: owner: " + parentTag);
			System.Xml.XmlElement parent = el.ParentNode as System.Xml.XmlElement, grand = parent?.ParentNode as System.Xml.XmlElement;
			if (parent == null || parent.Name != parentTag || grand == null || grand.Name != Constants.XmlDeviceCategory) return null;
			return grand.GetAttribute(Constants.XmlName) ?? string.Empty;
		}

		/// <summary>
		/// Pushes the new console to every shade and group, as well as to the TCP driver in testing
		/// mode.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			// Lock to prevent race conditions with Link() writing onConsole and children
			lock (_lockTesting)
			{
				onConsole = console;
				foreach (LutronShade device in AllDevices)
				{device.onConsole = console;}
				applyTesting();
			}
		}

		/// <summary>
		/// Clearing both queues keeps commands and lines from the previous session out of the new
		/// login.
		/// </summary>
		private void ProcessConnected()
		{
			onConsole?.Invoke("ProcessConnected");

			_loginState = cIdle;
			_loginAttempts = 0;
			_receiveBuffer = string.Empty;
			_decoder = Encoding.UTF8.GetDecoder();
			_commandReceiveQueue.Clear();
			_commandTransmitQueue.Clear();
		}
		
		private void ProcessReconnected()
		{
			onConsole?.Invoke("ProcessReconnected");
		}
		
		private void ProcessDisconnected()
		{
			onConsole?.Invoke("ProcessDisconnected");
			LoginReset();
		}

		/// <summary>
		/// Runs once on entering cProcessing, so these queued commands pass DequeueCommand's state
		/// check.
		/// </summary>
		private void sendTestQuery()
		{
			onConsole?.Invoke("sendTestQuery");
			sendTx(Constants.cMonitoringOutput);
			sendTx(Constants.cMonitoringGroup);
			refresh();
		}

		/// <summary>
		/// onUpdate fires only for devices whose setAvailable call reports a change.
		/// </summary>
		private void LoginReset()
		{
			onConsole?.Invoke("LoginReset");
			_loginState = cIdle;
			StopTimer();
			foreach (LutronShade device in AllDevices)
			{
				if (device.setAvailable(false))
				{onUpdate?.Invoke(device);}
			}
		}

		private void CheckConn()
		{
			onConsole?.Invoke("CheckConn :: loginState: " + _loginState);
			if (_loginState == cProcessing)
			{sendTx(Constants.cHeartbeat);}
		}

		/// <summary>
		/// Drops the link and marks every device unavailable after reporting the bad credentials.
		/// </summary>
		private void ErrorInvalidLogin()
		{
			onConsole?.Invoke("ErrorInvalidLogin");
			onError?.Invoke("Link :: " + _host + " :: " + _user);
			onInvalidLogin?.Invoke();
			_tcp.UnLink();
			LoginReset();
		}

		/// <summary>
		/// Temporarily test login credentials
		/// </summary>
		/// <returns>True on success, false on failure, null on timeout.</returns>
		public bool? checkLogin(string host, int port, string username, string password)
		{
			onConsole?.Invoke("checkLogin :: host: " + host + " port: " + port + " username: " + username);
			StringBuilder container = new StringBuilder();
			using (AutoResetEvent loginEvent = new AutoResetEvent(false))
			{
				using (SOLNOTECTcp tempTcp = new SOLNOTECTcp {autoReconnect = false})
				{
					try
					{
						tempTcp.onConsole = _testing ? onConsole : null;
						tempTcp.onException = ReportError;
						// Accumulates all text and sets the event on an error or a trailing
						// prompt, waking the waits early; they also poll every 250 ms.
						tempTcp.onRx = data =>
						{
							string text;
							lock (container) {container.Append(Encoding.UTF8.GetString(data));
								text = container.ToString();}
							if (text.Contains(Constants.cError) || text.EndsWith(Constants.cUserInput, StringComparison.OrdinalIgnoreCase) || text.EndsWith(Constants.cPassInput, StringComparison.OrdinalIgnoreCase))
							{loginEvent.Set();}
						};
						
						bool result = tempTcp.Link((host ?? string.Empty).Trim(), port <= 0 ? 23 : port, true);
						if (!result) {return null;}
						
						if (!WaitForPrompt(container, loginEvent, Constants.cUserInput)) {return null;}
						tempTcp.TxAppend(username ?? string.Empty, Constants.CRLF);
						
						if (!WaitForPrompt(container, loginEvent, Constants.cPassInput)) {return null;}
						tempTcp.TxAppend(password ?? string.Empty, Constants.CRLF);

						DateTime timeoutAt = DateTime.UtcNow.AddSeconds(5);
						while (DateTime.UtcNow < timeoutAt)
						{
							string response;
							lock (container) {response = container.ToString();}

							// WaitForPrompt already removed text through the password prompt, so a
							// new username prompt here means the credentials were rejected.
							if (_loginPrompts.Any(response.Contains)) {return true;}
							if (response.Contains(Constants.cUserInput)) {return false;}
							
							loginEvent.WaitOne(250);
						}
					}
					catch(Exception ex)
					{
						onException?.Invoke("checkLogin Exception", ex);
					}
					finally
					{
						tempTcp.UnLink();
					}
				}
			}
			
			return null;
		}

		/// <summary>
		/// Searches case-insensitively and removes everything through the match, so later checks
		/// see only newer text. With "abcXYZdef" and target "XYZ", the index is 3 and 6 characters
		/// are removed, leaving "def".
		/// </summary>
		private bool WaitForPrompt(StringBuilder container, AutoResetEvent loginEvent, string target)
		{
			onConsole?.Invoke("WaitForPrompt :: target: " + target);
			DateTime timeoutAt = DateTime.UtcNow.AddSeconds(5);
			while (DateTime.UtcNow < timeoutAt)
			{
				lock (container)
				{
					int targetIndex = container.ToString().IndexOf(target, StringComparison.OrdinalIgnoreCase);
					if (targetIndex >= 0)
					{
						container.Remove(0, targetIndex + target.Length);
						return true;
					}
				}
				loginEvent.WaitOne(250);
			}
			return false;
		}

		/// <summary>
		/// For a group with IntegrationID 3 and position 50 this sends "#:=3,1,50", then queries
		/// the group level and schedules a child read.
		/// </summary>
		internal void sendLevel(LutronShade shade, int position) {
			onConsole?.Invoke("sendLevel :: name: " + shade.Name + " || position: " + position);
			sendTx(string.Format("#{0}={1},{2},{3}", GetCommandPrefix(shade), shade.IntegrationID, cLevel, position));
			if (shade.isGroup)
			{RefreshTimer(shade, true);}
		}
		
		internal void sendAction(LutronShade shade, int action) {
			onConsole?.Invoke("sendAction :: name: " + shade.Name + " || action: " + action);
			sendTx(string.Format("#{0}={1},{2}", GetCommandPrefix(shade), shade.IntegrationID, action));
			if (shade.isGroup) {RefreshTimer(shade, true);}
		}

		/// <summary>
		/// The local tilt is updated right away, before any reply arrives.
		/// </summary>
		internal void sendTilt(LutronShade shade, int position) {
			onConsole?.Invoke("sendTilt :: name: " + shade.Name + " || position: " + position);
			sendTx(string.Format("#{0}={1},{2},{3}", GetCommandPrefix(shade), shade.IntegrationID, shade.isGroup ? cGroupTilt : cTilt, position));
			if (shade.setTilt(position))
			{onUpdate?.Invoke(shade);}
		}
		
		internal void sendTiltStop(LutronShade shade) {
			onConsole?.Invoke("sendTiltStop :: name: " + shade.Name);
			sendTx(string.Format("#{0}={1},{2}", GetCommandPrefix(shade), shade.IntegrationID, shade.isGroup ? cGroupTiltStop : cTiltStop));
			// Individual shades are asked for their tilt after the stop, so the stored tilt
			// follows the reported value.
			if (!shade.isGroup)
			{sendTx("?" + Constants.separator + shade.IntegrationID + Constants.separator + cTilt);}
		}

		private static string GetCommandPrefix(LutronShade shade)
		{
			if (!shade.isGroup) {return "?";}
			return ":";
		}

		/// <summary>
		/// Each call disposes any pending timer and starts a new one, so a burst of calls leads to
		/// a single ReadGroupChildren run that covers every ID collected in _refreshList.
		/// </summary>
		private void RefreshTimer(LutronShade shade, bool immediate)
		{
			onConsole?.Invoke("RefreshTimer :: shade: " + shade.Name + " :: immediate: " + immediate);
			if (immediate)
			{sendTx("?:" + Constants.separator + shade.IntegrationID + Constants.separator + cLevel);}
			lock (_lockDevices)
			{
				_refreshList.Add(shade.IntegrationID);
				_refreshTimer?.Dispose();
				_refreshTimer = new SOLNOTECTimer(ReadGroupChildren, 2, false, false);
			}
		}
		
		/// <summary>
		/// Takes and clears the refresh list under the lock and drops IDs that are not groups. When
		/// not logged in the list is still emptied. Each group with members has its level queried;
		/// a group that has not reported its own level is set available and given the mean member
		/// level. Member positions 0.2 and 0.6 give 20 and 60, so reportPosition receives 40.
		/// </summary>
		private void ReadGroupChildren()
		{
			onConsole?.Invoke("ReadGroupChildren :: loginState:" + _loginState);
			List<LutronShade> matchedGroups;
			lock (_lockDevices)
			{
				_refreshTimer?.Dispose();
				_refreshTimer = null;
				
				matchedGroups = _refreshList
					.Where(_groups.ContainsKey)
					.Select(index => _groups[index])
					.ToList();
				_refreshList.Clear();
			}
			
			if (_loginState != cProcessing) {return;}
			
			foreach (LutronShade refGroup in matchedGroups.Where(d => d.Members.Count > 0))
			{
				sendTx("?:" + Constants.separator + refGroup.IntegrationID + Constants.separator + cLevel);
				lock (_lockDevices)
				{
					if (_seenGroupIDs.Contains(refGroup.IntegrationID))
					{continue;}
				}
				List<double> memberLevels = Shades
					.Where(s => refGroup.Members.Contains(s.IntegrationID))
					.Select(s => s.position * 100).ToList();
				onConsole?.Invoke("ReadGroupChildren :: group: " + refGroup.Name + " || group.Members.Count: " + memberLevels.Count);
				bool availableChanged = refGroup.setAvailable(true);
				bool levelChanged = memberLevels.Count > 0 && refGroup.reportPosition(memberLevels.Average());
				if (availableChanged || levelChanged)
				{onUpdate?.Invoke(refGroup);}
			}
		}
		
		/// <summary>
		/// Clearing _seenGroupIDs makes groups fall back to member averaging after a reconnect
		/// until they report their own level again.
		/// </summary>
		private void StopTimer()
		{
			onConsole?.Invoke("StopTimer");
			lock (_lockDevices)
			{
				_refreshTimer?.Dispose();
				_refreshTimer = null;
				_refreshList.Clear();
				_seenGroupIDs.Clear();
			}
		}

		/// <summary>
		/// Does nothing unless logged in. Shades without members have their level queried, blinds
		/// also their tilt, and groups with members go through RefreshTimer with an immediate
		/// query.
		/// </summary>
		public void refresh()
		{
			onConsole?.Invoke("refresh :: loginState: " + _loginState);
			if (_loginState != cProcessing) {return;}
			foreach (LutronShade device in Shades.Where(d => d.Members.Count == 0))
			{
				sendTx("?" + Constants.separator + device.IntegrationID + Constants.separator + cLevel);
				if (device.isBlind)
				{sendTx("?" + Constants.separator + device.IntegrationID + Constants.separator + cTilt);}
			}
			foreach (LutronShade group in Groups.Where(d => d.Members.Count > 0))
			{RefreshTimer(group, true);}
		}
		
		public void sendTx(string command)
		{
			onConsole?.Invoke("sendTx :: command: " + command);
			if (!_commandTransmitQueue.TryEnqueue(command))
			{onConsole?.Invoke("sendTx :: Dropped command " + command + " (transmit queue full).");}
		}
		
		/// <summary>
		/// A command dequeued while not logged in is discarded, not retried.
		/// </summary>
		private void DequeueCommand(string command)
		{
			onConsole?.Invoke("DequeueCommand :: command: " + command);
			try
			{
				if (_loginState != cProcessing) {return;}
				_tcp.TxAppend(command, Constants.CRLF);
			}
			catch (Exception ex)
			{
				onException?.Invoke("DequeueCommand Exception", ex);
			}
		}

		/// <summary>
		/// Writes directly, bypassing the transmit queue, whose handler would discard credentials
		/// because login is not yet in cProcessing.
		/// </summary>
		private void sendLogin(string value)
		{
			onConsole?.Invoke("sendLogin");
			try
			{
				_tcp.TxAppend(value, Constants.CRLF);
			}
			catch (Exception ex)
			{
				onException?.Invoke("sendLogin Exception", ex);
			}
		}

        /// <summary>
        /// Strips Telnet negotiation, decodes, prepends the carried remainder and queues every
        /// complete line. With an empty carry and the chunk "A\nB\nC", the lines A and B are queued
        /// and "C" is carried.
        /// </summary>
        private void HandleRx(byte[] data)
		{
			onConsole?.Invoke("HandleRx :: bytes: " + (data != null ? data.Length : (int?)null));
			if (data == null || data.Length == 0) {return;}

			data = StripTelnetCommands(_tcp, data, onConsole);
			if (data.Length == 0) {return;}

			char[] chars = new char[_decoder.GetCharCount(data, 0, data.Length)];
			int charCount = _decoder.GetChars(data, 0, data.Length, chars, 0);
			string buffered = _receiveBuffer + new string(chars, 0, charCount);
			_receiveBuffer = string.Empty;

			int lastNewline = buffered.LastIndexOf('\n');
			string remainder = buffered.Substring(lastNewline + 1);
			if (lastNewline >= 0)
			{
				string[] lines = buffered.Substring(0, lastNewline).Split('\n');
				foreach (string line in lines) {EnqueueCommand(line);}
			}

			string rxLine = remainder.Trim();
			if (rxLine.Length == 0) {return;}

			// Prompts arrive without a trailing newline, so an unterminated remainder that looks
			// like a prompt or login marker is queued now and not carried.
			if (rxLine.EndsWith(Constants.cUserInput, StringComparison.OrdinalIgnoreCase) ||
				rxLine.EndsWith(Constants.cPassInput, StringComparison.OrdinalIgnoreCase) ||
				_loginPrompts.Any(rxLine.Contains))
			{ // Prompt not followed by a newline yet.
				EnqueueCommand(rxLine);
				return;
			}
			// The limit counts characters; a longer unterminated remainder is discarded.
			if (remainder.Length <= 512)
			{_receiveBuffer = remainder;}
			else
			{onConsole?.Invoke("HandleRx :: dropped " + remainder.Length + " bytes of unterminated data.");}
		}

		private void EnqueueCommand(string command)
		{
			onConsole?.Invoke("EnqueueCommand :: " + command);
			// Trimming also removes the carriage return left over from CRLF line endings.
			string trimmed = command.Trim();
			if (trimmed.Length == 0) {return;}
			_commandReceiveQueue.Enqueue(trimmed);
		}

		/// <summary>
		/// Strips Telnet IAC negotiation out of <paramref name="data"/> and refuses
		/// every DO / WILL option request through <paramref name="driver"/>.
		/// </summary>
		internal static byte[] StripTelnetCommands(SOLNOTECTcp driver, byte[] data, Action<string> console)
		{
			console?.Invoke("StripTelnetCommands :: incoming bytes: " + data.Length);
			// Fast path: most transmissions carry no control bytes at all.
			if (Array.IndexOf(data, (byte)255) < 0) {return data;}

			List<byte> clean = new List<byte>(data.Length);
			List<byte> responses = new List<byte>();
			for (int i = 0; i < data.Length; i++)
			{
				if (data[i] != 255 || i + 1 >= data.Length)
				{
					if (data[i] != 255) {clean.Add(data[i]);}
					continue;
				}

				byte command = data[++i];
				if (command == 255) {clean.Add(255);} // IAC IAC is a data byte
				else if (command == 250) // Skip subnegotiation through IAC SE
				{
					// Stops on the 255 that precedes 240; the i++ below lands on 240, and the loop
					// increment moves past it.
					while (i + 1 < data.Length && (data[i] != 255 || data[i + 1] != 240)) {i++;}
					i++;
				}
				else if (command >= 251 && command <= 254 && i + 1 < data.Length)
				{
					byte option = data[++i];
					if (command == 253)
						responses.AddRange(new byte[] { 255, 252, option }); // Will not do
					if (command == 251) {responses.AddRange(new byte[] { 255, 254, option });} // Will not will
				}
			}

			if (responses.Count > 0)
			{
				byte[] bytes = responses.ToArray();
				console?.Invoke("StripTelnetCommands :: Sending refusals: " + bytes.Length / 3);
				driver.Tx(bytes);
			}
			return clean.ToArray();
		}

		/// <summary>
		/// Strips any leading login markers, handles prompts, and then parses the remaining text as
		/// a report.
		/// </summary>
		private void ProcessCommand(string entry)
		{
			onConsole?.Invoke("ProcessCommand :: " + entry);
			try
			{
				string remaining = entry;
				bool foundLogin = false;
				string prefix;
				while ((prefix = _loginPrompts.FirstOrDefault(remaining.StartsWith)) != null)
				{
					remaining = remaining.Substring(prefix.Length).Trim();
					foundLogin = true;
				}

				if (remaining.EndsWith(Constants.cUserInput, StringComparison.OrdinalIgnoreCase))
				{
					// A username prompt after the password was sent, or a fifth prompt
					// (_loginAttempts going from 4 to 5), is treated as an invalid login.
					if (_loginState == cPass || ++_loginAttempts > 4)
					{ErrorInvalidLogin();}
					else
					{
						_loginState = cUser;
						sendLogin(_user);
					}
					return;
				}
				if (remaining.EndsWith(Constants.cPassInput, StringComparison.OrdinalIgnoreCase))
				{
					_loginState = cPass;
					sendLogin(_pass);
					return;
				}
				// A line carrying a login marker is still checked for a report after the state
				// switches to cProcessing.
				if (foundLogin || _loginPrompts.Any(remaining.Contains))
				{
					if (_loginState != cProcessing)
					{
						_loginState = cProcessing;
						sendTestQuery();
					}
				}

				if (remaining.StartsWith("~OUTPUT"))
				{
					ConsumeShadeResponse(remaining);
				}
				else if (remaining.StartsWith("~GROUP"))
				{
					ConsumeGroupResponse(remaining);
				}
				else if (remaining.StartsWith("~MONITORING"))
				{onConsole?.Invoke("ProcessCommand :: Released line :: " + remaining);}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				onException?.Invoke("ProcessCommand Exception", ex);
			}
		}

		/// <summary>
		/// Reads tokens as tag, ID, action, value, and for lift-tilt a fifth tilt value.
		/// "~OUTPUT,12,1,50" sets shade 12 to level 50. A tilt-only report sets value to -1 so
		/// availability and level stay untouched. A level change schedules a delayed refresh of
		/// listed groups that contain the shade or have no members.
		/// </summary>
		private void ConsumeShadeResponse(string line)
		{
			onConsole?.Invoke("ConsumeShadeResponse :: line: " + line);
			string[] tokens = line.Split(',');
			LutronShade shade;
			double position = -1;
			int actionNumber;
			if (tokens.Length < 4 || !int.TryParse(tokens[1], out int id) || !int.TryParse(tokens[2], out actionNumber)) {return;}
			switch (actionNumber)
			{
				case cLevel:
				case cTilt:
				case cLiftTilt:
					break;
				default:
					return;
			}
			if (!double.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)) {return;}
			if (actionNumber == cTilt) {position = value; value = -1;}
			if (actionNumber == cLiftTilt)
			{
				if (tokens.Length < 5 || !double.TryParse(tokens[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out position)) {return;}
			}
			lock (_lockDevices)
			{_shades.TryGetValue(id, out shade);}
			if (shade == null) {return;}

			// Only a lift level marks the shade available.
			bool available = value >= 0 && shade.setAvailable(true);
			bool level = value >= 0 && shade.reportPosition(value);
			bool tilt = position >= 0 && shade.isBlind && shade.setTilt(position);
			if (available || level || tilt) {onUpdate?.Invoke(shade);}
			if (level)
			{
				foreach (LutronShade group in Groups.Where(g => g.isListed && (g.Members.Count == 0 || g.Members.Contains(id))))
				{RefreshTimer(group, false);}
			}
		}
		
		/// <summary>
		/// Works like ConsumeShadeResponse but for groups. A lift level also puts the ID into
		/// _seenGroupIDs, so ReadGroupChildren stops overwriting it with member averages.
		/// </summary>
		private void ConsumeGroupResponse(string line)
		{
			onConsole?.Invoke("ConsumeGroupResponse :: line: " + line);
			string[] tokens = line.Split(',');
			LutronShade group;
			double level, position = -1;
			int id, actionNumber;
			if (tokens.Length < 4 || !int.TryParse(tokens[1], out id) || !int.TryParse(tokens[2], out actionNumber)) {return;}
			switch (actionNumber)
			{
				case cLevel:
				case cGroupTilt:
				case cGroupLiftTilt:
					break;
				default:
					return;
			}
			if (!double.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out level)) {return;}
			if (actionNumber == cGroupTilt) {position = level; level = -1;}
			if (actionNumber == cGroupLiftTilt)
			{
				if (tokens.Length < 5 || !double.TryParse(tokens[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out position)) {return;}
			}
			lock (_lockDevices)
			{
				_groups.TryGetValue(id, out group);
				if (group != null && level >= 0) {_seenGroupIDs.Add(id);}
			}
			if (group == null) {return;}

			bool available = level >= 0 && group.setAvailable(true);
			bool liftLevel = level >= 0 && group.reportPosition(level);
			bool tilt = position >= 0 && group.isBlind && group.setTilt(position);
			if (available || liftLevel || tilt) {onUpdate?.Invoke(group);}
		}

		private void ReportError(string msg, Exception ex)
		{
			onException?.Invoke(msg, ex);
		}

		/// <summary>
		/// Raised by the TCP driver for an unusable address; the exception is only logged before
		/// onInvalidIP fires.
		/// </summary>
		private void ReportInvalid(Exception ex)
		{
			onConsole?.Invoke("ReportInvalid :: ex: " + ex.Message);
			onInvalidIP?.Invoke();
		}

	}
}
