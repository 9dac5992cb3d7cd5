using Crestron.DeviceDrivers.SDK.Infrastructure;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Interface
{
    /// <summary>
    /// What an adapter needs from the extension that owns it.
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKSettings Settings { get; }

        /// <summary>
        /// The SDK entity the adapter publishes to.
        /// </summary>
        ReflectedAttributeDriverEntity Entity { get; }

        bool isTesting { get; }
    }
}
