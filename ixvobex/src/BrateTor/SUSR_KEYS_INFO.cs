/*
 * Declares a value type of fourteen unsigned 32-bit fields, i0 through i13, with no methods; a
 * default instance has every field zero.
 */
using System.Windows.Forms;


using RcTranCore;

namespace BrateTor
{
    public struct SUSR_KEYS_INFO
    {
        public uint i0;
        public uint i1;
        public uint i2;
        public uint i3;
        public uint i4;
        public uint i5;
        public uint i6;
        public uint i7;
        public uint i8;
        public uint i9;
        public uint i10;
        public uint i11;
        public uint i12;
        public uint i13;
    };
}
