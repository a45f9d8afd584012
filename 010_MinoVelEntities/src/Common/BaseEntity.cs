/*
 * Base for entities: it gives each one a Guid Id and a UTC creation time, and provides
 * reflection-driven equality, cloning and copying over all public properties. Equals walks the
 * properties and uses IsEqualCollection to compare collections without regard to order. Clone
 * rebuilds the object with the same Id, recreating collections as List<T> and cloning ICloneable
 * items. Copy works the same way but gives the object and every nested BaseEntity in its
 * collections a new Id, points [ParentLink] Guids at the new parent, and records the source Id as
 * an OriginalSource attribute. Both build the new instance with Activator.CreateInstance, so the
 * concrete type needs a public parameterless constructor.
 */
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MinoVel.Entities.Common
{
    /// <summary>
    /// Базовый класс для всех классов сущностей
    /// </summary>
    public class BaseEntity : IBaseEntity, IHasId, ICloneable, IDomainEntity
    {
        /// <summary>
        /// The creation time is stamped here, so a reflective clone first gets a fresh time and
        /// then has it overwritten by the copied CreationTime unless that name is excluded.
        /// </summary>
        public BaseEntity()
        {
            CreationTime = DateTime.UtcNow;
        }
        [JsonProperty(Order = -10)]
        public Guid Id { get; set; }

        public DateTime CreationTime { get => _creationTime; set => _creationTime = value; }
        private DateTime _creationTime;

        /// <summary>
        /// Compares as multisets: order is ignored, but duplicate counts matter, and items match by
        /// their own Equals. The same reference or two nulls are equal; one null is not. Example:
        /// [a, b, a] vs [a, a, b] is equal, [a, b] vs [a, a] is not.
        /// </summary>
        private static bool IsEqualCollection(IEnumerable collection1, IEnumerable collection2)
        {
            if(collection1 == collection2)
            {
                return true;
            }
            if (collection1 == null && collection2 != null || collection1 != null && collection2 == null)
            {
                return false;
            }

            if (collection1 != null)
            {
                var col1 = collection1.Cast<object>().ToList();
                var col2 = collection2.Cast<object>().ToList();
                
                if(col1.Count != col2.Count)
                {
                    return false;
                }

                // Removes one match per element of the first list; an element with no remaining
                // match means a missing item. Example: [a, a] vs [a, a] removes one a per pass.
                if(col1.Any(c1 => { var i = col2.FindIndex(c2 => c2.Equals(c1)); if (i < 0) return true; col2.RemoveAt(i); return false; }))
                {
                    return false;
                }

                if (col2.Any())
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Value equality over every public property of the runtime type, including Id and
        /// CreationTime; instances of different concrete types are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null)
            {
                return false;
            }
            var type1 = GetType();
            var type2 = obj.GetType();
            if(type1 != type2)
            {
                return false;
            }

            foreach (var prop in type1.GetProperties())
            {
                var val1 = prop.GetValue(this);
                var val2 = prop.GetValue(obj);
                // Exactly one null side means unequal; when both are null the loop moves on to the
                // next property.
                if (val1 == null && val2 != null || val1 != null && val2 == null)
                {
                    return false;
                }
                if(val1 != null || val2 != null)
                {
                    // Strings are tested first because string is also IEnumerable and would
                    // otherwise fall into the character-by-character collection branch.
                    if(val1 is string)
                    {
                        var v1 = val1 as string;
                        var v2 = val2 as string;
                        if(v2 == null)
                        {
                            return false;
                        }

                        if (v1 !=  v2)
                        {
                            return false;
                        }
                    }
                    else if(val1 is IEnumerable)
                    {
                        // Nested collections compare as multisets, so element order does not
                        // affect equality.
                        if(!IsEqualCollection(val1 as IEnumerable, val2 as IEnumerable))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Other values use their own Equals, so a nested BaseEntity value recurses
                        // into this same property-by-property comparison.
                        if(!val1.Equals(val2))
                        {
                            return false;
                        }
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// Entities that compare Equal have the same Id, so they hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Keeps every public read-write property; derived types such as AttributeItem and
        /// NodePresentation override this to clone selectively.
        /// </summary>
        public virtual object Clone()
        {
            return Clone(this, null);
        }

        /// <summary>
        /// Возвращает копию объекта сущности
        /// </summary>
        /// <param name="except">Свойства не включаемые в копию</param>
        /// <returns>Клок объекта</returns>
        public object Clone(params string[] except)
        {
            return Clone(this, except);
        }

        /// <summary>
        /// Virtual so that Copy of a parent, which calls item.Copy(newId) on each nested
        /// BaseEntity, reaches a derived type's override.
        /// </summary>
        public virtual object Copy(Guid? parentId = null)
        {
            return Copy(this, parentId);
        }
        /// <summary>
        /// Works on any object, not only BaseEntity. A property that lacks a getter or a setter, or
        /// whose name is in except, keeps whatever the new instance's constructor set.
        /// </summary>
        public static object Clone(object obj, IEnumerable<string> except = null)
        {
            var itemType = obj.GetType();
            var clone = Activator.CreateInstance(itemType);


            List<string> exceptProps = new List<string>(except ?? new string[] { }); ;

            // The sort key is 1 for Id and 100 for all others, which puts Id first; the rest keep
            // their reflection order because OrderBy is stable.
            foreach (var prop in itemType.GetProperties().OrderBy(p => p.Name == "Id" ? 1 : 100))
            {
                    if (!exceptProps.Contains(prop.Name) && prop.CanWrite && prop.CanRead)
                    {
                        var val = prop.GetValue(obj);

                        try
                        {
                            // Strings are excluded so they are assigned whole instead of being
                            // rebuilt as a list of chars.
                            if (val is IEnumerable && !(val is string))
                            {
                                var colType = val.GetType();
                                // The element type comes from an array or from the last generic
                                // argument, so Tag[] and List<Tag> both yield Tag.
                                var elementType = colType.GetElementType() ?? colType.GetGenericArguments().LastOrDefault();
                                var uLst = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType)); //Всегда List, т.к. интерфейс Ilist не требует реализации добавления в конструкторе
                                IList newList = uLst as IList;
                                if (newList != null)
                                {
                                    foreach (var item in val as IEnumerable)
                                    {
                                        object copy;
                                        if (item is ICloneable)
                                        {
                                            // ICloneable items are cloned, which for nested
                                            // entities runs their own Clone override and keeps
                                            // their Ids; other items are shared with the source.
                                            copy = (item as ICloneable).Clone();
                                        }
                                        else
                                        {
                                            copy = item;
                                        }
                                        newList.Add(copy);
                                    }
                                    // Works only when the property type accepts a List<T>, such as
                                    // IEnumerable<T> or IList<T>. A property typed T[] makes
                                    // SetValue throw, and the fallback below then assigns the
                                    // source array itself.
                                    prop.SetValue(clone, newList);
                                }
                                else
                                {
                                    prop.SetValue(clone, val);
                                }
                            }
                            else
                            {
                                if (val is ICloneable)
                                {
                                    prop.SetValue(clone, (val as ICloneable).Clone());
                                }
                                else
                                {
                                    prop.SetValue(clone, val);
                                }
                            }
                            // Skips the fallback assignment once the try block has finished.
                            continue;

                        }
                        catch
                        {

                        }
                        // Fallback after any exception in the try block, including a non-generic
                        // collection whose element type is null: the source value is assigned as
                        // is, so the clone shares that reference.
                        if (prop.CanWrite)
                        {
                            prop.SetValue(clone, val);
                        }
                }
            }

            return clone;
        }

        /// <summary>
        /// Клонирование с изменением идетификаторов аналогино Copy-and-paste
        /// </summary>
        /// <param name="parentId">Идентификатор родительского объекта, в который вложен копируемый объект (можно задать, если копируется 1 объект)</param>
        /// <returns></returns>
        private static object Copy(BaseEntity obj, Guid? parentId = null)
        {
            var itemType = obj.GetType();
            var clone = Activator.CreateInstance(itemType);
            // The new Id exists before the properties are walked, so nested entities copied below
            // can receive it as their parent id.
            var thisId = Guid.NewGuid();
            var originId = obj.Id;

            (clone as BaseEntity).Id = thisId;

            List<PropertyInfo> copingProps = new List<PropertyInfo>(); 

            foreach (var prop in itemType.GetProperties())
            {
                if (prop.Name != "Id" && prop.CanRead && prop.CanWrite)
                {
                    // Parent links are rewritten only when parentId is given; a top-level Copy()
                    // without an argument keeps the source's link values.
                    if (parentId != null)
                    {
                        var parnetLinkAttr = prop.GetCustomAttribute<ParentLinkAttribute>();
                        if (parnetLinkAttr != null)
                        {
                            // Only Guid and Guid? parent links are replaced; a marked property of
                            // another type is copied like any other property.
                            if (prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?))
                            {
                                prop.SetValue(clone, parentId);
                                continue;
                            }
                        }
                    }
                    copingProps.Add(prop);
                }
            }


            foreach (var prop in copingProps)
            {
                    var val = prop.GetValue(obj);

                    try
                    {
                        if (val is IEnumerable && !(val is string))
                        {
                            var colType = val.GetType();
                            var elementType = colType.GetElementType() ?? colType.GetGenericArguments().LastOrDefault();
                            var uLst = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType)); //Всегда List, т.к. интерфейс Ilist не требует реализации добавления в конструкторе
                            if (uLst is IList newList)
                            {
                                foreach (var item in val as IEnumerable)
                                {
                                    object copy;
                                    // Nested entities are copied, not cloned: each gets a new Id
                                    // and points its [ParentLink] property at this copy. Example:
                                    // copying a presentation P yields new id N, and each Tag in
                                    // Tags gets a fresh Id with SourceId N.
                                    if (item is BaseEntity)
                                    {
                                        copy = (item as BaseEntity).Copy(thisId);
                                    }
                                    else if (item is ICloneable)
                                    {
                                        copy = (item as ICloneable).Clone();
                                    }
                                    else
                                    {
                                        copy = item;
                                    }
                                    newList.Add(copy);
                                }
                                prop.SetValue(clone, newList);
                            }
                            else
                            {
                                prop.SetValue(clone, val);
                            }
                        }
                        else
                        {
                            // Non-collection values are only cloned, so a BaseEntity held in a
                            // single property keeps its original Id.
                            if (val is ICloneable)
                            {
                                prop.SetValue(clone, (val as ICloneable).Clone());
                            }
                            else
                            {
                                prop.SetValue(clone, val);
                            }
                        }
                        continue;

                    }
                    catch
                    {
                    }
                    if (prop.CanWrite)
                    {
                        prop.SetValue(clone, val);
                    }
            }
            // Runs after the Attributes collection has been rebuilt as a new list, so the
            // OriginalSource value is written onto the copy's own attributes.
            if (clone is IHasAttributes)
            {
                EntityHelper.SetAttributeValue(clone as IHasAttributes, "OriginalSource", originId);
            }
            return clone;
        }
    }
}
