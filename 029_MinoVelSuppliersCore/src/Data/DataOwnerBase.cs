/*
 * Base for classes that run work against a repository from a repository manager. Query takes a
 * fresh repository for each call, runs the action and disposes the repository. Derived classes
 * assign RepoManager and Logger and implement Dispose(bool).
 */
using System;
using log4net;
using MinoVel.Core.Data;

namespace MinoVel.Suppliers.Core.Data
{
    public abstract class DataOwnerBase<TRepository> : IDisposable where TRepository : IDisposable
    {
        protected IRepositoryManager<TRepository> RepoManager;
        protected ILog Logger;

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Реализация IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Выполнить запрос к базе данных.
        /// </summary>
        /// <param name="action">Действие внутри базы.</param>
        protected void Query(Action<TRepository> action)
        {
            // With no manager set, the action is skipped without any error or log entry.
            if (RepoManager == null)
                return;

            try
            {
                // The using block disposes the repository after each action, even when the action
                // throws.
                using (var repo = RepoManager.GetRepository())
                {
                    action(repo);
                }
            }
            catch (Exception ex)
            {
                // Failures from getting the repository or from the action are logged with message
                // and stack trace and are not rethrown.
                Logger.Error(string.Format("Ошибка запроса при работе с базой: {0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace));
            }
        }
    }
}
