using System;
using System.Collections.Generic;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Adapter;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes a list of buttons; a press, by the press command or press(), goes to
    /// onButtonPressed with the entry's index.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : CPLLCSDKAdapter
    {
        protected CPLLCSDKExtensionUIButtonList _list;
        public Action<int> onButtonPressed;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device)
        {
            _list = newList(item, number);
        }

        public string coverType => owner.Settings.coverType;

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(this, coverType, 100, item, number);
        }

        public void setItems(List<string[]> items)
        {
            _list.setItems(items);
        }

        /// <summary>
        /// The entry's values; null out of range.
        /// </summary>
        public string[] getValues(int index)
        {
            return _list.getValues(index);
        }

        public override void establishActions()
        {
            command("press", v => press(Convert.ToInt32(v, CultureInfo.InvariantCulture)));
        }

        public void press(int index)
        {
            onButtonPressed?.Invoke(index);
            pressedAtDevice(index);
        }

        /// <summary>
        /// Marks the entry pressed at the device itself, so the device is not called.
        /// </summary>
        public void pressedAtDevice(int index)
        {
            _list.mark(index);
            updateUI();
        }

        public override void updateUI()
        {
            update();
            if (owner.Settings.hasUi) _list.publish();
        }
    }
}
