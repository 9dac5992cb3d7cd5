/*
 * Pairs a SOLNOTECButtonDevice with a CPLLCSDKDeviceButton as a Sensor-category entity with
 * actions, events and click support. The constructor sets a fixed block of prompt, default and
 * capability flags, then builds the SDK device with ApplyConfigurationItems as its configuration
 * callback. Link passes the name and handlers on, and Trigger fires the SDK device's event. A
 * configuration step that leaves eDict empty builds attributes, actions, events and
 * initialization, raises the definition change and polls when enabled. Only onInitialize and
 * onUpdate are forwarded for UI refresh.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using System.Linq;
using Crestron.DeviceDrivers.SDK.Domain;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Adapter;
using Crestron.DeviceDrivers.SDK.Infrastructure;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        SOLNOTECButtonDevice _myDevice;
        CPLLCSDKDeviceButton _SDKDevice;

        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            myDevice = device;
            Base = this;
            Entity = this;
            disposeWrapper = disposeSDK;


            _module = "solnotecSDKPairedButton";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = "open";
            Settings.isDevice = true;
            // A null or empty coverType becomes "open". textClose then copies whatever coverType
            // ended up as, so by default both read "open".
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "open" : Settings.coverType;

            Settings.textClose = Settings.coverType;
            // Of the prompt flags set here, only promptScreen is on.
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;


            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "Button";


            // hasPin is off to match promptPin, while hasClick and hasTileOnly pair with the
            // defClick and defTileOnly defaults above.
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;






            // The SDK device is created only after every Settings value above is in place.
            SDKDevice = new CPLLCSDKDeviceButton(Base, myDevice);
            SDKDevice.establishAttributes(ApplyConfigurationItems);
            SDKDevice.establishProperties();
        }


        SOLNOTECButtonDevice myDevice { get => _myDevice; set => _myDevice = value; }
        CPLLCSDKDeviceButton SDKDevice { get => _SDKDevice; set => _SDKDevice = value; }



        #region Overrides

        public override string ToString()
        {
            return "solnotecSDKPairedButton: " + myDevice.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("solnotecSDKPairedButton[" + myDevice.Name + "].updateDevice() [needs to be cast to device!]");
            myDevice = (SOLNOTECButtonDevice)device;
        }

        public override void Link()
        {

            onConsole?.Invoke($"solnotecSDKPairedButton.Link() >>> name: {myDevice.Name}, isTesting: {isTesting}");

            _name = myDevice.Name;
            SDKDevice.onConsole = toConsole;
            SDKDevice.onException = onException;
            SDKDevice.Link();
        }

        /// <summary>
        /// The user string is only logged; the event fires the same way for any caller.
        /// </summary>
        public override void Trigger(string user)
        {
            onConsole?.Invoke("solnotecSDKPairedButton[" + myDevice.Name + "].Trigger() >>> User: " + user);
            SDKDevice.triggerEvent();
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"solnotecSDKPairedButton.ApplyConfigurationItems() >>> name: {myDevice.Name}, action: {action} :: stepId: {stepId}");

            if (stepId == "loaddevice")
            {
                //device already loaded from constructor
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);

            // Unlike the binary sensor, no update() runs in this build-out. The poll after onEnd
            // is the only refresh, and only when hasPolling is set.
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
        /// Used as the dispose wrapper; the null check makes a call before SDKDevice is assigned do
        /// nothing.
        /// </summary>
        void disposeSDK()
        {
            SDKDevice?.Dispose();
        }
    }
}
