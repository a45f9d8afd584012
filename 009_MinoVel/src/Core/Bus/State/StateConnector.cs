/*
 * Filters bus messages down to state updates: null messages and any type other than "StateChanged"
 * are ignored, the "Value" object is extracted, and the sender's id and state go to the
 * overridable OnStateChanged hook.
 */
using System.Linq;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.State
{
    /// <summary>
    /// Клиент шины «Мегавеб», получающий изменения состояния.
    /// </summary>
    public abstract class StateConnector : BusConnectionBase
    {
        protected StateConnector(string name, string id = null)
            : base(name, id)
        {
        }

        #region Overrides of BusConnectionBase

        protected override void OnMessageReceived(Message message, IBusConnection sender)
        {
            if (message == null)
                return;

            switch (message.Type)
            {
                case "StateChanged":
                    var state = message.Data.GetObject<DynamicData>("Value");
                    // A missing or empty state is dropped, so overrides only ever receive a state
                    // with at least one entry.
                    if (state != null && state.Any())
                        OnStateChanged(sender.Id, state);

                    break;
            }
        }

        protected virtual void OnStateChanged(string sender, DynamicData state)
        { }

        #endregion
    }
}
