using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Хелпер-класс для составления условия WHERE...IN
    /// </summary>
    internal class WhereInCondition
    {
        /// <summary>
        /// The constructor is private, so instances come only from Create, which always fills
        /// _idCond from the given items.
        /// </summary>
        private WhereInCondition()
        {}
        
        /// <summary>
        /// Создать объект-формулировщик условия
        /// </summary>
        /// <param name="items">Перечисление для генерации условия вида IN(items)</param>
        /// <typeparam name="T">Тип данных в перечислении</typeparam>
        /// <returns>Генератор условий WHERE IN</returns>
        public static WhereInCondition Create<T>(IEnumerable<T> items)
        {
            return new WhereInCondition {_idCond = Format(items)};
        }

        /// <summary>
        /// Строка с условием WHERE .. IN ()
        /// </summary>
        /// <param name="fieldName">Название поля в выборке</param>
        /// <returns>Строка с условием WHERE..IN или пустая строка, если поле <see cref="_idCond"/> не заполнено</returns>
        /// <remarks><see cref="Create{T}"/></remarks>
        public string GetWhereCondition(string fieldName = "Id")
        {
            // fieldName is inserted as is, without quoting, so it must be a plain column name.
            return GetWhereCondition(_idCond, fieldName);
        }

        /// <summary>
        /// Инициализировано ли условие
        /// </summary>
        public bool HasCondition => _idCond != null;
        
        /// <summary>
        /// Получить условия WHERE...IN
        /// </summary>
        /// <param name="elements">Строка элементов для IN()</param>
        /// <param name="fieldName">Название идентификационного поля</param>
        /// <returns>Условия WHERE...IN</returns>
        private static string GetWhereCondition(string elements, string fieldName)
        {
            // Null elements produce an empty string, so the query has no filter at all and returns every row.
            // Empty elements produce a condition that matches no rows rather than "IN ()", which would be invalid SQL.
            return elements == null ? string.Empty
                : elements.Length == 0 ? " WHERE 1=0" : $" WHERE {fieldName} IN ({elements})";
        }
    
        /// <summary>
        /// Форматировать список объектов в строку
        /// </summary>
        /// <param name="items">Список объектов</param>
        /// <typeparam name="T">Тип объектов</typeparam>
        /// <returns>Строка через запятую в кавычках</returns>
        private static string Format<T>(IEnumerable<T> items)
        {
            string result = null;
            // A null sequence leaves the result null, so HasCondition is false. An empty sequence
            // gives an empty string, so HasCondition is true and the WHERE text matches no rows.
            if (items != null)
            {
                // Each item is quoted and its single quotes are doubled, so ["a","o'k"] gives
                // 'a','o''k'. A null item yields ''. Numbers are quoted too and rely on the server
                // converting them to the column type.
                result = string.Join(",", items.Select(d => "'" + d?.ToString()?.Replace("'", "''") + "'"));
            }

            return result;
        }

        /// <summary>
        /// Форматировать список объектов в WHERE...IN
        /// </summary>
        /// <param name="items">Список объектов</param>
        /// <param name="fieldName">Название поля для вставки в IN()</param>
        /// <typeparam name="T">Тип данных поля</typeparam>
        /// <returns>Конструкция WHERE <paramref name="fieldName"/> IN (<paramref name="items"/>)</returns>
        public static string GetWhereCondition<T>(IEnumerable<T> items, string fieldName) => 
            GetWhereCondition(Format(items), fieldName);

        /// <summary>
        /// Строка в составе которой через запятую перечислены элементы
        /// </summary>
        private string _idCond;
    }
}
