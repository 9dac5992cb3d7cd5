namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device that offers a list of buttons; a press hands on the index and that entry's values.
    /// </summary>
    public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public abstract void setPress(int index, string[] values);
    }
}
