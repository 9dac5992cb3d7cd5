/*
 * Pairs a SOLNOTECCoverDevice with a CPLLCSDKDeviceCover as either a garage door or a window
 * entity, chosen from the device category. No UI is built for it: hasUi and save state are off and
 * the properties UI is removed. What remains is actions, events and, when the device has
 * transitions, multiple states. Configuration follows the same loaddevice skip and eDict check as
 * the other paired types, and both Update and onUpdate refresh through the SDK device's update().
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
    public class CPLLCSDKPairedEntry : CPLLCSDKPlatformExtension
    {
        SOLNOTECCoverDevice _myDevice;
        CPLLCSDKDeviceCover _SDKDevice;

        public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            myDevice = device;
            Base = this;
            Entity = this;
            disposeWrapper = disposeSDK;


            _module = "solnotecSDKPairedEntry";
            isTesting = testing;
            Settings.isTesting = testing;

            // Only the garagedoor category gives GarageDoor; any other category, curtain included,
            // is shown as Window.
            UxCategory = device.Category == SOLNOTECCoverCat.garagedoor ? DeviceUxCategory.GarageDoor : DeviceUxCategory.Window;

            Settings.hasUi = false;
            Settings.isDevice = true;
            Settings.useSaveState = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            // Read once here from the constructor argument.
            Settings.hasMultiState = device.hasTransition;
            // Runs after the Settings flags are set and before the SDK device is created from
            // Base.
            removePropertiesUI();




            SDKDevice = new CPLLCSDKDeviceCover(Base, myDevice);
            SDKDevice.establishAttributes(ApplyConfigurationItems);
          
            SDKDevice.establishProperties();
        }


        SOLNOTECCoverDevice myDevice { get => _myDevice; set => _myDevice = value; }
        CPLLCSDKDeviceCover SDKDevice { get => _SDKDevice; set => _SDKDevice = value; }



        #region Overrides

        public override string ToString()
        {
            return $"solnotecSDKPairedEntry [{myDevice.Name}, Device category: {myDevice.Category}]";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedEntry[" + myDevice.Name + "].updateDevice() [needs to be cast to device!]");
            // Only the local reference changes. Nothing here recomputes UxCategory or
            // hasMultiState from the new device, and a device that isn't a SOLNOTECCoverDevice
            // makes the cast throw.
            myDevice = (SOLNOTECCoverDevice)device;
        }

        public override void Link()
        {

            onConsole?.Invoke($"solnotecSDKPairedEntry.Link() >>> name: {myDevice.Name}, isTesting: {isTesting}");

            _name = myDevice.Name;
            SDKDevice.onConsole = toConsole;
            SDKDevice.onException = onException;
            SDKDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"solnotecSDKPairedEntry.ApplyConfigurationItems() >>> name: {myDevice.Name}, action: {action} :: stepId: {stepId}");

            // Returning here skips the base handler and the build-out for the loaddevice step.
            if (stepId == "loaddevice")
            {
                //device already loaded from constructor
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // The wrapper is built only when eDict is empty. Here update() runs after onEnd(), not
            // before the definition-changed event as the binary sensor does. A poll then follows
            // for devices with polling.
            if (eDict.Count == 0)
            {
                SDKDevice.RetrieveAttributes();
                SDKDevice.establishActions();
                SDKDevice.establishEvents();
                SDKDevice.handleInitialization();
               
                RaiseDefinitionChangedEvent();
                onEnd();
                SDKDevice.update();

                if (myDevice.hasPolling) myDevice.pollingUpdate();


            }

         

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            SDKDevice.update();

        }
      
        /// <summary>
        /// This calls the same update() as the Update override. No separate initialize step is
        /// overridden in this class.
        /// </summary>
        public override void onUpdate()
        {
            SDKDevice.update();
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
