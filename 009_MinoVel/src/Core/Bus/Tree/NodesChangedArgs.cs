/*
 * Event arguments carrying an array of node changes, plus the id of the user they are attributed
 * to.
 */
using System;
using MinoVel.Core.Common;

namespace MinoVel.Core.Bus.Tree
{
    public class NodesChangedArgs : EventArgs
    {
        public NodesChangedArgs(NodeChange[] data, Guid userId)
        {
            UserId = userId;
            Data = data;
        }

        public NodeChange[] Data { get; private set; }

        public Guid UserId { get; private set; }
    }
}
