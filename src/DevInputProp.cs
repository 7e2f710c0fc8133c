using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Entry of the input table: number of instances, first instance slot and the long address of the input
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DevInputProp
    {
        public byte InstanceCount;
        public byte StartIdx;
        public int LongAdr;
    }
}
