using System.Drawing;

namespace MinoVel.Agent.Properties
{
    /// <summary>
    /// Ресурсы агента: значок в трее (системный значок приложения)
    /// </summary>
    internal static class Resources
    {
        internal static Icon CD_Player => SystemIcons.Application;
    }
}
