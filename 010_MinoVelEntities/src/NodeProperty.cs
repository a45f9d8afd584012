/*
 * A node property holding one current value together with its quality and two timestamps, plus a
 * name, data type, flags and tags kept as attributes. The value is spread over four attributes
 * (Value, Quality, CreationTime, UpdateTime), is rebuilt into a cached PropertyValue on first
 * read, and all four are written together by the Value setter. The three Can... overrides return
 * false for exactly those four names, so container-level create, change and remove checks refuse
 * them. TrySetValue adds a change check in front of the setter.
 */
using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.ObjectModel;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Entities
{
    /// <summary>
    /// Свойство/настройка в предприятии - фактически тег
    /// </summary>
    public class NodeProperty : SecuredAttributeContainer, IHasTags, IHasValue, IHasTemplateId
    {
        /// <summary>
        /// Отображаемое имя.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return base.GetAttrValue<string>("DisplayName", null);
            }
            set
            {
                base.SetAttrValue("DisplayName", value);
            }
        }

        /// <summary>
        /// Идентификатор шаблона.
        /// </summary>
        public Guid? TemplateId
        {
            get
            {
                return base.GetAttrValue<Guid>("TemplateId");
            }
            set
            {
                base.SetAttrValue("TemplateId", value);
            }
        }

        /// <summary>
        /// Тип данных.
        /// </summary>
        public string DataType
        {
            get
            {
                return base.GetAttrValue<string>("DataType", null);
            }
            set
            {
                base.SetAttrValue("DataType", value);
            }
        }

        /// <summary>
        /// Если false, то значение этого свойства может меняться изнутри системы.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                // GetAttrValueOrDefault returns a plain bool, so a missing ReadOnly or IsArchive
                // attribute reads as a bool rather than null.
                return base.GetAttrValueOrDefault<bool>("ReadOnly");
            }
            set
            {
                base.SetAttrValue("ReadOnly", value);
            }
        }

        /// <summary>
        /// true - если это свойство способно регистрировать изменения в каком-то серваке с хранением истории (InfluxDb).
        /// </summary>
        public bool IsArchive
        {
            get
            {
                return base.GetAttrValueOrDefault<bool>("IsArchive");
            }
            set
            {
                base.SetAttrValue("IsArchive", value);
            }
        }

        /// <summary>
        /// Cache for Value; once it is built, later reads return this object without consulting the
        /// attributes again.
        /// </summary>
        PropertyValue _value;
        /// <summary>
        /// Значение.
        /// </summary>
        public PropertyValue Value
        {
            get
            {
                if (_value == null)
                {
                    var v = base.GetAttrValue<string>("Value", null);
                    var t = base.GetAttrValueEnum<Quality>("Quality");
                    var ct = base.GetAttrValue<DateTime>("CreationTime");
                    var ut = base.GetAttrValue<DateTime>("UpdateTime");
                    // A PropertyValue is built when at least one of the four attributes is
                    // present, and missing parts default to DateTime.MinValue and Quality.UNKNOWN.
                    // For example, with only Value = "5" stored, the result is ("5", MinValue,
                    // UNKNOWN, Id, MinValue). When all four are absent, the cache stays null and
                    // the next read queries the attributes again.
                    if (v != null || t != null || ct != null || ut != null)
                        _value = new PropertyValue(v, ct ?? DateTime.MinValue, t ?? Quality.UNKNOWN, base.Id, ut ?? DateTime.MinValue);
                }
                return _value;
            }
            set
            {
                // The incoming value is copied with PropertyId replaced by this container's Id,
                // whatever id the caller supplied. Assigning null writes null to all four
                // attributes.
                _value = (value == null) ? null : new PropertyValue(value.Value, value.CreationTime, value.Quality, base.Id, value.UpdateTime);
                base.SetAttrValue("Value", _value != null ? _value.Value : null);
                base.SetAttrValue("Quality", _value != null ? (Quality?)_value.Quality : null);
                base.SetAttrValue("CreationTime", _value != null ? (DateTime?)_value.CreationTime : null);
                base.SetAttrValue("UpdateTime", _value != null ? (DateTime?)_value.UpdateTime : null);
            }
        }

        /// <summary>
        /// Теги.
        /// </summary>
        public IEnumerable<Tag> Tags
        {
            get
            {
                return new ProxyContList<Tag>(_innerItems);
            }
            set
            {
                base.SetItemsOfType(value);
            }
        }

        /// <summary>
        /// Этот метод должен установить значение аналогично методу Value { set{} }
        /// </summary>
        public bool TrySetValue(object value)
        {
            // Values are compared in string form. With a current value of "5", TrySetValue(5)
            // produces "5", finds it equal and returns false, while TrySetValue(6) assigns and
            // returns true. Passing null while a non-null value exists goes through the implicit
            // string conversion, which stores a PropertyValue whose Value is null rather than
            // clearing Value itself.
            string newVal = value != null ? value.ToString() : null;
            bool newValIsNull = (Value == null) && (newVal == null);
            if (!newValIsNull && (Value == null || Value.Value != newVal))
            {
                Value = newVal;
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Запрет на изменение аттрибута "Value" через контейнер.
        /// </summary>
        protected override bool CanAttrValueChange(AttributeItem attr, object value)
        {
            return !IsPropValueAttr(attr.Name);
        }
        /// <summary>
        /// Запрет на удаление аттрибута "Value" через контейнер.
        /// </summary>
        protected override bool CanAttrValueRemove(AttributeItem attr)
        {
            return !IsPropValueAttr(attr.Name);
        }
        /// <summary>
        /// Запрет на создание аттрибута "Value" через контейнер.
        /// </summary>
        protected override bool CanAttrValueCreate(string attrName, object value)
        {
            return !IsPropValueAttr(attrName);
        }

        /// <summary>
        /// The attribute names owned by Value; keep this list in step with the names used in the
        /// Value getter and setter.
        /// </summary>
        static bool IsPropValueAttr(string name)
        {
            return name == "Value" ||
                name == "Quality" ||
                name == "CreationTime" ||
                name == "UpdateTime";
        }
    }
}
