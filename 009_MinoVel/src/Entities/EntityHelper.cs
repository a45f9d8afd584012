/*
 * Extension methods that edit an entity's tags, tag templates and attributes, and report each
 * change as a DomainOperation (add, edit or delete). The range add methods loop over the
 * single-item adds and skip names that are already present. The single-item removes wrap the range
 * removes. Each edit assigns the resulting list back to the entity property, so the property
 * setter sees the change. Single-item methods return null when there was nothing to change, such
 * as a duplicate name or a missing item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;

namespace MinoVel.Entities
{
    public static partial class EntityHelper
    {
        #region Tag manipulations

        /// <summary>
        /// Creates a Tag for each name through AddTag and keeps only the operations actually
        /// produced. A name that repeats an existing tag, or an earlier name in the same sequence,
        /// leaves no entry. A null sequence returns null, not an empty list.
        /// </summary>
        public static IEnumerable<DomainOperation> AddTagRange(this IHasTags hasTags, IEnumerable<string> tags, bool isSystem = true)
        {
            if (tags == null)
                return null;
            
            var res = new List<DomainOperation>();
            foreach (var tag in tags)
            {
                var op = AddTag(hasTags, tag, isSystem);
                if (op != null)
                    res.Add(op);
            }
            return res;

        }

        /// <summary>
        /// Stores the given Tag instances as they are and collects the non-null operations in the
        /// same way. The sequence itself must be non-null, because foreach over null throws.
        /// </summary>
        public static IEnumerable<DomainOperation> AddTagRange(this IHasTags hasTags, IEnumerable<Tag> tags)
        {
            var res = new List<DomainOperation>();
            foreach (var tag in tags)
            {
                var op = AddTag(hasTags, tag);
                if (op != null)
                    res.Add(op);
            }
            return res;

        }

        /// <summary>
        /// Wraps the name in a new Tag with a fresh Guid, the chosen IsSystem flag and the owner's
        /// Id as SourceId. It then defers to the Tag overload, which decides whether the name is a
        /// duplicate.
        /// </summary>
        public static DomainOperation AddTag(this IHasTags hasTags, string tag, bool isSystem = true)
        {
            if (hasTags == null)
                throw new ArgumentNullException("hasTags");

            var newTag = new Tag()
            {
                Id = Guid.NewGuid(),
                IsSystem = isSystem,
                Name = tag,
                SourceId = hasTags.Id,
            };

            return AddTag(hasTags, newTag);
        }

        public static DomainOperation AddTag(this IHasTags hasTags, Tag tag)
        {
            if (hasTags == null)
                throw new ArgumentNullException("hasTags");
            if (tag == null)
                throw new ArgumentNullException("tag");

            // The duplicate check ignores case: with an existing tag "Red", adding "red" returns
            // null and leaves Tags untouched.
            if (hasTags.Tags?.Any(t => t.Name.ToLower() == tag.Name.ToLower()) == true)
                return null;

            // A null Tags collection starts a fresh list, and the list is reassigned so the
            // owner's setter runs.
            var tags = hasTags.Tags != null ? hasTags.Tags.ToListIfNot() : new List<Tag>();
            tags.Add(tag);
            hasTags.Tags = tags;

            return DomainOperation.CreateForAdd(tag);
        }

        /// <summary>
        /// Removes a single name through RemoveTagRange and returns its delete operation, or null
        /// when no tag has exactly that name.
        /// </summary>
        public static DomainOperation RemoveTag(this IHasTags hasTags, string tag)
        {
            return RemoveTagRange(hasTags, new[] { tag }).FirstOrDefault();
        }

        public static IEnumerable<DomainOperation> RemoveTagRange(this IHasTags hasTags, IEnumerable<string> tags)
        {
            if (hasTags == null)
                throw new ArgumentNullException("hasTags");
            
            // A null name list or an owner with no tags yields an empty list rather than null,
            // unlike AddTagRange.
            if (tags == null || hasTags.Tags == null)
                return new List<DomainOperation>();

            var res = new List<DomainOperation>();

            // Works on a copy so tags can be removed while the names are iterated. The copy is
            // written back even when nothing matched.
            var ourTags = hasTags.Tags.ToList();
            foreach (var tag in tags)
            {
                // Matching here is case-sensitive, unlike AddTag, so removing "red" leaves "Red"
                // in place. Each name removes at most one tag, the first match.
                var hisTag = ourTags.FirstOrDefault(t => t.Name == tag);
                if (hisTag != null)
                {
                    ourTags.Remove(hisTag);
                    res.Add(DomainOperation.CreateForDelete(hisTag));
                }
            }
            hasTags.Tags = ourTags;
            return res;
        }

        #endregion


        #region Tag manipulations

        /// <summary>
        /// Builds TagTemplates from names with the same duplicate skipping as AddTagRange, and
        /// returns null for a null sequence.
        /// </summary>
        public static IEnumerable<DomainOperation> AddTagTemplateRange(this IHasTagTemplates hasTemplatedTag, IEnumerable<string> tags, bool isSystem = true)
        {
            if (tags == null)
                return null;
            var res = new List<DomainOperation>();
            foreach (var tag in tags)
            {
                var op = AddTagTemplate(hasTemplatedTag, tag, isSystem);
                if (op != null)
                    res.Add(op);
            }
            return res;
        }

        public static IEnumerable<DomainOperation> AddTagTemplateRange(this IHasTagTemplates hasTemplatedTag, IEnumerable<TagTemplate> tags)
        {
            var res = new List<DomainOperation>();
            foreach (var tag in tags)
            {
                var op = AddTagTemplate(hasTemplatedTag, tag);
                if (op != null)
                    res.Add(op);
            }
            return res;

        }

        /// <summary>
        /// Creates a TagTemplate with a new Guid and the owner's Id as SourceId. The TagTemplate
        /// overload then checks for duplicates.
        /// </summary>
        public static DomainOperation AddTagTemplate(this IHasTagTemplates hasTemplatedTag, string tag, bool isSystem = true)
        {
            var newTag = new TagTemplate()
            {
                Id = Guid.NewGuid(),
                IsSystem = isSystem,
                Name = tag,
                SourceId = hasTemplatedTag.Id,
            };

            return AddTagTemplate(hasTemplatedTag, newTag);
        }

        public static DomainOperation AddTagTemplate(this IHasTagTemplates hasTemplatedTag, TagTemplate tag)
        {
            if (hasTemplatedTag == null)
                throw new ArgumentNullException("hasTemplatedTag");
            if (tag == null)
                throw new ArgumentNullException("tag");

            // Uses the same case-insensitive name check as AddTag, applied to TagTemplates.
            if (hasTemplatedTag.TagTemplates?.Any(t => t.Name.ToLower() == tag.Name.ToLower()) == true)
                return null;

            var tags = hasTemplatedTag.TagTemplates != null ? hasTemplatedTag.TagTemplates.ToListIfNot() : new List<TagTemplate>();
            tags.Add(tag);
            hasTemplatedTag.TagTemplates = tags;

            return DomainOperation.CreateForAdd(tag);
        }

        public static DomainOperation RemoveTagTemplate(this IHasTagTemplates hasTemplatedTag, string tag)
        {
            return RemoveTagTemplateRange(hasTemplatedTag, new []{tag}).FirstOrDefault();
        }

        /// <summary>
        /// Mirrors RemoveTagRange for templates: an exact-name match, the first match per name, and
        /// the copy written back to TagTemplates.
        /// </summary>
        public static IEnumerable<DomainOperation> RemoveTagTemplateRange(this IHasTagTemplates hasTemplatedTag, IEnumerable<string> tags)
        {
            if (hasTemplatedTag == null)
                throw new ArgumentNullException("hasTemplatedTag");
            if (tags == null || hasTemplatedTag.TagTemplates == null)
                return new List<DomainOperation>();

            var res = new List<DomainOperation>();
            var ourTags = hasTemplatedTag.TagTemplates.ToList();
            foreach (var tag in tags)
            {
                var hisTag = ourTags.FirstOrDefault(t => t.Name == tag);
                if (hisTag != null)
                {
                    ourTags.Remove(hisTag);
                    res.Add(DomainOperation.CreateForDelete(hisTag));
                }
            }
            hasTemplatedTag.TagTemplates = ourTags;
            return res;
        }

        #endregion

        #region add/remove attributes

        /// <summary>
        /// Removes the first attribute with exactly this name and returns its delete operation.
        /// Returns null when there are no attributes or no match.
        /// </summary>
        public static DomainOperation RemoveAttr(this IHasAttributes source, string name)
        {
            if (source.Attributes == null)
                return null;
            var attrs = source.Attributes.ToListIfNot();
            var attr = attrs.FirstOrDefault(a => a.Name == name);
            if (attr == null)
                return null;
            attrs.Remove(attr);
            source.Attributes = attrs;
            
            return DomainOperation.CreateForDelete(attr);
        }

        /// <summary>
        /// Applies the RemoveAttr logic to AttributeTemplates, with the same null result when
        /// nothing is removed.
        /// </summary>
        public static DomainOperation RemoveTmplAttr(this IHasAttributesTemplates source, string name)
        {
            if (source.AttributeTemplates == null)
                return null;
            var attrs = source.AttributeTemplates.ToListIfNot();
            var attr = attrs.FirstOrDefault(a => a.Name == name);
            if (attr == null)
                return null;
            attrs.Remove(attr);
            source.AttributeTemplates = attrs;

            return DomainOperation.CreateForDelete(attr);
        }

        #endregion

        #region set attr value

        /// <summary>
        /// Задаёт значение атрибута, создавая его при отсутствии. Возвращает операцию добавления или
        /// изменения атрибута, либо null, если значение не изменилось.
        /// </summary>
        public static DomainOperation SetAttrValue(this IHasAttributes source, string name, object value)
        {
            // Existence is read before the set, because SetAttributeValue may create the
            // attribute, and afterwards add and edit could no longer be told apart.
            var exists = source.GetAttribute(name) != null;
            if (!source.SetAttributeValue(name, value))
                return null;

            // Looks the attribute up again after the set, so the operation carries the created or
            // updated instance.
            var attr = source.GetAttribute(name);
            return exists ? DomainOperation.CreateForEdit(attr) : DomainOperation.CreateForAdd(attr);
        }

        /// <summary>
        /// Same as SetAttrValue, applied to attribute templates: the add or edit operation of the
        /// attribute template.
        /// </summary>
        public static DomainOperation SetTmplAttrValue(this IHasAttributesTemplates source, string name, object value)
        {
            // Records existence before SetAttributeTemplateValue runs, so the add-or-edit choice
            // reflects the state before the call.
            var exists = source.GetTmplAttribute(name) != null;
            source.SetAttributeTemplateValue(name, value);

            var attr = source.GetTmplAttribute(name);
            return exists ? DomainOperation.CreateForEdit(attr) : DomainOperation.CreateForAdd(attr);
        }

        /// <summary>
        /// Returns true when SetAttrValue produced an add or edit operation, and false when the set
        /// reported no change.
        /// </summary>
        public static bool SetValue(this IHasAttributes source, string name, object value)
        {
            return source.SetAttrValue(name, value) != null;
        }

        #endregion
        

        #region set allowed refs and tags

        /// <summary>
        /// Stores the allowed child types in the "AllowedChidrenTypes" attribute, creating it on
        /// first use. The resulting operation is discarded.
        /// </summary>
        public static void SetAllowedChildrenType(this Node node, string types)
        {
            node.SetAttrValue("AllowedChidrenTypes", types);
        }

        /// <summary>
        /// Writes the same attribute for a NodeTemplateInstance.
        /// </summary>
        public static void SetAllowedChildrenType(this NodeTemplateInstance node, string types)
        {
            node.SetAttrValue("AllowedChidrenTypes", types);
        }

        #endregion
        
        #region HierarchyItem

        /// <summary>
        /// Searches the hierarchy's data through HierarchyHelper.FindData, matching on Id. A null
        /// source throws before any search runs.
        /// </summary>
        public static TData FindById<TData>(this Infrastructure.Hierarchy.HierarchyItem<TData> source, Guid id)
            where TData : class, IHasId
        {
            if (source == null)
                throw new ArgumentNullException("source");
            return Infrastructure.Hierarchy.HierarchyHelper.FindData(source, (TData d) => d.Id == id);
        }

        #endregion
    }
}
