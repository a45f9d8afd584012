/*
 * Decodes an OPC quality code into a Russian description. Masks split the code into a quality
 * class, a status and a limit field, and one phrase is appended for each recognised part. The
 * single entry point is static and only builds and returns a string.
 */
namespace MinoVel.Entities
{
    /// <summary>
    /// Класс для расшифровки кодов качества OPC.
    /// </summary>
    public static class QualityConverter
    {
        /// <summary>
        /// Перевести код качества в строку.
        /// </summary>
        /// <param name="Quality">Код качества.</param>
        /// <returns>Расшифровка кода качества.</returns>
        public static string OPCQualityToStringFull(Quality Quality)
        {
            string  Res = ""; // Результат
            Quality Q   = Quality & Quality.GOOD; // Общая достоверность (3 ст. байта)
            // STATUS also keeps the quality bits, so S is compared against the full combined
            // constants. For example, 0x56 gives S = 0x54, which is UNCERTAIN_EGU_EXCEEDED.
            Quality S   = Quality & (Quality)Masks.STATUS; //Статус (6 ст. )
            // Traced example: 0x56 gives Q = 0x40, S = 0x54 and L = 2, producing the uncertain
            // text, the sensor-range phrase and the upper-level phrase.
            Limits  L   = (Limits) ((int) Quality & (int)Masks.LIMIT); // Ограничения (2 ст.)

            // *** Определено MinoVel ***
            if (Quality == Quality.CONST_NOT_CONNECTED)
            {
                Res = "Константа. Нет подключения к OPC.";
                return Res;
            }


            // *** Качество BAD ***
            if (Q == Quality.BAD)
            {
                // A BAD value with no recognised status, such as 0x00, keeps only this base
                // phrase.
                Res = "Недостоверное значение";

                switch (S)
                {
                    case Quality.BAD_CONFIG_ERROR:
                        Res += "; ошибка конфигурации";
                        break;
                    case Quality.BAD_NOT_CONNECTED:
                        Res += "; не подключено";
                        break;
                    case Quality.BAD_DEVICE_FAILURE:
                        Res += "; неисправность устройства";
                        break;
                    case Quality.BAD_SENSOR_FAILURE:
                        Res += "; неисправность датчика";
                        break;
                    case Quality.BAD_LAST_KNOWN:
                        Res += "; последнее известное значение";
                        break;
                    case Quality.BAD_COMM_FAILURE:
                        Res += "; нет связи";
                        break;
                    case Quality.BAD_OUT_OF_SERVICE:
                        Res += "; не обслуживается";
                        break;
                }
            }
            // *** Качество UNCERTAIN ***
            else if (Q == Quality.UNCERTAIN)
            {
                Res = "Сомнительное значение";

                switch (S)
                {
                    case Quality.UNCERTAIN_LAST_USABLE:
                        Res += "; последнее использовавшееся значение";
                        break;
                    case Quality.UNCERTAIN_SENSOR_CAL:
                        Res += "; плохая калибровка датчика";
                        break;
                    case Quality.UNCERTAIN_EGU_EXCEEDED:
                        Res += "; выход за диапазоны датчика";
                        break;
                    case Quality.UNCERTAIN_SUB_NORMAL:
                        Res += "; почти нормально";
                        break;
                }
            }
            // *** Качество GOOD ***
            else if (Q == Quality.GOOD)
            {
                Res = "Достоверное значение";

                // GOOD_CONST (0xC3) has S = 0xC0, so it gets no status phrase here; its constant
                // marking comes from the limit bits below.
                switch (S)
                {
                    case Quality.GOOD_LOCAL_OVERRIDE:
                        Res += "; переписано по месту";
                        break;
                }
            }

            // Runs for every code that reaches here. When Q is 0x80, no class branch runs, so Res
            // holds only the limit phrase, or stays empty for OK.
            switch (L)
            {
                case Limits.HIGH:
                    Res += "; верхний уровень";
                    break;
                case Limits.LOW:
                    Res += "; нижний уровень";
                    break ;
                case Limits.CONST:
                    Res += "; константа";
                    break ;
                case Limits.OK:
                    // Ничего не добавляем
                    break;
            }
            return Res;
        }
    }
}
