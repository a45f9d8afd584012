/*
 * Holds two Guid values, a node id and a parent id, both settable.
 */
using System;

namespace MinoVel.Service.Services
{
    public class ChangeNodeParentArgs
    {
        public Guid NodeId { get; set; }
        public Guid ParentId { get; set; }
    }
}
