using System.Collections;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Представляет коллекцию объектов с учетом их приоритетов
    /// </summary>
    /// <typeparam name="T">Тип телекоммуникационного блока</typeparam>
    public class PriorityCollection<T> : IEnumerable<T> where T : class, IHasPriority
    {
        #region Поля

        /// <summary>
        /// Коллекция телекоммуникационных блоков
        /// </summary>
        private readonly LinkedList<T> _collection = new LinkedList<T>();

        #endregion

        #region Конструкторы

        /// <summary>
        /// Инициализировать новый экземпляр класса цепочки телекоммуникационных блоков
        /// </summary>
        public PriorityCollection()
        {
            
        }

        #endregion

        #region Реализация интерфейса IEnumerable
        
        /// <summary>
        /// Получить итератор цепочки телекоммуникационных блоков
        /// </summary>
        /// <returns>Итератор цепочки телекоммуникационных блоков</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates in list order. Add and Remove must not be called during enumeration,
            // because a LinkedList enumerator throws after the list is modified.
            return _collection.GetEnumerator();
        }

        /// <summary>
        /// Получить итератор цепочки телекоммуникационных блоков
        /// </summary>
        /// <returns>Итератор цепочки телекоммуникационных блоков</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        #endregion

        #region Методы

        /// <summary>
        /// Добавить телекоммуникационный блок
        /// </summary>
        /// <param name="item">Телекоммуникационный блок, который следует добавить</param>
        public void Add(T item)
        {
            // The new item goes right before the first node whose priority is lower than its own.
            // When no node is lower, including equal priorities, it goes at the end. Example: with
            // priorities 5, 3, 1 in that order, adding 4 gives 5, 4, 3, 1 and adding 0 gives 5, 3,
            // 1, 0.
            LinkedListNode<T> nodeAfter = null;

            //Начиная с начала списка перебираются телекоммуникационные блоки в цепочке
            for (LinkedListNode<T> node = _collection.First; node != null; node = node.Next)
            {
                //Если приоритет телекоммуникационного блока, который следует добавить,
                //выше, чем приоритет текущего телекоммуникационного блока в цепочке
                if (item.Priority > node.Value.Priority)
                {
                    //то телекоммуникационный блок, который следует добавить,
                    //должен предшествовать в цепочке текущему телекоммуникационному блоку
                    nodeAfter = node;
                    break;
                }
            }

            if (nodeAfter == null)
                _collection.AddLast(item);
            else
                _collection.AddBefore(nodeAfter, item);
        }

        /// <summary>
        /// Удалить указанный телекоммуникационный блок из цепочки
        /// </summary>
        /// <param name="item">Телекоммуникационный блок, который следует удалить</param>
        /// <returns>Признак успешного удаления из цепочки указанного
        /// телекоммуникационного блока</returns>
        public bool Remove(T item)
        {
            // Removes the first node equal to item by T's Equals, and returns false if there is
            // none.
            return _collection.Remove(item);
        }

        #endregion
    }
}
