namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Имена атрибутов
    /// </summary>
    public static class AttributeNames
    {
        /// <summary>
        /// Фильтр подгруппы
        /// </summary>
        public const string ArchFilterType = "ArchFilterType";

        /// <summary>
        /// Верхняя граница
        /// </summary>
        public const string MaxLevel = "MaxLevel";

        /// <summary>
        /// Нижняя граница
        /// </summary>
        public const string MinLevel = "MinLevel";

        /// <summary>
        /// Источник веток отчета
        /// </summary>
        public const string NodeSource = "NodeSource";

        /// <summary>
        /// Идентификатор шаблона отчета
        /// </summary>
        public const string PresentationSource = "PresentationSource";

        /// <summary>
        /// Источник свойств
        /// </summary>
        public const string PropertySource = "PropertySource";

        /// <summary>
        /// Относительный тип измерения.
        /// </summary>
        public const string RelaitiveType = "RelaitiveType";

        /// <summary>
        /// Верхняя граница тракта
        /// </summary>
        public const string TubeLimit = "TubeLimit";

    }
}
