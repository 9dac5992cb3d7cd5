/*
 * A device that switches on and off; subclasses send those commands.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public abstract void setOn();
        public abstract void setOff();
    }
}
