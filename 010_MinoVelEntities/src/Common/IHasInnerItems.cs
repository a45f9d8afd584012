/*
 * Contract for adding items and removing them by instance or by Id, with a bool result; T is
 * contravariant.
 */
using MinoVel.Entities.Interfaces;
using System;

namespace MinoVel.Entities.Common
{
    public interface IHasInnerItems<in T> where T : IHasId
    {
        void AddItem<TItem>(TItem item) where TItem : T;
        bool RemoveItem<TItem>(TItem item) where TItem : T;
        bool RemoveItem(Guid id);
    }
}
