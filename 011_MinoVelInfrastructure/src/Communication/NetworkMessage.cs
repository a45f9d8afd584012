using System;
using MinoVel.Infrastructure.Common;
using Newtonsoft.Json;

namespace MinoVel.Infrastructure.Communication
{
	/// <summary>
	/// Класс комуникационного сообщения, передаваемого по сети
	/// </summary>
	public class NetworkMessage : Message
	{
		/// <summary>
		/// Json.NET builds messages through this constructor. Missing data becomes empty, and a
		/// missing id gets a fresh Guid on every call.
		/// </summary>
		[JsonConstructor]
		public NetworkMessage(string type, DynamicData data = null, Guid? id = null, int partNumber = 1, int total = 1)
			: base(type)
		{
			PartNumber = partNumber;
			Total = total;
			Data = data ?? new DynamicData();
			Id = id ?? Guid.NewGuid();
		}

		/// <summary>
		/// Полезная информация, не обязательна
		/// </summary>
		public DynamicData Data{get; private set;}

		/// <summary>
		/// Идентификатор сообщения
		/// </summary>
		public Guid Id { get; private set; }

		/// <summary>
		/// Сообщение является частью общего сообщения
		/// </summary>
		public bool IsPart
		{
			// PartNumber is not checked against Total. A single message is part 1 of 1.
			get { return Total > 1; }
		}

		/// <summary>
		/// Часть общего сообщения - номер текущего
		/// </summary>
		public int PartNumber { get; private set; }

		/// <summary>
		/// Часть общего сообщения - количество частей
		/// </summary>
		public int Total { get; private set; }
	}
}
