/*
 * Event arguments carrying an array of node operations to apply, plus the id of the user
 * requesting them.
 */
using System;
using MinoVel.Core.Common;

namespace MinoVel.Core.Bus.Tree
{
    public class ChangeNodesRequestArgs : EventArgs
    {
        public ChangeNodesRequestArgs(NodeDomainOperation[] data, Guid userId)
        {
            Data = data;
            UserId = userId;
        }

        public NodeDomainOperation[] Data { get; private set; }

        public Guid UserId { get; private set; }
    }
}
