/*
 * Holds one stored node for NodeStorage with its change marker and placeholder flag. Every new
 * context starts marked "NodeAdded".
 */
using MinoVel.Entities;

namespace MinoVel.Infrastructure.Common
{
    internal class StorageContext
    {
        private string _nodeChangeType;
        private Node _node;
        private bool _isEmpty;

        public StorageContext(Node node, bool isEmpty = false)
        {
            Node = node;
            NodeChangeType = "NodeAdded";
            IsEmpty = isEmpty;
        }

        public string NodeChangeType
        {
            get { return _nodeChangeType; }
            set { _nodeChangeType = value; }
        }

        public Node Node
        {
            get { return _node; }
            set { _node = value; }
        }

        public bool IsEmpty
        {
            get { return _isEmpty; }
            set { _isEmpty = value; }
        }
        
        /// <summary>
        /// Sets the marker to the empty string, which NodeStorage reads as unchanged.
        /// </summary>
        public void Reset()
        {
            NodeChangeType = string.Empty;
        }

    }
}
