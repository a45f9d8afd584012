using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Класс представляет операцию со структурой узла
    /// </summary>
    public class NodeChange : INodeChange, ICloneable
    {
        #region Constructors
        /// <summary>
        /// Leaves Node and Operations null, so NodeId throws until Node is set. CloneNodeChange
        /// fills both through an object initializer.
        /// </summary>
        public NodeChange() { }

        public NodeChange(Node node, EChangeType changeType, IEnumerable<DomainOperation> operations = null)
        {
            if (node == null)
                throw new ArgumentNullException("node");

            NodeChangeType = changeType;
            Node = node;
            // Null operations become an empty array, so changes built here never have null
            // Operations.
            Operations = operations ?? new DomainOperation[0];
        }
        #endregion

        #region Static Methods
        public static NodeChange CreateForAdd(Node entity, IEnumerable<DomainOperation> operations)
        {
            return new NodeChange(entity, EChangeType.Add, operations);
        }

        public static NodeChange CreateForDelete(Node entity, IEnumerable<DomainOperation> operations)
        {
            return new NodeChange(entity, EChangeType.Delete, operations);
        }

        public static NodeChange CreateForEdit(Node entity, IEnumerable<DomainOperation> operations)
        {
            return new NodeChange(entity, EChangeType.Edit, operations);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Тип операции
        /// </summary>
        public EChangeType NodeChangeType { get; private set; }

        public Node Node { get; private set; }

        public Guid NodeId { get { return Node.Id; } }

        /// <summary>
        /// Операции доменной модели
        /// </summary>
        public IEnumerable<DomainOperation> Operations { get; private set; }
        #endregion

        #region Methods
        /// <summary>
        /// Метод конструктор копии операции
        /// </summary>
        /// <returns>Копия</returns>
        public object Clone()
        {
            return CloneNodeChange(ENodeContent.FullNode);
        }

        /// <summary>
        /// Возвращает копию операции
        /// </summary>
        /// <returns>Копия</returns>
        public NodeChange CloneNodeChange(ENodeContent subscribeType)
        {
            // The node is cloned at the requested content level and operations are deep-copied
            // into a new list; null Operations stays null. Clone uses ENodeContent.FullNode.
            return new NodeChange
            {
                Node = Node.CloneNode(subscribeType),
                NodeChangeType = NodeChangeType,
                Operations = Operations != null ? Operations.Select(o => o.CloneOperation()).ToList() : null
            };
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", NodeChangeType, Node);
        }

        #endregion

    }
}
