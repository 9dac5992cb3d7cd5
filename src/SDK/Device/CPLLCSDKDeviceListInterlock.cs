/*
 * Makes a button-list device whose list is an interlock list, built by newList and reached through
 * the inherited _list field. Current and setMode cast _list. If it is null or of another type,
 * Current returns an empty string and setMode does nothing.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Device
{
        public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
        {
                public CPLLCSDKDeviceListInterlock (ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) 
                {

                }

                protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
                {
                        // Logs the list type, item and count before creating it.
                        onConsole?.Invoke($"{Name} Creating {nameof(CPLLCSDKExtensionUIListInterlock)} {item} x{number}");
                        return new CPLLCSDKExtensionUIListInterlock(this, this.coverType, 100, item, number);
                }

                public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

                public void setMode(string mode)
                {
                        // The mode is logged even when no interlock list exists to receive it.
                        onConsole?.Invoke($"SOLNOTEC.SDK.Device.CPLLCSDKDeviceListInterlock.setMode {Name}: {mode}");
                        (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
                }
        }
}
