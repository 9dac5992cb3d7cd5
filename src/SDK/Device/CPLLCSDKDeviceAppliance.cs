using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Adapter;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes an appliance, whose alerts become alert events.
    /// </summary>
    public class CPLLCSDKDeviceAppliance : CPLLCSDKAdapter
    {
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device) : base(owner, device)
        {
        }

        /// <summary>
        /// Raises the alert event with the name; false, and nothing raised, for an empty name.
        /// </summary>
        public bool alert(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            raise("alert", name);
            return true;
        }
    }
}
