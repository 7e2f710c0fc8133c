using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Record of the command property
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandProp
    {
        public DeviceCommand Cmd;
        public byte Param1;
        public byte Param2;
    }
}
