using log4net;
using MinoVel.Core.Data;

namespace Minovel.Archiver.Tasks
{
    /// <summary>
    /// задача по удаление старых записей из БД
    /// </summary>
    internal class RemoveOldRecordsTask : ArchiveDataBaseTask
    {
        private readonly double _periodInDays;
        private readonly double _maxArchCount;

        /// <param name="periodInDays">период хранения архивов, дней</param>
        /// <param name="maxArchCount">максимальное количество архивов для свойства</param>
        public RemoveOldRecordsTask(double periodInDays, double maxArchCount)
        {
            _periodInDays = periodInDays;
            _maxArchCount = maxArchCount;
        }

        protected override void OnExecute(IArchiveRepository repository, ILog log)
        {
            var count = repository.DropArchivesByPeriod(_periodInDays, _maxArchCount);
            log.DebugFormat("Удалено старых архивных записей: {0}", count);
        }
    }
}
