using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.Infrastructure;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The root entity the host creates. Paired devices register here under their device's ID; a
    /// driver's onUpdate is handed to update().
    /// </summary>
    public class CPLLCSDKPlatform : ReflectedAttributeDriverEntity
    {
        public Action<string> onConsole;

        /// <summary>
        /// The paired devices, for the host. Lock it while reading it.
        /// </summary>
        public readonly List<CPLLCSDKPlatformExtension> Extensions = new List<CPLLCSDKPlatformExtension>();

        public void update(SOLNOTECBaseDevice device)
        {
            var extension = find(device?.ID);
            if (extension == null) return;
            extension.updateDevice(device);
            extension.Update();
            extension.onUpdate();
        }

        public void trigger(string id, string user)
        {
            find(id)?.Trigger(user);
        }

        CPLLCSDKPlatformExtension find(string id)
        {
            lock (Extensions)
            {
                var extension = Extensions.Find(x => x.ControllerId == id);
                if (extension == null) onConsole?.Invoke($"CPLLCSDKPlatform: no device {id}");
                return extension;
            }
        }
    }
}
