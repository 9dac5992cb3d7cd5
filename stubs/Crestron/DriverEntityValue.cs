// Stands in for the Crestron Home driver SDK (no package is served): one value of a driver entity.
namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Value?.ToString() ?? string.Empty;
        }
    }
}
