using log4net;
using MinoVel.Core.Data;

namespace Minovel.Archiver.Tasks
{
    /// <summary>
    /// задача по удаление старых записей из БД
    /// </summary>
    internal class RemoveOldRecordsTask : ArchiveDataBaseTask
    {
    }
}
