using System.Runtime.InteropServices;

namespace RalveLin
{
    /// <summary>
    /// The same 64 bits seen as an unsigned integer and as an IEEE double, e.g. 1.0 is
    /// 0x3FF0000000000000.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct UInt64DoubleUnion
    {
        [FieldOffset(0)]
        public ulong AsUInt64;

        [FieldOffset(0)]
        public double AsDouble;

        public UInt64DoubleUnion(ulong value) : this()
        {
            AsUInt64 = value;
        }

        public UInt64DoubleUnion(double value) : this()
        {
            AsDouble = value;
        }
    }
}
