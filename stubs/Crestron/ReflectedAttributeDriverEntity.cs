// Stands in for the Crestron Home driver SDK (no package is served): the base of driver entities,
// holding the properties, commands and events the host reads, executes and subscribes to.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.Domain;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK.Infrastructure
{
    public class ReflectedAttributeDriverEntity
    {
        readonly ConcurrentDictionary<string, object> _properties = new ConcurrentDictionary<string, object>();
        readonly ConcurrentDictionary<string, Action<object>> _commands = new ConcurrentDictionary<string, Action<object>>();

        public string ControllerId { get; set; }

        public DeviceUxCategory UxCategory { get; set; }

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public IReadOnlyDictionary<string, object> Properties => _properties;

        /// <summary>Raised with the event's name and value; the host subscribes.</summary>
        public event Action<string, object> EventRaised;

        public event EventHandler DefinitionChanged;

        public void SetProperty(string name, object value)
        {
            _properties[name] = value;
        }

        public void RemoveProperty(string name)
        {
            _properties.TryRemove(name, out _);
        }

        /// <summary>Registers the handler under the name, replacing an earlier one.</summary>
        public void RegisterCommand(string name, Action<object> handler)
        {
            _commands[name] = handler;
        }

        /// <summary>The host runs a command by name; false when no such command is registered.</summary>
        public bool ExecuteCommand(string name, object value = null)
        {
            if (name == null || !_commands.TryGetValue(name, out var handler)) return false;
            handler(value);
            return true;
        }

        public void RaiseEvent(string name, object value = null)
        {
            EventRaised?.Invoke(name, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
