using System;

namespace MinoVel.Suppliers.Core
{
	/// <summary>
	/// Контекст для одного поставщика.
	/// </summary>
	class ComponentContext
	{
		/// <summary>
		/// Id узла, для которого работает экземпляр поставщика.
		/// </summary>
		public Guid? NodeId { get; set; }
	}
}
