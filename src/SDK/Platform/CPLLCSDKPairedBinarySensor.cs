/*
 * Pairs a SOLNOTECRelayDevice with a CPLLCSDKDeviceRelay and shows it under the Sensor category.
 * The constructor wires the SDK device with ApplyConfigurationItems as its configuration callback,
 * and Link hands it the name and handlers. A configuration step that leaves eDict empty builds
 * attributes, actions, events and initialization. Here update() runs straight after
 * initialization, before the definition change is raised, and a poll follows when the relay has
 * polling. Update, onInitialize and onUpdate forward to the SDK device.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.Domain;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedBinarySensor: CPLLCSDKPlatformExtension
    {
        SOLNOTECRelayDevice _myDevice;
        CPLLCSDKDeviceRelay _SDKDevice;

        /// <summary>
        /// Of Settings, only isTesting and isDevice are set here; no UI texts or prompts are set,
        /// unlike the appliance and cover.
        /// </summary>
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            myDevice = device;
            Base = this;
            Entity = this;
            disposeWrapper = () => SDKDevice?.Dispose();

            _module = "solnotecSDKPairedSensor";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;

            Settings.isDevice = true;

            SDKDevice = new CPLLCSDKDeviceRelay(Base, myDevice);
            SDKDevice.establishAttributes(ApplyConfigurationItems);
            SDKDevice.establishProperties();
        }

       

        SOLNOTECRelayDevice myDevice { get => _myDevice; set => _myDevice = value; }
        CPLLCSDKDeviceRelay SDKDevice { get => _SDKDevice; set => _SDKDevice = value; }



        #region Overrides

        public override string ToString()
        {
            return "solnotecSDKPairedSensor: " + myDevice.Name;
        }

        /// <summary>
        /// Only the local reference changes; a device that isn't a SOLNOTECRelayDevice makes the
        /// cast throw.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("solnotecSDKPairedSensor[" + myDevice.Name + "].updateDevice() [needs to be cast to device!]");
            myDevice = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {

            onConsole?.Invoke($"solnotecSDKPairedSensor.Link() >>> name: {myDevice.Name}, isTesting: {isTesting}");

            _name = myDevice.Name;
            SDKDevice.onConsole = toConsole;
            SDKDevice.onException = onException;
            SDKDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"solnotecSDKPairedSensor.ApplyConfigurationItems() >>> name: {myDevice.Name}, action: {action} :: stepId: {stepId}");

            // For the loaddevice step the method returns before the base handler runs, so nothing
            // below executes.
            if (stepId == "loaddevice")
            {
                //device already loaded from constructor
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                SDKDevice.RetrieveAttributes();
                SDKDevice.establishActions();
                SDKDevice.establishEvents();
                SDKDevice.handleInitialization();
                // update() runs before RaiseDefinitionChangedEvent, so this refresh happens before
                // listeners hear of the new definition.
                SDKDevice.update();
                RaiseDefinitionChangedEvent();
                onEnd();
                // The poll is requested only after onEnd, and only for relays with hasPolling set.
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

    }
}
