/*
 * Declares a disposable supplier contract that inherits the bus manager from IBusContainer and
 * exposes options, component registration, the components and a NodeStorage.
 */
using System;
using System.Collections.Generic;
using MinoVel.Core.Bus.Interfaces.Common;
using MinoVel.Infrastructure.Common;


namespace MinoVel.Core.Supplier
{
	public interface ISupplier : IBusContainer, IDisposable
	{
		SupplierBaseOptions Options { get; }

		void RegisterComponent(ISupplierComponent component);

		IEnumerable<ISupplierComponent> Components { get; }

		NodeStorage ComponentsPreference { get; }
	}
}
