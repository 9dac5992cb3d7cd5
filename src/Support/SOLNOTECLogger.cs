/*
 * Prefixes each message with the local time of day and passes it to displayMessage, but only
 * between Start and Stop.
 */
using System;
using System.Globalization;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// While started, hands time-stamped messages to displayMessage.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private volatile bool started;

        public void Start()
        {
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            // Copied once so the null check and the call use the same delegate; output looks like
            // "14:03:07.045 text".
            Action<string> display = displayMessage;
            if (!started || display == null)
            {
                return;
            }
            display(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message);
        }
    }
}
