/*
 * Client-side data connector that turns subscribe, unsubscribe, archive and change requests into
 * bus messages through RaiseSendMessage, and passes values delivered by the bus on as the
 * ValuesChanged event. Archive requests return a task that is completed from the message arguments
 * rather than by a reply call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beldeno.Tools;
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Data
{
    class DataClient : DataConnector, IDataClient, IDisposable
    {
        #region Constructors

        public DataClient(string name)
            : base(name, null)
        {

        }

        #endregion

        #region Events

        public event EventHandler<ValuesChangedArgs> ValuesChanged;

        /// <summary>
        /// Null arguments are dropped here, so handlers never receive null args from this method.
        /// </summary>
        protected override void OnValuesChanged(IConnectionDescription sender, ValuesChangedArgs args)
        {
            if (args == null)
                return;
            var handler = ValuesChanged;
            if (handler != null) handler(sender, args);
        }

        #endregion

        /// <summary>
        /// Null or empty arrays send nothing, so an empty selection never becomes the id-less
        /// message that SubscribeAll sends.
        /// </summary>
        public virtual void SubscribeProperties(Guid[] propertyIds)
        {
            if (propertyIds == null)
                return;

            if (!propertyIds.Any())
                return;

            RaiseSendMessage(new Message<IEnumerable<Guid>>("Subscribe", propertyIds));
        }

        public virtual void SubscribeAll()
        {
            RaiseSendMessage(new Message("Subscribe"));
        }

        /// <summary>
        /// Only null is ignored; an empty sequence is still sent as an Unsubscribe with no ids.
        /// </summary>
        public virtual void UnsubscribeProperties(IEnumerable<Guid> propertyIds)
        {
            if (propertyIds == null)
                return;

            RaiseSendMessage(new Message<IEnumerable<Guid>>("Unsubscribe", propertyIds));
        }

        public virtual void UnsubscribeAll()
        {
            RaiseSendMessage(new Message("Unsubscribe"));
        }

        /// <summary>
        /// The returned task is the one inside the message arguments, completed when the response
        /// is set, for example with an empty result when DataBus finds no server for the requested
        /// ids.
        /// </summary>
        public Task<IEnumerable<PropertyValue>> RequestArchive(IEnumerable<RequestArchiveItem> items, DateTime dateStart, DateTime dateEnd, CancellationToken cancellationToken)
        {
            var args = new ArchiveRequestedArgs(items, dateStart, dateEnd, cancellationToken);
            var message = new Message<ArchiveRequestedArgs>("DataRequest", args);
            RaiseSendMessage(message);
            return args.Task;
        }

        public virtual void SendPropertyChangedRequest(IEnumerable<PropertyValue> values)
        {
            if (values == null)
                return;

            RaiseSendMessage(new Message<IEnumerable<PropertyValue>>("PropertiesValueChangedRequest", values.ToListIfNot()));
        }

        /// <summary>
        /// Wraps the single value in an array and uses the overload above, so a null value is sent
        /// as a one-element list.
        /// </summary>
        public void SendPropertyChangedRequest(PropertyValue value)
        {
            SendPropertyChangedRequest(new[] { value });
        }
    }
}
