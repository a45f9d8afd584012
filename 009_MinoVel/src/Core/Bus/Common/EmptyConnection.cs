/*
 * A do-nothing connection whose Id is a fresh GUID for each instance. Register ignores the postman
 * and the event discards handlers, so it never puts messages on a bus.
 */
using System;

namespace MinoVel.Core.Bus.Common
{
    /// <summary>
    /// Пустое подключение (неопределенного типа)
    /// </summary>
    public class EmptyConnection : IBusConnection
    {
        public EmptyConnection()
        {
            Id = Guid.NewGuid().ToString();
            DisplayName = "Пустой подключение";
        }

        public void Register(IPostman postman)
        {
        }

        public event EventHandler<SendMessageEventrArgs> SendMessage
        {
            // Subscribing here has no effect, so the handler that Bus.AddConnection attaches is
            // never called.
            add { }
            remove { }
        }

        public string Id { get; private set; }

        public string DisplayName { get; private set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
