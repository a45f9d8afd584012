using System;
using MinoVel.Infrastructure.Common;
using Newtonsoft.Json;

namespace MinoVel.Infrastructure.Protocol
{
    public class Message
    {
        /// <summary>
        /// Json.NET fills these parameters by name. Missing data becomes an empty DynamicData, a
        /// missing id becomes a new Guid, and the part values default to 1 of 1.
        /// </summary>
        [JsonConstructor]
        public Message(string type, DynamicData data = null, Guid? id = null, int partNumber = 1, int total = 1)
        {
            Total = total;
            PartNumber = partNumber;

            Type = type;
            Data = data ?? new DynamicData();
            // Set to the current UTC time. When deserializing, [JsonProperty] lets Json.NET then
            // overwrite it with the sender's value through the private setter.
            DateCreate = DateTime.UtcNow;
            Id = id ?? Guid.NewGuid();
        }

        /// <summary>
        ///     Уникальный идентификатор пакета
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        ///     Тип пакета
        /// </summary>
        public string Type { get; private set; }

        /// <summary>
        ///     Дата создания пакета
        /// </summary>
        [JsonProperty]
        public DateTime DateCreate { get; private set; }

        /// <summary>
        ///     Данные
        /// </summary>
        public DynamicData Data { get; private set; }

        /// <summary>
        ///     Является ли частью пакета
        /// </summary>
        public bool IsPart
        {
            get { return Total > 1; }
        }

        /// <summary>
        ///     Номер части пакета                
        /// </summary>
        public int PartNumber { get; private set; }

        /// <summary>
        ///     Количество частей в пакете 
        /// </summary>
        public int Total { get; private set; }

        public override string ToString()
        {
            return Type;
        }
    }
}
