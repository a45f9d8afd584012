using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Класс предназначен для работы с внутренней коллекцией группы свойств. Предоставляет специфичные для подсистемы
    /// механизмы обращения к элементам коллекции. Обеспечивает возможность обратного обращения - по ссылке из
    /// представления к владельцу. Неявное приведение к типам PrototypePropertySet и Presentation
    /// Данный класс нельзя указывать в качестве адаптера для типов наследующихся от PropertySetBase (PrototypePropertySet,
    /// Presentation), т.к. происходит конфликт и адаптер начинает принимать по ошибке неприводимый тип класса и для него
    /// также возвращается ссылка на себя, что ведет к бесконечной рекурсии.
    /// </summary>
    public class ProxyContList<T> : IList<T>, IList
        where T : AttributeContainer
    {
        /// <summary>
        /// Фиктивный источник для свойства Items. Данный источник будет использоваться при формировании коллекции Items
        /// (см. метод CreateItemsFromOwnerSource).
        /// </summary>
        private readonly Dictionary<Guid, AttributeContainer> _source;

        /// <summary>
        /// Внутренняя коллекция только для интерфейса IList<PropertyInstance и нужд приведения.
        /// Если работаем не с ним, то не нужно трогать, вернее, предварительно нужно её убить
        /// если она вдруг появилась (для упрощения работы с фиктивной проперти Items  в дельшнике)
        /// </summary>
        private List<T> _items;

        private object syncRoot;
        private bool isSynchronized;
        private bool isFixedSize;

        /// <summary>
        /// Lazily builds a snapshot of the store's T values; mutations below must update both this
        /// list and the store to keep them in step.
        /// </summary>
        private List<T> GetItems()
        {
            if (_items == null)
                _items = _source.Values.OfType<T>().ToList();
            return _items;
        }

        public ProxyContList(Dictionary<Guid, AttributeContainer> source)
        {
            _source = source;
        }

        #region ICollection<PropertyBase> members

        public IEnumerator<T> GetEnumerator()
        {
            return GetItems().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetItems().GetEnumerator();
        }

        #endregion

        #region IList<PropertyBase> members

        public void Add(T item)
        {
            // Null and non-T values passed through the IList overload end up here and are ignored
            // silently.
            if (item == null)
                return;
            // Throws ArgumentException on a duplicate Id before the cached list is touched, so
            // both stay consistent.
            var items = GetItems();
            _source.Add(item.Id, item);
            items.Add(item);
        }


        #endregion

        #region IList members

        public int Add(object value)
        {
            Add(value as T);
            // Always returns 1 regardless of the item's actual position or whether it was added.
            return 1;
        }

        public bool Contains(object value)
        {
            return Contains(value as T);
        }

        public void Clear()
        {
            foreach (var item in _source.Values.OfType<T>().ToList())
                _source.Remove(item.Id);
            // Dropping the cache makes the next access rebuild from the now T-free store.
            _items = null;
        }

        public int IndexOf(object value)
        {
            return IndexOf(value as T);
        }

        public void Insert(int index, object value)
        {
            Insert(index, value as T);
        }

        public void Remove(object value)
        {
            Remove(value as T);
        }

        #endregion

        #region ICollection members

        public bool Contains(T item)
        {
            return GetItems().Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            GetItems().CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            // Store is updated first; the return value only reflects the cached list.
            _source.Remove(item.Id);
            return GetItems().Remove(item);
        }

        public void CopyTo(Array array, int index)
        {
        }

        public int Count
        {
            // Counted from the cached list so it matches the indexer and the enumerator.
            get { return GetItems().Count; }
        }

        public object SyncRoot
        {
            get => syncRoot;
            private set => syncRoot = value;
        }

        public bool IsSynchronized
        {
            get => isSynchronized;
            private set => isSynchronized = value;
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool IsFixedSize
        {
            get => isFixedSize;
            private set => isFixedSize = value;
        }

        public int IndexOf(T item)
        {
            return GetItems().IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            // Order matters: a duplicate Id throws here before the list is changed.
            var items = GetItems();
            _source.Add(item.Id, item);
            items.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            // Throws ArgumentOutOfRangeException for a bad index before anything is removed.
            var propertyBase = GetItems()[index];
            if (propertyBase == null)
                return;
            GetItems().RemoveAt(index);
            _source.Remove(propertyBase.Id);
        }

        #endregion

        #region Index references

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = value as T; }
        }

        public T this[int index]
        {
            get { return GetItems()[index]; }
            // Replaces the element in both the cached list and the store.
            set
            {
                var old = GetItems()[index];
                if (old != null)
                    _source.Remove(old.Id);
                if (value != null)
                    _source.Add(value.Id, value);
                GetItems()[index] = value;
            }
        }

        #endregion
    }
}
