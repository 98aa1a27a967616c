/*
 * Overlays two 16-bit words, an Int32 and a float on the same four bytes, so a value written as
 * one can be read as another.
 */
using System;
using System.Runtime.InteropServices;
using APISerialPort;

namespace Modbus
{
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    struct UValue
    {
        [FieldOffset(0)]
        public UInt16 _w0;
        [FieldOffset(2)]
        public UInt16 _w1;
        /// <summary>
        /// Shares all four bytes with _w0 and _w1.
        /// </summary>
        [FieldOffset(0)]
        public Int32 _ival;
        [FieldOffset(0)]
        public float _fval;
    };
}
