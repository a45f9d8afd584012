/*
 * Describes one change to a domain entity as an entity paired with a change type, and compares
 * such changes by value. Every instance is built by a CreateFor factory or by CloneOperation, and
 * all of them go through a private constructor that rejects a null entity, so DomainEntity is
 * never null. ParseAdd walks an entity graph by reflection and flattens it into a list of Add
 * operations. DomainOperationComparer lets these operations be matched in sets and dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MinoVel.Entities.Main;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using System.Reflection;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Операция доменной модели
    /// </summary>
    public class DomainOperation : ICloneable
    {
        /// <summary>
        /// Сущность доменнной модели
        /// </summary>
        public IDomainEntity DomainEntity { get; private set; }

        /// <summary>
        /// Тип операции
        /// Add, Edit, Delete, ChangeParent
        /// </summary>
        public EChangeType OperationType { get; private set; }

        /// <summary>
        /// Every factory and CloneOperation goes through here, so this one null check covers them
        /// all.
        /// </summary>
        private DomainOperation(IDomainEntity entity, EChangeType operation)
        {
            DomainEntity = entity ?? throw new ArgumentNullException("entity");
            OperationType = operation;
        }

        public static DomainOperation CreateForAdd(IDomainEntity entity)
        {
            return new DomainOperation(entity, EChangeType.Add);
        }

        public static DomainOperation CreateForDelete(IDomainEntity entity)
        {
            return new DomainOperation(entity, EChangeType.Delete);
        }

        public static DomainOperation CreateForEdit(IDomainEntity entity)
        {
            return new DomainOperation(entity, EChangeType.Edit);
        }

        public static DomainOperation CreateForReplace(IDomainEntity entity)
        {
            return new DomainOperation(entity, EChangeType.Replace);
        }

        public static DomainOperation CreateForChangeParent(IDomainEntity entity)
        {
            return new DomainOperation(entity, EChangeType.ChangeParent);
        }

        /// <summary>
        /// Разбивает модель до уровня примитивных сущностей - Node, Tag, Property, ValueType.
        /// </summary>
        /// <param name="entity">Объект для разбора-преобразования</param>
        /// <returns> Список операций добавления объекта и вложенных в него сущностей</returns>
        public static IEnumerable<DomainOperation> ParseAdd(IDomainEntity entity)
        {
            // Pre-order walk: the entity's own Add comes first, then everything nested in each
            // marked property in the order GetProperties returns them, so a parent always precedes
            // its contents.
            var retOperations = new List<DomainOperation>();

            var nodeOperation = CreateForAdd(entity);
            retOperations.Add(nodeOperation);

            foreach (var propertyInfo in entity.GetType().GetProperties())
            {
                // Only properties marked with DomainEntityAttribute are followed; a null value
                // matches neither branch below and is skipped.
                var propAttr = propertyInfo.GetCustomAttribute(typeof(DomainEntityAttribute));
                if (propAttr is DomainEntityAttribute)
                {
                    var propValue = propertyInfo.GetValue(entity);
                    // Each element is cast to IDomainEntity, so an element of another type throws
                    // InvalidCastException; null elements are skipped. Example: a marked list
                    // holding two children that have no marked properties yields three operations:
                    // Add entity, Add child 1, Add child 2.
                    if (propValue is IEnumerable)
                    {
                        foreach (IDomainEntity itm in (IEnumerable)propValue)
                        {
                            if (itm != null)
                                retOperations.AddRange(ParseAdd(itm));
                        }
                    }
                    else if (propValue is IDomainEntity)
                    {
                        retOperations.AddRange(ParseAdd((IDomainEntity)propValue));
                    }
                }
            }

            return retOperations;
        }

        /// <summary>
        /// Вывод в строку типа операции и типа сущности
        /// </summary>
        public override string ToString()
        {
            // Gives text such as "Add Node": the enum name, then the entity's runtime type name.
            return OperationType.ToString() + " " + DomainEntity.GetType().Name;
        }

        /// <summary>
        /// Метод конструктор копии операции
        /// </summary>
        /// <returns>Копия</returns>
        public object Clone()
        {
            return CloneOperation();
        }

        /// <summary>
        /// Возвращает копию операции
        /// </summary>
        /// <returns>Копия</returns>
        public DomainOperation CloneOperation()
        {
            // Deep copy through the entity's Clone; if that result is not an IDomainEntity, the
            // cast yields null and the constructor throws ArgumentNullException.
            return new DomainOperation(DomainEntity.Clone() as IDomainEntity, OperationType);
        }
    }

    /// <summary>
    /// Two operations are equal when their OperationType matches and their entities are equal by
    /// the entity's own Equals; two nulls are equal, one null is not.
    /// </summary>
    public class DomainOperationComparer : IEqualityComparer<DomainOperation>
    {
        /// <summary>
        /// Сравнение двух операций доменной модели
        /// </summary>
        public bool Equals(DomainOperation do1, DomainOperation do2)
        {
            if (ReferenceEquals(do1, do2))
                return true;
            if (do1 == null || do2 == null)
                return false;

            return do1.OperationType == do2.OperationType && do1.DomainEntity.Equals(do2.DomainEntity);
        }

        /// <summary>
        /// Возвращает хеш-код операции
        /// </summary>
        public int GetHashCode(DomainOperation obj)
        {
            if (obj == null)
                return 0;

            // The XOR keeps equal operations on equal hashes as long as the entity's GetHashCode
            // agrees with its Equals.
            return obj.OperationType.GetHashCode() ^ obj.DomainEntity.GetHashCode();
        }
    }
}
