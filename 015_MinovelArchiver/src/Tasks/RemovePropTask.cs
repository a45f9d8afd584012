/*
 * Deletes the archive records of the given property ids and logs the count the repository returns.
 */
using System;
using System.Collections.Generic;
using log4net;
using MinoVel.Core.Data;

namespace Minovel.Archiver.Tasks
{
    /// <summary>
    /// задача на удаление свойства из БД
    /// </summary>
    internal class RemovePropTask : ArchiveDataBaseTask
    {
        /// <summary>
        /// Stored as passed and enumerated only when the task executes.
        /// </summary>
        private readonly IEnumerable<Guid> _propertyIds;

        public RemovePropTask(IEnumerable<Guid> propertyIds)
        {
            _propertyIds = propertyIds;
        }

        protected override void OnExecute(IArchiveRepository repository, ILog log)
        {
            var count = repository.DropArchivesById(_propertyIds);
            log.DebugFormat("Удалено архивных записей удаленных свойств: {0}", count);
        }
    }
}
