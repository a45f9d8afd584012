using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.ObjectModel
{
    /// <summary>
    /// Базовый класс для всех объектов, содержащих атрибуты
    /// Также может содержать внутренние объекты
    /// </summary>
    public interface IAttributeContainer : IHasAttributes, IHasInnerItems<AttributeContainer>
    {
        /// <summary>
        /// Идентификатор объекта, из которого копировался данный
        /// </summary>
        Guid SourceId { get; set; }

        /// <summary>
        /// Время создания объекта
        /// </summary>
        DateTime CreationTime { get; set; }

        /// <summary>
        /// Создает копию объекта
        /// </summary>
        /// <param name="except">Список атрибутов, которые не копируются в новый объект из текущего</param>
        /// <param name="exceptContainers">Список вложенных объектов, которые не копируются в новый объект из текущего</param>
        AttributeContainer CloneContainer(IEnumerable<string> except = null, Predicate<AttributeContainer> exceptContainers = null);

        /// <summary>
        /// Инициализация данными из объекта
        /// </summary>
        /// <param name="source">Объект, из которого идет инициализация. Данные объекта добавляются к имеющимся. 
        ///                      Новый уникальный идентификатор присваивается объекту (используется для последующей задачи разрешения конфликтов при синхронизации)</param>
        /// <param name="except">Список атрибутов, которые не копируются в данный объект</param>
        /// <param name="exceptContainers">Список вложенных объектов, которые не копируются в данный объект</param>
        void Initialize(AttributeContainer source, IEnumerable<string> except = null, Predicate<AttributeContainer> exceptContainers = null);
    }
}
