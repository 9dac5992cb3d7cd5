using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Adapter;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes a button: the triggered event, also raised by the click command.
    /// </summary>
    public class CPLLCSDKDeviceButton : CPLLCSDKAdapter
    {
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device) : base(owner, device)
        {
        }

        public override void establishActions()
        {
            if (owner.Settings.hasClick) command("click", _ => triggerEvent());
        }

        public override void updateUI()
        {
            update();
        }

        public void triggerEvent()
        {
            raise("triggered");
        }
    }
}
