using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Data;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using log4net;

namespace MinoVel.ObjectTree.Tasks
{
    /// <summary>
    /// A request for nodes from a bus connection, queued like any other database task.
    /// </summary>
    class NodeRequestTask : ObjectDataBaseTask
    {
        private TreeRequestArgs _args;
        private object _sender;

        private NodeRequestTask()
        {
            // The task is marked as a user request from the moment it is created.
            UserRequest = true;
        }

        public static NodeRequestTask Create(TreeRequestArgs args, object sender)
        {
            return new NodeRequestTask
            {
                _args = args,
                _sender = sender
            };
        }

        /// <summary>
        /// Cancellation comes from the request arguments, so a request canceled while queued is
        /// skipped by the worker.
        /// </summary>
        public override bool Canceled
        {
            get
            {
                return _args.Canceled;
            }
        }
    }
}
