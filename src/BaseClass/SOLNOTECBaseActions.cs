using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of the drivers: the handlers a driver raises towards its host, and the address it is
    /// linked to.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin, onEnd, onInvalidIP, onInvalidLogin;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd, onUpdate;
        public string Address = string.Empty;

        /// <summary>
        /// Drops the handlers, so nothing reaches the host after disposal.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole = null;
            onException = null;
            onBegin = onEnd = onInvalidIP = onInvalidLogin = null;
            onError = null;
            onAdd = onUpdate = null;
        }
    }
}
