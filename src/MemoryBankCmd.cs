using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Extended command on a memory bank of the device
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MemoryBankCmd
    {
        public DeviceExtCommand CmdFunc;
        public byte Bank;
        public byte Param;
    }
}
