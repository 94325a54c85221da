using System.Runtime.InteropServices;

namespace RalveLin
{
    /// <summary>
    /// The same 32 bits seen as an unsigned integer and as an IEEE single, e.g. 1.0f is 0x3F800000.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct UInt32SingleUnion
    {
        [FieldOffset(0)]
        public uint AsUInt32;

        [FieldOffset(0)]
        public float AsSingle;

        public UInt32SingleUnion(uint value) : this()
        {
            AsUInt32 = value;
        }

        public UInt32SingleUnion(float value) : this()
        {
            AsSingle = value;
        }
    }
}
