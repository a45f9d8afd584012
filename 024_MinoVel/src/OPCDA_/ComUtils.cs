namespace MinoVel.OPCDA_
{
    /// <summary>
    /// Константы COM, которыми пользуются объекты сервера.
    /// </summary>
    public static class ComUtils
    {
        /// <summary>
        /// Язык системы по умолчанию (LCID).
        /// </summary>
        public const int LOCALE_SYSTEM_DEFAULT = 0x0800;
    }
}
