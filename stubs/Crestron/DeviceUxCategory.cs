// Stands in for the Crestron Home driver SDK (no package is served): how the host presents a device.
namespace Crestron.DeviceDrivers.SDK.Domain
{
    public enum DeviceUxCategory
    {
        Shade,
        Sensor,
        GarageDoor,
        Window,
        Appliance
    }
}
