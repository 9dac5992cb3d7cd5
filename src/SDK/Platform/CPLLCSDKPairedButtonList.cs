/*
 * Pairs a SOLNOTECListButtonsDevice with a CPLLCSDKDeviceButtonList, a list of buttons whose items
 * can change at run time. Presses flow both ways. A UI press comes back through the
 * onButtonPressed hook set in Link and reaches the device's setPress with that button's values,
 * while press and pressedAtDevice push an index into the SDK device. setItems always hands the new
 * list to the SDK device, but it rebuilds attributes, actions, events and UI only after a
 * configuration step has set isApplied.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.Domain;
using System.Linq;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
    {
        SOLNOTECListButtonsDevice _myDevice;
        CPLLCSDKDeviceButtonList _SDKDevice;
        /// <summary>
        /// Copy of the last list passed to setItems; each array is one item.
        /// </summary>
        List<string[]> _items;
        /// <summary>
        /// Set when a build-out in ApplyConfigurationItems completes. volatile makes that write
        /// visible to setItems running on another thread.
        /// </summary>
        volatile bool isApplied;

        /// <summary>
        /// Forwards fixed defaults, including "open" and the testing flag, to another constructor
        /// of this class.
        /// </summary>
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, bool testing = false)
            : this(owner, device, "open", null, null, 10, testing, null)
        {
        }

        SOLNOTECListButtonsDevice myDevice { get => _myDevice; set => _myDevice = value; }
        CPLLCSDKDeviceButtonList SDKDevice { get => _SDKDevice; set => _SDKDevice = value; }
        List<string[]> items { get => _items; set => _items = value; }

        #region Overrides

        public override string ToString()
        {
            return "solnotecSDKPairedListButtons: " + myDevice.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("solnotecSDKPairedListButtons[" + myDevice.Name + "].updateDevice() [needs to be cast to device!]");
            myDevice = (SOLNOTECListButtonsDevice)device;
        }

        public override void Link()
        {

            onConsole?.Invoke($"solnotecSDKPairedListButtons.Link() >>> name: {myDevice.Name}, isTesting: {isTesting}");

            _name = myDevice.Name;
            SDKDevice.onConsole = toConsole;
            SDKDevice.onException = onException;
            // The press hook is attached together with the handlers, before SDKDevice.Link runs.
            SDKDevice.onButtonPressed = markSelected;
            SDKDevice.Link();
        }

        void markSelected(int index)
        {
            onConsole?.Invoke($"solnotecSDKPairedListButtons.onButtonPressed (ui) >>> {myDevice.Name}, index: {index}");
            // The values for that index are read from the SDK device at the moment of the press
            // and passed along with the index.
            myDevice.setPress(index, SDKDevice.getValues(index));
        }
        #endregion
        public void press(int index)
        {
            onConsole?.Invoke($"solnotecSDKPairedListButtons.press (manually) >>> {myDevice.Name}, index: {index}");
            SDKDevice.press(index);
        }
        public void setItems(IEnumerable<string[]> items)
        {
            onConsole?.Invoke($"solnotecSDKPairedListButtons.setItems >>> {myDevice.Name}, isApplied: {isApplied}");

            try
            {
                // A null list is ignored and the previous items stay in place.
                if (items == null) return;

                // ToList makes a separate list, so later changes to the caller's sequence do not
                // alter the stored items.
                this.items = items.ToList();
                SDKDevice.setItems(this.items);

                // Before the first build-out the items are only stored in the SDK device. After
                // it, the definition is rebuilt and announced right away.
                if (isApplied == false) return;
                SDKDevice.RetrieveAttributes();
                SDKDevice.establishActions();
                SDKDevice.establishEvents();
                SDKDevice.updateUI();
                RaiseDefinitionChangedEvent();
            }
            catch (Exception ex)
            {
                // Any failure is reported through onException and not rethrown.
                onException("solnotecSDKPairedListButtons[" + myDevice.Name + "].setItems()", ex);
            }
        }

        public void pressedAtDevice(int index)
        { 
            onConsole?.Invoke($"solnotecSDKPairedListButtons.pressAtDevice >>> {myDevice.Name}, indexValue: {index}");
            SDKDevice.pressedAtDevice(index);

        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"solnotecSDKPairedListButtons.ApplyConfigurationItems() >>> name: {myDevice.Name}, action: {action} :: stepId: {stepId}");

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
                // isApplied is set before the definition change is raised, so any setItems call
                // from this point on rebuilds directly.
                isApplied = true;
                RaiseDefinitionChangedEvent();
                onEnd();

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



    }
}
