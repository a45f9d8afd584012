/*
 * Answers a tree read request from the bus when the tree thread runs it. Each request item is
 * matched by its type to one repository load call, and all results, or the error, go back through
 * the request args. The task is flagged with UserRequest and reports the request's own cancel
 * state, so a read that was canceled is skipped without loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Data;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using log4net;

namespace MinoVel.ObjectTree.Tasks
{
    class NodeRequestTask : ObjectDataBaseTask
    {
        private TreeRequestArgs _args;
        private object _sender;

        private NodeRequestTask()
        {
            // Instances come only through Create, which fills the args and sender after this flag
            // is set.
            UserRequest = true;
        }

        /// <summary>
        /// Answers every item of the request from the repository, each result under the item's Id.
        /// An error is handed to the requester as well, so it does not wait forever.
        /// </summary>
        protected override void OnExecute(ITreeRepository repository, ILog logger)
        {
            try
            {
                // ToList runs Load for every item before the response is set, so an exception from
                // any Load call reaches the catch below instead of a half-built response.
                var items = _args.Items.Select(item => new TreeResponseItem { Id = item.Id, Result = Load(repository, item) }).ToList();
                _args.SetResponse(new TreeResponse(items));
            }
            catch (Exception ex)
            {
                _args.SetException(ex);
                // The requester is told first, and the rethrow then lets the task's caller see the
                // same error.
                throw;
            }
        }

        /// <summary>
        /// Patterns are tested in order on the item's runtime type; some calls also pass
        /// NodeContent, others only ids, and an unknown type throws NotSupportedException, which
        /// OnExecute hands to the requester.
        /// </summary>
        private static IEnumerable<IDomainEntity> Load(ITreeRepository repository, TreeRequestItemBase item)
        {
            switch (item)
            {
                case AllNode _:
                    return repository.LoadNodes(item.NodeContent);
                case NodesById byId:
                    return repository.LoadNodes(item.NodeContent, byId.NodeIds);
                case NodeBranch branch:
                    return repository.LoadBranch(item.NodeContent, branch.Path);
                case NodeByTags byTags:
                    return repository.LoadNodeByTags(byTags);
                case NodeByTmpl byTmpl:
                    return repository.LoadBranchesByTemplateId(item.NodeContent, byTmpl.TemplateId);
                case NodeTmplByTmpl byInstance:
                    return repository.LoadObjTmplsByInstance(byInstance.TemplateInstanceId);
                case NodeTmplByFbTmpl byTask:
                    return repository.LoadObjTmplsByTask(byTask.TaskTmplId);
                case NodeTmplByPresTmpl byPres:
                    return repository.LoadObjTmplsByPres(byPres.PresTmplId);
                case FbTmplByFbTmpl byFb:
                    return repository.LoadFbTmplsByInstance(byFb.TaskTmplId);
                case FbTmplRqst fbTmpls:
                    return repository.LoadFbTemplates(fbTmpls.TemplateIds);
                case NodeTmplRqst nodeTmpls:
                    return repository.LoadObjTemplate(nodeTmpls.TemplateIds);
                case PresTmplRqst presTmpls:
                    return repository.LoadPresTemplates(presTmpls.TemplateIds);
                case AllNodeTmpl _:
                    return repository.LoadObjTemplate();
                case AllFbTmpl _:
                    return repository.LoadFbTemplates();
                case AllPresTmpl _:
                    return repository.LoadPresTemplates();
                default:
                    throw new NotSupportedException("Неизвестный запрос к дереву " + item.GetType().Name);
            }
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
        /// Cancellation is read from the request args, so a requester that gives up before the task
        /// runs makes the tree thread drop it.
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
