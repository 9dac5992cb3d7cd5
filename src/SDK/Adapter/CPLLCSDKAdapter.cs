/*
 * Publishes one device through its owner's entity. establishAttributes turns the owner's Settings
 * prompts into configuration items, and RetrieveAttributes writes the applied values back by
 * reflection. update and updateUI push properties, while command and raise wrap SDK commands and
 * events behind Settings gates. serving is set by Link and cleared by Dispose, and command
 * handlers run only while it is true. Field names resolve against CPLLCSDKSettings first, then
 * against the device's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Interface;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Adapter
{
    /// <summary>
    /// Base of the adapters: turns a device into the properties, commands and events of its
    /// owner's entity.
    /// </summary>
    public class CPLLCSDKAdapter : IDisposable
    {
        /// <summary>
        /// Each prompt and the fields its configuration items fill: Settings fields, else fields
        /// of the device. The item id is the field's name.
        /// </summary>
        static readonly string[][] prompts =
        {
            new[] { "promptScreen", "defHome", "defRoom" },
            new[] { "promptClick", "defClick" },
            new[] { "promptFields", nameof(SOLNOTECBaseDevice.Name) },
            new[] { "promptPin", "hasPin" },
            new[] { "promptAuto", "defAuto" },
            new[] { "promptAutoSeconds", "uiAutoSeconds" },
            new[] { "promptFeedback", "defFeedback" },
            new[] { "promptTileOnly", "defTileOnly" },
            new[] { "promptPolling", "pollingSeconds" },
            new[] { "promptIcons", "iconOpen", "iconClose", "iconStop" },
            new[] { "promptStop", "hasStop" },
        };

        /// <summary>
        /// Supplies the Settings that gate everything, and the Entity that every property, command
        /// and event goes to.
        /// </summary>
        protected readonly ICPLLCOwner owner;
        readonly SOLNOTECBaseDevice device;
        /// <summary>
        /// Written by Link and Dispose and read inside the registered command callbacks.
        /// </summary>
        volatile bool serving;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKAdapter(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        public string Name => device.Name;

        /// <summary>
        /// For each prompt whose flag in Settings is true, every listed field becomes an item whose
        /// default is that field's current value. For example, promptIcons gives iconOpen,
        /// iconClose and iconStop with the current icon texts. A field found neither in Settings
        /// nor on the device gets a null value.
        /// </summary>
        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            var items = new Dictionary<string, DriverEntityValue>();
            foreach (var prompt in prompts)
            {
                if (!(bool)typeof(CPLLCSDKSettings).GetField(prompt[0]).GetValue(owner.Settings)) continue;
                for (int i = 1; i < prompt.Length; i++)
                    items[prompt[i]] = new DriverEntityValue(field(prompt[i], out object target)?.GetValue(target));
            }
            // Assigning a new controller replaces any earlier one, so this runs again whenever the
            // prompt flags change.
            owner.Entity.ConfigurationController = new DataDrivenConfigurationController(apply, items);
        }

        public virtual void establishProperties()
        {
            update();
        }

        /// <summary>
        /// Copies the applied values back into the Settings and the device.
        /// </summary>
        public void RetrieveAttributes()
        {
            // Only CPLLCSDKPlatformExtension owners keep applied values; for any other owner the
            // method changes nothing.
            var applied = (owner as CPLLCSDKPlatformExtension)?.applied;
            if (applied == null) return;
            foreach (var item in applied)
            {
                try
                {
                    FieldInfo f = field(item.Key, out object target);
                    // Items with a null value are skipped, leaving the field unchanged. The
                    // conversion uses the invariant culture, so the string "30" becomes the int 30
                    // for pollingSeconds.
                    if (f != null && item.Value.Value != null)
                        f.SetValue(target, Convert.ChangeType(item.Value.Value, f.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    // A failed conversion or assignment is reported and the loop goes on with the
                    // next item.
                    onException?.Invoke($"{Name} RetrieveAttributes {item.Key}", ex);
                }
            }
        }

        public virtual void establishActions()
        {
        }

        public virtual void establishEvents()
        {
        }

        public void handleInitialization()
        {
            update();
            updateUI();
        }

        /// <summary>
        /// Base properties only; subclasses call this first and then publish their own properties.
        /// </summary>
        public virtual void update()
        {
            publish("available", device.isAvailable);
            publish("on", device.isOn);
        }

        public void updateUIInitialize()
        {
            // Publishes every public field of Settings under its own name, prompt and def flags
            // included.
            if (!owner.Settings.hasUi) return;
            foreach (FieldInfo f in typeof(CPLLCSDKSettings).GetFields()) publish(f.Name, f.GetValue(owner.Settings));
        }

        public virtual void updateUI()
        {
        }

        /// <summary>
        /// serving is set before publishing, so commands are accepted from this point on.
        /// </summary>
        public void Link()
        {
            serving = true;
            update();
            updateUI();
        }

        public void Dispose()
        {
            serving = false;
        }

        internal void publish(string name, object value)
        {
            owner.Entity.SetProperty(name, value);
        }

        /// <summary>
        /// Registers a command when Settings.hasActions; it reaches the handler while serving.
        /// </summary>
        protected void command(string name, Action<object> handler)
        {
            // The check happens at registration, so turning hasActions on later registers nothing.
            if (!owner.Settings.hasActions) return;
            owner.Entity.RegisterCommand(name, value =>
            {
                onConsole?.Invoke($"{Name} command {name} {value} serving: {serving}");
                // Before Link or after Dispose a command is logged and dropped. A throwing handler
                // is reported, not rethrown.
                if (!serving) return;
                try
                {
                    handler(value);
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"{Name} command {name}", ex);
                }
            });
        }

        /// <summary>
        /// Raises an event when Settings.hasEvents.
        /// </summary>
        protected void raise(string name, object value = null)
        {
            if (owner.Settings.hasEvents) owner.Entity.RaiseEvent(name, value);
        }

        /// <summary>
        /// target starts as Settings and switches to the device when Settings has no such field.
        /// When neither type has the field, null is returned with the device as target.
        /// </summary>
        FieldInfo field(string name, out object target)
        {
            target = owner.Settings;
            FieldInfo f = typeof(CPLLCSDKSettings).GetField(name);
            if (f != null) return f;
            target = device;
            return device.GetType().GetField(name);
        }
    }
}
