/*
 * Holds the subscribers of a property in a list that the constructor creates empty; the list
 * reference cannot be replaced from outside.
 */
using System.Collections.Generic;

namespace MinoVel.Service.Models.Subscribe
{
    class PropertySubscribeContext
    {
        public List<PropertySubscribeBase> Subscribers { get; private set; }

        public PropertySubscribeContext()
        {
            Subscribers = new List<PropertySubscribeBase>();
        }
    }
}
