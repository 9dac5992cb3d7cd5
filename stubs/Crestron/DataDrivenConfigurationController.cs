// Stands in for the Crestron Home driver SDK (no package is served): the configuration items a
// driver declares, and the host's way to apply values to them.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply
        }

        readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <param name="apply">The driver's callback; it returns the errors, or null.</param>
        /// <param name="items">Item id to default value, in the order the host shows them.</param>
        public DataDrivenConfigurationController(Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, IReadOnlyDictionary<string, DriverEntityValue> items)
        {
            _apply = apply ?? throw new ArgumentNullException(nameof(apply));
            Items = items ?? new Dictionary<string, DriverEntityValue>();
        }

        public IReadOnlyDictionary<string, DriverEntityValue> Items { get; }

        /// <summary>
        /// Runs the driver's callback with the values the user entered; null when it reports no error.
        /// </summary>
        public ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            var errors = _apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
            return errors == null || errors.Count == 0 ? null : errors;
        }
    }
}
