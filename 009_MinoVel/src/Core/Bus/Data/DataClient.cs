using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Data;

namespace MinoVel.Core.Bus.Data
{
    /// <summary>
    /// Передача данных между клиентским приложением и сервером, клиентская сторона
    /// </summary>
    public class DataClient : DataConnector, IDataClient
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="name">Уникальное имя приложения</param>
        public DataClient(string name) : base(name, null) { }

        /// <summary>
        /// Событие, возникающее при получении новых значений сигналов от сервера.
        /// </summary>
        public event EventHandler<ValuesEventArgs> ValuesChanged;
        void RaiseValuesChanged(IEnumerable<MinoVel.Entities.PropertyValue> propertyValues, string sender)
        {
            // With no subscribers the event is not raised and the received values are dropped.
            if (ValuesChanged != null)
                ValuesChanged(this, new ValuesEventArgs(propertyValues, sender));
        }

        /// <summary>
        /// Действия при получении значений сигналов.
        /// </summary>
        /// <param name="values">Значения.</param>
        /// <param name="sender">Объект-источник.</param>
        protected override void OnValuesChanged(IEnumerable<MinoVel.Entities.PropertyValue> values, string sender)
        {
            // Every batch of values from the base connector goes to subscribers unchanged, with
            // the same sender name.
            RaiseValuesChanged(values, sender);
        }

        /// <summary>
        /// Отключение объекта.
        /// </summary>
        /// <param name="allResources">С уничтожением всех ресурсов или нет.</param>
        protected override void Dispose(bool allResources)
        {
            base.Dispose(allResources);
        }  
    }
}
