namespace MinoVel.Entities
{
    /// <summary>
    /// How a property value is taken from the archive for a period.
    /// </summary>
    public enum EPropArchType
    {
        Current, //Реальное время
        Archive, //Конкретный архив
        LastForPeriod,    //Последнее значение из периода
        FirstForPeriod,   //Первое значение из периода
        /// <summary>
        /// Starts from the LastForPeriod value.
        /// </summary>
        CurrentForPeriod, //Текущее из периода (начинается с LastForPeriod)
        SumForPeriod,     //Сумма за период
        AvgForPeriod,     //Среднее за период
        Min,
        Max,
        MinMax,
        Doubled
    }
}
