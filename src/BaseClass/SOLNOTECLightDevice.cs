namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A light: I is its level from 0 to 1 and TT its transition time in milliseconds.
    /// </summary>
    public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public int Number, Index;
        public bool isDimmable;
        public SOLNOTECScale IScale = new SOLNOTECScale();
        public long TTunitMs;
        public long TT;
        public double I;

        public abstract void setOn();
        public abstract void setOff();
        public abstract void setI();
    }
}
