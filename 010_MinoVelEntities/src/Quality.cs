using System;

namespace MinoVel.Entities
{
    /// <summary>
    /// Значения качества, попадающие в значение свойства (4 байта).
    /// </summary>
    [Flags]
    public enum Quality : int
    {
        //*** Качество BAD *********************************************
        /// <summary>Недостоверное</summary>
        BAD                = 0x00000000,
        /// <summary>Ошибка конфигурации</summary>
        BAD_CONFIG_ERROR   = 0x00000000 | 0x0004,
        /// <summary>Не подключено</summary>
        BAD_NOT_CONNECTED  = 0x00000000 | 0x0008,
        /// <summary>Неисправность устройства</summary>
        BAD_DEVICE_FAILURE = 0x00000000 | 0x000C,
        /// <summary>Неисправность датчика</summary>
        BAD_SENSOR_FAILURE = 0x00000000 | 0x0010,
        /// <summary>Последнее известное значение</summary>
        BAD_LAST_KNOWN     = 0x00000000 | 0x0014,
        /// <summary>Нет связи</summary>
        BAD_COMM_FAILURE   = 0x00000000 | 0x0018,
        /// <summary>Не обслуживается</summary>
        BAD_OUT_OF_SERVICE = 0x00000000 | 0x001C,

        //*** Качество UNCERTAIN ***************************************
        /// <summary>Сомнительное</summary>
        UNCERTAIN              = 0x00000040,
        /// <summary>Последнее использовавшееся</summary>
        UNCERTAIN_LAST_USABLE  = 0x00000040 | 0x0004,
        /// <summary>Плохая калибровка датчика</summary>
        UNCERTAIN_SENSOR_CAL   = 0x00000040 | 0x0010,
        /// <summary>Выход за диапазоны датчика</summary>
        UNCERTAIN_EGU_EXCEEDED = 0x00000040 | 0x0014,
        /// <summary>Почти нормально</summary>
        UNCERTAIN_SUB_NORMAL   = 0x00000040 | 0x0018,

        //*** Качество GOOD ********************************************
        /// <summary>Достоверное</summary>
        GOOD                  = 0x000000C0,
        /// <summary>Константа</summary>
        GOOD_CONST            = 0x000000C0 | 0x0003,
        /// <summary>Переписано по месту</summary>
        GOOD_LOCAL_OVERRIDE   = 0x000000C0 | 0x0018,

        //*** Определено MinoVel *******************************************
        CONST_NOT_CONNECTED = 0xFF,
        /// <summary>
        /// Shares bits with BAD_SENSOR_FAILURE, so under the masks in QualityConverter it is read
        /// as that BAD substatus.
        /// </summary>
        INVALID_DATA = 0x10,
        /// <summary>
        /// All bits set: masking gives GOOD with STATUS 0xFC and limit CONST.
        /// </summary>
        None = -1,
    }

    /// <summary>
    /// Маски для анализа качества.
    /// </summary>
    [Flags]
    public enum Masks : int
    {
        /// <summary>Общая достоверность значения: BAD / UNCERTAIN /  GOOD.</summary>
        QUALITY = 0xC0,
        /// <summary>Статус прочитанного значения.</summary>
        STATUS = 0xFC,
        /// <summary>Указание, что значение находится вне верхнего / нижнего предела.</summary>
        LIMIT = 0x03,
    }

    /// <summary>
    /// Ограничения значения качества.
    /// </summary>
    [Flags]
    public enum Limits
    {
        /// <summary>В нормальных пределах.</summary>
        OK = 0x00,
        /// <summary>Нижний предел.</summary>
        LOW = 0x01,
        /// <summary>Верхний предел.</summary>
        HIGH = 0x02,
        /// <summary>Константа. Изменение невозможно.</summary>
        CONST = 0x03
    }
}
