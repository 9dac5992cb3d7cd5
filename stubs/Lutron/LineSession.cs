// Shared part of the Lutron device stand-ins (not a stand-in itself): one connection (or the
// RadioRA serial port): its line framing, its login step and where its output goes.
using System;
using System.Collections.Generic;
using System.Text;

namespace LutronStandIns
{
    public class LineSession
    {
        readonly Action<string> output;
        readonly StringBuilder pending = new StringBuilder();
        bool afterCR;

        public LineSession(Action<string> output)
        {
            this.output = output;
        }

        /// <summary>Login progress, as the device counts it.</summary>
        public int Step;
        public string User = string.Empty;
        public IDisposable Closer;

        public void Send(string text)
        {
            lock (output)
            {
                try
                {
                    output(text);
                }
                catch (Exception)
                {
                    // The peer is gone; its reader ends the session.
                }
            }
        }

        /// <summary>Complete lines in data: CR, LF and CR LF each end one.</summary>
        public List<string> Split(string data)
        {
            var lines = new List<string>();
            lock (pending)
            {
                foreach (char c in data)
                {
                    bool skip = c == '\n' && afterCR;
                    afterCR = c == '\r';
                    if (skip)
                    {
                        continue;
                    }
                    if (c == '\r' || c == '\n')
                    {
                        lines.Add(pending.ToString());
                        pending.Clear();
                    }
                    else
                    {
                        pending.Append(c);
                    }
                }
            }
            return lines;
        }
    }
}
