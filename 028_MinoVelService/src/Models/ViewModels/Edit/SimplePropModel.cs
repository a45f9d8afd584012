using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Interfaces;
using MinoVel.Service.ViewModels.Edit;

// ReSharper disable once CheckNamespace
namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Простая модель свойства
    /// </summary>
    public class SimplePropModel
    {
        /// <summary>
        /// Идентификатор свойства
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Группа свойств
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// Права на чтение свойства
        /// </summary>
        public bool ReadRights { get; set; }
        /// <summary>
        /// Права на настройку
        /// </summary>
        public bool ConfiguringRights { get; set; }
        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Тип данных
        /// </summary>
        public EDataType DataType { get; set; }
        /// <summary>
        /// Значение
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Назначение строкового представления по умолчанию
        /// </summary>
        /// <returns>Строковое представление класса</returns>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Полная простая модель свойства
    /// </summary>
    class FullSimplePropEditModel : SimplePropModel
    {
        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public FullSimplePropEditModel() { }

        /// <summary>
        /// Закрытый конструктор для заполнения данных
        /// </summary>
        /// <param name="model">Сущность</param>
        /// <param name="propertyOwner">Владелец свойства для информации о теге</param>
        /// <param name="webCache">Кеш</param>
        private FullSimplePropEditModel(NodeProperty model, Node propertyOwner, IWebCache webCache)
        {
            // Only identity, name, type and value are filled here; group, rights, description,
            // tags and attributes are left at their defaults.
            Id = model.Id.ToString();
            DisplayName = model.DisplayName;
            DataType = model.DataType;
            // The cached property value is preferred over the entity's stored value, so the view
            // shows the live value; the entity value is used only when the cache has no entry, and
            // a null entity value stays null.
            Value = webCache.FindProperty(model.Id) != null
                ? webCache.FindProperty(model.Id).Value.ValueContainer.GetString()
                : (model.Value != null ? model.Value.ToString() : null);
        }

        /// <summary>
        /// Статические теги
        /// </summary>
        public IEnumerable<string> Tags { get; set; }
        /// <summary>
        /// Атрибуты
        /// </summary>
        public IEnumerable<AttrEditModel> Attributes { get; set; }

        /// <summary>
        /// Создание коллкции полных простых свойств
        /// </summary>
        /// <param name="model">Сущность</param>
        /// <param name="webCache">Интерфейс веб кеша</param>
        /// <returns>Коллекция</returns>
        public static IEnumerable<FullSimplePropEditModel> CreateModels(Node model, IWebCache webCache)
        {
            // Returns null, not an empty sequence, when the node has no property collection;
            // callers must check. The sequence is lazy, so the cache is read each time it is
            // enumerated.
            return model.Properties?.Select(p => new FullSimplePropEditModel(p, model, webCache));
        }
    }

    /// <summary>
    /// Результат редактирования простого свойства
    /// </summary>
    public class SimplePropEditResult : SimplePropModel, IHasAccessListResult
    {
        /// <summary>
        /// Значение свойства было изменнено
        /// </summary>
        public bool ValueChanged { get; set; }
        /// <summary>
        /// Новое свойство
        /// </summary>
        public bool IsNew { get; set; }
        /// <summary>
        /// Атрибут было изменен
        /// </summary>
        public bool IsAttributeChanged { get; set; }
        /// <summary>
        /// Свойство было удалено
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Статические теги
        /// </summary>
        public IEnumerable<TagEditResult> Tags { get; set; }
        /// <summary>
        /// Атрибуты
        /// </summary>
        public IEnumerable<AttrEditResult> Attributes { get; set; }
        /// <summary>
        /// Признак не наследовать
        /// </summary>
        public bool NoInherit { get; set; }
        /// <summary>
        /// Прзнак изменения прав доступа
        /// </summary>
        public bool AclChanged { get; set; }
        /// <summary>
        /// Список контроля доступа
        /// </summary>
        public IEnumerable<AccessControlResult> AccessControlList { get; set; }
    }
}
