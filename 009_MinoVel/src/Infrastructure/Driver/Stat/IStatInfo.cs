/*
 * Exposes stat records keyed by comparable IDs, plus an event for info changes.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Driver.Stat
{
	public interface IStatInfo<ID> where ID : IComparable
	{
		IReadOnlyCollection<StatRecord<ID>> GetStatInfos();

		event EventHandler<InfoChangedEventArgs> InfoChanged;
	}
}
