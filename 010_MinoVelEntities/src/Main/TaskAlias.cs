using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using System;
using System.Collections.Generic;
using Json = Newtonsoft.Json;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Entities.Main
{
  /// <summary>
  /// Псевданим, переменная функционального блока.
  /// </summary>
  public class TaskAlias : BaseEntity, IHasTemplateId, IHasAttributes
  {
    /// <summary>
    /// Отображаемое имя.
    /// </summary>
    [TemplatedProp]
    public string DisplayName { get; set; }

    /// <summary>
    /// Ссылка на NodeTask
    /// </summary>
    [ParentLink]
    public Guid NodeTaskId { get; set; }

    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Внутреннее имя - это имя для алгоритма
    /// </summary>
    [TemplatedProp]
    public string NameInternal { get; set; }

    [TemplatedProp]
    public EDataType DataType { get; set; }

    /// <summary>
    /// Значение по умолчанию, если null - не имеет.
    /// </summary>
    [TemplatedProp]
    public string DefaultValue { get; set; }

    [TemplatedProp]
    public bool IsInput { get; set; }

    /// <summary>
    /// Ссылка на код свойства в БД
    /// </summary>
    public Guid? PropertyId { get; set; }

    public bool IsTemplatedLink { get; set; }

    /// <summary>
    /// Является ли константой: нет ссылки на свойство и задано значение по умолчанию
    /// </summary>
    /// <returns></returns>
    public bool IsConstant()
    {
      // A variable counts as a constant only when it has no property link and a non-empty default;
      // an empty-string default is treated the same as none.
      return !PropertyId.HasValue && !String.IsNullOrEmpty(DefaultValue);
    }

    [DomainEntity]
    public IEnumerable<AttributeItem> Attributes { get; set; }

    public override string ToString()
    {
      return NameInternal;
    }

  }
}
