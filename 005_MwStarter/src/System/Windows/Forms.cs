namespace System.Windows
{
    internal class Forms
    {
        /// <summary>
        /// Static property whose setter is internal, so only this assembly can assign it.
        /// </summary>
        public static object Application { get; internal set; }
    }
}
