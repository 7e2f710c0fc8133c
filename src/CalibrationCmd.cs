using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Extended command that stores the light calibration of a motion detector
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalibrationCmd
    {
        public DeviceExtCommand CmdFunc;
        public byte Index;
        public byte Param;
    }
}
