/*
 * Three subscription kinds turn a changed PropertyValue into a client notification: ValueSubscribe
 * formats the value with its stored format, AlarmSubscribe builds an alarm entry from the owning
 * node and property, and MessageSubscribe rejects the call.
 */
using log4net;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Web.Http;

using Beldeno.Tools;
using MinoVel.Service.Services;
using MinoVel.Entities;
using System.Collections.Generic;

namespace MinoVel.Service.Models.Subscribe
{
    class ValueSubscribe : PropertySubscribeBase
    {
        /// <summary>
        /// The format string comes from the presentation entry when the subscription is created.
        /// </summary>
        private readonly string _format;

        public ValueSubscribe(string clientId, string format)
            : base(clientId)
        {
            _format = format;
        }

        public override ClientNotify ChangeModel(PropertyValue value, IWebCache webCache, ISecurityProvider securityProvider)
        {
            // Uses the value's own DataType, so the cached property is not consulted.
            return new ValueReadModel(value, value.DataType, _format);
        }
    }

    class AlarmSubscribe : PropertySubscribeBase
    {
        public AlarmSubscribe(string clientId)
            : base(clientId)
        {
        }

        public override ClientNotify ChangeModel(PropertyValue value, IWebCache webCache, ISecurityProvider securityProvider)
        {
            // The node is looked up without groups; when no node owns the property, null is
            // returned in place of a notification.
            var node = webCache.FindNodeByProperty(value.PropertyId);
            if (node == null)
                return null;

            
            // prop is null when the node's dictionary lacks the id, and AlarmValue.Create receives
            // it as it is.
            var prop = node.Properties.GetValueOrDefault(value.PropertyId);

            return AlarmValue.Create(value, prop, node, securityProvider);
        }
    }

    class MessageSubscribe : PropertySubscribeBase
    {
        public MessageSubscribe(string clientId)
            : base(clientId)
        {
        }

        public override ClientNotify ChangeModel(PropertyValue value, IWebCache webCache, ISecurityProvider securityProvider)
        {
            // Always throws NotSupportedException, so a message subscription yields no
            // notification through this method.
            throw new NotSupportedException();
        }
    }
}
