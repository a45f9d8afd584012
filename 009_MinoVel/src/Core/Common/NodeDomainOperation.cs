/*
 * Binds a sequence of domain operations to the id of the node they apply to; the sequence is
 * stored as given, not copied, and may be null.
 */
using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Класс представляет операции со структурой приложенные к определенному
    /// узлу
    /// </summary>
    public class NodeDomainOperation
    {
        public NodeDomainOperation(IEnumerable<DomainOperation> operations, Guid nodeId)
        {
            NodeId = nodeId;
            Operations = operations;
        }

        /// <summary>
        /// Wraps a single operation in a one-element array.
        /// </summary>
        public NodeDomainOperation(DomainOperation operation, Guid nodeId)
            : this(new[] { operation }, nodeId)
        {
        }


        public Guid NodeId { get; private set; }

        public IEnumerable<DomainOperation> Operations { get; private set; }
    }
}
