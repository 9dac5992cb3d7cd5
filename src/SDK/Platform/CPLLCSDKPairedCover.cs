/*
 * Pairs a SOLNOTECTriStateDevice with a CPLLCSDKDeviceTriState as a Shade-category entity with
 * open, stop and close controls. The constructor fills Settings with shade titles, icons and
 * texts, switches to curtain titles and icons when the device is a curtain cover, and then builds
 * the SDK device with ApplyConfigurationItems as its configuration callback. A configuration step
 * that leaves eDict empty builds attributes, actions, events and initialization, raises the
 * definition change and polls when enabled. Update, onInitialize and onUpdate forward to the SDK
 * device.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.Domain;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedCover : CPLLCSDKPlatformExtension
    {
        SOLNOTECTriStateDevice _myDevice;
        CPLLCSDKDeviceTriState _SDKDevice;

        public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            myDevice = device;
            Base = this;
            Entity = this;
            disposeWrapper = disposeSDK;


            _module = "solnotecSDKPairedCover";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Shade;


            // The shade values are the baseline; the curtain branch below overrides only some of
            // them.
            Settings.ui = "cover";
            Settings.isDevice = true;
            Settings.hasAuto = true;
            Settings.coverType = "shade";
            Settings.uiTitle = "Blind/Shade Control";
            Settings.iconClose = "ShadeClose1";
            Settings.textClose = "Close";
            Settings.uiClose = "Close";
            Settings.uiCloseFeedback = "Closing";
            Settings.uiClosing = "Close";
            Settings.hasClose = true;
            Settings.iconStop = "SquareStop3";
            Settings.textStop = "Stop";
            Settings.uiStop = "Stop";
            Settings.uiOpening = "Open";
            Settings.iconOpen = "ShadeOpen1";
            Settings.textOpen = "Open";
            Settings.uiOpen = "Open";
            Settings.uiOpenFeedback = "Opening";
            Settings.hasOpen = true;

            // as yields null for a tri-state device that isn't a SOLNOTECCoverDevice, and the
            // null-conditional comparison is then false, so such devices keep the shade settings.
            // For a curtain only coverType, uiTitle and the two icons change; texts and feedback
            // labels stay as for shades.
            if((device as SOLNOTECCoverDevice)?.Category == SOLNOTECCoverCat.curtain)
            {
                Settings.coverType = "curtain";
                Settings.uiTitle = "Curtain Panel Control";
                Settings.iconClose = "CurtainClose1";
                Settings.iconOpen = "CurtainOpen1";
            }

            Settings.uiAutoMinutes = "5m";
            Settings.uiAutoSeconds = "5s";

            Settings.promptFields = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            // The stop prompt follows the device's hasStop, while the stop icon and texts are set
            // regardless.
            Settings.promptStop = device.hasStop;
            Settings.promptIcons = true;
            // The "5s" auto default matches uiAutoSeconds above.
            Settings.defAuto = "5s";



            SDKDevice = new CPLLCSDKDeviceTriState(Base, myDevice);
            SDKDevice.establishAttributes(ApplyConfigurationItems);
            SDKDevice.establishProperties();
        }


        SOLNOTECTriStateDevice myDevice { get => _myDevice; set => _myDevice = value; }
        CPLLCSDKDeviceTriState SDKDevice { get => _SDKDevice; set => _SDKDevice = value; }



        #region Overrides

        public override string ToString()
        {
            return "solnotecSDKPairedCover: " + myDevice.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("solnotecSDKPairedCover[" + myDevice.Name + "].updateDevice() [needs to be cast to device!]");
            // Only the local reference changes; a device that isn't a SOLNOTECTriStateDevice makes
            // the cast throw.
            myDevice = (SOLNOTECTriStateDevice)device;
        }

        public override void Link()
        {

            onConsole?.Invoke($"solnotecSDKPairedCover.Link() >>> name: {myDevice.Name}, isTesting: {isTesting}");

            _name = myDevice.Name;
            SDKDevice.onConsole = toConsole;
            SDKDevice.onException = onException;
            SDKDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"solnotecSDKPairedCover.ApplyConfigurationItems() >>> name: {myDevice.Name}, action: {action} :: stepId: {stepId}");

            if (stepId == "loaddevice")
            {
                //device already loaded from constructor
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // No update() runs here. After onEnd the only refresh is a poll, and only when
            // hasPolling is set.
            if (eDict.Count == 0)
            {
                SDKDevice.RetrieveAttributes();
                SDKDevice.establishActions();
                SDKDevice.establishEvents();
                SDKDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                if (myDevice.hasPolling) myDevice.pollingUpdate();


            }

        

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            SDKDevice.update();

        }
        public override void onInitialize()
        {
            SDKDevice.updateUIInitialize();
        }
        public override void onUpdate()
        {
            SDKDevice.updateUI();
        }
        #endregion
        /// <summary>
        /// Used as the dispose wrapper; the null check makes a call before SDKDevice exists do
        /// nothing.
        /// </summary>
        void disposeSDK()
        {
            SDKDevice?.Dispose();
        }
    }
}
