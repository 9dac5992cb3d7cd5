namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The range of a light's level as the device counts it.
    /// </summary>
    public class SOLNOTECScale
    {
        public double deviceMin, deviceMax;
    }
}
