namespace Dalie64.DcaApp
{
    /// <summary>
    /// Commands written to the extended command property
    /// </summary>
    public enum DeviceExtCommand : byte
    {
        NoCommand = 0,
        TemplateTest = 1,
        MemoryBank = 2,
        SaveCalibration = 3
    }
}
