/*
 * Extension methods that read and change tree nodes, tagged items, attribute holders, templates
 * and access-control lists. Property and attribute lists are never changed in place: each add or
 * remove copies the sequence into a list, edits the copy and assigns it back. Tag checks
 * lower-case both sides, so they ignore case. Attribute lookups match the name exactly, except in
 * SetAttributeTemplateValue. Access checks first OR-merge the ACL records of the caller's groups
 * through GetSumRecord and Sum, then test that merged record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MinoVel.Core.Tools;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;
using Beldeno.Tools;

namespace MinoVel.Entities
{
    /// <summary>
    /// Помощник для типов-сущностей
    /// </summary>
    public static partial class EntityHelper
    {
        /// <summary>
        /// Возвращает запрашиваемое свойство или null, если свойство отсутствует
        /// </summary>
        /// <param name="node"> Элемент дерева </param>
        /// <param name="tag"> Паспортный тэг </param>
        /// <returns> Свойство с паспортным значением </returns>
        public static NodeProperty GetProperty(this Node node, string tag)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (string.IsNullOrEmpty(tag)) throw new ArgumentNullException(nameof(tag));

            // A node without a property collection yields null rather than throwing, the same as a
            // node with no matching tag.
            if (node.Properties == null) return null;

            // Matching goes through HasTag, so case is ignored; when several properties carry the
            // tag, the first in collection order wins.
            return node.Properties.FirstOrDefault(p => p.HasTag(tag));
        }

        /// <summary>
        /// Возвращает запрашиваемое свойство или пустое, если свойство отсутствует
        /// </summary>
        /// <param name="node"> Элемент дерева </param>
        /// <param name="tag"> Паспортный тэг </param>
        /// <returns> Свойство с паспортным значением </returns>
        public static ValueContainer GetPropertyValue(this Node node, string tag)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (string.IsNullOrEmpty(tag)) throw new ArgumentNullException(nameof(tag));

            if (node.Properties == null) return ValueContainer.Empty;

            var property = node.Properties.FirstOrDefault(p => p.HasTag(tag));

            // Three cases give ValueContainer.Empty: no collection, no tagged property, or a
            // tagged property whose Value is null.
            return property != null && property.HasValue() ? property.Value.ValueContainer : ValueContainer.Empty;
        }

        /// <summary>
        /// Удаляет свойство узла с заданным паспортным значением
        /// </summary>
        /// <param name="node">Элемент дерева</param>
        /// <param name="tag">Паспортный тэг</param>
        /// <returns>Удалено ли свойства</returns>
        public static bool RemoveProperty(this Node node, string tag)
        {
            // Unlike the lookup methods, a null node or a null collection returns false instead of
            // throwing.
            if (node == null || node.Properties == null) return false;

            var property = node.Properties.FirstOrDefault(p => p.HasTag(tag));
            if (property == null) return false;

            // Deletion goes by the found property's Id, so every property sharing that Id is
            // removed, not only the first tagged one.
            return RemoveProperty(node, property.Id);
        }

        /// <summary>
        /// Удаляет свойство с заданным идентификатором
        /// </summary>
        /// <param name="node"> Элемент дерева </param>
        /// <param name="id"> Идентификатор удаляемого свойства </param>
        /// <returns> Удалено ли свойство </returns>
        public static bool RemoveProperty(this Node node, Guid id)
        {
            if (node == null || node.Properties == null) return false;

            // The collection is copied, filtered and assigned back, so Properties becomes a new
            // instance on every call, even when nothing matched; code still holding the old
            // sequence keeps seeing the old contents.
            var properties = node.Properties.ToList();
            int res = properties.RemoveAll(p => p.Id == id);
            node.Properties = properties;

            // RemoveAll returns how many were removed, e.g. two properties with this id give 2 and
            // true, none give 0 and false.
            return res > 0;
        }

        /// <summary>
        /// Добавляет свойство в список свойств
        /// </summary>
        /// <param name="node">Элемент дерева</param>
        /// <param name="property">Свойство</param>
        public static void AddProperty(this Node node, NodeProperty property)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (property == null) throw new ArgumentNullException(nameof(property));

            // The property is bound to this node before it is added, overwriting any NodeId it
            // already carried.
            property.NodeId = node.Id;
            // A fresh list is built on each call, starting empty when Properties is null; there is
            // no duplicate check, so adding the same property twice leaves two entries.
            List<NodeProperty> properties = node.Properties != null ? node.Properties.ToList() : new List<NodeProperty>();
            properties.Add(property);
            node.Properties = properties;
        }

        /// <summary>
        /// Добавляет коллекцию свойств в список свойств
        /// </summary>
        /// <param name="node">Элемент дерева</param>
        /// <param name="properties">Свойства</param>
        public static void AddPropertyRange(this Node node, IEnumerable<NodeProperty> properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));

            // Each item goes through AddProperty, so each gets its NodeId set and Properties is
            // rebuilt once per item; a null element throws partway through, after the earlier
            // items have already been added.
            foreach (NodeProperty property in properties)
                AddProperty(node, property);
        }

        /// <summary>
        /// Определяет разрешенные для вложения типы узлов
        /// </summary>
        /// <param name="node"> Элемент дерева </param>
        /// <returns> Разрешённые типы узлов для вложения в текущий узел </returns>
        public static IEnumerable<string> AllowedChildrenType(this Node node)
        {
            // The attribute is looked up by its exact, case-sensitive name and read as text; a
            // missing or empty value yields an empty array.
            string attrValueString = node.GetAttrValueString("AllowedChidrenTypes");
            if (string.IsNullOrEmpty(attrValueString))
            {
                return new string[0];
            }

            // Values are separated by semicolons, e.g. "Folder;Device" gives two entries; Split
            // keeps empty pieces, so "Folder;Device;" gives three, the last one empty.
            return attrValueString.Split(';');
        }

        /// <summary>
        /// Устанавливает значение свойства с заданным паспортным значением
        /// </summary>
        /// <param name="source">Объект, в котором свойства устанавливаются</param>
        /// <param name="tagProp">Паспортное значение свойства для установки</param>
        /// <param name="obj">Устанавливаемое значение</param>
        public static void SetPropertyValue(this Node source, string tagProp, object obj)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A node with no property collection, or with no property carrying the tag, is left
            // unchanged without an error; no property is created.
            if (source.Properties == null) return;

            // GetProperty is reached only when Properties is non-null, so an empty tagProp throws
            // ArgumentNullException only in that case.
            var property = source.GetProperty(tagProp);
            if (property == null) return;

            SetValue(property, obj);
        }

        /// <summary>
        /// Устанавливает значение свойства
        /// </summary>
        /// <param name="source">Устанавливаемое свойство</param>
        /// <param name="value">Устанавливаемое значение</param>
        public static void SetValue(this NodeProperty source, object value)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            // The old Value is replaced, not modified: a new PropertyValue is built for this
            // property's Id from ValueContainer.Parse of the input and is always marked
            // Quality.GOOD.
            source.Value = PropertyValue.Create(source.Id, ValueContainer.Parse(value), quality: Quality.GOOD);
        }

        /// <summary>
        /// Имеет ли свойство значение
        /// </summary>
        /// <param name="source">Свойство</param>
        /// <returns>Имеет ли свойство значение</returns>
        public static bool HasValue(this NodeProperty source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            // Only a null Value counts as missing.
            return source.Value != null;
        }

        /// <summary>
        /// Возвращает первый объект, у которого есть заданные тэги
        /// </summary>
        /// <returns>
        /// Первый объект, который удовлетворяет заданным тэгам
        /// </returns>
        public static T FirstHasTags<T>(this IEnumerable<T> source, params string[] tags)
            where T : IHasTags
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            // Null and empty tags are dropped and the rest are lower-cased, so the private helpers
            // compare against input that is already normalized; e.g. ("Pump", "", null) becomes
            // ["pump"].
            var tgs = tags.Where(t => !string.IsNullOrEmpty(t)).Select(t => t.ToLower()).ToArray();

            // A set of tags that are all empty is treated as a missing argument rather than as one
            // that matches nothing.
            if (tgs.Length == 0) throw new ArgumentNullException(nameof(tags));

            // A single tag uses Contains; several tags use set intersection, so an item matches
            // when it carries any one of them.
            return tgs.Length == 1
                ? source.FirstOrDefault(s => s.HasTagInner(tgs[0]))
                : source.FirstOrDefault(s => s.HasTagInner(tgs));
        }

        #region has tag

        /// <summary>
        /// Expects a tag that is already lower-cased; the item's names are lower-cased here, and a
        /// null name is mapped to an empty string, so it cannot match a non-empty tag.
        /// </summary>
        private static bool HasTagInner(this IHasTags item, string tag)
        {
            if (item == null || item.Tags == null) return false;
            return item.Tags.Select(t => t.Name != null ? t.Name.ToLower() : string.Empty).Contains(tag);
        }

        private static bool HasTagInner(this IHasTags item, params string[] tags)
        {
            if (item == null || item.Tags == null) return false;
            // Any overlap between the item's lower-cased names and the given tags counts as a
            // match.
            return item.Tags.Select(t => t.Name != null ? t.Name.ToLower() : string.Empty).Intersect(tags).Any();
        }

        /// <summary>
        /// Case-insensitive any-of match against the item's tag names: one argument is compared
        /// directly and more go through Intersect. An empty tags array intersects with nothing and
        /// gives false, and so do a null item and a null tag list.
        /// </summary>
        public static bool HasTag(this IHasTags item, params string[] tags)
        {
            if (item == null || item.Tags == null) return false;

            return tags.Length == 1
                ? item.Tags.Select(t => t.Name != null ? t.Name.ToLower() : string.Empty).Contains(tags.First().ToLower())
                : item.Tags.Select(t => t.Name != null ? t.Name.ToLower() : string.Empty).Intersect(tags.Select(t => t.ToLower())).Any();
        }

        #endregion

        #region has all tags

        /// <summary>
        /// True only when every given tag is present. Tags are checked one at a time with HasTag,
        /// stopping at the first miss; e.g. item tags {pump, active} with ("PUMP", "idle") fail on
        /// "idle". With no tags given, the loop never runs, so a non-null tag list gives true.
        /// </summary>
        public static bool HasAllTags(this IHasTags item, params string[] tags)
        {
            if (item == null || item.Tags == null) return false;

            bool res = true;
            foreach (string tag in tags)
            {
                res &= HasTag(item, tag);
                if (!res) break;
            }
            return res;
        }

        #endregion

        #region has no tag

        /// <summary>
        /// Negates HasTag, so it is true when none of the tags match, and also for a null item, a
        /// null tag list or an empty tags array.
        /// </summary>
        public static bool HasNoTag(this IHasTags item, params string[] tags)
        {
            return !HasTag(item, tags);
        }

        #endregion

        #region Template

        /// <summary>
        /// Intersect yields distinct shared lower-cased names, and the result is true when their
        /// count equals tags.Length; e.g. templates {a, b, c} with tags ("A", "C") give 2 == 2, so
        /// true.
        /// </summary>
        public static bool HasAllTemplatedTag(this IHasTagTemplates item, params string[] tags)
        {
            if (item == null || item.TagTemplates == null) return false;

            return item.TagTemplates.Select(t => t.Name.ToLower()).Intersect(tags.Select(t => t.ToLower())).Count() == (tags.Length);
        }

        /// <summary>
        /// Any-of match over template tag names, ignoring case; a null item or a null list gives
        /// false.
        /// </summary>
        public static bool HasTagTemplate(this IHasTagTemplates item, params string[] tags)
        {
            if (item == null || item.TagTemplates == null) return false;

            return item.TagTemplates.Select(t => t.Name.ToLower()).Intersect(tags.Select(t => t.ToLower())).Any();
        }

        /// <summary>
        /// True for a null item or a null list, because HasTagTemplate returns false there.
        /// </summary>
        public static bool HasNoTagTemplate(this IHasTagTemplates item, params string[] tags)
        {
            return !HasTagTemplate(item, tags);
        }

        #endregion

        #region attributes

        /// <summary>
        /// Returns a clone, so the caller can change it without touching the stored attribute; a
        /// missing attribute gives null.
        /// </summary>
        public static AttributeItem GetAttributeCopy(this IHasAttributes source, string name)
        {
            AttributeItem attribute = source.GetAttribute(name);
            return attribute == null ? null : attribute.CloneAttributeItem();
        }


        public static bool ContainsAttr(this IHasAttributes source, string name)
        {
            // Names are compared exactly and case-sensitively.
            return source.Attributes.Any(n => n.Name == name);
        }


        public static AttributeItem GetAttribute(this IHasAttributes source, string name)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));

            // A null Attributes list yields null through the null-conditional operator, the same
            // as no matching name.
            return source.Attributes?.FirstOrDefault(a => a.Name == name);
        }

		 /// <summary>
		 /// An attribute that exists but holds a null or empty string is treated like a missing one
		 /// and returns defVal.
		 /// </summary>
		 public static string GetAttrValueString(this IHasAttributes source, string name, string defVal = null)
        {
            AttributeItem attribute = source.GetAttribute(name);
            if (attribute == null) return defVal;
			
			var value = attribute.StringVal;
	        if (string.IsNullOrEmpty(value)) return defVal;

            return value;
        }
        
        public static bool HasAttr(this IHasAttributes source, string name, string defVal = null)
        {
            // Checks only that the attribute exists; its value is not read.
            return source.GetAttribute(name) != null;
        }


        /// <summary>
        /// Parses StringVal with TypeHelper.TryParseFromString; a missing attribute and an
        /// unparseable value both give null, so the result cannot tell them apart.
        /// </summary>
        public static T? GetAttrValue<T>(this IHasAttributes source, string name)
            where T : struct
        {
            AttributeItem attribute = source.GetAttribute(name);
            if (attribute == null) return null;

			T value;
            if (TypeHelper.TryParseFromString(attribute.StringVal, out value))
                return value;
			return null;
        }

        /// <summary>
        /// Same as GetAttrValue, but parses through TypeHelper.TryParseEnum.
        /// </summary>
        public static T? GetAttrValueEnum<T>(this IHasAttributes source, string name)
            where T : struct
        {
            AttributeItem attribute = source.GetAttribute(name);
            if (attribute == null) return null;

			T value;
            if (TypeHelper.TryParseEnum(attribute.StringVal, out value))
                return value;
			return null;
        }

        public static T GetAttrValueOrDefault<T>(this IHasAttributes source, string name)
            where T : struct
        {
            // Turns a missing or unparseable value into default(T), e.g. 0 for int, which looks
            // the same as a stored zero.
            return source.GetAttrValue<T>(name).GetValueOrDefault();
        }

        public static T GetAttrValueObj<T>(this IHasAttributes source, string name)
            where T : class
        {
            AttributeItem attribute = source.GetAttribute(name);
            if (attribute == null) return null;

            // Strings are returned as stored, without JSON; any other class type is deserialized
            // from StringVal through JsonHelper.DeserializeOrDefault.
            if (typeof(T) == typeof(string))
            {
                return attribute.StringVal as T;
            }

            return JsonHelper.DeserializeOrDefault<T>(attribute.StringVal);
        }

        #endregion

        #region TemplatesAttr
        
        

        /// <summary>
        /// Template counterpart of GetAttrValue; it looks up AttributeTemplates by exact name.
        /// </summary>
        public static T? GetTmplAttrValue<T>(this IHasAttributesTemplates source, string name)
            where T : struct
        {
            AttributeTemplate attribute = source.GetTmplAttribute(name);
            if (attribute == null) return null;

			T value;
            if (TypeHelper.TryParseFromString(attribute.StringVal, out value))
                return value;
			return null;
        }

        public static T GetTmplAttrValueOrDefault<T>(this IHasAttributesTemplates source, string name)
            where T : struct
        {
            return source.GetTmplAttrValue<T>(name).GetValueOrDefault();
        }
        #endregion

        public static Guid? GetOriginalSourceId(this IHasAttributes hasAttr)
        {
            // Reads the "OriginalSource" attribute parsed as a Guid; gives null when it is absent
            // or cannot be parsed.
            return hasAttr.GetAttrValue<Guid>("OriginalSource");
        }

        public static bool SetAttributeValue(this IHasAttributes source, string name, object value)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));

            // The lookup uses the exact name, so "Color" and "color" are kept as two separate
            // attributes.
            var attribute = source.GetAttribute(name);
            if (attribute == null)
            {
                // A new attribute gets a fresh Id and is bound to the source through SourceId
                // before its value is set.
                attribute = new AttributeItem { Id = Guid.NewGuid(), Name = name, SourceId = source.Id };
                attribute.SetValue(value);

                // The list is rebuilt and assigned back so that source.Attributes holds the new
                // attribute.
                List<AttributeItem> attributes = source.Attributes != null ? source.Attributes.ToListIfNot() : new List<AttributeItem>();
                attributes.Add(attribute);
                source.Attributes = attributes;
                return true;
            }

            // An existing attribute changes only when the string form differs; e.g. value 5 over a
            // stored "5" leaves it and UpdateTime untouched and returns false. The result
            // therefore reports whether anything was created or changed.
            string strVal = TypeHelper.ValToString(value);
            if (strVal != attribute.StringVal)
            {
                attribute.StringVal = strVal;
                attribute.UpdateTime = DateTime.UtcNow;
                return true;
            }
            return false;
        }



        #region templates.attributes
        public static AttributeTemplate GetTmplAttribute(this IHasAttributesTemplates source, string name)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));

            return source.AttributeTemplates?.FirstOrDefault(a => a.Name == name);
        }

        public static string GetTmplAttrValueString(this IHasAttributesTemplates source, string name, string defVal = null)
        {
            AttributeTemplate attribute = source.GetTmplAttribute(name);
            if (attribute == null) return defVal;
            var value = attribute.StringVal;
            if (string.IsNullOrEmpty(value)) return defVal;
            return value;
        }



        /// <summary>
        /// Устанавливает значение атрибута. Если атрибут отсутствует, то он создается автоматически (Id, Name, HatId, StringValue)
        /// </summary>
        public static void SetAttributeTemplateValue(this IHasAttributesTemplates hat, string name, object value)
        {
            if (hat == null) throw new ArgumentNullException(nameof(hat));
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));

            // A null list is replaced before the lookup, so the rest of the method can append to
            // it.
            if (hat.AttributeTemplates == null) hat.AttributeTemplates = new List<AttributeTemplate>();

            // Unlike GetTmplAttribute and SetAttributeValue, this match ignores case, so "Color"
            // finds an existing "color" and keeps its stored name.
            AttributeTemplate attribute = hat.AttributeTemplates.FirstOrDefault(t => t.Name.ToLower() == name.ToLower());
            if (attribute == null)
            {
                List<AttributeTemplate> attributes = hat.AttributeTemplates.ToListIfNot();

                // A new template gets creation and update timestamps and is bound to its owner
                // through SourceId; StringVal is filled by SetValue below.
                attribute = new AttributeTemplate
                {
                    Id = Guid.NewGuid(),
                    CreationTime = DateTime.UtcNow,
                    UpdateTime = DateTime.UtcNow,
                    Name = name,
                    SourceId = hat.Id,
                };
                attributes.Add(attribute);
                hat.AttributeTemplates = attributes;
            }
            // SetValue runs for both existing and new templates and refreshes UpdateTime each
            // time, even when the string is unchanged.
            attribute.SetValue(value);
        }
        #endregion

        public static INodeTemplate FindTemplate(this INodeTemplate source, Predicate<INodeTemplate> predicate)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            // Depth-first, pre-order search: the source is tested first, then each child subtree
            // in order. FirstOrDefault pulls results lazily, so later subtrees are not visited
            // after a hit. The result is null when nothing matches.
            if (predicate(source))
                return source;

            if (source.Children == null)
                return null;

            var res = source.Children
                .Select(nodeTemplateInstance => nodeTemplateInstance.FindTemplate(predicate))
                .FirstOrDefault(res1 => res1 != null);

            return res;
        }

        public static bool HasDeniedRecord(this IHasAccessList hasAcl, EPermissionType permission, IEnumerable<Guid> groupIds)
        {
            // HasFlag requires every bit of permission to be within AvailablePermissions;
            // otherwise the request is rejected before any record is read.
            if (!hasAcl.AvailablePermissions.HasFlag(permission))
                throw new ArgumentOutOfRangeException(nameof(permission), "Запрашиваемые разрешения не могут быть применены к объекту");

            // The decision is made on the OR-merged record of all the given groups, not on any
            // single record.
            var rec = hasAcl.GetSumRecord(groupIds);
            return rec.IsDenied(permission);
        }

        public static bool HasAllowedRecord(this IHasAccessList hasAcl, EPermissionType permission, IEnumerable<Guid> groupIds)
        {
            if (!hasAcl.AvailablePermissions.HasFlag(permission))
                throw new ArgumentOutOfRangeException(nameof(permission), "Запрашиваемые разрешения не могут быть применены к объекту");

            var rec = hasAcl.GetSumRecord(groupIds);
            return rec.IsAllowed(permission);
        }

        public static bool IsAllowed(this IHasAccessList hasAcl, EPermissionType permission, IEnumerable<Guid> groupIds)
        {
            if (!hasAcl.AvailablePermissions.HasFlag(permission))
                throw new ArgumentOutOfRangeException(nameof(permission), "Запрашиваемые разрешения не могут быть применены к объекту");

            // With NoInherit set, access needs an allow in the merged record; otherwise access is
            // granted unless the merged record denies it.
            return hasAcl.NoInherit
                ? hasAcl.HasAllowedRecord(permission, groupIds)
                : !hasAcl.HasDeniedRecord(permission, groupIds);
        }

        public static AccessControlRecord GetSumRecord(this IHasAccessList hasAcl, IEnumerable<Guid> groupIds)
        {
            if (hasAcl == null) throw new ArgumentNullException(nameof(hasAcl));
            if (groupIds == null) throw new ArgumentNullException(nameof(groupIds));

            // Starts from an empty record and folds in, through Sum, each ACL record whose GroupId
            // is in groupIds; a null ACL returns the starting record unchanged.
            var result = AccessControlRecord.CreateEmpty();

            if (hasAcl.AccessControlList != null)
            {
                // groupIds is searched once for each record, so it is enumerated many times.
                foreach (var record in hasAcl.AccessControlList.Where(c => groupIds.Contains(c.GroupId)))
                {
                    result.Sum(record);
                }
            }

            return result;
        }

        public static EPermissionType GetAllowed(this IHasAccessList hasAcl, IEnumerable<Guid> groupIds)
        {
            var sum = hasAcl.GetSumRecord(groupIds);
            // Effective rights are the allowed bits with every denied bit cleared, so a deny from
            // any group wins over an allow; e.g. Allowed 7 and Denied 2 give 7 & ~2 = 5.
            return sum == null ? EPermissionType.None : (EPermissionType)((int)sum.Allowed & ~((int)sum.Denied));
        }

        public static void Sum(this AccessControlRecord source, AccessControlRecord record)
        {
            // Merges into source in place with bitwise OR, so rights from several records add up
            // and are never taken away.
            source.Allowed |= record.Allowed;
            source.Denied |= record.Denied;
        }

        public static void Sum(this AccessControlRecord source, IEnumerable<AccessControlRecord> records)
        {
            // Applies the single-record merge to each record in turn; the order does not matter
            // because OR is commutative.
            foreach (var rec in records)
                source.Sum(rec);
        }

        #region Tags
        public static bool HasTag(this IHasTagString item, params string[] tags)
        {
            if (item == null || item.Tags == null) return false;

            // Same any-of match, ignoring case, as the IHasTags version, but over plain tag
            // strings.
            return tags.Length == 1
                ? item.Tags.Select(t => t.ToLower()).Contains(tags.First().ToLower())
                : item.Tags.Select(t => t.ToLower()).Intersect(tags.Select(t => t.ToLower())).Any();
        }

        public static bool HasAllTags(this IHasTagString item, params string[] tags)
        {
            if (item == null || item.Tags == null) return false;

            // Every tag must be present; the loop stops at the first miss and gives true for an
            // empty tags array when Tags is non-null.
            bool res = true;
            foreach (string tag in tags)
            {
                res &= HasTag(item, tag);
                if (!res) break;
            }
            return res;
        }

        public static bool HasNoTag(this IHasTagString item, params string[] tags)
        {
            // True when no tag matches, and also for a null item or a null tag list.
            return !HasTag(item, tags);
        }
        #endregion

        /// <summary>
        /// Обеспечивает обмен произвольных ValueContainer значений на объект заданного типа
        /// </summary>
        public static T? GetEnum<T>(this ValueContainer value)
            where T : struct
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            var type = typeof(T);
            // When the container can give an Int32, only the numeric path is tried. The number is
            // returned only if it is a defined member, e.g. 7 for an enum defining 0 to 2 gives
            // null, with no fallback to the string path.
            if (value.CanGetInt32())
            {
                var intResult = value.GetInt32();
                if (Enum.IsDefined(type, intResult))
                {
                    return (T)Enum.ToObject(type, intResult);
                }
            }
            else if (value.CanGetString())
            {
                T enumResult;
                // Text is parsed by member name with Enum.TryParse, which is case-sensitive in
                // this overload.
                if (Enum.TryParse(value.GetString(), out enumResult))
                    return enumResult;
            }

            // null covers undefined numbers, unparseable text and containers that offer neither
            // form.
            return null;
        }

        public static bool CanGetUshort(this ValueContainer value)
        {
            // These three methods are thin aliases that pass straight through to the UInt16
            // accessors.
            return value.CanGetUInt16();
        }

        public static ushort GetUshort(this ValueContainer value)
        {
            return value.GetUInt16();
        }

        public static ushort? GetUshortSafe(this ValueContainer value)
        {
            return value.GetUInt16Safe();
        }
    }
}
