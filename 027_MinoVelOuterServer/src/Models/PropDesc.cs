using System;

using MinoVel.Infrastructure.Common;
using MinoVel.Core.Cache;
using MinoVel.Entities.Main;

namespace MinoVel.OuterServer.Models
{
	/// <summary>
    /// Описание
    /// </summary>
    public sealed class PropDesc
    {
		public Guid Id { get; set; }

		/// <summary>
		/// Отображаемое имя
		/// </summary>
		public String DisplayName { get; set; }

		/// <summary>
		/// Описание
		/// </summary>
		public String Description { get; set; }

		/// <summary>
		/// Тип данных.
		/// </summary>
		public EDataType DataType { get; set; }

		#region statics

		/// <summary>
		/// Создает дескриптор на основании данных из кэша.
		/// </summary>
		/// <param name="propCache">Кэш, на основании которого создается дескриптор.</param>
		public static PropDesc CreateFromCache(IPropCache propCache)
		{
			// Only descriptive fields are copied; the current value is delivered separately on the
			// data port.
			var result = new PropDesc
			{
				Id = propCache.Id,
				DisplayName = propCache.DisplayName,
				Description = propCache.Description,
				DataType = propCache.DataType,
			};

			return result;
		}

		/// <summary>
		/// Создает дескриптор на основании данных из бд.
		/// </summary>
		/// <param name="property">Свойство узла, на основании которого создается дескриптор.</param>
		public static PropDesc CreateFromNodeProperty(NodeProperty property)
		{
			// Built from a database NodeProperty with the same fields as CreateFromCache, so
			// descriptors from either source match.
			var result = new PropDesc
			{
				Id = property.Id,
				DisplayName = property.DisplayName,
				Description = property.Description,
				DataType = property.DataType
			};

			return result;
		}

		#endregion statics
	}
}
