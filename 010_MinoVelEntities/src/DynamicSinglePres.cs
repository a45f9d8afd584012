using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Ссылка на ObjectPresentation, отображаемую в кажестве списка
    /// </summary>
    public class DynamicSinglePres : PresentationProperty
    {
        /// <summary>
        /// Id ноды, которую выбрали
        /// </summary>
        public Guid NodeId
        {
            // An unset attribute reads as Guid.Empty, so callers cannot tell "no node chosen" from
            // an empty id by this property alone.
            get { return GetAttrValueOrDefault<Guid>("NodeId"); }
            set { SetAttrValue("NodeId", value); }
        }

        /// <summary>
        /// Id Представления
        /// </summary>
        public Guid NodePresentationId
        {
            // Same fallback as NodeId: Guid.Empty when the presentation id was never stored.
            get { return GetAttrValueOrDefault<Guid>("NodePresentationId"); }
            set { SetAttrValue("NodePresentationId", value); }
        }
    }
}
