using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Bus.State;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.State
{
    /// <summary>
    /// Обеспечения функционирования интерфейса <see cref="IStateClient"/>.
    /// </summary>
    public class StateClient : StateConnector, IStateClient
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        public StateClient(string name) : base(name, null) { }

        /// <summary>
        /// Отправка состояния серверу.
        /// </summary>
        public void SendState(DynamicData value, DynamicData additionalInfo = null)
        {
            // Only value goes into the message. It is sent as StateChanged under the key Value,
            // with TransportAround.Front.
            RaiseSendMessage(new Message(
                "StateChanged",
                new DynamicData("Value", value),
                around: TransportAround.Front));
        }

        /// <summary>
        /// Произошла обработка получения сообщения с данными состояния приложения.
        /// </summary>
        protected override void OnMessageReceived(MinoVel.Infrastructure.Protocol.Message message, Bus.Common.IBusConnection sender)
        {
        }

        /// <summary>
        /// Отметка объекта как неиспользуемого.
        /// </summary>
        protected override void Dispose(bool allResources)
        {
            base.Dispose(allResources);
        }  
    }
}
