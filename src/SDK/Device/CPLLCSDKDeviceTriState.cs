using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Adapter;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes a device that opens, closes and stops: commands open, close, stop and its state.
    /// </summary>
    public class CPLLCSDKDeviceTriState : CPLLCSDKAdapter
    {
        readonly SOLNOTECTriStateDevice tri;

        /// <summary>
        /// Text shown once, right after a command, until the next update of the display.
        /// </summary>
        string feedback;

        public CPLLCSDKDeviceTriState(ICPLLCOwner owner, SOLNOTECTriStateDevice device) : base(owner, device)
        {
            tri = device;
        }

        public override void establishActions()
        {
            command("open", _ => move(tri.setOpen, owner.Settings.uiOpenFeedback));
            command("close", _ => move(tri.setClose, owner.Settings.uiCloseFeedback));
            if (tri.hasStop) command("stop", _ => tri.setStop());
        }

        void move(Action action, string text)
        {
            feedback = text;
            updateUI();
            action();
        }

        public override void update()
        {
            base.update();
            publish("state", tri.state.ToString());
        }

        public override void updateUI()
        {
            if (!owner.Settings.hasUi) return;
            var s = owner.Settings;
            publish("display", feedback ?? (tri.state == SOLNOTECMoveState.open ? s.uiOpen : tri.state == SOLNOTECMoveState.closed ? s.uiClose : s.uiStop));
            feedback = null;
        }
    }
}
