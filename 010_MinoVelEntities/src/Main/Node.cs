/*
 * Models one node of the node tree: its display text, parent link, template link and child
 * collections of properties, tags, tasks, presentations, attributes and access records. Cloning is
 * selective. CloneNode takes an ENodeContent flag set and deep-copies only the sections whose
 * flags are present. Each element is copied by its own clone method, which receives the same
 * flags, so properties, presentations and tasks apply them too. Clone is the shortcut that passes
 * FullNode.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Json = Newtonsoft.Json;

namespace MinoVel.Entities.Main
{
  /// <summary>
  /// Класс описывающий узел (сущность, юзкейс) дерева узлов.
  /// </summary>
  public class Node : BaseEntity, IHasAttributes, IHasTags, IHasAccessList, IHasTemplateId
  {

    /// <summary>
    /// Как оно будет отображаться на экране.
    /// </summary>
    [TemplatedProp]
    public string DisplayName { get; set; }

    /// <summary>
    /// Показываемое описание
    /// </summary>
    [TemplatedProp]
    public string Description { get; set; }

    /// <summary>
    /// Иконка узла.
    /// </summary>
    [TemplatedProp(TargetProperty = nameof(Templates.NodeTemplate.TemplatedIconContent))]
    public string IconContent { get; set; }

    public System.Guid? ParentId { get; set; }

    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Путь узла в иерархии, только для чтения из БД.
    /// </summary>
    [DbReadOnly]
    [Json.JsonIgnore]
    public string HierarchyPath { get; set; }

    public Guid? OriginalTemplateId { get; set; }

    #region REFS

    [DomainEntity]
    public IEnumerable<NodeProperty> Properties { get; set; }

    [DomainEntity]
    public IEnumerable<Tag> Tags { get; set; }

    [DomainEntity]
    public IEnumerable<NodeTask> Tasks { get; set; }

    /// <summary>
    /// Словарь (list) имянированых частных и общих (паттернов) отображений Узла в формате Json.
    /// </summary>
    [DomainEntity]
    public IEnumerable<NodePresentation> Presentations { get; set; }

    #endregion

    /// <summary>
    /// Returns DisplayName unchanged, so a node with no display name prints as null.
    /// </summary>
    public override string ToString()
    {
      return DisplayName;
    }

    /// <summary>
    /// Список групп и их прав доступов.
    /// </summary>
    [DomainEntity]
    public IEnumerable<AccessControlRecord> AccessControlList { get; set; }

    public bool NoInherit { get; set; }

    /// <summary>
    /// Always reports Full for a node, unlike NodeProperty, which offers only Read and Edit.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public EPermissionType AvailablePermissions
    {
      get
      {
        return EPermissionType.Full;
      }
    }

    [DomainEntity]
    public IEnumerable<AttributeItem> Attributes { get; set; }

    [NotMapped]
    public virtual bool IsNodeTemplate { get; set; }

    [NotMapped]
    public virtual bool IsFbTemplate { get; set; }

    [NotMapped]
    public virtual bool IsPresTemplate { get; set; }

    /// <summary>
    /// True when any of the three template flags is set. NodeTemplate overrides IsNodeTemplate to
    /// always return true, so every NodeTemplate counts as a template.
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public bool IsTemplate => IsNodeTemplate || IsFbTemplate || IsPresTemplate;

    /// <summary>
    /// Клонирует узел со всем содержимым.
    /// </summary>
    public override object Clone()
    {
      return CloneNode(ENodeContent.FullNode);
    }

    public Node CloneNode(ENodeContent nodeContent)
    {
      // The four collections are named to the base Clone because this method fills them itself. A
      // base result that is not a Node raises NullReferenceException.
      var copi = Clone(nameof(Properties), nameof(Tasks), nameof(Presentations), nameof(AccessControlList)) as Node ?? throw new NullReferenceException();
      // When a flag is missing or the source collection is null, the copy keeps whatever the base
      // clone gave that member. Each copied collection is materialised with ToList, so the copy
      // does not hold a lazy query over the source.
      if (Properties != null && nodeContent.HasFlag(ENodeContent.Map))
      {
        copi.Properties = Properties.Select(p => p.CloneProperty(nodeContent)).ToList();
      }
      if (Presentations != null && nodeContent.HasFlag(ENodeContent.Presentations))
      {
        copi.Presentations = Presentations.Select(p => p.ClonePresentation(nodeContent)).ToList();
      }
      if (Tasks != null && nodeContent.HasFlag(ENodeContent.FunctionalBlock))
      {
        copi.Tasks = Tasks.Select(t => t.CloneTask(nodeContent)).ToList();
      }
      if (AccessControlList != null && nodeContent.HasFlag(ENodeContent.Security))
      {
        // Access records take no content flags, so each one is cloned whole.
        copi.AccessControlList = AccessControlList.Select(p => p.Clone() as AccessControlRecord).ToList();
      }
      return copi;
    }

  }
}
