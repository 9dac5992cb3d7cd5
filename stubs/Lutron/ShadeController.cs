// Stand-in for the Lutron shade controller SOLNOTECLutron talks to: its XML database over HTTP on
// port 80 of its host, and its telnet integration port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace LutronStandIns
{
    /// <summary>
    /// Serves the XML file it was given over HTTP on port 80 of its host, and runs a telnet-style
    /// port that asks for a user and then a password. The shades and the groups are read from that
    /// XML and their levels and tilts are kept in memory. Handle answers a few set and query forms
    /// for shades and groups, clamping each value to 0..100. Every other command gets ~ERROR. A
    /// group command lists each member's new state and then the group's mean.
    /// </summary>
    public class ShadeController : LineServer
    {
        // These mirror the driver's Constants (src/Device/Lutron/Constants.cs), which are internal.
        public const string XmlImportPath = "/DbXmlInfo.xml";
        public const string XmlImportAuthorizationValue = "Basic bHV0cm9uOmludGVncmF0aW9u";
        public const string Marker = "-mylink";
        public const string Error = "~ERROR";

        readonly string user, password, xml;
        readonly HttpListener http = new HttpListener();
        readonly Dictionary<int, double> levels = new Dictionary<int, double>();
        readonly Dictionary<int, double> tilts = new Dictionary<int, double>();
        readonly Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();

        /// <summary>Every Device in the XML is a shade and every Area a group of its Devices.</summary>
        public ShadeController(string host, int port, string user, string password, string xmlFile) : base(host, port)
        {
            this.user = user;
            this.password = password;
            xml = File.ReadAllText(xmlFile);
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlElement d in doc.GetElementsByTagName("Device"))
            {
                levels[int.Parse(d.GetAttribute("IntegrationID"))] = 0;
                tilts[int.Parse(d.GetAttribute("IntegrationID"))] = 0;
            }
            foreach (XmlElement a in doc.GetElementsByTagName("Area"))
            {
                groups[int.Parse(a.GetAttribute("IntegrationID"))] = a.GetElementsByTagName("Device").Cast<XmlElement>()
                    .Select(d => int.Parse(d.GetAttribute("IntegrationID"))).ToList();
            }
            http.Prefixes.Add("http://" + host + ":80/");
            http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            Start();
        }

        public double Level(int id)
        {
            lock (levels)
            {
                return levels[id];
            }
        }

        public double Tilt(int id)
        {
            lock (levels)
            {
                return tilts[id];
            }
        }

        /// <summary>Moves a shade without reporting it, as a remote would.</summary>
        public void Set(int id, double level, double tilt)
        {
            lock (levels)
            {
                levels[id] = level;
                tilts[id] = tilt;
            }
        }

        public override void Dispose()
        {
            http.Close();
            base.Dispose();
        }

        void ServeHttp()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = http.GetContext();
                    bool authorized = c.Request.Headers["Authorization"] == XmlImportAuthorizationValue;
                    bool found = c.Request.Url.AbsolutePath == XmlImportPath;
                    c.Response.StatusCode = !authorized ? 401 : found ? 200 : 404;
                    byte[] body = Encoding.UTF8.GetBytes(authorized && found ? xml : string.Empty);
                    c.Response.ContentType = "text/xml";
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        protected override void OnConnect(LineSession session)
        {
            session.Send("login: ");
        }

        protected override void OnLine(LineSession session, string line)
        {
            Record(line);
            string text = line.Trim();
            if (session.Step == 0)
            {
                session.User = text;
                session.Step = 1;
                session.Send("password: ");
            }
            else if (session.Step == 1)
            {
                bool right = session.User == user && text == password;
                session.Step = right ? 2 : 0;
                session.Send(right ? "\r\nshades" + Marker + "\r\n" : "\r\nlogin: ");
            }
            else
            {
                session.Send(Handle(text) ?? Error + "\r\n");
            }
        }

        /// <summary>
        /// "#?=id,action[,value]" for a shade, "#:=id,action[,value]" for a group (applied to its
        /// members), queries "?,id,action" and "?:,id,1". Null for anything else.
        /// </summary>
        string Handle(string cmd)
        {
            bool group = cmd.StartsWith("#:=") || cmd.StartsWith("?:,");
            bool query = cmd.StartsWith("?");
            if (!group && !cmd.StartsWith("#?=") && !cmd.StartsWith("?,"))
            {
                return null;
            }
            string[] p = cmd.Substring(cmd.StartsWith("?,") ? 2 : 3).Split(',');
            double value = 0;
            if (p.Length < 2 || !int.TryParse(p[0], out int id) || !int.TryParse(p[1], out int action)
                || p.Length > 2 && !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }
            int tiltAction = group ? 14 : 9, tiltStop = group ? 18 : 13;
            bool tilt = action == tiltAction || action == tiltStop;
            bool valued = action == 1 || action == tiltAction;
            bool known = query ? action == 1 || !group && action == 9 : action >= 1 && action <= 4 || tilt;
            if (!known || !query && valued != p.Length > 2)
            {
                return null;
            }
            lock (levels)
            {
                List<int> targets = group ? groups.GetValueOrDefault(id) : levels.ContainsKey(id) ? new List<int> { id } : null;
                if (targets == null)
                {
                    return null;
                }
                var answer = new StringBuilder();
                foreach (int t in targets)
                {
                    if (!query && action == tiltAction)
                    {
                        tilts[t] = Math.Max(0, Math.Min(100, value));
                    }
                    else if (!query && action <= 3)
                    {
                        levels[t] = action == 2 ? 100 : action == 3 ? 0 : Math.Max(0, Math.Min(100, value));
                    }
                    if (group && !query)
                    {
                        answer.Append(Line("~OUTPUT", t, tilt ? 9 : 1, tilt ? tilts[t] : levels[t]));
                    }
                }
                // The group's value is the mean of its members, and an empty group gives 0; for
                // example, members at 20 and 60 report 40.
                double mean = targets.Select(t => tilt ? tilts[t] : levels[t]).DefaultIfEmpty(0).Average();
                return answer.Append(Line(group ? "~GROUP" : "~OUTPUT", id, tilt ? tiltAction : 1, mean)).ToString();
            }
        }

        static string Line(string kind, int id, int action, double value) =>
            $"{kind},{id},{action},{value.ToString("0.##", CultureInfo.InvariantCulture)}\r\n";
    }
}
