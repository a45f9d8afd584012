using System;

namespace MinoVel.Infrastructure.ObjectModel
{
    /// <summary>
    /// С данными объектами поддерживается связанные внутренние объекты
    /// </summary>
    public interface IHasInnerItems<in T> where T : IHasId
    {
        /// <summary>
        /// Добавление внутреннего элемента
        /// </summary>
        /// <param name="item">Внутренний элемент</param>
        void AddItem<TItem>(TItem item) where TItem : T;

        /// <summary>
        /// Удаление внутреннего элемента
        /// </summary>
        /// <param name="item">Внутренний элемент</param>
        void RemoveItem<TItem>(TItem item) where TItem : T;

        /// <summary>
        /// Удаление внутреннего элемента
        /// </summary>
        /// <param name="id">Идентификатор внутреннего элемента</param>
        void RemoveItem(Guid id);
    }
}
