using System;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list that keeps one entry current: the last one pressed or set as the mode.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        volatile string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKDeviceButtonList owner, string type, int max, string item, int number)
            : base(owner, type, max, item, number)
        {
        }

        /// <summary>
        /// The current entry's label; empty when none.
        /// </summary>
        public string Current => current;

        /// <summary>
        /// Makes the entry with that label current; none when no label matches.
        /// </summary>
        public void setMode(string mode)
        {
            current = Array.IndexOf(labels(), mode) >= 0 ? mode : string.Empty;
            owner.updateUI();
        }

        internal override void mark(int index)
        {
            var shown = labels();
            current = index >= 0 && index < shown.Length ? shown[index] : string.Empty;
        }

        internal override void publish()
        {
            base.publish();
            owner.publish("current", current);
        }
    }
}
