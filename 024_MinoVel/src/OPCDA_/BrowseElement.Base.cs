namespace MinoVel.OPCDA_
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Узел дерева адресного пространства OPC: имя, родитель и дочерние узлы. Путь узла - имена от
    /// корня через Separator.
    /// </summary>
    public class BrowseElement
    {
        public const string Separator = ".";

        private readonly List<BrowseElement> _children = new List<BrowseElement>();

        public BrowseElement(BrowseElement parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public BrowseElement Parent { get; private set; }

        public string Name { get; }

        public IEnumerable<BrowseElement> Children => _children;

        public int Count => _children.Count;

        /// <summary>
        /// Полный путь узла от корня (у корня - пустая строка).
        /// </summary>
        public string BrowsePath =>
            Parent == null ? string.Empty : Parent.Parent == null ? Name : Parent.BrowsePath + Separator + Name;

        /// <summary>
        /// Узел по пути относительно этого узла; null, если его нет.
        /// </summary>
        public BrowseElement Find(string path)
        {
            var element = this;
            foreach (var name in path.Split(new[] { Separator }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                element = element._children.FirstOrDefault(c => c.Name == name);
                if (element == null)
                    return null;
            }
            return element;
        }

        /// <summary>
        /// Добавляет в items имена дочерних узлов с префиксом; flat - имена всех листьев поддерева
        /// (путь относительно этого узла).
        /// </summary>
        public void Browse(string prefix, bool flat, ArrayList items)
        {
            foreach (var child in _children)
            {
                var name = string.IsNullOrEmpty(prefix) ? child.Name : prefix + Separator + child.Name;
                if (!flat || child._children.Count == 0)
                    items.Add(name);
                if (flat)
                    child.Browse(name, true, items);
            }
        }

        /// <summary>
        /// Вставляет лист с данными по пути (недостающие узлы пути создаются), заменяя лист с тем же
        /// именем.
        /// </summary>
        public BrowseElement<T> Insert<T>(string path, string name, T data)
        {
            var parent = this;
            if (!string.IsNullOrEmpty(path))
            {
                foreach (var part in path.Split(new[] { Separator }, System.StringSplitOptions.None))
                {
                    var next = parent._children.FirstOrDefault(c => c.Name == part);
                    if (next == null)
                    {
                        next = new BrowseElement(parent, part);
                        parent._children.Add(next);
                    }
                    parent = next;
                }
            }

            parent._children.FirstOrDefault(c => c.Name == name)?.Remove();
            var leaf = new BrowseElement<T>(parent, name, data);
            parent._children.Add(leaf);
            return leaf;
        }

        /// <summary>
        /// Отсоединяет узел от родителя и очищает его.
        /// </summary>
        public void Remove()
        {
            Parent?._children.Remove(this);
            Parent = null;
            _children.Clear();
            DoClear();
        }

        protected virtual void DoClear()
        {
        }
    }
}
