/*
 * Holds a connection's subscription descriptors in one list, created once and exposed without a
 * setter so callers change it in place.
 */
using System.Collections.Generic;

namespace MinoVel.Service.Models.Subscribe {
  class ConnectionSubscribeContext {
    #region Fields
    private readonly List<SubscribeDescBase> _subscribes = new List<SubscribeDescBase>();
    #endregion

    #region PublicProperties
    public List<SubscribeDescBase> Subscribes { get { return _subscribes; } }
    #endregion
  }
}
