using System;
using System.Collections.Generic;
using System.Linq;

using MinoVel.Core.Cache;
using MinoVel.Entities.Main;

namespace MinoVel.OuterServer.Models
{
	/// <summary>
    /// Описание
    /// </summary>
    public sealed class NodeDesc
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
		/// Идентификатор родительского узла
		/// </summary>
		public Guid? ParentId { get; set; }

		/// <summary>
		/// Описания свойств узла.
		/// </summary>
		public IEnumerable<PropDesc> Properties { get; set; }

		#region statics

		/// <summary>
		/// Создает дескриптор на основании данных из кэша.
		/// </summary>
		/// <param name="nodeCache">Кэш, на основании которого создается дескриптор.</param>
		public static NodeDesc CreateFromCache(INodeCache nodeCache)
		{
			// Properties are copied into a list at once, so the descriptor holds its own snapshot
			// and does not re-read the cache when it is serialized.
			var result = new NodeDesc
			{
				Id = nodeCache.Id,
				DisplayName = nodeCache.DisplayName,
				Description = nodeCache.Description,
				ParentId = nodeCache.ParentId,
				Properties = nodeCache.Properties.Select(p => PropDesc.CreateFromCache(p)).ToList()
			};

			return result;
		}

		/// <summary>
		/// Создает дескриптор на основании данных из бд.
		/// </summary>
		/// <param name="node">Узел, на основании которого создается дескриптор.</param>
		public static NodeDesc CreateFromNode(Node node)
		{
			// Same shape as CreateFromCache but taken from a database Node, so both sources give
			// clients identical descriptors.
			var result = new NodeDesc
			{
				Id = node.Id,
				DisplayName = node.DisplayName,
				Description = node.Description,
				ParentId = node.ParentId,
				Properties = node.Properties.Select(p => PropDesc.CreateFromNodeProperty(p)).ToList()
			};

			return result;
		}

		#endregion statics
	}
}
