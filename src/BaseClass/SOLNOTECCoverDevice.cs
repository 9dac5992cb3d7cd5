namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A cover: position and tilt run from 0 (closed) to 1 (open).
    /// </summary>
    public abstract class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
    {
        public SOLNOTECCoverCat Category;
        public bool hasTransition, hasPosition, hasTilt;
        public double position, tilt;

        public abstract void setPosition(double value);
        public abstract void setTiltOpen();
        public abstract void setTiltClose();
        public abstract void setTiltPosition(double value);
    }
}
