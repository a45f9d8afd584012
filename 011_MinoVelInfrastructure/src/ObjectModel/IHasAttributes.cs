using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.ObjectModel
{
    /// <summary>
    /// Интерфейс коллекции атрибутов
    /// </summary>
    /// <seealso cref="AttributeItem"/>
    public interface IHasAttributes : IHasId
    {
        /// <summary>
        /// Получает список атрибутов
        /// </summary>
        IEnumerable<AttributeItem> Attributes { get; }

        /// <summary>
        /// Проверяет наличие атрибута
        /// </summary>
        /// <param name="name">Имя атрибута</param>
        bool ContainsAttr(string name);

        /// <summary>
        /// Удаляет атрибут
        /// </summary>
        /// <param name="name">Имя атрибута</param>
        /// <returns>true при успешном удалении</returns>
        bool TryRemoveAttr(string name);

        /// <summary>
        /// Устанавливает значение атрибута
        /// </summary>
        /// <param name="value"></param>
        /// <param name="name">Имя атрибута</param>
        /// <returns>true при успешной установке</returns>
        bool TrySetAttrValue(string name, object value);

        /// <summary>
        /// Получает значение атрибута только для примитивных типов данных (int, enum, double, etc.)
        /// </summary>
        /// <typeparam name="T">Тип значения атрибута (примитивный тип)</typeparam>
        /// <param name="name">Имя атрибута</param>
        T? GetAttrValue<T>(string name) where T : struct;

        /// <summary>
        /// Получает значение атрибута только для примитивных типов данных (int, enum, double, etc.)
        /// </summary>
        /// <typeparam name="T">Тип значения атрибута (примитивный тип)</typeparam>
        /// <param name="name">Имя атрибута</param>
        T? GetAttrValueEnum<T>(string name) where T : struct;

        /// <summary>
        /// Получает значение атрибута только для примитивных типов данных (bool, int, enum, double, etc.)
        /// </summary>
        /// <typeparam name="T">Тип значения атрибута (примитивный тип)</typeparam>
        /// <param name="name">Имя атрибута</param>
        /// <exception cref="InvalidCastException">При попытке привести значение атрибута к типу T</exception>
        T GetAttrValueOrDefault<T>(string name) where T : struct;

        /// <summary>
        /// Получает значение атрибута для ссылочного типа
        /// </summary>
        /// <typeparam name="T">Тип значения атрибута (ссылочный тип)</typeparam>
        /// <param name="name">Имя атрибута</param>
        T GetAttrValueObj<T>(string name) where T : class;
    }
}
