namespace Queues.HybridMQ
{
    /// <summary>
    /// Режим гибридной очереди
    /// </summary>
    public enum EHybridState
    {
        /// <summary>
        /// Сначала дочитывается файл, затем память
        /// </summary>
        ReadFile,

        /// <summary>
        /// Файл пуст, работа только с памятью
        /// </summary>
        Memory,

        /// <summary>
        /// Запись идёт в файл
        /// </summary>
        WriteFile
    }
}
