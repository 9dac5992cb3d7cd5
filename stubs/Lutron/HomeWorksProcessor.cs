// Stand-in for a Lutron HomeWorks QS processor's telnet integration port, the device
// SOLNOTECHomeWorks talks to.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LutronStandIns
{
    /// <summary>
    /// Imitates the processor's integration port on top of LineServer. When a user is set, a client
    /// must first send the user and password on one line, and a wrong line brings the login prompt
    /// back. After that it answers only ?OUTPUT queries and FADEDIM commands, and it keeps the
    /// levels in memory. An empty line gets a banner, and any other line is recorded but gets no
    /// answer.
    /// </summary>
    public class HomeWorksProcessor : LineServer
    {
        readonly string name, user, password;
        readonly Dictionary<string, double> levels = new Dictionary<string, double>();

        /// <summary>With an empty user there is no login.</summary>
        public HomeWorksProcessor(string host, int port, string name, string user, string password) : base(host, port)
        {
            this.name = name;
            this.user = user ?? string.Empty;
            this.password = password ?? string.Empty;
            Start();
        }

        public double Level(string address)
        {
            lock (levels)
            {
                return levels.TryGetValue(address, out double v) ? v : 0;
            }
        }

        /// <summary>Sets an output's level without reporting it, as a keypad would.</summary>
        public void SetLevel(string address, double level)
        {
            lock (levels)
            {
                levels[address] = level;
            }
        }

        protected override void OnConnect(LineSession session)
        {
            if (user.Length > 0)
            {
                session.Send(name + " login: ");
            }
        }

        protected override void OnLine(LineSession session, string line)
        {
            Record(line);
            string text = line.Trim();
            if (user.Length > 0 && session.Step == 0)
            {
                // The driver sends "user password" on one line.
                bool right = text == (user + " " + password).Trim();
                session.Step = right ? 1 : 0;
                session.Send(right ? "GNET> \r\n" : name + " login: ");
                return;
            }
            string[] p = text.Split(',');
            if (text.Length == 0)
            {
                session.Send("\r\n" + name + " HomeWorks QS\r\n");
            }
            else if (p[0].Equals("?OUTPUT", StringComparison.OrdinalIgnoreCase) && p.Length > 1)
            {
                session.Send(Report(p[1]));
            }
            else if (p[0].Equals("FADEDIM", StringComparison.OrdinalIgnoreCase) && p.Length > 5
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double level))
            {
                SetLevel(p[5], Math.Max(0, Math.Min(100, level)));
                session.Send(Report(p[5]));
            }
        }

        string Report(string address) => $"~OUTPUT,{address},{Level(address).ToString("0.00", CultureInfo.InvariantCulture)}\r\n";
    }
}
