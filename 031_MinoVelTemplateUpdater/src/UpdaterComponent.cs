/*
 * Keeps tree nodes in step with their templates: when node, Fb or Pres templates are edited, it
 * computes update operations for the nodes that depend on them and sends these back as one change
 * request. Edits come from the tree client's NodesChanged event, plus one batch holding every
 * template once initialization finishes. Both go onto a queue guarded by a lock, and a
 * ManualResetEvent wakes a single background thread. That thread takes one message at a time,
 * keeps the edited templates, sorts them and asks the tree for the nodes each one affects before
 * calling the TemplateUpdater helpers. Initialize must run before OnInitializeFinished, and
 * Dispose ends the loop by clearing the flag and setting the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Beldeno.Tools;
using log4net;
using Unity;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;

namespace MinoVel.TemplateUpdaterComponent
{
	public class UpdaterComponent : ISupplierComponent, IDisposable
	{
		/// <summary>
		/// Created in Initialize; the constructor leaves it null, so Dispose before Initialize
		/// would dereference null.
		/// </summary>
		private ITreeClient _treeClient;
		private readonly Thread _componentThread;
		/// <summary>
		/// Loop flag for the worker thread; set in Initialize and cleared by Dispose.
		/// </summary>
		private bool _work;
		/// <summary>
		/// Shared by the bus callback and the worker thread; every access locks on the queue
		/// itself.
		/// </summary>
		private readonly Queue<NodesChangedArgs> _queue = new Queue<NodesChangedArgs>();
		/// <summary>
		/// Stays set while the queue may hold messages; the worker resets it only after seeing the
		/// queue empty.
		/// </summary>
		private readonly ManualResetEvent _eventWaiter = new ManualResetEvent(false);
		private readonly ILog _logger;
        private INativeTemplateProvider _templateProvider;

		public UpdaterComponent()
        {
            _logger = LogManager.GetLogger(Name);
            // Background thread, so it does not keep the process alive; it is started in
            // Initialize.
            _componentThread = new Thread(Main) { Name = Name, IsBackground = true };
        }

        public void Initialize(DynamicData settings, IUnityContainer container)
		{
			_work = true;
			// The thread starts before the subscription exists, but it blocks on the event until
			// the first message is queued.
			_componentThread.Start();
            _templateProvider = container.Resolve<INativeTemplateProvider>();
            var bus = container.Resolve<IBusManager>();
            _treeClient = bus.CreateTreeClient("TemplateUpdater");
            _treeClient.NodesChanged += OnNodesChanged;
            // Only template content is subscribed, so NodesChanged carries template changes only.
            _treeClient.SubscribeAll(ENodeContent.NodeTemplate | ENodeContent.FbTemplate | ENodeContent.PresTemplate);
		}

        public string Name => "TemplateUpdater";

        public int? InitializePriority => null;

        public async void OnInitializeFinished(IUnityContainer container)
		{
            // The whole body is wrapped because an async void method has no task through which a
            // caller could observe an exception.
            try
            {
                _logger.DebugFormat("Грузим все шаблоны");
                var response = await _treeClient.RequestEntities(new AllFbTmpl(), new AllPresTmpl(), new AllNodeTmpl()).ConfigureAwait(false);
                // Tree templates and native templates from the provider are merged and marked as
                // edits, so at startup every template is reapplied as if just changed.
                var nodes = response.GetNodes().Concat(_templateProvider.GetAllTemplates())  
                .Select(t => new NodeChange(t, EChangeType.Edit)).ToArray();
                _logger.DebugFormat("Загрузка всех шаблонов завершена");
                lock (_queue)
                {
                    // Guid.Empty stands as the user id for this startup batch and is passed
                    // through to SendChangeRequest.
                    _queue.Enqueue(new NodesChangedArgs(nodes, Guid.Empty));
                }
                _eventWaiter.Set(); 
            }
            catch (Exception ex)
            {
                _logger.Error("error in OnInitializeFinished", ex);
            }
            
		}

        /// <summary>
        /// Runs on the bus client's thread; it only queues the message and wakes the worker so the
        /// handler returns at once.
        /// </summary>
        private void OnNodesChanged(object sender, NodesChangedArgs e)
        {
            lock (_queue)
            { 
                _queue.Enqueue(e);
            }
            _eventWaiter.Set();
        }

		private void Main()
		{
			_logger.Info("Поток обработки сообщений стартовал");
			while (_work)
			{
				// Blocks only while the event is reset; after a message is handled the event stays
				// set, so the loop keeps dequeuing until it finds the queue empty.
				_eventWaiter.WaitOne();
				NodesChangedArgs message = null;
				lock (_queue)
				{
					if (_queue.Any())
					{
						message = _queue.Dequeue();
					}
					else
					{
						_eventWaiter.Reset();
					}
				}
				if (message != null)
				{
					try
					{
						// Exceptions are logged and swallowed so that one bad message does not end
						// the worker thread.
						HandleMessage(message);
					}
					catch (Exception ex)
					{
						_logger.Error("error in HandleMessage", ex);
					}
					continue;
				}
				// The Reset is done under the queue lock, so a message enqueued afterwards is
				// always followed by its own Set.
			}
		}

		private void HandleMessage(NodesChangedArgs message)
		{
			// Only template nodes with change type Edit are kept; other change types and
			// non-template nodes are dropped.
			var changedTemplates = message.Data
                    .Where(d => d.Node.IsTemplate && d.NodeChangeType == EChangeType.Edit)
			        .Select(d => d.Node)
					.OfType<ITemplate>()
					.ToList();
			// Ordering matters because ApplyTemplates drops later templates already covered by
			// earlier ones.
			changedTemplates.Sort(SortTemplates);
			ApplyTemplates(changedTemplates, message.UserId);
		}

		/// <summary>
		/// Processes templates in list order, gathers operations from all of them and sends one
		/// request at the end; a failure on one template is logged and the rest still run.
		/// </summary>
		private void ApplyTemplates(List<ITemplate> changedTemplates, Guid userId)
		{
			if (changedTemplates == null)
			{
				return;
			}
			var operations = new List<NodeDomainOperation>();
			for (int i = 0; i < changedTemplates.Count; i++)
			{
				ITemplate template = changedTemplates[i];
				try
				{
                    var req = new List<TreeRequestItemBase>();
					

					// The requests depend on the template kind: node templates fetch node
					// templates and full nodes built from them, Fb templates fetch node and Fb
					// templates using them, Pres templates fetch node templates only.
					if (template.IsNodeTemplate)
					{
                        req.Add(new NodeTmplByTmpl(template.Id));
                        req.Add(new NodeByTmpl(ENodeContent.FullNode, template.Id));
					}
					else if (template.IsFbTemplate)
					{
                        req.Add(new NodeTmplByFbTmpl(template.Id));
					    req.Add(new FbTmplByFbTmpl(template.Id));
					}
					else if (template.IsPresTemplate)
					{
                        req.Add(new NodeTmplByPresTmpl(template.Id));
				    }
					// Blocks the worker thread until the tree answers.
					var response = _treeClient.RequestEntities(req).Result;
					if (response.IsEmpty)
					{
						continue;
					}
					List<ChangeDescription> operationList = null;
					if (template is NodeTemplate nodeTemplate)
					{
						operationList = UpdateItems(nodeTemplate, response.GetNodes());
					}
					else if (template is FbTemplate fbTemplate)
					{
						operationList = UpdateItems(fbTemplate, response.GetNodes(), _templateProvider);
					}
					else if (template is PresentationTemplate presTemplate)
					{
						operationList = UpdateItems(presTemplate, response.GetNodes());
					}
					if (operationList == null)
					{
						continue;
					}
					// Templates already updated as dependent nodes of this one are removed from
					// later positions, so they are not reapplied later in this pass.
					RemoveBelowIndex(changedTemplates, operationList.Select(u => u.Node), i);
					operations.AddRange(operationList.Select(u => new NodeDomainOperation(u.Operations, u.Node.Id)));
				}
				catch (Exception ex)
				{
					_logger.Error("Ошибка при обновлении шаблона " + template.DisplayName, ex);
				}
			}
			if (operations.Any())
			{
                // Operations are grouped by node id and merged, so a node touched by several
                // templates gets one NodeDomainOperation; for example two entries for node N with
                // 2 and 3 operations become one entry with 5.
                var nodes = operations
							.GroupBy(a => a.NodeId)
							.ToDictionary(a => a.Key, a => a.SelectMany(g => g.Operations).ToList())
                    .Select(g => new NodeDomainOperation(g.Value, g.Key)).ToArray();
                _treeClient.SendChangeRequest(nodes, userId);
			}
		}

		/// <summary>
		/// Node template hierarchies yield instance updates charged to the template itself; other
		/// hierarchies yield per-node updates matched back to a node by id.
		/// </summary>
		private static List<ChangeDescription> UpdateItems(NodeTemplate template, IEnumerable<Node> tmplNodes)
		{
			var operations = new List<ChangeDescription>();
			foreach (var tmplNode in CreateHierarchies(tmplNodes))
			{
				if (tmplNode.Data is NodeTemplate t)
				{
					operations.AddRange(
                        MinoVel.Core.TemplateTools.TemplateUpdater.UpdateNodeInstances(template, t).Select(c =>
                            new ChangeDescription { Node = tmplNode.Data, Operations = c.Value}));
				}
				else
				{
					var updated = MinoVel.Core.TemplateTools.TemplateUpdater.UpdateNodes(template, tmplNode);
					if (updated != null)
					{
						operations.AddRange(updated.Select(c =>
						{
							// The target node is the first Node among the operations' domain
							// entities, else the node in the hierarchy whose id equals the
							// dictionary key; entries with neither are dropped.
							var reqNode = c.Value
								.Select(d => d.DomainEntity)
								.OfType<Node>()
								.FirstOrDefault() ?? tmplNode.GetCollectionData().FirstOrDefault(d => d.Id == c.Key);
							if (reqNode == null)
							{
								return null;
							}
							return new ChangeDescription{ Node = reqNode, Operations = c.Value };
						}).WhereNotNull()); 
					}
				}
			}
			return operations;
		}

		private static IEnumerable<NodeHierarchy> CreateHierarchies(IEnumerable<Node> nodes)
		{
			var nodeList = nodes.ToList();
			// Only templates and nodes whose OriginalTemplateId equals their TemplateId start a
			// hierarchy; templates stand alone, while other nodes are built against the full
			// fetched list.
			return nodeList.Where(n => n.IsTemplate || n.OriginalTemplateId == n.TemplateId).Select(node =>
				node.IsTemplate ? new NodeHierarchy(node) : NodeHierarchy.CreateHierarchy(nodeList, node)).ToList();
		}

		/// <summary>
		/// Node templates get task updates that use the native template provider, Fb templates get
		/// Fb instance updates, and other node types are ignored.
		/// </summary>
		private static List<ChangeDescription> UpdateItems(FbTemplate template, IEnumerable<Node> tmplNodes, INativeTemplateProvider templateProvider)
		{
			var operations = new List<ChangeDescription>();
			foreach (var tmplNode in tmplNodes)
			{
				if (tmplNode is NodeTemplate)
				{
					operations.AddRange(
                        MinoVel.Core.TemplateTools.TemplateUpdater.UpdateTasks(template, (NodeTemplate)tmplNode, tmplNode.Id, templateProvider)
                            .Select(c => new ChangeDescription { Node = tmplNode, Operations = c.Value }));
				}
				else if (tmplNode is FbTemplate fbTmpl)
				{
					operations.AddRange(
                        MinoVel.Core.TemplateTools.TemplateUpdater.UpdateFbInstance(template, fbTmpl, tmplNode.Id)
                            .Select(c => new ChangeDescription { Node = tmplNode, Operations = c.Value }));
				}
			}
			return operations;
		}

		/// <summary>
		/// Only node templates among the fetched nodes get presentation updates.
		/// </summary>
		private static List<ChangeDescription> UpdateItems(PresentationTemplate template, IEnumerable<Node> tmplNodes)
		{
			var operations = new List<ChangeDescription>();
			foreach (var tmplNode in tmplNodes)
			{
				if (tmplNode is NodeTemplate nodeTemplate)
				{
					operations.AddRange(
                        MinoVel.Core.TemplateTools.TemplateUpdater.UpdatePresentations(template, (NodeTemplate)tmplNode, tmplNode.Id)
                            .Select(c => new ChangeDescription				{
                            Node = tmplNode, Operations = c.Value }));
                }
			}
			return operations;
		}

        /// <summary>
        /// Sort order: native Fb, native Pres, other native, Fb, Pres, then node templates, where a
        /// node template holding an instance whose OriginalTemplateId is the other template's id
        /// comes first; for example native Fb against a non-native node template gives -1.
        /// </summary>
        private static int SortTemplates(ITemplate change1, ITemplate change2)
        {
            if (change1.NativeTemplate)
            {
                if (change1.IsFbTemplate)
                {
                    if (change2.NativeTemplate)
                    {
                        if (change2.IsFbTemplate)
                        {
                            return 0;
                        }
                    }
                    return -1;
                }
            }
            if (change2.NativeTemplate && change2.IsFbTemplate)
            {
                return 1;
            }
            if (change1.NativeTemplate)
            {
                if (change1.IsPresTemplate)
                {
                    if (change2.NativeTemplate)
                    {
                        if (change2.IsPresTemplate)
                        {
                            return 0;
                        }
                    }
                    return -1;
                }
            }
            if (change2.NativeTemplate && change2.IsPresTemplate)
            {
                return 1;
            }
            if (change1.NativeTemplate)
            {
                if (change2.NativeTemplate)
                {
                    return 0;
                }
                return -1;
            }
            if (change2.NativeTemplate)
            {
                return 1;
            }

            if (change1.IsFbTemplate)
            {
                if (change2.IsFbTemplate)
                {
                    return 0;
                }
                return -1;
            }
            if (change2.IsFbTemplate)
            {
                return 1;
            }

            if (change1.IsPresTemplate)
            {
                if (change2.IsPresTemplate)
                {
                    return 0;
                }
                return -1;
            }
            if (change2.IsPresTemplate)
            {
                return 1;
            }
            var template1 = change1 as NodeTemplate;
            if (template1 != null && template1.GetCollection().OfType<NodeTemplateInstance>().Any(t => t.OriginalTemplateId == change2.Id))
            {
                return -1;
            }
            NodeTemplate template2 = change2 as NodeTemplate;
            if (template2 != null && template2.GetCollection().OfType<NodeTemplateInstance>().Any(t => t.OriginalTemplateId == change1.Id))
            {
                return 1;
            }
            return 0;
        }

		/// <summary>
		/// Only positions after index are removed, so the caller's loop index stays valid; nodes
		/// that are not ITemplate or not in the list give IndexOf -1 and are skipped.
		/// </summary>
		private static void RemoveBelowIndex(List<ITemplate> source, IEnumerable<Node> toRemove, int index)
		{
			foreach (var node in toRemove)
			{
				var position = source.IndexOf(node as ITemplate);
				if (position > index)
				{
					source.RemoveAt(position);
				}
			}
        }

        public void Dispose()
        {
            // Unsubscribes before disposing the client so no new messages are queued.
            _treeClient.NodesChanged -= OnNodesChanged;
            _treeClient.Dispose();
            _work = false;
            // Wakes the worker so it sees the cleared flag; it may still handle a queued message
            // before exiting.
            _eventWaiter.Set();
        }
    }
}
