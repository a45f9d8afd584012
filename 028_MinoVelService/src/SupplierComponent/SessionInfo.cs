/*
 * Mutable data holder for one session: its id, user and node ids, a token, and last-action
 * details.
 */
using System;

namespace MinoVel.Service.SupplierComponent
{
  class SessionInfo
  {
    public Guid SessionId { get; set; }
    public Guid LastActionPropId { get; set; }
    public DateTime LastAction { get; set; }
    public Guid UserId { get; set; }
    public Guid UserNodeId { get; set; }
    public string Token { get; set; }
  }
}
