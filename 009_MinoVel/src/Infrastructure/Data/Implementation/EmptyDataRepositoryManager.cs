/*
 * Supplies a data repository that persists nothing. Each repository it returns reports no nodes
 * and ignores saves, removals and transactions.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using MinoVel.Entities;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Log;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Infrastructure.Data.Implementation
{
    public sealed class EmptyDataRepositoryManager : IRepositoryManager<IDataRepository>
    {
        private class EmptyRepository : IDataRepository
        {
            public IEnumerable<Node> GetAllNodes()
            {
                // Returns a new empty list rather than null, so a caller loading all nodes can
                // enumerate it without a null check.
                return new List<Node>();
            }

            public void SaveCurrentValues(IEnumerable<PropertyValue> values, object transaction = null)
            {
                // пусто
            }

            public void Remove(Node node, object transaction = null)
            {
                // пусто
            }

            /// <summary>
            /// The transaction handle is null. EndTransaction and the save and remove methods
            /// accept it and never use it.
            /// </summary>
            public object BeginTransaction()
            {
                return null;
            }

            public void EndTransaction(object transaction)
            {
                // пусто
            }

            public void RemoveAttributeContainer(AttributeContainer container, object transaction)
            {
                // пусто
            }

            public void SaveAttributeContainer(AttributeContainer entity, AttributeContainer oldEntity, object transaction)
            {
                // пусто
            }

            public void Dispose()
            {
                // пусто
            }

            public void Save(Node node, Node oldNode, object transaction = null)
            {
                // пусто
            }
        }

        /// <summary>
        /// A new repository for every call. They hold no state, so it does not matter which
        /// instance a caller keeps.
        /// </summary>
        public IDataRepository GetRepository()
        {
            return new EmptyRepository();
        }

        /// <summary>
        /// The manager keeps no repository references, so there is nothing to dispose.
        /// </summary>
        public void Dispose()
        {
            // пусто
        }
    }
}
