/*
 * Base class for a client's subscription to one property: each subtype turns a changed
 * PropertyValue into the ClientNotify for the client named by ClientId.
 */
using MinoVel.Service.Models.Cache;
using MinoVel.Infrastructure.Common;
using MinoVel.Entities.Main;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Tools;

namespace MinoVel.Service.Models.Subscribe
{
    abstract class PropertySubscribeBase 
    {
        public abstract ClientNotify ChangeModel(PropertyValue value, IWebCache webCache, ISecurityProvider securityProvider);

        protected PropertySubscribeBase(string clientId)
        {
            this.ClientId = clientId;
        }

        public string ClientId { get; private set; }
    }
}
