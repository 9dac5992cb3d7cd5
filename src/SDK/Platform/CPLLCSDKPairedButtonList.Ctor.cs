/*
 * Builds a paired button list: the base constructor registers it with the platform under
 * device.ID. The pairing fills Settings, then chooses an interlock adapter when a mode is given
 * and a plain list otherwise. Items and mode are set only after the attributes and properties are
 * established.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.Domain;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedButtonList
    {
        /// <summary>
        /// With a mode the list is an interlock list with that entry current; items, when given,
        /// are set first.
        /// </summary>
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string coverType, string item, string mode, int number, bool testing, IEnumerable<string[]> items)
            : base(owner, device.ID)
        {
            Device = device;
            myDevice = device;
            Base = this;
            Entity = this;
            // Disposing the extension disposes the adapter as well.
            disposeWrapper = () => SDKDevice?.Dispose();

            _module = "solnotecSDKPairedListButtons";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;

            Settings.isDevice = true;
            // Settings must be filled before establishAttributes, which reads the prompt flags
            // from them.
            Settings.coverType = coverType;

            SDKDevice = mode != null ? new CPLLCSDKDeviceListInterlock(Base, myDevice, item, number) : new CPLLCSDKDeviceButtonList(Base, myDevice, item, number);
            SDKDevice.establishAttributes(ApplyConfigurationItems);
            SDKDevice.establishProperties();
            // Items come before the mode because the mode is matched against labels built from the
            // items; an unmatched mode leaves no entry current.
            if (items != null) setItems(items);
            // The cast holds because the adapter above is the interlock one whenever mode is
            // non-null.
            if (mode != null) ((CPLLCSDKDeviceListInterlock)SDKDevice).setMode(mode);
        }
    }
}
