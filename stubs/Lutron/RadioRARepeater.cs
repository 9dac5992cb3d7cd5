// Stand-in for a Lutron RadioRA main repeater, the device SOLNOTECRadioRA talks to over TCP or,
// through onSend/Received, over its serial port.
using System;
using System.Linq;
using System.Text;

namespace LutronStandIns
{
    public class RadioRARepeater : LineServer
    {
        /// <summary>
        /// Per system 0..2, one character per zone (up to 32): '0' off, '1' on, 'X' absent. A map
        /// is reported as long as it was set.
        /// </summary>
        readonly StringBuilder[] maps = { new StringBuilder(), new StringBuilder(), new StringBuilder() };
        readonly LineSession serial;

        /// <summary>Where the serial port's output goes (the driver's Received).</summary>
        public Action<string> onSerial;

        public RadioRARepeater(string host, int port, params string[] zoneMaps) : base(host, port)
        {
            for (int i = 0; i < maps.Length; i++)
            {
                SetMap(i, i < zoneMaps.Length ? zoneMaps[i] : string.Empty);
            }
            serial = new LineSession(text => onSerial?.Invoke(text));
            Start();
        }

        /// <summary>Replaces a system's zone map without reporting it.</summary>
        public void SetMap(int system, string map)
        {
            lock (maps)
            {
                maps[system].Clear().Append(map.Length > 32 ? map.Substring(0, 32) : map);
            }
        }

        /// <summary>Switches a zone and reports it like a local change.</summary>
        public void SetZone(int system, int zone, bool on)
        {
            lock (maps)
            {
                maps[system].Append('X', Math.Max(0, zone - maps[system].Length))[zone - 1] = on ? '1' : '0';
            }
            Notify($"LZC,{zone},{(on ? "ON" : "OFF")}{Suffix(system)}\r\n");
        }

        public void SetSystemOnline(int system, bool online)
        {
            Notify($"SYS,ONLINE,{(online ? "TRUE" : "FALSE")}{Suffix(system)}\r\n");
        }

        /// <summary>The serial port: data the driver sends; the answers go to onSerial.</summary>
        public void Receive(string data)
        {
            Feed(serial, data);
        }

        protected override void OnConnect(LineSession session)
        {
        }

        protected override void OnLine(LineSession session, string line)
        {
            var answer = new StringBuilder();
            if (line.Trim().Equals("STATUS,LED", StringComparison.OrdinalIgnoreCase))
            {
                lock (maps)
                {
                    for (int s = 0; s < maps.Length; s++)
                    {
                        if (maps[s].ToString().Any(c => c != 'X'))
                        {
                            answer.Append("ZMP," + maps[s] + Suffix(s) + "\r\n");
                        }
                    }
                }
            }
            else
            {
                Record(line);
            }
            session.Send(answer + "!");
        }

        void Notify(string text)
        {
            Broadcast(text);
            serial.Send(text);
        }

        static string Suffix(int system) => system > 0 ? ",S" + system : string.Empty;
    }
}
