/*
 * Holds one subscription's settings. It starts with ESubscribeType.None and an empty NodeIds list,
 * and only code in this assembly can replace SubscribeType or the list.
 */
using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Bus.Tree;

namespace MinoVel.Core.Bus.Tree
{
	public class SubscribeItem
	{
		public SubscribeItem() { SubscribeType = ESubscribeType.None; NodeIds = new List<Guid>(); }
		
		public ESubscribeType SubscribeType { get; internal set; }

		public List<Guid> NodeIds { get; internal set; }

		public bool IsSubscribeForDecription { get; set; }

		public bool IsSubscribedAll { get; set; }
	}
}
