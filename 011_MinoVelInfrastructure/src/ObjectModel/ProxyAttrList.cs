/*
 * Presents a name-keyed attribute dictionary as a list, reading and writing straight through to
 * the dictionary passed in, so changes show on both sides. Positions follow the dictionary's
 * enumeration order. Add replaces an item with the same name, while Insert ignores the index and
 * throws on a duplicate name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Infrastructure.ObjectModel
{
    public class ProxyAttrList : IList<AttributeItem>
    {
        private readonly Dictionary<string, AttributeItem> _source;

        public ProxyAttrList(Dictionary<string, AttributeItem> source)
        {
            _source = source;
        }


        #region Implementation of IEnumerable

        public IEnumerator<AttributeItem> GetEnumerator()
        {
            return _source.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _source.Values.GetEnumerator();
        }

        #endregion

        #region Implementation of ICollection<AttributeItem>

        public void Add(AttributeItem item)
        {
            if (item == null) return;
            _source.AddOrUpdate(item.Name, item);
        }

        public void Clear()
        {
            _source.Clear();
        }

        /// <summary>
        /// Matches by name only, so a different item with the same name counts as contained.
        /// </summary>
        public bool Contains(AttributeItem item)
        {
            return _source.ContainsKey(item.Name);
        }

        public void CopyTo(AttributeItem[] array, int arrayIndex)
        {
            _source.Values.ToList().CopyTo(array, arrayIndex);
        }

        public bool Remove(AttributeItem item)
        {
            return _source.Remove(item.Name);
        }

        public int Count
        {
            get { return _source.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region Implementation of IList<AttributeItem>

        public int IndexOf(AttributeItem item)
        {
            // Copies the values into a list and searches it, so the result is the item's position
            // in enumeration order.
            return _source.Values.ToList().IndexOf(item);
        }

        public void Insert(int index, AttributeItem item)
        {
            _source.Add(item.Name, item);
        }

        public void RemoveAt(int index)
        {
            // ElementAt walks the dictionary's enumeration to reach the index; an out-of-range
            // index throws.
            var itemToRemove = _source.ElementAt(index);
            _source.Remove(itemToRemove.Key);
        }

        public AttributeItem this[int index]
        {
            // Each indexed read copies all values into a new list.
            get { return _source.Values.ToList()[index]; }
            set
            {
                var itemToRemove = _source.ElementAt(index);
                // The old key is kept, so the new item is stored under the name of the item it
                // replaces even if its own Name differs.
                _source[itemToRemove.Key] = value;
            }
        }




        #endregion
    }
}
