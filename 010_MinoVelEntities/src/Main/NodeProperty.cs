/*
 * Holds one property of a node: its display data, data type, current value, tags, attributes and
 * access records. Most display settings, such as colour, scale limits, format, unit and archive
 * settings, have no column of their own. They are read from and written to the Attributes
 * collection through EntityHelper, keyed by the property's own name. The Value setter ties every
 * stored value to this property's Id, and both CloneProperty and CopyProperty rely on it when they
 * hand over the source value. CloneProperty keeps the identity, while CopyProperty gives the copy,
 * its attributes and its access records fresh ids.
 */
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Json = Newtonsoft.Json;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Entities.Main
{
  /// <summary>
  /// Предоставляет данные о текущих, прошедших или будущем значении данных.
  /// </summary>
  public class NodeProperty : BaseEntity, IHasAttributes, IHasTags, IHasTemplateId, IHasAccessList
  {

    /// <summary>
    /// Backing field for Value. Only the Value setter writes it, which keeps the stored value bound
    /// to this Id.
    /// </summary>
    private PropertyValue _value;

    [TemplatedProp]
    public string DisplayName { get; set; }

    [TemplatedProp]
    public string Description { get; set; }

    public Guid? TemplateId { get; set; }

    [TemplatedProp(TargetProperty = nameof(Templates.NodePropertyTemplate.PropertyDataType))]
    public EDataType DataType { get; set; }

    [ParentLink]
    public Guid NodeId { get; set; }

    [TemplatedProp]
    public bool IsArchive { get; set; }

    [TemplatedProp]
    public bool IsHidden { get; set; }

    #region AttrProps

    /// <summary>
    /// Each property in this region is NotMapped and JsonIgnore because its state lives in an
    /// attribute named after it, so it is saved and serialised through Attributes. Boolean flags
    /// use the OrDefault getter, while numeric and enum settings come back nullable.
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public bool ReadOnly
    {
      get => EntityHelper.GetAttrValueOrDefault<bool>(this, nameof(ReadOnly));
      set => EntityHelper.SetAttributeValue(this, nameof(ReadOnly), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public bool IsDefault
    {
      get { return EntityHelper.GetAttrValueOrDefault<bool>(this, nameof(IsDefault)); }
      set { EntityHelper.SetAttributeValue(this, nameof(IsDefault), value); }
    }

    /// <summary>
    /// Цвет, определенный пользователем для фона уставки, порогового значения...
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public string Color
    {
      get => EntityHelper.GetAttrValueString(this, nameof(Color));
      set => EntityHelper.SetAttributeValue(this, nameof(Color), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public double? ScaleUpper
    {
      get => EntityHelper.GetAttrValue<double>(this, nameof(ScaleUpper));
      set => EntityHelper.SetAttributeValue(this, nameof(ScaleUpper), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public double? ScaleLower
    {
      get => EntityHelper.GetAttrValue<double>(this, nameof(ScaleLower));
      set => EntityHelper.SetAttributeValue(this, nameof(ScaleLower), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public string Format
    {
      get => EntityHelper.GetAttrValueString(this, nameof(Format));
      set => EntityHelper.SetAttributeValue(this, nameof(Format), value);
    }

    /// <summary>
    /// Единица измерения.
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public string MeasUnit
    {
      get => EntityHelper.GetAttrValueString(this, nameof(MeasUnit));
      set => EntityHelper.SetAttributeValue(this, nameof(MeasUnit), value);
    }

    /// <summary>
    /// Предварительная фильтрация значений для графика
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public EArchFilter? ArchFilterType
    {
      get => EntityHelper.GetAttrValueEnum<EArchFilter>(this, nameof(ArchFilterType));
      set => EntityHelper.SetAttributeValue(this, nameof(ArchFilterType), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public double? TubeLimit
    {
      get => EntityHelper.GetAttrValue<double>(this, nameof(TubeLimit));
      set => EntityHelper.SetAttributeValue(this, nameof(TubeLimit), value);
    }

    [NotMapped]
    [Json.JsonIgnore]
    public int? JitterDuration
    {
      get => EntityHelper.GetAttrValue<int>(this, nameof(JitterDuration));
      set => EntityHelper.SetAttributeValue(this, nameof(JitterDuration), value);
    }


    /// <summary>
    /// Архивный период
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public int? ArchPeriod
    {
      get => EntityHelper.GetAttrValue<int>(this, nameof(ArchPeriod));
      set => EntityHelper.SetAttributeValue(this, nameof(ArchPeriod), value);
    }

    #endregion AttrProps

    [DomainEntity]
    public PropertyValue Value
    {
      get
      {
        return _value;
      }
      set
      {
        // Null clears the value. Otherwise, a value whose PropertyId differs from this Id is
        // rebuilt with PropertyValue.Create under this Id, keeping its container, creation time,
        // quality, update time and user. A value already bound here is stored as the same
        // instance. Example: giving property B the value of property A yields a new PropertyValue
        // with PropertyId B, and A's value is untouched.
        if (value == null)
        {
          _value = null;
        }
        else
        {
          if (value.PropertyId != this.Id)
          {
            _value = PropertyValue.Create(Id, value.ValueContainer, value.CreationTime, value.Quality, value.UpdateTime, value.UserId);
          }
          else
          {
            _value = value;
          }
        }
      }
    }

    #region REFS

    [DomainEntity]
    public IEnumerable<Tag> Tags { get; set; }

    [DomainEntity]
    public IEnumerable<AccessControlRecord> AccessControlList { get; set; }

    [TemplatedProp]
    public bool NoInherit { get; set; }

    [NotMapped]
    [Json.JsonIgnore]
    public EPermissionType AvailablePermissions
    {
      get
      {
        // A property exposes only Read and Edit, narrower than the Full offered by Node.
        return EPermissionType.Read | EPermissionType.Edit;
      }
    }

    #endregion

    public override string ToString()
    {
      return DisplayName;
    }

    /// <summary>
    /// Имя свойства: его первый тег без ведущего "$" ("$Login" - "Login")
    /// </summary>
    [NotMapped]
    [Json.JsonIgnore]
    public string Name => Tags?.Select(t => t.Name.TrimStart('$')).FirstOrDefault();

    /// <summary>
    /// Есть ли у свойства тег с таким именем
    /// </summary>
    public bool MatchTag(string tag)
    {
      // Delegates to the HasTag extension on this entity.
      return this.HasTag(tag);
    }

    [DomainEntity]
    public IEnumerable<AttributeItem> Attributes { get; set; }

    public override object Clone()
    {
      return CloneProperty(ENodeContent.FullNode);
    }

    public NodeProperty CloneProperty(ENodeContent nodeContent)
    {
      // Value and AccessControlList are named to the base Clone because they are set below under
      // their flags. Without Values or Security, the copy keeps what the base clone gave them.
      var copi = Clone(nameof(Value) /* Свойств Value и AccessControlList здесь обрабатываются не так как простые */,
                       nameof(AccessControlList)) as NodeProperty;
      if (nodeContent.HasFlag(ENodeContent.Values))
      {
        // Assigned through the setter, which rebuilds the value only when the copy's Id differs
        // from the value's PropertyId.
        copi.Value = Value;
      }
      if (AccessControlList != null && nodeContent.HasFlag(ENodeContent.Security))
      {
        copi.AccessControlList = (from a in AccessControlList
                                  select a.Clone() as AccessControlRecord).ToArray();
      }
      return copi;
    }

    /// <summary>
    /// Copies the Property, as well as it's Value, Attributes and AccessControlList
    /// </summary>
    /// <returns></returns>
    internal NodeProperty CopyProperty(ENodeContent nodeContent)
    {
      NodeProperty prop = Clone(nameof(Value) /* Свойств Value и AccessControlList здесь обрабатываются не так как простые */,
                                        nameof(AccessControlList)) as NodeProperty;
      // Присваиваем новый идентификатор и связываем показатель с новым идентификатором, старый остается у
      // источника
      prop.Id = Guid.NewGuid();

      // Копируем атрибуты с новым идентификатором в качестве ноде-ссылки
      if (prop.Attributes != null)
      {
        foreach (var attr in prop.Attributes)
        {
          // Each attribute gets a fresh Id and is re-pointed at the new property, so the
          // attributes no longer carry the source property's identity.
          attr.Id = Guid.NewGuid();
          attr.SourceId = prop.Id;
        }
      }

      if (nodeContent.HasFlag(ENodeContent.Values))
      {
        // This runs after prop.Id is replaced, so the setter sees a PropertyId that differs from
        // the new Id and creates a fresh PropertyValue bound to the copy. Assigning before the Id
        // change would leave the value bound to the source.
        prop.Value = Value;
      }

      if (AccessControlList != null && nodeContent.HasFlag(ENodeContent.Security))
      {
        prop.AccessControlList = (from a in AccessControlList
                                  select a.Clone() as AccessControlRecord).Select(
                                    i =>
                                    {
                                      // Each cloned access record gets its own Id and a SourceId
                                      // pointing at the new property. ToArray runs this projection
                                      // once, so the ids are fixed rather than regenerated on
                                      // every enumeration.
                                      i.Id = Guid.NewGuid();
                                      i.SourceId = prop.Id;
                                      return i;
                                    }).ToArray();
      }

      return prop;
    }

  }
}
