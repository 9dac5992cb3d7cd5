/*
 * Extends the tri-state adapter with position and tilt commands and properties. update maps an
 * interrupted state to open when hasMultiState is off. It compares that shown state with the one
 * from the previous update to raise opened or closed.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A tri-state device with position and tilt, raising opened and closed as its state turns.
    /// Without Settings.hasMultiState an interrupted cover is shown as open.
    /// </summary>
    public class CPLLCSDKDeviceCover : CPLLCSDKDeviceTriState
    {
        readonly SOLNOTECCoverDevice cover;
        SOLNOTECMoveState? shown;

        public CPLLCSDKDeviceCover(ICPLLCOwner owner, SOLNOTECCoverDevice device) : base(owner, device)
        {
            cover = device;
        }

        public override void establishActions()
        {
            base.establishActions();
            // Values are converted with the invariant culture before reaching the device, so "0.5"
            // means half open.
            if (cover.hasPosition) command("position", v => cover.setPosition(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
            if (cover.hasTilt) command("tilt", v => cover.setTiltPosition(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
        }

        public override void update()
        {
            base.update();
            // Without hasMultiState, the interrupted state is shown as open.
            var state = cover.state == SOLNOTECMoveState.interrupted && !owner.Settings.hasMultiState ? SOLNOTECMoveState.open : cover.state;
            // base.update has already published the real state; this overwrites it only when the
            // mapping changed it.
            if (state != cover.state) publish("state", state.ToString());
            if (cover.hasPosition) publish("position", cover.position);
            if (cover.hasTilt) publish("tilt", cover.tilt);
            // There is no event on the first update (shown is null), none while the state is
            // unchanged, and none on interrupted. Example without hasMultiState: closed becomes
            // interrupted, which is shown as open, so opened is raised.
            if (shown != null && shown != state && state != SOLNOTECMoveState.interrupted)
                raise(state == SOLNOTECMoveState.open ? "opened" : "closed");
            shown = state;
        }
    }
}
