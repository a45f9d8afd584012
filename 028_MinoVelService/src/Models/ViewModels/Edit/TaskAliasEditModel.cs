using MinoVel.Infrastructure.Common;

// ReSharper disable once CheckNamespace
namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Базовая модель аргумента задачи тега
    /// </summary>
    public abstract class TaskAliasEditModel
    {
        /// <summary>
        /// Идентификатор аргумента
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Идентификатор шаблона
        /// </summary>
        public string TemplateId { get; set; }
        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Идентификатор привязаного свойства
        /// </summary>
        public string PropertyBindId { get; set; }

        /// <summary>
        /// Тип аргумента
        /// </summary>
        public EDataType DataType { get; set; }
        /// <summary>
        /// Значение по умолчанию
        /// </summary>
        public string DefaultValue { get; set; }
        /// <summary>
        /// Входной
        /// </summary>
        public bool IsInput { get; set; }
        /// <summary>
        /// Наименование сетевой переменной связанной с аргументом/
        /// </summary>
        public string NetVarNames { get; set; }

        /// <summary>
        /// Является ли привязка объекта шаблонной (т.е. выбранное свойство определено шаблоном)
        /// </summary>
        public bool IsTemplateBinding { get; set; }

        /// <summary>
        /// Блокировка привязки (при наследовании шаблонов/объектов заблокированные привязки редактировать нельзя)
        /// </summary>
        public bool LockEditBinding { get; set; }
    }

    /// <summary>
    /// Результирующая модель аргумента задачи тега
    /// </summary>
    public class TaskAliasEditResult : TaskAliasEditModel
    {
        /// <summary>
        /// Задача новая
        /// </summary>
        public bool IsNew { get; set; }
        /// <summary>
        /// Задача была удалена
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Привязка была изменена
        /// </summary>
        public bool BindChanged { get; set; }

        /// <summary>
        /// Задача, в которой содержится аругмент
        /// </summary>
        public TaskEditModel Owner { get; set; }
    }
}
