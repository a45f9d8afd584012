/*
 * A state connector that is also a state server: state it receives is raised as its public
 * StateChanged event, carrying the sender name and the state.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Bus.State;

namespace MinoVel.Core.Bus.State
{
    public class StateServer : StateConnector, IStateServer
    {
        public StateServer(string name)
            : base(name, null)
        {
        }
        /// <summary>
        /// The empty default handler lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<StateReceivedEventArgs> StateChanged = delegate { };

        protected override void OnStateChanged(string sender, DynamicData state)
        {
            StateChanged(this, new StateReceivedEventArgs(sender, state, null));
        }
        protected override void Dispose(bool allResources)
        {
            base.Dispose(allResources);
        }
    }
}
