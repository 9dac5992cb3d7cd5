/*
 * Marker base for button devices; it adds nothing to the base device.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }
}
