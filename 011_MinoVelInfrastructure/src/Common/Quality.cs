using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Quality byte laid out as in OPC: bits 7-6 give the quality (0 bad, 64 uncertain, 192 good;
    /// Masks.QUALITY = 192), bits 5-2 the substatus (Masks.STATUS = 252 covers bits 7-2), and bits
    /// 1-0 the limit (Masks.LIMIT = 3, see Limits).
    /// </summary>
    [Flags]
    public enum Quality : int
    {
        /// <summary>
        /// BAD is 0, so HasFlag(BAD) is always true; compare against Masks.QUALITY instead.
        /// </summary>
        BAD = 0,
        UNCERTAIN = 1 << 6,
        GOOD = (1 << 6) | (1 << 7),

        BAD_CONFIG_ERROR = BAD | (1 << 2),
        BAD_NOT_CONNECTED = BAD | (1 << 3),
        BAD_DEVICE_FAILURE = BAD | (1 << 2) | (1 << 3),
        BAD_SENSOR_FAILURE = BAD | (1 << 4),
        BAD_LAST_KNOWN = BAD | (1 << 2) | (1 << 4),
        BAD_COMM_FAILURE = BAD | (1 << 3) | (1 << 4),
        BAD_OUT_OF_SERVICE = BAD | (1 << 2) | (1 << 3) | (1 << 4),
        /// <summary>
        /// 30 | 2 = 32; the extra bit falls in the limit field and does not change the substatus.
        /// </summary>
        BAD_READ_FROM_BASE = BAD_OUT_OF_SERVICE | (1 << 1),
        /// <summary>
        /// 60 is bits 5-2 with quality bits clear, so it counts as bad quality.
        /// </summary>
        BAD_CONVERT = 60,

        UNCERTAIN_LAST_USABLE = UNCERTAIN | (1 << 2),
        UNCERTAIN_SENSOR_CAL = UNCERTAIN | (1 << 4),
        UNCERTAIN_EGU_EXCEEDED = UNCERTAIN | (1 << 2) | (1 << 4),
        UNCERTAIN_SUB_NORMAL = UNCERTAIN | (1 << 3) | (1 << 4),

        /// <summary>
        /// 192 | 3 = 195: good with the limit field at CONST.
        /// </summary>
        GOOD_CONST = GOOD | (1 << 0) | (1 << 1),
        GOOD_LOCAL_OVERRIDE = GOOD | (1 << 3) | (1 << 4),

        GOOD_WRITTEN_NOT_READ_YET = GOOD | (1 << 2),
        GOOD_QUEUED = GOOD | (1 << 2) | (1 << 3),
        /// <summary>
        /// Лучшее качество: выше любого другого GOOD, поэтому не снижает минимум качеств.
        /// </summary>
        Best = GOOD | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5),

        /// <summary>
        /// Ожидание первого значения (BAD, подстатус 8).
        /// </summary>
        WaitingForInitialData = BAD | (1 << 5),
        /// <summary>
        /// Значение по умолчанию, заданное шаблоном, а не прочитанное (UNCERTAIN, подстатус 8).
        /// </summary>
        Default = UNCERTAIN | (1 << 5),

        /// <summary>
        /// 255 sets every bit, so it matches all three masks.
        /// </summary>
        CONST_NOT_CONNECTED = 255,

        /// <summary>
        /// 16 is the same value as BAD_SENSOR_FAILURE.
        /// </summary>
        INVALID_DATA = 1 << 4,
        /// <summary>
        /// -1 sets all bits of an int, so it falls outside the 0-255 quality byte.
        /// </summary>
        None = -1,
        /// <summary>
        /// Нет доступа к значению: ниже любого другого качества.
        /// </summary>
        AccessDenined = -2,
    }
}
