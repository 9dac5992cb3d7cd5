/*
 * Marker base for appliance devices; it adds nothing to the base device.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
    }
}
