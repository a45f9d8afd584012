namespace MinoVel.Core.TemplateTools
{
	/// <summary>
	/// Режим копирования.
	/// </summary>
	public enum CopyMode
	{
		/// <summary>
		/// Полное копирование.
		/// </summary>
		FullCopy = 0,
		/// <summary>
		/// Наследование шаблона.
		/// </summary>
		TemplateInheritance = 1,
		/// <summary>
		/// Экземпляр шаблона.
		/// </summary>
		TemplateInstance = 2,
		/// <summary>
		/// Элемент шаблона.
		/// </summary>
		TemplateItem = 3,
		/// <summary>
		/// Объект.
		/// </summary>
		Object = 4,
	}

	/// <summary>
	/// Режим создания.
	/// </summary>
	public enum CreationMode
	{
		/// <summary>
		/// Объект.
		/// </summary>
		Object = 0,
		/// <summary>
		/// Экземпляр шаблона.
		/// </summary>
		TemplateInstance = 1,
	}
}
