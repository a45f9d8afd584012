using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Bus.State
{
    /// <summary>
    /// Аргументы события получения состояния.
    /// </summary>
    public class StateReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Состояние.
        /// </summary>
        public DynamicData State { get; private set; }

        /// <summary>
        /// Идентификатор компонента, от которого получено состояние.
        /// </summary>
        public string ComponentId { get; private set; }

        /// <summary>
        /// Extra information sent with the state.
        /// </summary>
        public DynamicData AdditionalInfo { get; private set; }

        /// <summary>
        /// Stores the arguments as given, with no null checks; the private setters keep them fixed
        /// once constructed.
        /// </summary>
        public StateReceivedEventArgs(string componentId, DynamicData state, DynamicData additionalInfo)
        {
            State = state;
            ComponentId = componentId;
            AdditionalInfo = additionalInfo;
        }
    }
}
