/*
 * Supplies an archive repository that keeps nothing. Each GetRepository call returns a new inner
 * repository. Its saves, drops and shrink do nothing, its queries and id list return null, and its
 * counts return zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MinoVel.Entities;
using MinoVel.Infrastructure.Log;

namespace MinoVel.Infrastructure.Data.Implementation
{
    public sealed class EmptyArchiveRepositoryManager : IRepositoryManager<IArchiveRepository>
    {
        private class EmptyArchiveRepository : IArchiveRepository
        {
            public void SaveArchiveValues(IEnumerable<PropertyValue> values)
            {
                // пусто
            }

            public IEnumerable<PropertyValue> GetData(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd)
            {
                // Callers receive null rather than an empty sequence, so they must check before
                // enumerating.
                return null;
            }

            public IEnumerable<PropertyValue> GetOneForPeriod(Guid[] propertyIds, DateTime? dateStart, DateTime? dateEnd, ERecordPosition position)
            {
                return null;
            }

            public void Dispose()
            {
                // пусто
            }

            public List<Guid> GetArchivedIDs()
            {
                // пусто
                return null;
            }

            /// <summary>
            /// Reports zero archives dropped, since nothing was ever stored.
            /// </summary>
            public int DropArchivesById(IEnumerable<Guid> propertyIDs)
            {
                // пусто
                return 0;
            }

            public int DropArchivesByPeriod(double periodInDays, double maxArchCount)
            {
                return 0;
            }

            public void DoShrinkDatabase()
            {
                // пусто
            }

            public ulong GetArchiveCount()
            {
                return 0;
            }
        }

        /// <summary>
        /// A fresh instance per call. The instances share no state, so disposing one affects no
        /// other.
        /// </summary>
        public IArchiveRepository GetRepository()
        {
            return new EmptyArchiveRepository();
        }

        /// <summary>
        /// The manager holds nothing to release.
        /// </summary>
        public void Dispose()
        {}
    }
}
