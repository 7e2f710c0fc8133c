namespace Dalie64.DcaApp
{
    /// <summary>
    /// Commands written to the command property
    /// </summary>
    public enum DeviceCommand : byte
    {
        NoCommand = 0,
        PluginSync = 1,
        MDSync = 2,
        EasyReplacement = 3,
        PrepareRestore = 4,
        ResetDevice = 5
    }
}
