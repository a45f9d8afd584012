// ReSharper disable UnusedMember.Local
// ReSharper disable UnusedMethodReturnValue.Local
// ReSharper disable RedundantDelegateCreation
// ReSharper disable RedundantAssignment
namespace MinoVel.Infrastructure.Tools
{
	using System;
	using System.Collections.Generic;

	using MinoVel.Core.Tools;
	using MinoVel.Infrastructure.Common;

	using global::Beldeno.Tools;

	using log4net;
	using log4net.Core;

	public static class LogHelper
	{
		/// <summary>
		/// Maps each logger to its pending timers, keyed by the caller's object and holding the UTC
		/// start time; every access goes through TimersLocker.
		/// </summary>
		private static readonly Dictionary<ILog, Dictionary<Object, DateTime>> Timers = new Dictionary<ILog, Dictionary<object, DateTime>>();
		private static Object TimersLocker = new Object();

		/// <summary>
		/// A null logger is ignored. StartTime must precede EndTime with the same logger and key
		/// for anything to be logged.
		/// </summary>
		public static void StartTime(this ILog logger, Object locker)
		{
			if (logger == null)
				return;

			lock (TimersLocker)
				Timers.GetOrCreate(logger).AddOrUpdate(locker, DateTime.UtcNow);
		}

		public static void EndTime(this ILog logger, Object locker, String message = null, Level logLevel = null)
		{
			DateTime startTime;
			lock (TimersLocker)
			{
				Dictionary<Object, DateTime> dic;
				// Without a matching StartTime the method returns and nothing is logged.
				if (Timers.TryGetValue(logger, out dic) == false)
					return;
				if (dic.TryGetValue(locker, out startTime) == false)
					return;
				dic.Remove(locker);
				// A logger with no pending timers is removed so the table does not keep it.
				if (dic.Count == 0)
					Timers.Remove(logger);
			}

			Double totalSeconds = (DateTime.UtcNow - startTime).TotalSeconds;
			// The template receives the elapsed seconds as {0} and the key as {1}; the default
			// shows whole seconds, so 12.6 s prints as 13.
			if (String.IsNullOrEmpty(message))
				message = "Операция \"{1}\" завершена, длительность {0:0} секунд";
			// Null or Info logs at Info; Debug, Warn, Error and Fatal log at their own level, and
			// any other level logs nothing.
			if (logLevel == null || logLevel == Level.Info)
				logger.InfoFormat(message, totalSeconds, locker);
			if (logLevel == Level.Debug)
				logger.DebugFormat(message, totalSeconds, locker);
			if (logLevel == Level.Warn)
				logger.WarnFormat(message, totalSeconds, locker);
			if (logLevel == Level.Error)
				logger.ErrorFormat(message, totalSeconds, locker);
			if (logLevel == Level.Fatal)
				logger.FatalFormat(message, totalSeconds, locker);
		}
	}
}
