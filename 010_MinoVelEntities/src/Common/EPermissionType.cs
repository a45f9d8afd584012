/*
 * Permission flags; Full = 0xFFFF sets all eight named bits (0xFF) plus higher bits that have no
 * named member.
 */
using System;

namespace MinoVel.Entities.Common
{
    [Flags]
    public enum EPermissionType
    {
        None = 0,
        Read = 1,
        Edit = 2,
        SetPermissions = 4,
        Configure = 8,
        AddChild = 0x10,
        DeleteChild = 0x20,
        Ack = 0x40,
        Delete = 0x80,
        Full = 0xFFFF
    }
}
