/*
 * Describes a functional block attached to a node: its name, code content, run flags, template
 * links, aliases and attributes. Clone copies it with FullNode. CloneTask lets a caller such as
 * Node.CloneNode leave out the DllContent code unless the FunctionalBlockLibrary flag is set.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using System;
using System.Collections.Generic;
using Json = Newtonsoft.Json;

namespace MinoVel.Entities.Main
{
  /// <summary>
  /// Задача (функциональный блок) узла.
  /// </summary>
  public class NodeTask : BaseEntity, IHasAttributes, IHasOriginalTemplateId, IHasTemplateId
  {
    /// <summary>
    /// Отображаемое имя.
    /// </summary>
    [TemplatedProp]
    public string DisplayName { get; set; }

    public Guid? TemplateId { get; set; }

    [ParentLink]
    public Guid NodeId { get; set; }

    /// <summary>
    /// Собственный код Task-и
    /// </summary>
    [TemplatedProp]
    public string DllContent { get; set; }

    [TemplatedProp]
    public bool AlwaysRun { get; set; }

    [TemplatedProp]
    public bool RunAtEdit { get; set; }

    /// <summary>
    /// Non-nullable here, unlike TemplateId.
    /// </summary>
    [TemplatedProp]
    public Guid OriginalTemplateId { get; set; }

    #region REFS

    /// <summary>
    /// Параметры функционального блока.
    /// </summary>
    [DomainEntity]
    public IEnumerable<TaskAlias> Aliases { get; set; }

    [DomainEntity]
    public IEnumerable<AttributeItem> Attributes { get; set; }

    #endregion

    public override string ToString()
    {
      return DisplayName;
    }

    public override object Clone()
    {
      return CloneTask(ENodeContent.FullNode);
    }

    public NodeTask CloneTask(ENodeContent nodeContent)
    {
      // DllContent is named to the base Clone so that the flag check below decides whether the
      // copy gets the code.
      var copi = Clone(nameof(DllContent)) as NodeTask;
      if (DllContent != null && nodeContent.HasFlag(ENodeContent.FunctionalBlockLibrary))
      {
        // DllContent копируется только если запрошена библиотека функциональных блоков
        copi.DllContent = DllContent;
      }
      return copi;
    }

  }
}
