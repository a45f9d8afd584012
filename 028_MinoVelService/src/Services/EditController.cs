/*
 * Edit endpoints over a node tree. Read actions check the caller's access keys against WebCache,
 * fetch full entities from the tree service through WebService.TreeClient and build view models
 * from them. Write actions either get domain operations from a helper or build one from a freshly
 * fetched node, then pass them to SendChangeRequest with the user's id. Every permission check
 * reads the flags that a preceding WebCache.FindNode or FindTemplateRoot call wrote to its out
 * parameter, so the lookup must come first. Template lookups often try NativeTemplateProvider
 * first and fall back to a tree-service request.
 */
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Authorization;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels;
using MinoVel.Service.Models.ViewModels.Edit;
using MinoVel.Service.Tools;
using MinoVel.Service.Tools.Save;
using Microsoft.AspNet.SignalR.Hubs;
using Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using EditModel = MinoVel.Service.Models.ViewModels.Edit.FullNodeEditModel;

namespace MinoVel.Service.Services
{
	/// <summary>
	/// Every action here carries AuthorizeWebApi, and each action that needs the caller gets it
	/// through GetCurrentUser.
	/// </summary>
	public class EditController : BaseController
	{
		/// <summary>
		/// Shared by all actions; errors are logged through it, and most read actions also log how
		/// long they took at debug level.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger("EditController");

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> SaveNode(NodeEditResult model)
		{
			var user = GetCurrentUser();
			EditResult result;
			try
			{
				// Any exception from the helper is logged and answered as a 500 that carries the
				// exception, so nothing is sent to the tree.
				result = await SaveHelper.GetChanges(model, user, WebService.TreeClient, WebCache, NativeTemplateProvider);
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при сохранении объектов", ex);
				return InternalServerError(ex);
			}
			// DomainOperations is checked for null before sending, and a null list returns an
			// empty set of ids.
			if (result.DomainOperations == null)
				return Ok(new { Ids = Enumerable.Empty<Guid>() });
			// All operations go out in one request, empty ones included. The response lists only
			// nodes that had operations: three NodeDomainOperations of which one is empty yield
			// two ids.
			WebService.TreeClient.SendChangeRequest(result.DomainOperations.ToArray(), user.Id);
			return Ok(new { Ids = result.DomainOperations.Where(ndo => ndo.Operations.Any()).Select(ndo => ndo.NodeId) });
		}

		[AuthorizeWebApi]
		public async Task<object> SaveSimpleNode(SimpleNodeEditResult model)
		{
			// Wraps the model in a one-element array so single and batch saves share one path and
			// one response shape.
			return await SaveSimpleNodes(new[] { model });
		}

		[AuthorizeWebApi]
		public async Task<object> SaveSimpleNodes(IEnumerable<SimpleNodeEditResult> models)
		{
			var user = GetCurrentUser();
			EditResult result;
			try
			{
				// Unlike SaveNode, a failure here is returned as a plain object holding the
				// message, not as an error status.
				result = await SimpleNodeHelper.GetChanges(models, WebService.TreeClient, WebCache, user);
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при сохранении объектов", ex);
				return new { Error = ex.Message };
			}
			// Structural operations go to the tree client and property values go to the data
			// client; either may be null and is then skipped.
			if (result.DomainOperations != null)
				WebService.TreeClient.SendChangeRequest(result.DomainOperations.ToArray(), user.Id);
			if (result.Values != null) WebService.DataClient.SendPropertyChangedRequest(result.Values);

			// An empty object signals success; the caller gets no ids back.
			return new object();
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> GetEditModel(Guid nodeId, CancellationToken cancellationToken)
		{
			var user = GetCurrentUser();

			var sw = Stopwatch.StartNew();
			try
			{
				EPermissionType allowedObjPermission;
				// The permission comes from the template root found for the node. Edit is
				// required, and a root without OriginalTemplateId is refused, since that id
				// selects the template.
				var cacheObj = WebCache.FindTemplateRoot(nodeId, user.AccessKeys, out allowedObjPermission);
				if (cacheObj == null) return NotFound();
				if (!allowedObjPermission.HasFlag(EPermissionType.Edit)) return StatusCode(HttpStatusCode.Forbidden);
				if (!cacheObj.OriginalTemplateId.HasValue) return StatusCode(HttpStatusCode.Forbidden);

				EPermissionType allowedTmplPermission;
				// The outcome of this cache lookup decides the fetch path below: a template not
				// found under the user's keys is taken from NativeTemplateProvider instead.
				var templateObj = WebCache.FindNode(cacheObj.OriginalTemplateId.Value, user.AccessKeys, out allowedTmplPermission);

				Node rootItem = null;
				NodeTemplate rootTemplate = null;
				List<Node> etnts = null;
				if (templateObj == null)
				{
					// Only the branch under the root's HierarchyPath is fetched, with map, values,
					// functional blocks, presentations and security.
					var response = await WebService.TreeClient.RequestEntities(cancellationToken,
						new NodeBranch(cacheObj.HierarchyPath, ENodeContent.Map | ENodeContent.Values | ENodeContent.FunctionalBlock | ENodeContent.Presentations | ENodeContent.Security));

					etnts = response.Items.SelectMany(i => i.Result).OfType<Node>().ToList();
					rootItem = etnts.FirstOrDefault(r => r.Id == cacheObj.Id);
					// First throws when no native template matches; the exception ends in the
					// catch below.
					rootTemplate = NativeTemplateProvider.GetObjectTemplates().First(t => t.Id == cacheObj.OriginalTemplateId.Value);
					// Overwrites what FindNode wrote to the out parameter, so a native template is
					// always passed with Read.
					allowedTmplPermission = EPermissionType.Read;
				}
				else
				{
					// Template and branch come in one request, and the template is then picked out
					// of the same node list.
					var response = await WebService.TreeClient.RequestEntities(cancellationToken,
						new NodeTmplRqst(cacheObj.OriginalTemplateId.Value),
						new NodeBranch(cacheObj.HierarchyPath, ENodeContent.Map | ENodeContent.Values | ENodeContent.FunctionalBlock | ENodeContent.Presentations | ENodeContent.Security));

					etnts = response.Items.SelectMany(i => i.Result).OfType<Node>().ToList();
					rootItem = etnts.FirstOrDefault(r => r.Id == cacheObj.Id);
					rootTemplate = etnts.OfType<NodeTemplate>().FirstOrDefault();
				}

				// A root missing from the branch, or no template, gives 404.
				if (rootItem == null || rootTemplate == null)
					return NotFound();

				// The branch is pruned before the final hierarchy is built. The root stays, and so
				// does any node whose OriginalTemplateId is set and differs from its TemplateId.
				// Any other node is dropped together with its whole subtree, because
				// EnumerateChildren is switched off for it.
				var hierarchy = NodeHierarchy.CreateHierarchy(
					HierarchyHelper.GetCollectionWrapper(NodeHierarchy.CreateHierarchy(etnts, rootItem.Id))
					.Where(w =>
					{
						if (w.Source.Data.Id == rootItem.Id)
							return true;
						if (w.Source.Data.OriginalTemplateId.HasValue && w.Source.Data.OriginalTemplateId != w.Source.Data.TemplateId)
							return true;
						w.EnumerateChildren = false;
						return false;
					}).Select(w => w.Source.Data).ToArray(),
					rootItem.Id);

				// Maps the id of every native template to its display name and is passed to
				// CreateModels.
				var allTemplates = NativeTemplateProvider.GetAllTemplates().ToDictionary(t => t.Id, t => t.DisplayName);

				var result = EditModel.CreateModels(hierarchy, rootTemplate, allowedObjPermission, allowedTmplPermission, allTemplates, WebCache, SecurityProvider, NativeTemplateProvider);

				return Ok(result);
			}
			catch (Exception ex)
			{
				Logger.Error("Не удалось создать модель для редактирования для id=" + nodeId, ex);
			}
			finally
			{
				// Runs on every path; for example 1234 ms is logged as 1.23 s.
				Logger.DebugFormat("Модель для редактирования собрана, время: {0:0.00} с", sw.ElapsedMilliseconds / 1000.0);
			}
			// Reached only after a logged exception, since every path in the try returns.
			return null;
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> GetSimpleEditModel(Guid nodeId, CancellationToken cancellationToken)
		{
			var user = GetCurrentUser();

			var sw = Stopwatch.StartNew();
			try
			{
				EPermissionType allowedObjPermission;
				// Checks the node itself rather than its template root, and needs Edit.
				var cacheObj = WebCache.FindNode(nodeId, user.AccessKeys, out allowedObjPermission);
				if (cacheObj == null) return NotFound();
				if (!allowedObjPermission.HasFlag(EPermissionType.Edit)) return StatusCode(HttpStatusCode.Forbidden);

				// Fetches only this node with map, values and security, with no branch or
				// template.
				var response = await WebService.TreeClient.RequestEntities(cancellationToken, new NodesById(ENodeContent.Map | ENodeContent.Values | ENodeContent.Security, nodeId));

				var rootItem = response.Items.SelectMany(i => i.Result).OfType<Node>().ToList().FirstOrDefault(r => r.Id == cacheObj.Id);

				if (rootItem == null)
					return NotFound();

				var result = FullSimpleNodeEditModel.Create(rootItem, WebCache, SecurityProvider);

				return Ok(result);
			}
			catch (Exception ex)
			{
				Logger.Error("Не удалось создать модель для редактирования для id=" + nodeId, ex);
			}
			finally
			{
				Logger.DebugFormat("Модель для редактирования собрана, время: {0:0.00} с", sw.ElapsedMilliseconds / 1000.0);
			}
			// Reached only after a logged exception.
			return null;
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> GetAccessList(IEnumerable<Guid> nodeIds, CancellationToken cancellationToken)
		{
			var user = GetCurrentUser();

			var sw = Stopwatch.StartNew();
			var result = new Dictionary<string, IEnumerable<FullAccessControlModel>>();
			// Security content for all ids comes in one request before any permission check, and
			// each returned node is then checked on its own.
			var response = await WebService.TreeClient.RequestEntities(cancellationToken,
				new NodesById(ENodeContent.Security, nodeIds));

			var etnts = response.Items.SelectMany(i => i.Result).OfType<Node>().ToList();
			foreach (var etn in etnts)
			{
				try
				{
					EPermissionType allowedPermission;
					var cacheObj = WebCache.FindNode(etn.Id, user.AccessKeys, out allowedPermission);
					// Nodes missing from the cache or lacking Edit are skipped without notice, and
					// a failure on one node is logged without stopping the rest, so the map can
					// hold fewer entries than the ids asked for.
					if (cacheObj == null) continue;
					if (!allowedPermission.HasFlag(EPermissionType.Edit)) continue;
					// Keyed by the string form of the node id.
					result.AddOrUpdate(etn.Id.ToString(), FullAccessControlModel.CreateForNode(etn, WebCache, SecurityProvider));
				}
				catch (Exception ex)
				{
					Logger.Error("Не удалось создать acl-модель для id=" + etn.Id, ex);
				}
			}
			Logger.DebugFormat("Acl-модель собрана, время: {0:0.00} с", sw.ElapsedMilliseconds / 1000.0);
			return Ok(result);
		}

		[AuthorizeWebApi]
		public IHttpActionResult GetFullAcl(Guid nodeId)
		{
			var user = GetCurrentUser();
			EPermissionType permission;
			var cacheObj = WebCache.FindNode(nodeId, user.AccessKeys, out permission);
			if (cacheObj == null) return NotFound();

			// Describes only the caller: their own user id, filled from the single permission that
			// FindNode computed for their keys.
			var result = new FullAccessControlModel(user.Id);
			result.Allow.Init(permission, null);
			return Json(result);
		}

		[HttpPost]
		[AuthorizeWebApi]
		public async Task<IHttpActionResult> ChangeNodeParent(ChangeNodeParentArgs args)
		{
			try
			{
				// A null body gives 400 here, whereas CopyNode throws and ends in 500.
				if (args == null)
					return BadRequest();
				var user = GetCurrentUser();

				// FindBranch takes no access keys; rights are checked on the branch's data next.
				var cacheObj = WebCache.FindBranch(args.NodeId);
				if (cacheObj == null) return NotFound();

				var nodeCache = cacheObj.Data;
				// Moving needs Edit on the node; a node without a parent and a template instance
				// are refused.
				if (!nodeCache.IsAllowed(EPermissionType.Edit, user.AccessKeys) || nodeCache.ParentId == null || nodeCache.TemplateInstance)
					return StatusCode(HttpStatusCode.Forbidden);

				EPermissionType parentPermission;
				// Detaching needs DeleteChild on the current parent, and attaching needs AddChild
				// on the new one.
				if (WebCache.FindNode(nodeCache.ParentId.Value, user.AccessKeys, out parentPermission) == null || !parentPermission.HasFlag(EPermissionType.DeleteChild))
					return StatusCode(HttpStatusCode.Forbidden);

				EPermissionType permission;
				var newParent = WebCache.FindNode(args.ParentId, user.AccessKeys, out permission);
				if (newParent == null || !permission.HasFlag(EPermissionType.AddChild))
					return StatusCode(HttpStatusCode.Forbidden);

				// Refuses a target found anywhere in the branch being moved, which keeps a node
				// from being placed under its own subtree.
				if (HierarchyHelper.GetCollection(cacheObj).Any(n => n.Data.Id == newParent.Id))
					return StatusCode(HttpStatusCode.Forbidden);

				// The cached data is not what gets sent: a fresh copy is fetched, and only its
				// ParentId is changed before the change-parent operation is built.
				var response = await WebService.TreeClient.RequestEntities(
					new NodesById(ENodeContent.Map | ENodeContent.Values | ENodeContent.Security, nodeCache.Id));
				var item = response.GetNodes().FirstOrDefault();
				if (item == null) return NotFound();
				item.ParentId = args.ParentId;
				WebService.TreeClient.SendChangeRequest(
					new NodeDomainOperation(DomainOperation.CreateForChangeParent(item), item.Id), user.Id);
				return Ok();
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при перемещении ветки дерева", ex);
			}
			// Reached only after a logged exception.
			return InternalServerError();
		}

		[HttpPost]
		[AuthorizeWebApi]
		public async Task<IHttpActionResult> CopyNode(ChangeNodeParentArgs args)
		{
			try
			{
				// Throws so that a null body is logged and answered with 500.
				if (args == null)
					throw new ArgumentException();
				var user = GetCurrentUser();
				EPermissionType permission;
				var cacheObj = WebCache.FindNode(args.NodeId, user.AccessKeys, out permission);
				if (cacheObj == null) return NotFound();
				// Copying needs only Read on the source, plus AddChild on the target parent.
				if (!permission.HasFlag(EPermissionType.Read)) return StatusCode(HttpStatusCode.Forbidden);
				
				if (WebCache.FindNode(args.ParentId, user.AccessKeys, out permission) == null || !permission.HasFlag(EPermissionType.AddChild))
					return StatusCode(HttpStatusCode.Forbidden);

				// The whole branch is fetched with map, functional blocks, presentations and
				// security, but without Values content.
				var response = await WebService.TreeClient.RequestEntities(
					new NodeBranch(cacheObj.HierarchyPath, ENodeContent.Map | ENodeContent.FunctionalBlock | ENodeContent.Presentations | ENodeContent.Security));

				var nodes = response.GetNodes();

				var collection = NodeHierarchy.CreateHierarchy(nodes, cacheObj.Id);
				if (collection == null) return NotFound();

				// Only the cloned root gets the suffix on its display name; its descendants keep
				// their names.
				var clone = collection.Copy(args.ParentId);
				clone.Data.DisplayName = clone.Data.DisplayName + " копия";
				// Each node of the cloned collection becomes its own add operation, and all of
				// them are sent in one request.
				WebService.TreeClient.SendChangeRequest(HierarchyHelper.GetCollectionData(clone).Select(d => new NodeDomainOperation(DomainOperation.ParseAdd(d), d.Id)).ToArray(), user.Id);
				return Ok();
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при перемещении ветки дерева", ex);
			}
			return InternalServerError();
		}

		[HttpGet]
		[HttpPost]
		[AuthorizeWebApi]
		public async Task<IHttpActionResult> RemoveNode(Guid nodeId)
		{
			var user = GetCurrentUser();
			EPermissionType permission;
			var cacheObj = WebCache.FindNode(nodeId, user.AccessKeys, out permission);
			if (cacheObj == null) return NotFound();
			if (!permission.HasFlag(EPermissionType.Delete)) return StatusCode(HttpStatusCode.Forbidden);

			// A node without a parent, or one whose parent is not visible under the user's keys,
			// gets 500, not 403.
			if (!cacheObj.ParentId.HasValue) return InternalServerError();
			
			// The out variable is reused, so from here on permission holds the parent's rights.
			if (WebCache.FindNode(cacheObj.ParentId.Value, user.AccessKeys, out permission) == null)
				return InternalServerError();
			if (!permission.HasFlag(EPermissionType.DeleteChild))
				return StatusCode(HttpStatusCode.Forbidden);
			// Only map content is fetched, which is what the delete operation is built from.
			var response = await WebService.TreeClient.RequestEntities(new NodesById(ENodeContent.Map, nodeId));

			var node = response.GetNodes().FirstOrDefault();
			if (node == null)
				return NotFound();

			WebService.TreeClient.SendChangeRequest(new NodeDomainOperation(DomainOperation.CreateForDelete(node), node.Id), user.Id);
			return Ok();
		}

		[HttpGet]
		[HttpPost]
		[AuthorizeWebApi]
		public async Task<IHttpActionResult> RenameNode(Guid nodeId, string name)
		{
			var user = GetCurrentUser();
			EPermissionType permission;
			var cacheObj = WebCache.FindNode(nodeId, user.AccessKeys, out permission);
			if (cacheObj == null) return NotFound();
			if (!permission.HasFlag(EPermissionType.Edit)) return StatusCode(HttpStatusCode.Forbidden);

			var response = await WebService.TreeClient.RequestEntities(new NodesById(ENodeContent.Map, nodeId));

			var node = response.GetNodes().FirstOrDefault();

			if (node == null)
				return NotFound();

			// The name is applied as passed; only DisplayName is changed before the edit operation
			// is sent.
			node.DisplayName = name;
			WebService.TreeClient.SendChangeRequest(new NodeDomainOperation(DomainOperation.CreateForEdit(node), node.Id), user.Id);
			return Ok();
		}

		[AuthorizeWebApi]
		[HttpGet]
		public IEnumerable<Node> GetTemplatesForTag(string tag)
		{
			return null;
		}

		[AuthorizeWebApi]
		[HttpGet]
		public async Task<IHttpActionResult> GetTaskTemplates(CancellationToken cancellationToken)
		{
			var response = await WebService.TreeClient.RequestEntities(cancellationToken, new AllFbTmpl());

			var list = new List<FbTemplate>();
			// Tree-service templates come first, then native ones. ToDictionary throws on a
			// repeated id, so the two sources must not share ids.
			list.AddRange(response.GetNodes().OfType<FbTemplate>());
			list.AddRange(NativeTemplateProvider.GetFbTemplates());

			var allTemplates = list.ToDictionary(t => t.Id);

			// Each template is modelled with the full id map available.
			return Json(list.Select(t => FullFbEditModel.Create(t, allTemplates)));
		}

		[AuthorizeWebApi]
		[HttpGet]
		public async Task<IHttpActionResult> GetPresTemplates(CancellationToken cancellationToken)
		{
			var response = await WebService.TreeClient.RequestEntities(cancellationToken, new AllPresTmpl());

			// Only templates returned by the tree service are listed here; native presentation
			// templates are not added.
			var list = response.GetNodes().OfType<PresentationTemplate>()
				.Select(FullPresEditModel.CreateForTemplate).ToList();
			return Json(list);
		}

		[AuthorizeWebApi]
		[HttpGet]
		public async Task<IHttpActionResult> GetNodeTemplates(Guid parentId, CancellationToken cancellationToken)
		{
			var cacheObj = WebCache.FindBranch(parentId);
			if (cacheObj == null) return NotFound();

			// Tags depend on the parent: a $ChannelFolder parent asks for $Channel, and a $Object
			// or $ObjectFolder parent asks for $Object. Both can apply.
			var tags = new List<string>();
			if (cacheObj.Data.HasTag("$ChannelFolder"))
				tags.Add("$Channel");
			if (cacheObj.Data.HasTag("$Object") || cacheObj.Data.HasTag("$ObjectFolder"))
				tags.Add("$Object");

			var response = await WebService.TreeClient.RequestEntities(cancellationToken, new AllNodeTmpl());
			var templates = response.GetNodes().OfType<NodeTemplate>();
			var allTags = tags.ToArray();
			// A template is kept only if HasAllTemplatedTag accepts it for the collected tags,
			// which may be an empty array.
			var list = templates.Where(t => EntityHelper.HasAllTemplatedTag(t, allTags)).Select(ShortTemplateModel.Create).ToList();

			return Json(list);
		}

		[AuthorizeWebApi]
		[HttpGet]
		public async Task<IHttpActionResult> CreateNodeByTemplate(Guid templateId, CancellationToken cancellationToken, bool inner = false)
		{
			NodeTemplate template = null;
			// Native object templates are tried before the tree service is asked.
			template = NativeTemplateProvider.GetObjectTemplates().FirstOrDefault(n => n.Id == templateId);

			// Counts the data in the branch under the $ObjectFolder node and answers with a
			// warning once the count reaches ten.
			if (HierarchyHelper.GetCollectionData(WebCache.FindBranch(WebCache.FindNode("$ObjectFolder").Id)).Count() >= 10)
				return Json(new WarningResult("Нельзя создавать больше десяти объектов в демо-режиме"));

			if (template == null)
			{
				var response = await WebService.TreeClient.RequestEntities(cancellationToken, new NodeTmplRqst(templateId));

				template = response.GetNodes().OfType<NodeTemplate>().FirstOrDefault();
			}
			// Builds nodes from the template; nothing is sent to the tree in this action.
			var hierarchy = TemplateUpdater.CreateNodes(template);

			var allTemplates = NativeTemplateProvider.GetAllTemplates().ToDictionary(t => t.Id, t => t.DisplayName);
			var user = GetCurrentUser();
			EPermissionType permission;
			// Only the out permission is used: the caller's rights on the template id. The object
			// permission is passed as 0.
			WebCache.FindNode(templateId, user.AccessKeys, out permission);
			var result = FullNodeEditModel.CreateModels(hierarchy, template, 0, permission, allTemplates, WebCache, SecurityProvider, NativeTemplateProvider, inner);
			return Json(result);
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> GetTaskEditModel(Guid taskTmplId, CancellationToken cancellationToken)
		{
			var user = GetCurrentUser();
			var sw = Stopwatch.StartNew();
			try
			{
				// A native functional-block template is used as it is, with no cache or permission
				// check. Any other template needs Edit and must be flagged IsFbTemplate.
				var nativeTemplates = NativeTemplateProvider.GetFbTemplates().ToDictionary(t => t.Id);

				FbTemplate rootTemplate = null;
				if (nativeTemplates.ContainsKey(taskTmplId))
				{
					rootTemplate = nativeTemplates[taskTmplId];
				}
				else
				{
				EPermissionType allowedTmplPermission;
				var templateObj = WebCache.FindNode(taskTmplId, user.AccessKeys, out allowedTmplPermission);
				if (templateObj == null) return NotFound();
				if (!allowedTmplPermission.HasFlag(EPermissionType.Edit)) return StatusCode(HttpStatusCode.Forbidden);
				if (!templateObj.IsFbTemplate) return BadRequest();

					var response = await WebService.TreeClient.RequestEntities(cancellationToken, new FbTmplRqst(templateObj.Id));

					rootTemplate = response.Items.SelectMany(i => i.Result).OfType<FbTemplate>().FirstOrDefault();

					if (rootTemplate == null)
						return NotFound();
				}

				// Names start from the native templates. Inner-block template ids that are not yet
				// named are looked up in the cache, and ids the cache lacks stay unnamed.
				var fbNames = nativeTemplates.Select(s => new KeyValuePair<Guid, string>(s.Key, s.Value.DisplayName)).ToDictionary(s => s.Key, s => s.Value);
				// A null InnerBlocks counts as empty. The filter runs lazily while the loop adds
				// names, so an id repeated in InnerBlocks is added only once.
				foreach (var g in (rootTemplate.InnerBlocks ?? new List<FbTemplateInstance>()).Select(t => t.OriginalTemplateId).Where(g => !fbNames.ContainsKey(g)))
				{
					var cache = WebCache.FindNode(g);
					if (cache != null)
						fbNames.Add(g, cache.DisplayName);
				}

				var result = FullFbEditModel.Create(rootTemplate, fbNames);

				return Ok(result);
			}
			catch (Exception ex)
			{
				Logger.Error("Не удалось создать модель для редактирования для id=" + taskTmplId, ex);
			}
			finally
			{
				Logger.DebugFormat("Модель для редактирования собрана, время: {0:0.00} с",
					sw.ElapsedMilliseconds / 1000.0);
			}
			// Reached only after a logged exception.
			return null;
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> SaveFb(FbEditResult model)
		{
			var user = GetCurrentUser();
			NodeDomainOperation done;
			try
			{
				// The helper yields at most one operation; when it is null nothing is sent, but
				// the model id is still returned.
				done = await FbSHelper.GetChanges(model, user, WebService.TreeClient, WebCache, NativeTemplateProvider);
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при сохранении объектов", ex);
				return InternalServerError(ex);
			}
			if (done != null)
				WebService.TreeClient.SendChangeRequest(done, user.Id);
			return Ok(new { Id = model.Id });
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> GetPresEditModel(Guid presTmplId, CancellationToken cancellationToken)
		{
			var user = GetCurrentUser();

			var sw = Stopwatch.StartNew();
			try
			{
				// Native templates are narrowed to presentation ones, and a native match skips the
				// cache and permission checks.
				var nativeTemplates = NativeTemplateProvider.GetAllTemplates().OfType<PresentationTemplate>().ToDictionary(t => t.Id);

				PresentationTemplate rootTemplate = null;
				if (nativeTemplates.ContainsKey(presTmplId))
				{
					rootTemplate = nativeTemplates[presTmplId];
				}
				else
				{
				EPermissionType allowedTmplPermission;
				var templateObj = WebCache.FindNode(presTmplId, user.AccessKeys, out allowedTmplPermission);
				if (templateObj == null) return NotFound();
				if (!allowedTmplPermission.HasFlag(EPermissionType.Edit)) return StatusCode(HttpStatusCode.Forbidden);
				// A cached node that is not flagged as a presentation template gives 400.
				if (!templateObj.IsPresTemplate) return BadRequest();

					var response = await WebService.TreeClient.RequestEntities(cancellationToken, new PresTmplRqst(templateObj.Id));

					rootTemplate = response.Items.SelectMany(i => i.Result).OfType<PresentationTemplate>().FirstOrDefault();

					if (rootTemplate == null)
						return NotFound();
				}

				var result = FullPresTmplEditModel.Create(rootTemplate, WebCache, SecurityProvider);

				return Ok(result);
			}
			catch (Exception ex)
			{
				Logger.Error("Не удалось создать модель для редактирования для id=" + presTmplId, ex);
			}
			finally
			{
				Logger.DebugFormat("Модель для редактирования собрана, время: {0:0.00} с", sw.ElapsedMilliseconds / 1000.0);
			}
			return null;
		}

		[AuthorizeWebApi]
		public async Task<IHttpActionResult> SavePres(PresTmplEditModelResult model)
		{
			var user = GetCurrentUser();
			NodeDomainOperation done;
			try
			{
				// As in SaveFb, a null operation sends nothing and still answers 200.
				done = await PresSHelper.GetChanges(model, user, WebService.TreeClient, WebCache, NativeTemplateProvider);
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при сохранении объектов", ex);
				return InternalServerError(ex);
			}
			if (done != null)
				WebService.TreeClient.SendChangeRequest(done, user.Id);
			return Ok();
		}
	}
}
