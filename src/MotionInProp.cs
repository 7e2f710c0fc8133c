using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Diagnostic entry of one motion detector; Brightness is big-endian as on the device
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MotionInProp
    {
        public byte State;
        public byte Presence;
        public ushort Brightness;
    }
}
