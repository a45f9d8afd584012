using log4net;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Driver.Stat
{
	/// <summary>
	/// T is the response protocol of the contact that sends request
	/// that is being monitored
	/// </summary>
	public interface ITaskInfo<T> : ITrafficStat
	{
		/// <summary>
		/// Lets callers tell a placeholder task apart from one carrying real work.
		/// </summary>
		bool IsEmptyTask { get; }

		string GetTaskID();
		string GetTaskName();
		string GetTaskType();
		string GetRoute();
		string GetSourceID();

		/// <summary>
		/// If transaction is successful, must not consider as fail transaction
		/// </summary>
		bool Succeeded();
		bool AlwaysDebug { get; }

		IEnumerable<string> GetNetVars();

		/// <summary>
		/// Returns failure responses of protocol T for this task; logger receives the details of
		/// the failure.
		/// </summary>
		IEnumerable<T> MakeTaskFail(ILog logger);

		/// <summary>
		/// Create "fake" task, only use to "branch" script
		/// </summary>
		IEnumerable<T> Demo();

		void MarkTaskUsed();
		
		string GetAddresser();

		double GetProgress();

		/// <summary>
		/// Advances to the following step of the task; callers use the returned instance, not this
		/// one.
		/// </summary>
		ITaskInfo<T> NextStep(); 
	}
}
