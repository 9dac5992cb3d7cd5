using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Adapter;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes a relay as a sensor: its state is whether the relay is on.
    /// </summary>
    public class CPLLCSDKDeviceRelay : CPLLCSDKAdapter
    {
        readonly SOLNOTECRelayDevice relay;

        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : base(owner, device)
        {
            relay = device;
        }

        public override void update()
        {
            base.update();
            publish("state", relay.isOn);
        }
    }
}
