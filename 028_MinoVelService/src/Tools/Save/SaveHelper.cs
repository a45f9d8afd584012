/*
 * Turns an edit submission into the domain operations and property values needed to save it. The
 * static GetChanges creates an instance, and PrepareModels then loads the templates the edit
 * refers to, checks template permissions, and either loads the edited node's hierarchy or checks
 * the parent of a new node. After that, Update collects template changes and then node changes
 * into one list. GetChanges merges that list into one operation per node. Both helpers and the
 * preparation steps read ids through the same IdStore instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.ViewModels.Edit;

namespace MinoVel.Service.Tools.Save
{
  public partial class SaveHelper
  {

    public bool CanAddObjTmpl { get; set; }
    public bool CanAddPresTmpl { get; set; }
    public bool CanAddFbTmpl { get; set; }

    private readonly NodeEditResult _editResult;
    private readonly IUser _user;
    private readonly ITreeClient _treeClient;
    private readonly IWebCache _webCache;
    private readonly INativeTemplateProvider _nativeTemplates;
    /// <summary>
    /// Filled only by Update and read by GetChanges, which merges its entries by NodeId.
    /// </summary>
    private readonly List<NodeDomainOperation> _changes = new List<NodeDomainOperation>();
    private readonly IdStore _idStore = new IdStore();
    private readonly ILog _logger = LogManager.GetLogger(nameof(SaveHelper));
    private readonly NodeSHelper _nodeHelper;
    private readonly NodeTemplateSHelper _nodeTemplateHelper;

    private SaveHelper(NodeEditResult editResult, IUser user, ITreeClient treeClient, IWebCache webCache, INativeTemplateProvider nativeTemplates)
    {
      _treeClient = treeClient;
      _webCache = webCache;
      _nativeTemplates = nativeTemplates;
      _editResult = editResult;
      _user = user;
      // Both helpers get the same IdStore as PrepareExistedNode and PrepareNewNode, so every id
      // lookup goes through one store.
      _nodeHelper = new NodeSHelper(_idStore, _logger, _nativeTemplates, _webCache);
      _nodeTemplateHelper = new NodeTemplateSHelper(_idStore, _logger, _nativeTemplates);
    }

    public void Update(out IEnumerable<PropertyValue> newValues)
    {
      // newValues stays null when there is no edit result, and nothing is added to _changes.
      newValues = null;
      if (_editResult == null) return;
      _changes.AddRange(_nodeTemplateHelper.GetChanges(_editResult));//прежде чем вывводить обычные объекты нужно сделать шаблон 
      _changes.AddRange(_nodeHelper.GetChanges(_editResult, out newValues)); //сначала сохранение шаблонов, т.к. без них не компилируются конноны
    }

    private async Task PrepareTemplate()
    {
      var getResult = await RequestTempaltes().ConfigureAwait(false);
      // The lookup holds both fetched and native templates, keyed by Id, so one dictionary serves
      // the main template and every new item below.
      var dict = getResult.Concat(_nativeTemplates.GetAllTemplates()).Distinct().ToDictionary(t => t.Id);
      dict.AddRange(_nativeTemplates.GetAllTemplates().ToDictionary(t => t.Id));
      // GetValueOrDefault plus the as cast yields null when the id is missing or the entry is not
      // a NodeTemplate.
      _editResult.OriginalTemplate = dict.GetValueOrDefault(_editResult.OriginalTemplateId) as NodeTemplate;

      if (_editResult.CreateNewTemplate)
      {
        // If the folder is not in the cache, parentId is null, and ChedkForTmplPermission later
        // throws for a new template.
        var parentId = _webCache.FindNode("$TemplateObjFolder")?.Id;
        if (_editResult.OriginalTemplate == null)
        {
          // With no source template, the new template starts empty, with a fresh Guid and the
          // $Object tag.
          _editResult.OriginalTemplate = new NodeTemplate()
          {
            Id = System.Guid.NewGuid(),
            DisplayName = _editResult.NewTemplateName,
            ParentId = parentId,
          };
          _editResult.OriginalTemplate.AddTagTemplate("$Object", true);
        }
        else
        {
          // The copy is edited rather than the looked-up instance. Its Version attribute is
          // removed, it is renamed and moved, and its parts are stamped with their source ids.
          _editResult.OriginalTemplate = _editResult.OriginalTemplate.Copy() as NodeTemplate;
          _editResult.OriginalTemplate.RemoveAttr("Version");
          _editResult.OriginalTemplate.DisplayName = _editResult.NewTemplateName;
          _editResult.OriginalTemplate.ParentId = parentId;
          AddOriginalIds(_editResult.OriginalTemplate);
        }
      }

      // Only new entries get a template, each cast to its own kind; an id resolving to another
      // template type gives null.
      foreach (var item in _editResult.Items)
        if (item.IsNew) item.OriginalTemplate = dict.GetValueOrDefault(item.OriginalTemplateId) as NodeTemplate;
      foreach (var item in _editResult.Tasks)
        if (item.IsNew) item.OriginalTemplate = dict.GetValueOrDefault(item.OriginalTemplateId) as FbTemplate;

      foreach (var item in _editResult.Presentations)
        if (item.IsNew) item.OriginalTemplate = dict.GetValueOrDefault(item.OriginalTemplateId) as PresentationTemplate;
    }

    /// <summary>
    /// Walks property templates, presentation templates and then every child instance, recursively;
    /// a null Children list counts as empty.
    /// </summary>
    private void AddOriginalIds(INodeTemplate nodeTemplate)
    {
      AddOriginalIds(nodeTemplate.PropertyTemplates);
      AddOriginalIds(nodeTemplate.PresentationTemplates);
      foreach (var child in nodeTemplate.Children ?? Enumerable.Empty<NodeTemplateInstance>()) AddOriginalIds(child);
    }

    private static void AddOriginalIds<T>(IEnumerable<T> items) where T : IHasAttributes
    {
      if (items == null) return;
      foreach (var item in items)
        if (item.GetOriginalSourceId() == null) item.SetAttributeValue("OriginalSource", item.Id);
    }

    /// <summary>
    /// Builds one batched request. The node-template request is always sent; function-block and
    /// presentation requests are added only when new items need them. For example, main template A
    /// with new items on A and B requests [A, B].
    /// </summary>
    private async Task<IEnumerable<Node>> RequestTempaltes()
    {
      var templateIds = new List<System.Guid>() { _editResult.OriginalTemplateId };
      templateIds.AddRange(_editResult.Items.Where(i => i.IsNew).Select(i => i.OriginalTemplateId));
      templateIds = templateIds.Distinct().ToList();

      var fbTemplateId = _editResult.Tasks.Where(t => t.IsNew).Select(t => t.OriginalTemplateId).Distinct().ToList();
      var presTemplateId = _editResult.Presentations.Where(t => t.IsNew).Select(t => t.OriginalTemplateId).Distinct().ToList();

      var resultItems = new List<TreeRequestItemBase>
      {
        new NodeTmplRqst(templateIds, null)
      };

      if (fbTemplateId.Any())
        resultItems.Add(new FbTmplRqst(fbTemplateId, null));

      if (presTemplateId.Any())
        resultItems.Add(new PresTmplRqst(presTemplateId, null));

      return (await _treeClient.RequestEntities(resultItems).ConfigureAwait(false)).GetNodes();
    }

    /// <summary>
    /// A new template needs AddChild on its parent folder, and an edited template needs Edit on
    /// itself; with neither flag set, nothing is checked. This relies on OriginalTemplate being
    /// resolved by PrepareTemplate.
    /// </summary>
    private void ChedkForTmplPermission()
    {
      if (_editResult.CreateNewTemplate)
      {
        if (_editResult.OriginalTemplate == null || !_editResult.OriginalTemplate.ParentId.HasValue)
          throw new System.Exception("Не найден шаблон");

        // The found node is ignored; only the permission flags returned through permResult matter.
        _webCache.FindNode(_editResult.OriginalTemplate.ParentId.Value, _user.AccessKeys, out var permResult);
        if (!permResult.HasFlag(EPermissionType.AddChild))
          throw new System.Exception("Нет прав на создание нового шаблона");
      }
      else if (_editResult.IsTmplEdited)
      {
        if (_editResult.OriginalTemplate == null)
          throw new System.Exception("Не найден шаблон");

        _webCache.FindNode(_editResult.OriginalTemplate.Id, _user.AccessKeys, out var permResult);
        if (!permResult.HasFlag(EPermissionType.Edit))
          throw new System.Exception("Нет прав на редактирование шаблона " + _editResult.OriginalTemplate.DisplayName);
      }
    }

    private async Task PrepareExistedNode()
    {
      // Without an id there is nothing to load, and _editResult.Object is left unchanged.
      if (string.IsNullOrEmpty(_editResult.Id)) return;

      var modelId = _idStore.GetId(_editResult.Id);

      // 1. Получить данные по объекту в кеше - (guid; hierarchyPath)
      // - если объекта нет в кеше - ошибка сразу
      var node = _webCache.FindNode(modelId, _user.AccessKeys, out var permResult);
      if (node == null)
        throw new System.Exception("Не удалось найти объект в кеше");

      // - если объект есть в кеше но сам не доступен - пользователю нельзя его править
      //работаем с аски доступом, поэтому этот код возможно сломается когда нибудь
      if (_editResult.IsEdited && !permResult.HasFlag(EPermissionType.Edit))
        throw new System.Exception("Не достаточно прав для редактирования объекта");

      // 2. Грузим иерархию по кешу и фильтруем ее
      var updatedHierarchy = NodeHierarchy.CreateHierarchy((await _treeClient.RequestEntities(new[] {
        new NodeBranch(node.HierarchyPath, ENodeContent.Map | ENodeContent.Presentations | ENodeContent.FunctionalBlock) 
      }).ConfigureAwait(false)).GetNodes(),
        modelId);

      // Keeps the edited node itself. Any other node whose OriginalTemplateId equals its
      // TemplateId is dropped together with its subtree, because EnumerateChildren is turned off.
      // All other nodes are kept.
      var updatedIdHierarchy = NodeHierarchy.CreateHierarchy(updatedHierarchy.GetCollectionWrapper()
            .Where(w =>
            {
              if (w.Source.Data.Id == node.Id) return true;
              if (w.Source.Data.OriginalTemplateId == w.Source.Data.TemplateId)
              {
                w.EnumerateChildren = false;
                return false;
              }
              return true;
            }).Select(w => w.Source.Data).ToArray()
            , node.Id);

      // 3. Применяем иерархию к тому что отредактировано 
      _editResult.Object = updatedIdHierarchy ?? throw new System.Exception("Не удалось загрузить объект из базы");
    }

    private void PrepareNewNode()
    {
      // Both the cache lookup and the permission result use the parent's id, as resolved through
      // the IdStore.
      if (_webCache.FindNode(_idStore.GetId(_editResult.ParentId), _user.AccessKeys, out var permResult) == null)
        throw new System.Exception("Не удалось найти родиетльский элемент в кеше");

      if (!permResult.HasFlag(EPermissionType.AddChild))
        throw new System.Exception("Нет прав на добавление объекта");
    }

    /// <summary>
    /// The order matters: ChedkForTmplPermission reads the OriginalTemplate that PrepareTemplate
    /// sets, and node checks come after.
    /// </summary>
    private async Task PrepareModels()
    {
      await PrepareTemplate().ConfigureAwait(false);
      ChedkForTmplPermission();
      if (!_editResult.IsNew) await PrepareExistedNode().ConfigureAwait(false);
      else PrepareNewNode();
    }

    /// <summary>
    /// Throws on any failed lookup or permission check, so no operations are returned unless all
    /// the checks pass.
    /// </summary>
    internal static async Task<EditResult> GetChanges(NodeEditResult models, IUser currentUser, ITreeClient treeClient, IWebCache webCache, INativeTemplateProvider nativeTemplates)
    {
      var instance = new SaveHelper(models, currentUser, treeClient, webCache, nativeTemplates);
      await instance.PrepareModels().ConfigureAwait(false);
      instance.Update(out IEnumerable<PropertyValue> vals);
      return new EditResult()
      {
        DomainOperations = instance._changes.GroupBy(g => g.NodeId).Select(g =>
          new NodeDomainOperation(g
            .SelectMany(o => o.Operations.GroupBy(i => i.DomainEntity).Select(i => i.First())).ToList(), g.Key)).ToList(),
        Values = vals
      };
    }
  }
}
