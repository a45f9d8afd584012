/*
 * Extension helpers sort Quality values into bad, uncertain and good, and build a Russian
 * description of a quality. They treat Quality as a bit set: IsBad compares numerically against
 * UNCERTAIN, IsUncertain masks with the GOOD bits and compares with UNCERTAIN, and IsGood tests
 * that all GOOD bits are present. OPCQualityToStringFull chooses the main status text from the
 * value masked by GOOD and then appends a detail text chosen from a wider mask, with a separate
 * exact check for the constant case.
 */
namespace MinoVel.Infrastructure.Common
{
    /// <summary/>
    public static class QualityConverter
    {
        /// <summary>
        /// Возвращает true, если QUALITY имеет статус Bad
        /// </summary>
        public static bool IsBad(this Quality q)
        {
            // Any value numerically below UNCERTAIN counts as bad, whatever other bits it carries.
            return q < Quality.UNCERTAIN;
        }

        /// <summary>
        /// Возвращает true, если QUALITY имеет статус Uncertain
        /// </summary>
        public static bool IsUncertain(this Quality q)
        {
            // True when the status bits covered by GOOD equal UNCERTAIN exactly.
            return (q & Quality.GOOD) == Quality.UNCERTAIN;
        }

        /// <summary>
        /// Возвращает true, если QUALITY имеет статус Good
        /// </summary>
        public static bool IsGood(this Quality q)
        {
            // HasFlag is true only when every bit of GOOD is set in q, so a value with extra bits
            // beyond GOOD still counts as good.
            return q.HasFlag(Quality.GOOD);
        }

        /// <summary>
        /// Преобразует OPCQuality в расшифровку качества
        /// </summary>
        /// <param name="quality"></param>
        /// <returns></returns>
        public static string OPCQualityToStringFull(Quality quality)
        {
            // Stays empty, and is returned empty, when the masked status matches none of the three
            // cases below.
            var res = "";
            // q keeps only the bits covered by GOOD and picks the main status text. q2 also keeps
            // the BAD_CONVERT bits (or is the whole read-from-base value) and picks the detail text.
            Quality q = quality & Quality.GOOD;
            Quality q2 = quality == Quality.BAD_READ_FROM_BASE
                ? quality
                : quality & (Quality.GOOD | Quality.BAD_CONVERT);

            // This is an exact comparison with the unmasked value, so only CONST_NOT_CONNECTED
            // itself returns the constant text.
            if (quality == Quality.CONST_NOT_CONNECTED)
            {
                res = "Константа";
                return res;
            }

            // The main status is matched exactly on the masked value; if q2 then matches no listed
            // detail, only the main text is returned.
            switch (q)
            {
                case Quality.BAD:
                    res = "Недостоверное значение";
                    switch (q2)
                    {
                        case Quality.BAD_CONFIG_ERROR:
                            res += "; ошибка конфигурации";
                            break;
                        case Quality.BAD_NOT_CONNECTED:
                            res += "; не подключено";
                            break;
                        case Quality.BAD_SENSOR_FAILURE:
                            res += "; неисправность датчика";
                            break;
                        case Quality.BAD_LAST_KNOWN:
                            res += "; последнее известное значение";
                            break;
                        case Quality.BAD_COMM_FAILURE:
                            res += "; нет связи";
                            break;
                        case Quality.BAD_OUT_OF_SERVICE:
                            res += "; не обслуживается";
                            break;
                        case Quality.BAD_DEVICE_FAILURE:
                            res += "; неисправность устройства";
                            break;
                        // Reachable because q2 keeps the unmasked value only when quality equals
                        // BAD_READ_FROM_BASE; every other value is masked first.
                        case Quality.BAD_READ_FROM_BASE:
                            res += "; некорректное значение в базе";
                            break;
                        // Matched when the masked q2 equals BAD_CONVERT exactly, which the wider
                        // mask makes possible.
                        case Quality.BAD_CONVERT:
                            res += "; не удалось привести к нужному типу";
                            break;
                    }
                    break;
                case Quality.UNCERTAIN:
                    res = "Сомнительное значение";
                    switch (q2)
                    {
                        case Quality.UNCERTAIN_LAST_USABLE:
                            res += "; последнее использовавшееся значение";
                            break;
                        case Quality.UNCERTAIN_SENSOR_CAL:
                            res += "; плохая калибровка датчика";
                            break;
                        case Quality.UNCERTAIN_EGU_EXCEEDED:
                            res += "; выход за диапазоны датчика";
                            break;
                        case Quality.UNCERTAIN_SUB_NORMAL:
                            res += "; почти нормально";
                            break;
                    }
                    break;
                // For good values the detail comes from the same wider mask, so only exact matches
                // with the three listed values add text.
                case Quality.GOOD:
                    res = "Достоверное значение";
                    switch (q2)
                    {
                        case Quality.GOOD_QUEUED:
                            res += "; поставлено в очередь";
                            break;
                        case Quality.GOOD_WRITTEN_NOT_READ_YET:
                            res += "; записано но не прочитано";
                            break;
                        case Quality.GOOD_LOCAL_OVERRIDE:
                            res += "; переписано по месту";
                            break;
                    }
                    break;
            }

            return res;
        }
    }
}
