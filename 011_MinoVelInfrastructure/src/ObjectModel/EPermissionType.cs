/*
 * Declares permission bits that combine with bitwise operators; no named flag uses bit 5 (value
 * 32).
 */
using System;

namespace MinoVel.Infrastructure.ObjectModel
{
    [Flags]
    public enum EPermissionType : uint
    {
        None = 0, // 0
        SetPermissions = 1 << 0, // 00000000000000000000000000000001
        Read = 1 << 1, // 00000000000000000000000000000010
        Write = 1 << 2, // 00000000000000000000000000000100
        Configure = 1 << 3, // 00000000000000000000000000001000
        AddChild = 1 << 4, // 00000000000000000000000000010000
        ReadDeleted = 1 << 6, // 00000000000000000000000001000000
        Delete = 1 << 7, // 00000000000000000000000010000000
        /// <summary>
        /// All sets every bit, including unnamed ones, so it contains every named flag.
        /// </summary>
        All = UInt32.MaxValue
    }
}
