namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Enumeration of change type
    /// </summary>
    public enum EChangeType
    {
        /// <summary>
        /// Type of change - add
        /// </summary>
        Add = 1,
        /// <summary>
        /// Type of change - delete
        /// </summary>
        Delete,
        /// <summary>
        /// Type of change - edit
        /// </summary>
        Edit,
        /// <summary>
        /// Type of change - change parent
        /// </summary>
        ChangeParent,
        /// <summary>
        /// Type of change - replace
        /// </summary>
        Replace
    }
}
