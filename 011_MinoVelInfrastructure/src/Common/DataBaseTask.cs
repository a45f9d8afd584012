using System;
using log4net;

namespace MinoVel.Infrastructure.Common
{
	public abstract class DataBaseTask<T> : TaskBase, IDisposable
			where T : class
	{
		/// <summary>
		/// Task function needs to be overrided by inheritors.
		/// </summary>
		/// <param name="repository">Repository.</param>
		/// <param name="log">Log.</param>
		protected abstract void OnExecute(T repository, ILog log);

		/// <summary>
		/// Execute specified repository and log.
		/// </summary>
		/// <param name="repository">Repository.</param>
		/// <param name="log">Log.</param>
		public void Execute(T repository, ILog log)
		{
			// There is no try/finally, so ExecuteFinished is skipped when OnExecute throws.
			ExecuteStarted();

			OnExecute(repository, log);

			ExecuteFinished();
		}

		/// <summary>
		/// Nothing to release here. Derived classes override this to free their own resources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
