using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Ссылка на ObjectPresentation, отображаемую в кажестве списка
    /// </summary>
    public class DynamicListPres : PresentationProperty
    {
        /// <summary>
        /// Имя Alias => Source для парсинга
        /// </summary>
        public string PresentationSource
        {
            // Holds an alias name, not an id; it is resolved to a source when the presentation is
            // parsed.
            get { return GetAttrValue("PresentationSource", (string)null); }
            set { SetAttrValue("PresentationSource", value); }
        }

        /// <summary>
        /// Имя Alias => NodeId для вершины, начиная с которой производить поиск объектов
        /// </summary>
        public string NodeSource
        {
            // Alias name resolved to the node id from which the object search starts; null when
            // not set.
            get { return GetAttrValue("NodeSource", (string)null); }
            set { SetAttrValue("NodeSource", value); }
        }
    }
}
