using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;

namespace Minovel.Archiver.Tasks
{
    /// <summary>
    /// базовый класс для задачи сохранения архивных данных в БД
    /// </summary>
    internal abstract class ArchiveDataBaseTask : DataBaseTask<IArchiveRepository> { }
}
