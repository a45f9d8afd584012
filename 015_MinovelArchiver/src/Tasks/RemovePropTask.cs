using log4net;
using MinoVel.Core.Data;

namespace Minovel.Archiver.Tasks
{
    /// <summary>
    /// задача на удаление свойства из БД
    /// </summary>
    internal class RemovePropTask : ArchiveDataBaseTask
    {
    }
}
