using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Record of the extended command property: function, template index and target (0 = template test)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandExtProp
    {
        public DeviceExtCommand CmdFunc;
        public byte Index;
        public byte Target;
    }
}
