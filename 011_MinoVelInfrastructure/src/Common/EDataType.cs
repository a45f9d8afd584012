/*
 * Lists data types as numeric codes. Most members from Boolean to Double carry AliasType
 * attributes holding alternative short names such as "s32" or "float64". Apart from Array, the
 * codes are plain numbers rather than single bits.
 */
using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Перечисление, определяющее типы данных
    /// </summary>
    /// <remarks>используется в cs</remarks>
    [Flags]
    public enum EDataType
    {
        /// <summary>
        /// Тип не задан (пустое значение OPC, VT_EMPTY).
        /// </summary>
        None = 0,
        Object = 1,
        /// <summary>
        /// Each string given to AliasType is an extra name for this member; UInt16, for example,
        /// lists three.
        /// </summary>
        [AliasType("bool")]
        Boolean = 3,
        [AliasType("s8")]
        SByte = 5,
        [AliasType("u8")]
        Byte = 6,
        [AliasType("short", "s16")]
        Int16 = 7,
        [AliasType("ushort", "char", "u16")]
        UInt16 = 8,
        [AliasType("int", "s32")]
        Int32 = 9,
        [AliasType("uint", "u32")]
        UInt32 = 10,
        [AliasType("long", "s64")]
        Int64 = 11,
        [AliasType("ulong", "u64")]
        UInt64 = 12,
        [AliasType("float")]
        Single = 13,
        [AliasType("float64")]
        Double = 14,
        Decimal = 15,
        DateTime = 16,
        String = 18,
        Image = 100,
        File = 101,
        Date = 102,
        Time = 103,
        Guid = 104,
        Password = 106,
        Alarm = 107,
        Ip = 108,
        /// <summary>
        /// 8192 is a single bit above every other code (the largest is 108). It can be OR-ed onto a
        /// base type: Int32 | Array = 9 + 8192 = 8201, and masking with Array recovers it.
        /// </summary>
        Array = 8192
    }

}
