/*
 * A container of named string attributes plus child containers keyed by Guid, where each attribute
 * carries the owning container's Id. Values are stored as strings; typed getters parse them and
 * keep the parsed object in a per-name cache, which setters refresh or drop and the Id setter
 * clears. An Id must be assigned before Initialize(IEnumerable) accepts attributes, and that
 * method accepts them only while the container is empty. Cloning builds a new instance of the
 * runtime type and copies Id, times, attributes and selected children through Initialize, with
 * optional name and predicate filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.ObjectModel
{
    public abstract class AttributeContainer : ICloneable, IAttributeContainer
    {
        /// <summary>
        /// Attributes by name; each item's SourceId must equal this container's Id, which
        /// Initialize checks.
        /// </summary>
        private readonly Dictionary<string, AttributeItem> _attributes = new Dictionary<string, AttributeItem>();
        /// <summary>
        /// Parsed values by attribute name; an entry is used only if it has the requested type,
        /// otherwise the string is parsed again.
        /// </summary>
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        /// <summary>
        /// Child containers keyed by their own Id; AddItem points each child's SourceId at this
        /// container.
        /// </summary>
        protected readonly Dictionary<Guid, AttributeContainer> _innerItems = new Dictionary<Guid, AttributeContainer>();

        protected AttributeContainer()
        {
            CreationTime = DateTime.UtcNow;
        }

        public Guid Id
        {
            get { return _id; }
            set
            {
                _id = value;


                //Обновляем Id контейнеров, так как они были сериализованны с предыдущем Id
                var newAttrs = _attributes.Values.ToList();
                _attributes.Clear();
                _cache.Clear();

                // Each rebuilt item keeps its own Id, name, update time and value; only the owner
                // Id changes, so Initialize's ownership check keeps holding.
                foreach(var attr in newAttrs)
                {
                    _attributes.Add(attr.Name, new AttributeItem(attr.Id, _id, attr.Name, attr.UpdateTime, attr.Value));
                }

                // Children are keyed by their own Id, so only their SourceId needs repointing.
                foreach (var container in _innerItems)
                    container.Value.SourceId = value;
            }
        }

        private Guid _id;

        public Guid SourceId { get; set; }


        public DateTime CreationTime { get; set; }

        public void Initialize(AttributeContainer source, IEnumerable<string> exceptAttributes = null,  Predicate<AttributeContainer> exceptContainers = null)
        {
            // Id is copied before the attributes because the overload below rejects an empty Id
            // and any item whose SourceId differs from it.
            Id = source.Id;
            SourceId = source.SourceId;
            CreationTime = source.CreationTime;

            List<string> ownExcept = null;
            List<string> innerExcept = null;

            // Plain names exclude own attributes and also children whose type name matches; a
            // dotted name such as "ACU.UserId" is routed to children of type ACU with the "ACU."
            // prefix stripped, so those children are cloned without UserId.
            if (exceptAttributes != null)
            {
                ownExcept = exceptAttributes.Where(e => !e.Contains('.')).ToList();
                innerExcept = exceptAttributes.Where(e => e.Contains('.')).ToList();
            }

            Initialize(from a in source._attributes
                where ownExcept == null || ownExcept.All(e => e != a.Key)
                select a.Value.CloneAttributeItem());

            // A child is kept only when exceptContainers returns true for it (or when no predicate
            // is given); the same predicate is passed down to filter grandchildren.
            var sellectedInner = source._innerItems.Where(a => (ownExcept == null || ownExcept.All(e => e != a.Value.GetType().Name)) && (exceptContainers == null || exceptContainers(a.Value)));

            foreach (var inner in sellectedInner)
            {
                List<string> innerItemExcept = null;

                var m = inner.Value;

                if (innerExcept != null)
                {
                    var itemName = m.GetType().Name + '.';
                    innerItemExcept = innerExcept.Where(e => e.StartsWith(itemName)).Select(e => e.Remove(0, itemName.Length)).ToList();
                }

                // Children are cloned recursively with their own stripped exclusion list, then
                // AddItem sets their SourceId to this Id.
                AddItem(m.CloneContainer(innerItemExcept, exceptContainers));

            }

        }

        /// <summary>
        /// Throws unless Id is set and no attribute exists yet; a null list leaves the container
        /// empty. Items are validated into a temporary map first, so a bad item throws before any
        /// is added, and a repeated name keeps the last item.
        /// </summary>
        public void Initialize(IEnumerable<AttributeItem> attributes)
        {
            if (Id == Guid.Empty) throw new InvalidOperationException("Объекту не присвоено Id");
            if (_attributes.Any())  throw new InvalidOperationException("Объект уже проинициализирован");
            if (attributes == null) return;

            var attributesTemp = new Dictionary<string, AttributeItem>();
            foreach (var attr in attributes)
            {
                if (string.IsNullOrEmpty(attr.Name)) throw new ArgumentException("Один или несколько атрибутов имеет пустое значение");
                if (attr.SourceId != Id) throw new ArgumentException("Один или несколько атрибутов не принадлежат этому контейнеру");
                attributesTemp.AddOrUpdate(attr.Name, attr);
            }

            foreach (var kvp in attributesTemp)
            {
                _attributes.Add(kvp.Key, kvp.Value);
            }

        } 

        public IEnumerable<AttributeItem> Attributes
        { 
            // Returns a snapshot array, so callers can enumerate it while the container changes.
            get {return _attributes.Values.ToArray();}
        }

        public AttributeItem GetAttributeCopy(string name)
        {
            var attr = GetAttr(name);
            return attr == null ? null : attr.CloneAttributeItem();
        }

        public bool ContainsAttr(string name)
        {
            return _attributes.ContainsKey(name);
        }

        protected AttributeItem GetAttr(string name)
        {
            AttributeItem attr;
            _attributes.TryGetValue(name, out attr);
            return attr;
        }

        public string GetAttrValue(string name, string defVal = null)
        {
            var attr = GetAttr(name);
            return attr == null ? defVal : attr.Value;
        }

        /// <summary>
        /// Returns null when the attribute is missing or its text does not parse. For example, "42"
        /// read as int caches 42, so the next int read skips parsing; a later read as long fails
        /// the type check, parses again and replaces the cache entry.
        /// </summary>
        public T? GetAttrValue<T>(string name) where T : struct
        {
            object val;
            if (_cache.TryGetValue(name, out val) && val is T) return (T) val;

            var attr = GetAttr(name);
            if (attr == null) return null;

            T typedValue;
            if (TypeHelper.TryParseFromString(attr.Value, out typedValue))
            {
                _cache.AddOrUpdate(name, typedValue);
                return typedValue;
            }
            return null;
        }


        /// <summary>
        /// Same cache-then-parse flow as GetAttrValue&lt;T&gt;, but parsing goes through
        /// TypeHelper.TryParseEnum.
        /// </summary>
        public T? GetAttrValueEnum<T>(string name) where T : struct
        {
            object val;
            if (_cache.TryGetValue(name, out val) && val is T) return (T)val;

            var attr = GetAttr(name);
            if (attr == null) return null;

            T typedValue;
            if (TypeHelper.TryParseEnum(attr.Value, out typedValue))
            {
                _cache.AddOrUpdate(name, typedValue);
                return typedValue;
            }
            return null;
        }

        /// <summary>
        /// A missing or unparsable attribute yields default(T), such as 0 or false, so absence
        /// cannot be told apart from a stored default.
        /// </summary>
        public T GetAttrValueOrDefault<T>(string name) where T : struct
        {
            return GetAttrValue<T>(name) ?? default(T);
        }


        /// <summary>
        /// Strings are returned as raw text and not cached; other types are JSON-deserialized, and
        /// only a non-null result is cached, so a failed deserialization is retried on every call.
        /// </summary>
        public T GetAttrValueObj<T>(string name) where T : class
        {
            object val;
            if (_cache.TryGetValue(name, out val) && val is T) return (T)val;

            var attr = GetAttr(name);
            if (attr == null) return null;


            if (typeof(T) == typeof(string))
                return (T) (object) attr.Value;

            var typedValue = JsonHelper.DeserializeOrDefault<T>(attr.Value);

            if (typedValue != null) _cache.AddOrUpdate(name, typedValue);
            return typedValue;

        }

        /// <summary>
        /// Returns false when the attribute is missing or the CanAttrValueRemove hook refuses; a
        /// removal also drops the cached value.
        /// </summary>
        public bool TryRemoveAttr(string name)
        {
            var attr = GetAttr(name);

            if (attr == null)
                return false;

            if (!CanAttrValueRemove(attr))
                return false;

            return RemoveAttr(name);
        }

        /// <summary>
        /// A missing attribute is created when CanAttrValueCreate allows it, yet the method still
        /// returns false in that case; it returns true only when an existing attribute passes
        /// CanAttrValueChange and its string form actually changes.
        /// </summary>
        public bool TrySetAttrValue(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            var attr = GetAttr(name);
            if (attr == null)
            {
                if (CanAttrValueCreate(name, value))
                    CreateAttribute(name, value);
                return false;
            }

            return CanAttrValueChange(attr, value) && SetAttrValue(attr, value);

        }

        protected bool RemoveAttr(string name)
        {
            _cache.Remove(name);
            return _attributes.Remove(name);
        }

        /// <summary>
        /// Unlike TrySetAttrValue, this bypasses the Can* hooks; it returns true on creation,
        /// otherwise whether the existing value changed.
        /// </summary>
        protected bool SetAttrValue(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            var attr = GetAttr(name);
            if (attr == null)
            {
                CreateAttribute(name, value);
                return true;
            }

            return SetAttrValue(attr, value);
        }
        /// <summary>
        /// A missing attribute is created only if value is neither null nor equal to nullValue. For
        /// example, with an int and the default nullValue 0, setting 0 creates nothing and returns
        /// false. An existing attribute is updated to whatever is passed.
        /// </summary>
        protected bool SetAttrValueIfNotNull<T>(string name, T value, T nullValue = default(T))
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            var attr = GetAttr(name);
            if (attr == null && value != null && !value.Equals(nullValue))
            {
                CreateAttribute(name, value);
                return true;
            }
            return attr != null && SetAttrValue(attr, value);
        }



        /// <summary>
        /// String forms are compared first, so writing an equal value returns false and leaves the
        /// cache untouched. Non-string values are cached as written, which saves a parse on the
        /// next typed read. A string write removes the entry so that a stale typed value cannot be
        /// served.
        /// </summary>
        private bool SetAttrValue(AttributeItem attribute, object value)
        {
            var strVal = value.ValToString();

            if (attribute.Value == strVal) return false;

            attribute.SetValue(strVal);

            if (!(value is string)) _cache.AddOrUpdate(attribute.Name, value);
            else _cache.Remove(attribute.Name);

            return true;
        }

        private void CreateAttribute(string name, object value)
        {
            // The new item takes this container's current Id as its owner; callers check GetAttr
            // first because Dictionary.Add throws on a duplicate name.
            _attributes.Add(name, new AttributeItem(Id, name, value.ValToString()));
        }

        /// <summary>
        /// These hooks are consulted only by TrySetAttrValue and TryRemoveAttr and may be
        /// overridden by derived types to veto changes.
        /// </summary>
        protected virtual bool CanAttrValueChange(AttributeItem attr, object value)
        {
            return true;
        }

        protected virtual bool CanAttrValueCreate(string attrName, object value)
        {
            return true;
        }

        protected virtual bool CanAttrValueRemove(AttributeItem attr)
        {
            return true;
        }




        public IEnumerable<AttributeContainer> GetAllItems()
        {
            return _innerItems.Values;
        }

        /// <summary>
        /// A null item is ignored; an item whose Id is already present replaces the earlier child.
        /// </summary>
        public void AddItem<T>(T item) where T : AttributeContainer
        {
            if (item == null) return;

            item.SourceId = Id;

            _innerItems.AddOrUpdate(item.Id, item);
        }

        public void RemoveItem<T>(T item) where T : AttributeContainer
        {
            _innerItems.Remove(item.Id);
        }

        public void RemoveItem(Guid id)
        {
            _innerItems.Remove(id);
        }


        /// <summary>
        /// Returns an array, so callers may remove children while enumerating the result, as
        /// SetItemsOfType does.
        /// </summary>
        public IEnumerable<T> GetItemsOfType<T>() where T : AttributeContainer
        {
            return _innerItems.Values.OfType<T>().ToArray();
        }

        /// <summary>
        /// Replaces every child matched by OfType&lt;T&gt;, subtypes included, with the given
        /// items. Items are materialized before the removal, so a lazy sequence built from this
        /// container's children is read first; a null argument just removes them.
        /// </summary>
        public void SetItemsOfType<T>(IEnumerable<T> items) where T : AttributeContainer
        {
            List<T> sourceList = null;
            if(items != null) sourceList = items.ToList();


            foreach (var m in GetItemsOfType<T>())
            {
                _innerItems.Remove(m.Id);
            }

            if(sourceList == null) return;

            foreach (var item in sourceList)
            {
                AddItem(item);
            }
        }
       
        public object Clone()
        {
            return CloneContainer(null);
        }

        public AttributeContainer CloneContainer(IEnumerable<string> exceptAttributes = null, Predicate<AttributeContainer> exceptContainers = null)
        {
            // The runtime type needs a public parameterless constructor, otherwise Activator
            // throws before the null check is reached.
            var clon = Activator.CreateInstance(GetType()) as AttributeContainer;

            if (clon == null) throw new Exception("Не удается создать экземпляр объекта");

            clon.Initialize(this, exceptAttributes, exceptContainers);


            return clon;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((AttributeContainer)obj);
        }

        /// <summary>
        /// Mixes the reference hashes of the two dictionaries, so containers with equal content but
        /// separate dictionaries hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (_attributes != null ? _attributes.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (_innerItems != null ? _innerItems.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Id.GetHashCode();
                hashCode = (hashCode * 397) ^ SourceId.GetHashCode();
                hashCode = (hashCode * 397) ^ CreationTime.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Both dictionaries are compared with object.Equals, which for Dictionary means reference
        /// equality; each instance creates its own, so two distinct containers never compare equal.
        /// </summary>
        protected bool Equals(AttributeContainer other)
        {
            return Equals(_attributes, other._attributes) && Equals(_innerItems, other._innerItems) && Id.Equals(other.Id) && SourceId.Equals(other.SourceId) && CreationTime.Equals(other.CreationTime);
        }
    }
}
