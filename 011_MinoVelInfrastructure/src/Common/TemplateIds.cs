using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Идентификаторы шаблонов. Полезно по многим причинам, главное из которых, не нужно загружать шаблоны из базы.
    /// </summary>
    public static class TemplateIds
    {
        #region Шаблоны представлений

        /// <summary>
        /// Шаблон внешнего вида маршрута
        /// </summary>
        public static readonly Guid RoutePresTemplId = new Guid("1A66DEC2-1DE5-4221-ADE2-4E18A3288BE2");

        #endregion

        #region Шаблон модульного типа - суммирование двух Double

        /// <summary>
        /// Шаблон модульного типа - суммирование двух Double
        /// </summary>
        public static readonly Guid SumDoubleFbTemplateId = new Guid("54F2DDE2-F428-4495-A313-12BC2B8285B9");

        #endregion

        #region Шаблон модульного типа - вычитание двух чисел

        /// <summary>
        /// Шаблон модульного типа - вычитание двух чисел
        /// </summary>
        public static readonly Guid SubFbTemplateId = new Guid("{DB9124EB-E0DC-4CC1-BE3D-F461E8AF4B41}");

        #endregion

        #region Шаблон модульного типа - перемножение двух чисел

        /// <summary>
        /// Шаблон модульного типа - перемножение двух чисел c плавающей точкой
        /// </summary>
        public static readonly Guid MulDoubleFbTemplateId = new Guid("AC0D2C64-33F8-4F5B-93ED-9B242B4E8FAE");

        #endregion

        #region Шаблоны вычислительных функциональных блоков

        /// <summary>
        /// Модульный тип "Деление двух чисел"
        /// </summary>
        public static readonly Guid DivFbTemplateId = new Guid("{18B55498-4E6D-462D-8542-CEA33D02E5C7}");

        /// <summary>
        /// Шаблон модульного типа - сравнение на меньше либо равно
        /// </summary>
        public static readonly Guid LessOrEqualThanFbTemplateId = new Guid("{308A4662-FCF8-4D18-B022-3913DB794A2D}");

        /// <summary>
        /// Шаблон модульного типа - сравнение на равенство
        /// </summary>
        public static readonly Guid EquatingFbTemplateId = new Guid("{7C6FC7E9-7EAE-43C0-9AAE-86E3823F9DAD}");

        /// <summary>
        /// Шаблон модульного типа - инверсия Bool значения
        /// </summary>
        public static readonly Guid BoolInversingFbTemplateId = new Guid("{88772454-C1BA-4406-88A0-4C284FBD7422}");

        /// <summary>
        /// Шаблон модульного типа - Приведение типа из Int в другой тип
        /// </summary>
        public static readonly Guid ConvertFromIntFbTemplateId = new Guid("{5F313CA9-6AF2-494A-958F-D536E7D4ABF8}");

        /// <summary>
        /// Шаблон модульного типа - Приведение типа из Bool в Int
        /// </summary>
        public static readonly Guid ConvertFromBoolToIntFbTemplateId = new Guid("14FEA0FE-260A-43A8-8235-EDB5F69A7B80");

        /// <summary>
        /// Шаблон модульного типа - Приведение типа из Double в другой Int
        /// </summary>
        public static readonly Guid ConvertFromDoubleToIntFbTemplateId = new Guid("26164677-ADFC-4F09-B27E-CCE6EBDFAEC4");

        /// <summary>
        /// Шаблон модульного типа - преобразование Bool значения в String
        /// </summary>
        public static readonly Guid ConvertBoolToStringValueFbTemplateId = new Guid("48A9D1C7-3E53-4AD5-A659-38893A964A87");

        /// <summary>
        /// Шаблон задачи - преобразование Bool значения в String
        /// </summary>
        public static readonly Guid ConvertBoolToStringValueTaskTemplateId = new Guid("A98498C5-91A4-43CA-B312-A3A3D0A2F3C3");

        /// <summary>
        /// Шаблон модульного типа - сравнение двух значений на равенство с учетом типа Double
        /// </summary>
        public static readonly Guid DoubleEquatingFbTemplateId = new Guid("A9F58757-485C-41F1-92BC-EBE7FCE625D2");

        /// <summary>
        /// Шаблон модульного типа - сравнение на нахождение в пределах
        /// </summary>
        public static readonly Guid AlarmLevelFbTemplateId = new Guid("{60017552-7EB5-44E2-83CA-9191CF791331}");

        /// <summary>
        /// Шаблон модульного типа - проверка Bool значения на Alarm
        /// </summary>
        public static readonly Guid AlarmDiscreteFbTemplateId = new Guid("{55BF5FA0-7D02-411A-AB56-166403ACA35E}");

        /// <summary>
        /// Шаблон модульного типа - расчет Alarm 
        /// </summary>
        public static readonly Guid AlarmCheckerFbTemplateId = new Guid("{7A769B2B-6F12-4781-873A-038F8FBDC6D8}");

        /// <summary>
        /// Шаблон задачи - Расчет тапов на ГСУ
        /// </summary>
        public static readonly Guid CheckGsuTapTaskTemplateId = new Guid("229B71E9-582E-49FD-817A-BF77127B735D");

        /// <summary>
        /// Шаблон модульного типа - преобразование из BCD в десятичное
        /// </summary>
        public static readonly Guid BCD2DEC_FbTemplate = new Guid("6D3523A4-0DF3-4A4A-BD1C-A9865829E794");

        /// <summary>
        /// Шаблон модульного типа - деление на половины - выделение старшего и младшего полубайта
        /// </summary>
        public static readonly Guid divHightLowByteFb = new Guid("CF65721C-DC11-4531-903F-04F763A3C896");

        /// <summary>
        /// Шаблон модульного типа - выбор данных по условию
        /// </summary>
        public static readonly Guid IifFb = new Guid("14FA0BEF-7EA2-4BD8-9585-6935D63CE480");

        /// <summary>
        /// Шаблон модульного типа - условия(входы EQ1,EQ2,EQ3,EQg, выходы g,l,e)
        /// </summary>
        public static readonly Guid ConditionEqFb = new Guid("EC911F3A-BF22-482E-8C07-92E793D3EDD4");

        /// <summary>
        /// Шаблон модульного типа - выбор наилучшего Double значения
        /// </summary>
        public static readonly Guid DoubleBetterFb = new Guid("D9527CE1-E527-4159-A79C-570BE734FED5");

        /// <summary>
        /// Шаблон модульного типа - Агрегация значений
        /// </summary>
        public static readonly Guid AggregatorFb = new Guid("5B2AE1E1-B95E-44AC-80C4-7D0DEEEB59BD");

        /// <summary>
        /// Шаблон задач - пересчет показаний
        /// </summary>
        public static readonly Guid CalculateTaskTemplateId = new Guid("7ED33A17-5981-448D-AED3-38F8576AB3A4");

        /// <summary>
        /// Шаблон модульного типа - пересчет показаний
        /// </summary>
        public static readonly Guid CalcFbTemplateId = new Guid("F44D6D11-5F92-4F03-A58C-5F61D284D9B1");

        /// <summary>
        /// Шаблон задачи - пересчет показаний для суммарного счетчика Uter
        /// </summary>
        public static readonly Guid BigSumTask = new Guid("7D36903F-4C9E-4B20-B840-DD4648A81B79");

        /// <summary>
        /// Шаблон задачи - проверка Alarm на изменившихся значенях
        /// </summary>
        public static readonly Guid AlarmTask = new Guid("{735CE42B-A4A6-4823-9D0F-A6677F09AC1D}");

        /// <summary>
        /// Шаблон задачи - проверка дискретного значения на Alarm на изменившихся значенях
        /// </summary>
        public static readonly Guid AlarmDiscreteTask = new Guid("{94971387-8D36-43F8-99AD-D9C6153DA1DE}");

        /// <summary>
        /// Шаблон модульного типа - побитовые операции
        /// </summary>
        public static readonly Guid BitWiseFbTemplateId = new Guid("9C398010-E639-4719-BF64-090E64B0551F");

        /// <summary>
        /// Шаблон задачи - побитовые операции
        /// </summary>
        public static readonly Guid BitWiseTaskTemplateId = new Guid("8CFD2C56-036C-48AA-8D4A-E0AA1FBECFBB");

        /// <summary>
        /// Шаблон модульного типа - преобразование Int в String по алгоритму [old:1,off:2,on:3]
        /// </summary>
        public static readonly Guid StateToStringFbTemplateId = new Guid("81D68683-D889-43CB-8A0D-429C37147C6D");

        /// <summary>
        /// Шаблон задачи - преобразование Int в String по алгоритму [old:1,off:2,on:3]
        /// </summary>
        public static readonly Guid StateToStringTaskTemplateId = new Guid("DF406269-F4D5-4B6F-93A6-10D8C2E87A68");

        /// <summary>
        /// Шаблон модульного типа - формировании показателей осциллографой информации
        /// </summary>
        public static readonly Guid FormationTimeFbTemplateId = new Guid("75F07805-85CA-4D2D-A914-844A4B5449BB");

        /// <summary>
        /// Шаблон задачи - формировании показателей осциллографой информации
        /// </summary>
        public static readonly Guid FormationTimeTaskTemplateId = new Guid("FF61832C-C564-4C41-94F6-D7657C2B081C");

        /// <summary>
        /// Шаблон модульного типа - деление потом умножение;
        /// </summary>
        public static readonly Guid DivAndMulTaskTemplateId = new Guid("9C7D8891-A62E-4A72-B929-DBC2AC340157");

        /// <summary>
        /// Шаблон модульного типа - конвертация данных из целого числа в массив бит для типа данных Bool.
        /// </summary>
        public static readonly Guid ParseIntToBoolTask = new Guid("CB5A748C-D1B9-4671-9D32-7B40775CD3E6");

        /// <summary>
        /// Шаблон модульного типа - Проверка на равенство
        /// </summary>
        public static readonly Guid EqTask = new Guid("44B59D56-92D0-450F-9D67-56A9EEA35A80");

        /// <summary>
        /// Шаблон модульного типа - Приобразование типов дабл в инт
        /// </summary>
        public static readonly Guid ConvertDoubleToIntTask = new Guid("12DAD975-B4BB-4DC3-AAFE-C73242C6C7F1");

        /// <summary>
        /// Шаблон модульного типа - Приобразование типов бул в инт
        /// </summary>
        public static readonly Guid ConvertBoolsToIntTask = new Guid("80DC98D2-1E30-410C-BA77-987EB8D743E1");

        /// <summary>
        /// Шаблон модульного типа - Приобразование типов инт в инвертированный бул
        /// </summary>
        public static readonly Guid ConvertIntToInvertBoolTask = new Guid("{0C088183-0FEE-4FEA-8F60-406473666398}");
        #endregion

        /// <summary>
        /// These ids, like the template ids above, let code identify templates without loading
        /// them. Changing a value breaks every reference that uses the old one. Guid parsing
        /// accepts braces or none and either letter case, so the mixed forms in this file yield
        /// ordinary values. The fields are static readonly because a Guid cannot be a const.
        /// </summary>
        public static readonly Guid REPORTS_TEMPLATE_ID = new Guid("c56b5c9c-da60-4874-96ae-a4c9f1ef7301");
        /// <summary>
        /// Included in SystemPresentations.
        /// </summary>
        public static readonly Guid TREND_TEMPLATE_ID = new Guid("1B2BDED1-E72F-400B-80C0-BAE387095572");
        /// <summary>
        /// Included in SystemPresentations.
        /// </summary>
        public static readonly Guid ALARM_TEMPLATE_ID = new Guid("D7926B9D-1FC4-415B-8107-CCAD4B054508");
        public static readonly Guid EVENT_LOG_TEMPLATE_ID = new Guid("67F18A02-BA79-41AC-9D54-C461B8761549");
        /// <summary>
        /// Included in SystemPresentations.
        /// </summary>
        public static readonly Guid PROPS_TEMPLATE_ID = new Guid("81F11408-B1D5-4513-B61E-449E15BDFC1D");
        public static readonly Guid SECURITY_TEMPLATE_ID = new Guid("ACCE8358-16C7-4A4F-B395-E6A1CEB3A305");
        public static readonly Guid OPCBROWSER_TEMPLATE_ID = new Guid("ACF83DDB-4A9C-4988-A4FE-EFE18657704E");

        /// <summary>
        /// Static field initializers run in the order written, so this list must stay below the ids
        /// it uses. If it were moved above them, it would capture Guid.Empty for each one. It holds
        /// only the trend, alarm and properties templates; reports, event log, security and OPC
        /// browser are not in it.
        /// </summary>
        public static readonly IEnumerable<Guid> SystemPresentations = new List<Guid>(){TREND_TEMPLATE_ID, ALARM_TEMPLATE_ID, PROPS_TEMPLATE_ID};
    }
}
