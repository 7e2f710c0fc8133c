using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Constant light calibration of one motion detector; the ushort fields hold the device's big-endian values
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ConstLightProp
    {
        public byte ValMin;
        public ushort MeasuredMin;
        public ushort BrightnessMin;
        public byte ValMax;
        public ushort MeasuredMax;
        public ushort BrightnessMax;
    }
}
