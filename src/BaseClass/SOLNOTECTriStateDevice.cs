namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device that opens, closes and, where hasStop, stops.
    /// </summary>
    public abstract class SOLNOTECTriStateDevice : SOLNOTECBaseDevice
    {
        public bool hasStop;
        public SOLNOTECMoveState state;

        public abstract void setOpen();
        public abstract void setClose();
        public abstract void setStop();
    }
}
