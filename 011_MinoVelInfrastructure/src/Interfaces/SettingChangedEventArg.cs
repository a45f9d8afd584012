/*
 * Event data carrying the DynamicData of changed settings, set once in the constructor and
 * read-only afterward.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Interfaces
{
	public class SettingChangedEventArg : EventArgs
	{
		public SettingChangedEventArg(DynamicData changedSettings)
		{
			ChangedSettings = changedSettings;
		}

		// Changed settings.
		public DynamicData ChangedSettings { get; private set; }
	}
}
