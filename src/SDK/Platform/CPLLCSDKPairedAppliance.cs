/*
 * Wraps a SOLNOTECApplianceDevice as a platform extension. The constructor fills Settings, derives
 * a title and cover type from the device name, and builds a CPLLCSDKDeviceAppliance that gets
 * ApplyConfigurationItems as its configuration callback. Link then hands that SDK device the name
 * and the console and exception handlers. When a configuration step leaves eDict empty, the SDK
 * device's attributes, actions, events and initialization are set up in that order, the definition
 * change is raised, and onApplied reports the finished pairing. Update, onInitialize and onUpdate
 * only forward to the SDK device.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.Domain;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        SOLNOTECApplianceDevice _myDevice;
        /// <summary>
        /// Null until the end of the constructor, which is why the dispose wrapper uses a
        /// null-conditional call.
        /// </summary>
        CPLLCSDKDeviceAppliance _SDKDevice;

        /// <summary>
        /// SDK applies values back to Device entity.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        /// <summary>
        /// Base and Entity point at this instance before the SDK device is created from Base, and
        /// establishAttributes is given ApplyConfigurationItems so that later configuration steps
        /// come back to this class.
        /// </summary>
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            myDevice = device;
            Base = this;
            Entity = this;
            disposeWrapper = () => SDKDevice?.Dispose();

            _module = "solnotecSDKPairedAppliance";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Appliance;

            Settings.isDevice = true;
            // For example "CPPPLLCWasher" lowers to "cpppllcwasher", loses the prefix, matches
            // "washer", and gives uiTitle "Washing Machine" and coverType "Washer".
            formatDevice(device.Name, out Settings.uiTitle, out Settings.coverType);

            SDKDevice = new CPLLCSDKDeviceAppliance(Base, myDevice);
            SDKDevice.establishAttributes(ApplyConfigurationItems);
            SDKDevice.establishProperties();
        }

        SOLNOTECApplianceDevice myDevice { get => _myDevice; set => _myDevice = value; }
        CPLLCSDKDeviceAppliance SDKDevice { get => _SDKDevice; set => _SDKDevice = value; }

        public override string ToString()
        {
            return "solnotecSDKPairedAppliance: " + myDevice.Name;
        }

        #region formmatting device information
        // formatting devicename
        static void formatDevice(string myDeviceName, out string _formDevName, out string _prettyName)
        {
            // A null name becomes empty and falls to the default. The prefix is removed wherever
            // it appears, and only an exact match of what remains picks a case, so "Kitchen
            // Washer" yields "Appliance" for both outputs.
            var filterDevName = (myDeviceName??string.Empty).ToLowerInvariant().Replace("cpppllc", string.Empty);
            switch (filterDevName)
            {
                case "washer":
                    _formDevName = "Washing Machine";
                    _prettyName = "Washer";
                    break;
                case "dryer":
                    _formDevName = "Clothes Dryer";
                    _prettyName = "Dryer";
                    break;
                case "dishwasher":
                case "dishdrawer":
                    _formDevName = "Dishwasher Drawer";
                    _prettyName = "Dishwasher";
                    break;
                case "refrigerator":
                    _formDevName = "Refrigerator Freezer";
                    _prettyName = "Refrigerator";
                    break;
                case "cooktop":
                    _formDevName = "Cooktop Burners";
                    _prettyName = "Cooktop";
                    break;
                case "range":
                case "oven":
                    _formDevName = "Oven Range";
                    _prettyName = "Oven";
                    break;

                default:
                    _formDevName = "Appliance";
                    _prettyName = "Appliance";
                    break;
            }
        
        }
        #endregion

        /// <summary>
        /// Only the local reference is replaced, and Device keeps the value from the constructor.
        /// Any other device type makes the cast throw InvalidCastException.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("solnotecSDKPairedApliance[" + myDevice.Name + "].updateDevice() [needs to be cast to device!]");
            myDevice = (SOLNOTECApplianceDevice)device;
        }

        /// <summary>
        /// The handlers are attached before SDKDevice.Link, so output and exceptions raised during
        /// linking reach this extension.
        /// </summary>
        public override void Link()
        {

            onConsole?.Invoke($"solnotecSDKPairedApliance.Link() >>> name: {myDevice.Name}, isTesting: {isTesting}");

            _name = myDevice.Name;
            SDKDevice.onConsole = toConsole;
            SDKDevice.onException = onException;
            SDKDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"solnotecSDKPairedApliance.ApplyConfigurationItems() >>> name: {myDevice.Name}, action: {action} :: stepId: {stepId}");

            
            // Returning null here skips both the base handler and the build-out below for this
            // step.
            if (stepId == "loaddevice")
            {
                //device already loaded from constructor
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // The build-out runs only when the base leaves eDict empty. Otherwise the method goes
            // straight to handleApplyConfigurationItemsReturn.
            if (eDict.Count == 0)
            {
                SDKDevice.RetrieveAttributes();
                SDKDevice.establishActions();
                SDKDevice.establishEvents();
                SDKDevice.handleInitialization();
  
                RaiseDefinitionChangedEvent();
                onEnd();
                // onApplied fires last, after onEnd. Unlike the sensor, button, cover and entry
                // types, no update or poll follows here.
                onApplied?.Invoke(this);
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

        #region Manual Commands
        /// <summary>
        /// The name is only logged. The result is whatever the SDK device's alert returns.
        /// </summary>
        public bool alert(string name)
        {
            onConsole?.Invoke("solnotecSDKPairedApliance[" + myDevice.Name + "].alert() >>> " + name);
            return SDKDevice.alert(name);
        }
        #endregion



    }
}
