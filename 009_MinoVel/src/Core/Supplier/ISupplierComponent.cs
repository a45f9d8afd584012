using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Supplier
{
	/// <summary>
	/// Компонент поставщика.
	/// </summary>
	public interface ISupplierComponent : IDisposable
	{
		/// <summary>
		/// Событие на изменение настроек.
		/// </summary>
		/// <param name="settings">Установленные настройки.</param>
		void OnSettingsChanged(SupplierBaseOptions settings);
		/// <summary>
		/// Название.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Регистрация шаблонов.
		/// </summary>
		/// <param name="nodes">Узлы.</param>
		void RegisterTemplates(IEnumerable<NodeHierarchy> nodes);
	}
}
