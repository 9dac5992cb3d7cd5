using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of every device: identity, state and polling settings.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID = string.Empty;
        public string Name = string.Empty;
        public string Manufacturer = string.Empty;
        public string Model = string.Empty;
        public string SerialNumber = string.Empty;
        public string Address = string.Empty;
        public bool isAvailable, isInitialized, isOn, hasPolling;
        public int pollingSeconds, pollingMin, pollingMax;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Asks the device for its state; a device without polling has nothing to ask.
        /// </summary>
        public virtual void pollingUpdate()
        {
        }
    }
}
