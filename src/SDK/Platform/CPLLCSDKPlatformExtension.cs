/*
 * Base of one paired entity. Its constructor registers it in the platform's Extensions under lock,
 * and Dispose runs disposeWrapper and unregisters it. ApplyConfigurationItems fills applied, which
 * the adapter's RetrieveAttributes reads, and eDict, which becomes the returned errors. The
 * platform's update calls updateDevice, then Update, then onUpdate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Infrastructure;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Interface;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Base of the paired classes: one entity of the platform, keyed by its device's ID, owning
    /// the adapter that publishes the device.
    /// </summary>
    public abstract class CPLLCSDKPlatformExtension : ReflectedAttributeDriverEntity, ICPLLCOwner, IDisposable
    {
        readonly CPLLCSDKPlatform _owner;
        protected string _module = string.Empty, _name = string.Empty;
        protected Action disposeWrapper;
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        /// <summary>
        /// The values of the last apply, by item id, for the adapter's RetrieveAttributes.
        /// </summary>
        internal readonly Dictionary<string, DriverEntityValue> applied = new Dictionary<string, DriverEntityValue>();

        public SOLNOTECBaseDevice Device;
        public ICPLLCOwner Base;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            _owner = owner;
            // CPLLCSDKPlatform.find matches devices against this id.
            ControllerId = id;
            Settings = new CPLLCSDKSettings();
            // Copied once here, so a later change to the platform's onConsole does not reach this
            // extension.
            onConsole = owner.onConsole;
            // The extension is findable by the platform before the subclass constructor has
            // finished.
            lock (owner.Extensions) owner.Extensions.Add(this);
        }

        public ReflectedAttributeDriverEntity Entity { get; protected set; }

        public bool isTesting { get; protected set; }

        public CPLLCSDKSettings Settings { get; }

        public void toConsole(string text)
        {
            onConsole?.Invoke($"{_module}[{_name}] {text}");
        }

        /// <summary>
        /// Turns every prompt off, so the device has no configuration items.
        /// </summary>
        protected void removePropertiesUI()
        {
            // Applies to every bool field whose name starts with prompt. It must run before the
            // adapter's establishAttributes to have any effect.
            foreach (FieldInfo f in typeof(CPLLCSDKSettings).GetFields())
                if (f.Name.StartsWith("prompt") && f.FieldType == typeof(bool)) f.SetValue(Settings, false);
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            // Returns null when there are no errors; otherwise one error per recorded item.
            if (eDict.Count == 0) return null;
            var errors = new ConfigurationItemErrors();
            foreach (var e in eDict) errors.Add(e.Key, e.Value);
            return errors;
        }

        /// <summary>
        /// Configuration is done.
        /// </summary>
        protected void onEnd()
        {
            onInitialize();
        }

        /// <summary>
        /// Takes each declared item's value, or its default where none is given, and requires a
        /// non-empty name.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Both dictionaries are cleared on every call, so nothing from an earlier apply
            // survives.
            eDict.Clear();
            applied.Clear();
            if (ConfigurationController == null) return null;
            foreach (var item in ConfigurationController.Items)
            {
                DriverEntityValue? given = null;
                // When values is null or lacks the key, given stays null and the item's default is
                // used.
                values?.TryGetValue(item.Key, out given);
                var value = given ?? item.Value;
                applied[item.Key] = value;
                // A Name item whose text is empty or whitespace gets the error "Name is required",
                // yet its value is still kept in applied.
                if (item.Key == nameof(SOLNOTECBaseDevice.Name) && string.IsNullOrWhiteSpace(value.ToString()))
                    eDict[item.Key] = item.Key + " is required";
            }
            return handleApplyConfigurationItemsReturn();
        }

        public abstract void updateDevice(SOLNOTECBaseDevice device);

        public abstract void Link();

        public virtual void Update()
        {
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void Trigger(string user)
        {
            toConsole("Trigger >>> User: " + user);
        }

        public void Dispose()
        {
            disposeWrapper?.Invoke();
            // Unregistering stops the platform's update and trigger from reaching this entity.
            lock (_owner.Extensions) _owner.Extensions.Remove(this);
        }
    }
}
