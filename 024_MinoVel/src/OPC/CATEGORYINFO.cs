/*
 * Lays out a category record for COM interop: a GUID, a locale number and a fixed 128-character
 * Unicode description.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace MinoVel.OPC
{
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    public unsafe struct CATEGORYINFO
    {
        public Guid catid;
        public uint lcid;
        public fixed char szDescription[128];
    }
}
