/*
 * Exports a node or template as a downloadable JSON file, and imports such files back as change
 * operations for the tree service. On export, the node is looked up in the web cache with the
 * user's access keys. The model is then built either from the user's allowed branch plus every
 * template it references, or from the template node alone. LoadExportTemplates fetches templates
 * in rounds and follows nested template references until no new ids appear. On import, each base64
 * payload is decoded, nodes and templates become add or replace operations, and all operations
 * from all files are sent in one change request.
 */
using log4net;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Tools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Authorization;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace MinoVel.Service.Services
{
  /// <summary>
  /// Web API controller with two entry points, Export and Import; every other member is a private
  /// helper of one of them.
  /// </summary>
  public class PortController : BaseController
  {
    private static readonly ILog Logger = LogManager.GetLogger(nameof (PortController));

    [HttpGet]
    [AuthorizeWebApi]
    public async Task<HttpResponseMessage> Export(Guid id, CancellationToken cancellationToken)
    {
      IUser currentUser = GetCurrentUser();
      EPermissionType permissions;
      // FindNode reports the user's permissions through the out parameter; a null node, meaning
      // absent or not visible to these keys, becomes 404.
      NodeCache node = WebCache.FindNode(id, currentUser.AccessKeys, out permissions);
      if (node == null)
        return Request.CreateResponse(HttpStatusCode.NotFound);
      string nodeName = node.DisplayName;
      // Read permission is required, and a cached node without presentations is refused in the
      // same way, with 403.
      if (!permissions.HasFlag(EPermissionType.Read) || node.Presentations == null)
        return Request.CreateResponse(HttpStatusCode.Forbidden);
      // Template nodes export only templates; ordinary nodes export their allowed subtree together
      // with the templates it uses.
      ExportModel model = node.IsTemplate ? await CreateModelForTmpl(cancellationToken, id, node) : await CreateModelForObj(cancellationToken, id, node, currentUser);
      // Both builders return null when the request is cancelled, and the object builder also does
      // so when no allowed branch exists, so both cases surface as 403.
      if (model == null)
        return Request.CreateResponse(HttpStatusCode.Forbidden);
      // The file body is the model serialized to JSON and encoded as UTF-8, sent as an
      // octet-stream attachment named after the node with the ".mwn" extension.
      byte[] bytes = Encoding.UTF8.GetBytes(JsonHelper.SerializeObject(model));
      HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);
      response.Content = new ByteArrayContent(bytes);
      response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
      {
        FileName = nodeName + ".mwn"
      };
      response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
      return response;
    }

    /// <summary>
    /// Collects the ids of every node in the branch the user may see, loads those nodes in full,
    /// then loads the templates they reference.
    /// </summary>
    private async Task<ExportModel> CreateModelForObj(
      CancellationToken cancellationToken,
      Guid rootId,
      NodeCache node,
      IUser user)
    {
      HierarchyItem<NodeCache> hier = WebCache.CreateAllowedBranch(node.Id, user.AccessKeys);
      ExportModel model;
      if (hier == null)
      {
        model = null;
      }
      else
      {
        TreeResponse response = await WebService.TreeClient.RequestEntities(cancellationToken, new NodesById(ENodeContent.FullNode, hier.GetCollectionData<NodeCache, HierarchyItem<NodeCache>>().Select(s => s.Id).ToList()));
        // Cancellation is checked after each awaited request, so a partially loaded branch is
        // never returned.
        if (cancellationToken.IsCancellationRequested)
        {
          model = null;
        }
        else
        {
          List<Node> nodes = response.GetNodes().ToList();
          // Template ids come from three places: the nodes' own original templates, their
          // presentations, and their tasks. Task template ids travel in the fb category.
          IEnumerable<Node> templates = await LoadExportTemplates(cancellationToken, nodes.Where(n => n.OriginalTemplateId.HasValue).Select(n => n.OriginalTemplateId.Value), nodes.Where(n => n.Presentations != null).SelectMany(n => n.Presentations).Select(p => p.OriginalTemplateId), nodes.Where(n => n.Tasks != null).SelectMany(n => n.Tasks).Select(t => t.OriginalTemplateId));
          if (cancellationToken.IsCancellationRequested)
            model = null;
          else
            model = new ExportModel()
            {
              Nodes = nodes,
              RootId = rootId,
              Templates = templates
            };
        }
      }
      return model;
    }

    /// <summary>
    /// A template node may carry several template flags; its own id is placed in each matching
    /// list. LoadExportTemplates keeps an id only in the first list it appears in, in the order
    /// object, presentation, fb. The model has no Nodes, so an import of it touches templates only.
    /// </summary>
    private async Task<ExportModel> CreateModelForTmpl(
      CancellationToken cancellationToken,
      Guid rootId,
      NodeCache node)
    {
      List<Guid> nodeTmpls;
      if (!node.IsNodeTemplate)
        nodeTmpls = new List<Guid>();
      else
        nodeTmpls = new List<Guid>()
        {
          node.Id
        };
      List<Guid> presTmpls;
      if (!node.IsPresTemplate)
        presTmpls = new List<Guid>();
      else
        presTmpls = new List<Guid>()
        {
          node.Id
        };
      List<Guid> fbTmpls;
      if (!node.IsFbTemplate)
        fbTmpls = new List<Guid>();
      else
        fbTmpls = new List<Guid>()
        {
          node.Id
        };
      IEnumerable<Node> templates = await LoadExportTemplates(cancellationToken, nodeTmpls, presTmpls, fbTmpls);
      return cancellationToken.IsCancellationRequested ? null : new ExportModel()
      {
        RootId = rootId,
        Templates = templates
      };
    }

    /// <summary>
    /// Loads templates breadth-first in rounds, and every round also queues the templates nested in
    /// what it just received. requested is used as a set (its value is always 1), so each id is
    /// asked for at most once across all rounds and categories. Example: objTmpls [A] and presTmpls
    /// [A, B] give curObj [A] and curPres [B], because A is already claimed by the object category.
    /// </summary>
    private async Task<IEnumerable<Node>> LoadExportTemplates(
      CancellationToken cancellationToken,
      IEnumerable<Guid> objTmpls,
      IEnumerable<Guid> presTmpls,
      IEnumerable<Guid> fbTmpls)
    {
      Dictionary<Guid, int> requested = new Dictionary<Guid, int>();
      List<Node> loaded = new List<Node>();
      List<Guid> curObj = new List<Guid>();
      List<Guid> curPres = new List<Guid>();
      List<Guid> curFb = new List<Guid>();
      foreach (Guid id in objTmpls)
      {
        if (!requested.ContainsKey(id))
        {
          requested.Add(id, 1);
          curObj.Add(id);
        }
      }
      foreach (Guid id in presTmpls)
      {
        if (!requested.ContainsKey(id))
        {
          requested.Add(id, 1);
          curPres.Add(id);
        }
      }
      foreach (Guid id in fbTmpls)
      {
        if (!requested.ContainsKey(id))
        {
          requested.Add(id, 1);
          curFb.Add(id);
        }
      }
      // The loop ends once a round adds no unseen ids; each id enters requested only once, so
      // reference cycles cannot loop forever.
      while (curObj.Count + curPres.Count + curFb.Count > 0)
      {
        if (cancellationToken.IsCancellationRequested)
          return null;
        // Only nodes whose id was asked for in this round are kept, whatever else the response
        // carries.
        List<Node> templates = (await WebService.TreeClient.RequestEntities(cancellationToken, new NodeTmplRqst(curObj), new PresTmplRqst(curPres), new FbTmplRqst(curFb))).GetNodes().Where(n =>
        {
          if (!curObj.Any(id => n.Id == id) && !curPres.Any(id => n.Id == id))
            return curFb.Any(id => n.Id == id);
          return true;
        }).ToList();
        // The current-round lists are emptied before GetInnerOrigIds and the loop below append the
        // next round's ids into the same lists.
        curObj.Clear();
        curPres.Clear();
        curFb.Clear();
        // Children of node templates and inner blocks of fb templates are walked recursively,
        // casting every nested item to the instance type. Their original template ids go into the
        // next round.
        GetInnerOrigIds(templates.Where(n => n.IsNodeTemplate).SelectMany(n => ((NodeTemplate) n).Children), requested, ni => ((NodeTemplateInstance) ni).Children, curObj);
        GetInnerOrigIds(templates.Where(n => n.IsFbTemplate).SelectMany(f => ((FbTemplate) f).InnerBlocks), requested, ni => ((FbTemplateInstance) ni).InnerBlocks, curFb);
        foreach (Node node in templates)
        {
          loaded.Add(node);
          if (node.IsNodeTemplate)
          {
            // Each inner template of a loaded node template may register a further object
            // template, and its task and presentation templates are queued into the fb and
            // presentation lists.
            foreach (INodeTemplate innerTmpl in ((NodeTemplate) node).GetCollection<INodeTemplate>())
            {
              if (innerTmpl is NodeTemplateInstance)
              {
                Guid originalId = ((NodeTemplateInstance) innerTmpl).OriginalTemplateId;
                if (!requested.ContainsKey(originalId))
                {
                  requested.Add(originalId, 1);
                  curObj.Add(innerTmpl.Id);
                }
              }
              if (innerTmpl.TaskTemplates != null)
                GetInnerOrigIds(innerTmpl.TaskTemplates, requested, ids: curFb);
              if (innerTmpl.PresentationTemplates != null)
                GetInnerOrigIds(innerTmpl.PresentationTemplates, requested, ids: curPres);
            }
          }
        }
      }
      return loaded;
    }

    /// <summary>
    /// Depth-first walk that records each unseen OriginalTemplateId in both control and ids. It
    /// descends through getInners only for ids seen for the first time, and only when getInners is
    /// given. ids is the caller's list when supplied, so results accumulate in place and the return
    /// value can be ignored.
    /// </summary>
    private static IEnumerable<Guid> GetInnerOrigIds(
      IEnumerable<IHasOriginalTemplateId> objs,
      IDictionary<Guid, int> control,
      Func<IHasOriginalTemplateId, IEnumerable<IHasOriginalTemplateId>> getInners = null,
      List<Guid> ids = null)
    {
      if (ids == null)
        ids = new List<Guid>();
      foreach (IHasOriginalTemplateId obj in objs)
      {
        if (!control.ContainsKey(obj.OriginalTemplateId))
        {
          control.Add(obj.OriginalTemplateId, 1);
          ids.Add(obj.OriginalTemplateId);
          if (getInners != null)
            GetInnerOrigIds(getInners(obj), control, getInners, ids);
        }
      }
      return ids;
    }

    /// <summary>
    /// Imports every base64 file in the request. Operations are only collected in the loop and sent
    /// after it, so any failing file returns 500 and nothing is sent for earlier files either.
    /// </summary>
    [AuthorizeWebApi]
    public async Task<IHttpActionResult> Import(ImportModelRequest model)
    {
      // An empty file list or an empty parent id is rejected before any work.
      if (model == null || model.Files == null || !model.Files.Any() || model.ParentId == Guid.Empty)
        return BadRequest();
      Logger.Info("Старт импорта");
      IUser user = GetCurrentUser();
      List<NodeDomainOperation> allChanges = new List<NodeDomainOperation>();
      foreach (string base64File in model.Files)
      {
        try
        {
          ExportModel exportModel = ConvertImportFile(base64File);
          Logger.Info(("Портированиe " + exportModel.GetNodeName()));
          allChanges.AddRange((await ImportModel(exportModel, model.ParentId)));
        }
        catch (Exception ex)
        {
          Logger.Error("Ошибка при портировании", ex);
          // Exceptions include decoding errors and the permission failures thrown by ImportNodes
          // and ImportTmpls.
          return InternalServerError(ex);
        }
      }
      if (allChanges.Any())
      {
        // All operations from all files go out in one call, attributed to the current user.
        WebService.TreeClient.SendChangeRequest(allChanges.ToArray(), user.Id);
        Logger.InfoFormat("Отправляем изменения на сервер, количество:{0}", allChanges.Count);
      }
      else
        Logger.InfoFormat("Изменений нет");
      return Ok();
    }

    /// <summary>
    /// Returns nothing for a null model or one with neither nodes nor templates; otherwise node
    /// operations come first, then template operations.
    /// </summary>
    private async Task<IEnumerable<NodeDomainOperation>> ImportModel(
      ExportModel exportModel,
      Guid parentId)
    {
      List<NodeDomainOperation> result = new List<NodeDomainOperation>();
      if (exportModel == null || exportModel.Nodes == null && exportModel.Templates == null)
        return result;
      IUser currentUser = GetCurrentUser();
      result.AddRange(await ImportNodes(exportModel, currentUser, parentId));
      result.AddRange(await ImportTmpls(exportModel, currentUser));
      return result;
    }

    /// <summary>
    /// Rebuilds the exported tree around RootId and asks the service which of its ids already
    /// exist. Existing nodes need Edit permission and become replace operations; missing nodes
    /// become add operations. The first permission failure throws and aborts the whole import.
    /// </summary>
    private async Task<IEnumerable<NodeDomainOperation>> ImportNodes(
      ExportModel exportModel,
      IUser currentUser,
      Guid parentId)
    {
      List<NodeDomainOperation> result = new List<NodeDomainOperation>();
      if (exportModel.Nodes == null)
        return result;
      NodeHierarchy modelHiers = NodeHierarchy.CreateHierarchy(exportModel.Nodes, exportModel.RootId);
      // The existing nodes are fetched with the same ids as the imported hierarchy, so the
      // dictionary lookups below tell update from insert.
      Dictionary<Guid, Node> exixted = (await WebService.TreeClient.RequestEntities(new NodesById(ENodeContent.FullNode, modelHiers.GetCollectionData<Node, NodeHierarchy>().Select(n => n.Id).ToList<Guid>()))).GetNodes().ToDictionary<Node, Guid>(n => n.Id);
      foreach (Node imported in modelHiers.GetCollectionData<Node, NodeHierarchy>())
      {
        if (exixted.ContainsKey(imported.Id))
        {
          if (!WebCache.HasPermission(imported.Id, currentUser.AccessKeys, EPermissionType.Edit))
            throw new Exception("Нет прав на изменения объекта " + imported.DisplayName);
          result.Add(GetChanges(imported));
        }
        // The exported root is attached under the requested parent, which needs AddChild
        // permission there. Other nodes keep the parents they were exported with.
        if (imported.Id == exportModel.RootId)
        {
          if (!WebCache.HasPermission(parentId, currentUser.AccessKeys, EPermissionType.AddChild))
            throw new Exception("Нет прав на изменения объекта");
          imported.ParentId = new Guid?(parentId);
        }
        if (!exixted.ContainsKey(imported.Id))
          result.Add(new NodeDomainOperation(DomainOperation.ParseAdd(imported), imported.Id));
      }
      return result;
    }

    /// <summary>
    /// Skips templates the native template provider already supplies. Existing templates need Edit
    /// permission, are moved into the folder for their kind and are replaced. New templates are
    /// added to that folder.
    /// </summary>
    private async Task<IEnumerable<NodeDomainOperation>> ImportTmpls(
      ExportModel exportModel,
      IUser currentUser)
    {
      List<NodeDomainOperation> result = new List<NodeDomainOperation>();
      if (exportModel.Templates == null)
        return result;
      bool nodeTmplChecked = false;
      bool fbTmplChecked = false;
      bool presTmplChecked = false;
      NodeCache objTmplFld;
      NodeCache fbTmplFld;
      NodeCache presTmplFld;
      // Throws when the user can see no template root, so an import that contains templates fails
      // there.
      FindTmplFolders(currentUser, out objTmplFld, out fbTmplFld, out presTmplFld);
      Dictionary<Guid, int> nativeTmpls = BaseController.NativeTemplateProvider.GetAllTemplates().ToDictionary<Node, Guid, int>(n => n.Id, n => 1);
      Dictionary<Guid, Node> existed = await LoadImportTemplate(exportModel);
      foreach (Node imported in this.DistinctTemplates(exportModel.Templates))
      {
        if (!nativeTmpls.ContainsKey(imported.Id))
        {
          if (existed.ContainsKey(imported.Id))
          {
            if (!WebCache.HasPermission(imported.Id, currentUser.AccessKeys, EPermissionType.Edit))
              throw new Exception("Нет прав на изменения шаблона " + imported.DisplayName);
            // A template with several flags is placed by the first match in the order object,
            // presentation, fb; with no flag it keeps its parent.
            imported.ParentId = imported.IsNodeTemplate ? new Guid?(objTmplFld.Id) : (imported.IsPresTemplate ? new Guid?(presTmplFld.Id) : (imported.IsFbTemplate ? new Guid?(fbTmplFld.Id) : imported.ParentId));
            result.Add(GetChanges(imported));
          }
          else if (imported.IsNodeTemplate)
          {
            // The AddChild check on a folder runs only for the first new template of that kind;
            // the flag skips it afterwards.
            if (!nodeTmplChecked && !WebCache.HasPermission(objTmplFld.Id, currentUser.AccessKeys, EPermissionType.AddChild))
              throw new Exception("Нет прав на добавление шаблона объекта");
            nodeTmplChecked = true;
            imported.ParentId = new Guid?(objTmplFld.Id);
            result.Add(new NodeDomainOperation(DomainOperation.ParseAdd(imported), imported.Id));
          }
          else if (imported.IsPresTemplate)
          {
            if (!presTmplChecked && !WebCache.HasPermission(presTmplFld.Id, currentUser.AccessKeys, EPermissionType.AddChild))
              throw new Exception("Нет прав на добавление шаблона презентации");
            presTmplChecked = true;
            imported.ParentId = new Guid?(presTmplFld.Id);
            result.Add(new NodeDomainOperation(DomainOperation.ParseAdd(imported), imported.Id));
          }
          else if (imported.IsFbTemplate)
          {
            if (!fbTmplChecked && !WebCache.HasPermission(fbTmplFld.Id, currentUser.AccessKeys, EPermissionType.AddChild))
              throw new Exception("Нет прав на добавление шаблона объекта");
            fbTmplChecked = true;
            imported.ParentId = new Guid?(fbTmplFld.Id);
            result.Add(new NodeDomainOperation(DomainOperation.ParseAdd(imported), imported.Id));
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Keeps the first template seen for each id; later duplicates with the same id are dropped.
    /// </summary>
    private IEnumerable<Node> DistinctTemplates(IEnumerable<Node> templates)
    {
      Dictionary<Guid, Node> tmp = new Dictionary<Guid, Node>();
      foreach (Node template in templates)
      {
        if (!tmp.ContainsKey(template.Id))
          tmp.Add(template.Id, template);
      }
      return tmp.Values;
    }

    /// <summary>
    /// Finds the first node tagged "$TemplateFolder" in the tree the user can see, then searches
    /// its direct children for the object, fb and presentation subfolders by tag. Any of the three
    /// may come back null if no child has the tag.
    /// </summary>
    private void FindTmplFolders(
      IUser user,
      out NodeCache objTmplFld,
      out NodeCache fbTmplFld,
      out NodeCache presTmplFld)
    {
      NodeCache tmplFolder = Enumerable.FirstOrDefault<NodeCache>(WebCache.GetFullTree(user.AccessKeys, true), n => n.HasTag("$TemplateFolder"));
      if (tmplFolder == null)
        throw new Exception("Нет прав на редактирование шаблонов");
      HierarchyItem<NodeCache> tmplBranch = WebCache.FindBranch(tmplFolder.Id);
      objTmplFld = Enumerable.FirstOrDefault<NodeCache>(Enumerable.Select<HierarchyItem<NodeCache>, NodeCache>(tmplBranch.Children, c => c.Data), n => n.HasTag("$TemplateObjFolder"));
      fbTmplFld = Enumerable.FirstOrDefault<NodeCache>(Enumerable.Select<HierarchyItem<NodeCache>, NodeCache>(tmplBranch.Children, c => c.Data), n => n.HasTag("$TemplateFbFolder"));
      presTmplFld = Enumerable.FirstOrDefault<NodeCache>(Enumerable.Select<HierarchyItem<NodeCache>, NodeCache>(tmplBranch.Children, c => c.Data), n => n.HasTag("$TemplatePresFolder"));
    }

    /// <summary>
    /// Asks the service which exported templates already exist, one request per kind. A template
    /// with several flags is listed in each matching request; ToDictionary throws if the response
    /// holds the same id twice.
    /// </summary>
    private async Task<Dictionary<Guid, Node>> LoadImportTemplate(ExportModel exportModel)
    {
      List<Guid> nodeTmpls = new List<Guid>();
      List<Guid> presTmpls = new List<Guid>();
      List<Guid> fbTmpls = new List<Guid>();
      foreach (Node t in exportModel.Templates)
      {
        if (t.IsNodeTemplate)
          nodeTmpls.Add(t.Id);
        if (t.IsFbTemplate)
          fbTmpls.Add(t.Id);
        if (t.IsPresTemplate)
          presTmpls.Add(t.Id);
      }
      return (await WebService.TreeClient.RequestEntities(new NodeTmplRqst(nodeTmpls), new PresTmplRqst(presTmpls), new FbTmplRqst(fbTmpls))).GetNodes().ToDictionary<Node, Guid>(n => n.Id);
    }

    /// <summary>
    /// Drops the "$TemplateVersion" attribute from the imported entity before wrapping it in a
    /// replace operation for its id.
    /// </summary>
    private NodeDomainOperation GetChanges(Node ported)
    {
      EntityHelper.RemoveAttr(ported, "$TemplateVersion");
      return new NodeDomainOperation(DomainOperation.CreateForReplace(ported), ported.Id);
    }

    /// <summary>
    /// Accepts either bare base64 or a payload after a prefix such as "prefix,payload"; everything
    /// up to the first comma is dropped. An empty string, or one that ends at its first comma,
    /// yields null. Invalid base64 makes Convert.FromBase64String throw, which Import turns into
    /// 500.
    /// </summary>
    private static ExportModel ConvertImportFile(string base64File)
    {
      if (string.IsNullOrEmpty(base64File))
        return null;
      int startIndex = base64File.IndexOf(',');
      string str;
      if (startIndex < 0)
      {
        str = base64File;
      }
      else
      {
        if (startIndex == base64File.Length - 1)
          return null;
        str = base64File.Substring(startIndex + 1);
      }
      return JsonHelper.DeserializeObject<ExportModel>(Encoding.UTF8.GetString(Convert.FromBase64String(str)));
    }
  }
}
