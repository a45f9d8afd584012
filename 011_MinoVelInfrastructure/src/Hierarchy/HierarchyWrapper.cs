namespace MinoVel.Infrastructure.Hierarchy
{
	/// <summary>
	/// Обертка для элемента иерархии, гибкая для работы с иерархией
	/// </summary>
	/// <typeparam name="THier">Тип элемента иерархии</typeparam>
	public class HierarchyWrapper<THier>
		where THier : IHierarchable<THier>
	{
		public HierarchyWrapper(THier source)
		{
			Source = source;
			EnumerateChildren = true;
		}

		public THier Source{get; private set;}

		/// <summary>
		/// Setting this to false after the wrapper is yielded stops its children from being queued
		/// for the next level.
		/// </summary>
		public bool EnumerateChildren { get; set; }

		public override string ToString()
		{
			return "HierarchyWrapper[" + Source + "]";
		}
	}
}
