using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using Json = Newtonsoft.Json;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;

namespace MinoVel.Entities.Templates
{
  [TablePerType]
  [TemplatedType(TargetType = typeof(Node))]
  public class NodeTemplate : Node, INodeTemplate, ITemplate
  {
    public NodeTemplate()
    {
      Attributes = new List<AttributeItem>();
    }

    public string TemplatedIconContent { get; set; }

    public bool IsHidden { get; set; }

    [DomainEntity]
    public IEnumerable<NodePropertyTemplate> PropertyTemplates { get; set; } // обратная ссылка

    [DomainEntity]
    public IEnumerable<TagTemplate> TagTemplates { get; set; }

    [DomainEntity]
    public IEnumerable<NodeTaskTemplate> TaskTemplates { get; set; }

    [DomainEntity]
    public IEnumerable<NodePresentationTemplate> PresentationTemplates { get; set; }

    [DomainEntity]
    public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }

    #region REFS

    [DomainEntity]
    public IEnumerable<NodeTemplateInstance> Children { get; set; }

    #endregion REFS

    public override string ToString()
    {
      return DisplayName;
    }

    #region IHierarchable

    IEnumerable<INodeTemplate> IHierarchable<INodeTemplate>.Children => Children;

    #endregion IHierarchable

    /// <summary>
    /// Версия приложения, с которым был синхронизирован данный тип узла.
    /// Если это значение null - значит шаблон еще не был применен ни к одной программе.
    /// Если есть значение - значит он был синхронизирован с данной версией и с данной...
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public string Version
    {
      get => EntityHelper.GetAttrValueObj<string>(this, nameof(Version));
      set => EntityHelper.SetAttributeValue(this, nameof(Version), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public bool NativeTemplate { get; set; }

    [NotMapped]
    [Json.JsonIgnore]
    public override bool IsNodeTemplate { get => true; set { } }

    #region Copy

    public override object Copy(Guid? parentId = null)
    {
      // The base copy assigns the new identifiers; ids are collected from the copy, so the map is
      // keyed by each item's "OriginalSource" attribute and points at the copy's new Id.
      var copy = base.Copy(parentId) as NodeTemplate;

      var dictionary = CollectIds(copy);

      RelinkNode(copy, dictionary);
      return copy;
    }

    /// <summary>
    /// Walks the node itself, its property and presentation templates, then all child templates
    /// recursively into one shared map. A later duplicate "OriginalSource" overwrites an earlier
    /// one, so the last visited item wins.
    /// </summary>
    private Dictionary<string, Guid> CollectIds(INodeTemplate copy, Dictionary<string, Guid> dictionary = null)
    {
      if (dictionary == null) { dictionary = new Dictionary<string, Guid>(); }
      var list = new List<IHasAttributes> { copy };
      var attributedItems = list.Concat(copy.PropertyTemplates ?? Enumerable.Empty<IHasAttributes>()).Concat(copy.PresentationTemplates ?? Enumerable.Empty<IHasAttributes>());
      foreach (var item in attributedItems)
      {
        var idstring = EntityHelper.GetAttrValueString(item, "OriginalSource");
        // Items without an "OriginalSource" attribute are not added, so references to them are
        // left unchanged by the relink pass.
        if (!String.IsNullOrEmpty(idstring))
        {
          dictionary[idstring] = item.Id;
        }
      }
      if (copy.Children != null)
      {
        foreach (var child in copy.Children)
        {
          CollectIds(child, dictionary);
        }
      }
      return dictionary;
    }

    /// <summary>
    /// Rewrites internal references (property links, alias property ids, presentation links) to the
    /// copy's new ids. A reference whose old id is not in the map stays as it was, pointing outside
    /// the copied subtree.
    /// </summary>
    private static void RelinkNode(INodeTemplate copy, Dictionary<string, Guid> dictionary)
    {
      // Приходится использовать только "словарные" AttrValue, т.к. он быстрый, а остальные нет
      // Приведение типов излишне, т.к. PropertyLink - это атрибут типа Guid, а не Dynamic, тип задается клонированным объектом
      // Присвоение полю PropertyId тоже излишне, т.к. полю PropertyId в transient типе NodePropertyTemplate задается виртуальный
      // геттер AttrValue, значение для которого передается по ссылке на атрибуты (в данном случаеP(ropertyLink)), но это тоже
      // сделано здесь только потому что это быстро.
      if (copy.PropertyTemplates != null)
      {
        foreach (var property in copy.PropertyTemplates)
        {
          var pl = EntityHelper.GetTmplAttrValueString(property, "PropertyLink");
          if (!String.IsNullOrEmpty(pl) && dictionary.TryGetValue(pl, out var newPropertyLink))
          {
            EntityHelper.SetAttributeTemplateValue(property, "PropertyLink", newPropertyLink);
          }
        }
      }
      if (copy.TaskTemplates != null)
      {
        foreach (var task in copy.TaskTemplates)
        {
          var pl = EntityHelper.GetTmplAttrValueString(task, "PropertyLink");
          if (!String.IsNullOrEmpty(pl) && dictionary.TryGetValue(pl, out var newPropertyLink))
          {
            EntityHelper.SetAttributeTemplateValue(task, "PropertyLink", newPropertyLink);
          }
          if (task.Aliases != null)
          {
            foreach (var alias in task.Aliases)
            {
              if (alias.PropertyId.HasValue)
              {
                // Keys are Guid strings, so a nullable Guid's ToString gives the same text as the
                // stored "OriginalSource" value when it holds a value.
                if (dictionary.TryGetValue(alias.PropertyId.ToString(), out var memNewPropertyLink)) // Это работает только благодаря MemberAccess читалке
                {
                  alias.PropertyId = memNewPropertyLink;
                }
              }
            }
          }
        }
      }
      if (copy.PresentationTemplates != null)
      {
        foreach (var presentation in copy.PresentationTemplates)
        {

          if (presentation.PresentationProperties != null)
          {
            foreach (var presProp in presentation.PresentationProperties)
            {
              // Приходится использовать только "словарные" Getter/Setter, т.к. он быстрый, а остальные нет
              // Приведение типов излишне, т.к. LinkedNodeId - это атрибут типа Guid, а не Dynamic, тип задается клонированным объектом
              if (presProp.LinkedNodeId.HasValue)
              {
                if (dictionary.TryGetValue(presProp.LinkedNodeId.ToString(), out var newLnkdNodeId))
                {
                  presProp.LinkedNodeId = newLnkdNodeId;
                }
              }
              if (presProp.NodePresentationId.HasValue)
              {
                if (dictionary.TryGetValue(presProp.NodePresentationId.ToString(), out var newNodePresentationId))
                {
                  presProp.NodePresentationId = newNodePresentationId;
                }
              }
              if (presProp.NodePropertyId.HasValue)
              {
                if (dictionary.TryGetValue(presProp.NodePropertyId.ToString(), out var newNodePropertyId))
                {
                  presProp.NodePropertyId = newNodePropertyId;
                }
              }
            }
          }
        }
      }
      // Children share the same map, so a child may be relinked to an id collected from its parent
      // or a sibling.
      if (copy.Children != null)
      {
        foreach (NodeTemplateInstance child in copy.Children)
        {
          RelinkNode(child, dictionary);
        }
      }
    }

    #endregion Copy

  }
}
