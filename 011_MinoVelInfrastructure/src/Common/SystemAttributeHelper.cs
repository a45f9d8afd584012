/*
 * Reflection extension methods read the DisplayName, Description, Id and Version attributes from a
 * Type or a PropertyInfo. Each method throws ArgumentNullException on a null source, asks
 * GetCustomAttributes for one attribute type with inherit set to true, takes the first result, and
 * falls back when none is found: to the member name for display names, to an empty string for
 * descriptions and versions, and to Guid.Empty for ids.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Методы расширения для получения названия и описания для обьектов
    /// </summary>
    public static class SystemAttributeHelper
    {
        /// <summary>
        /// Получить DisplayName
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>DisplayName из атрибута обьекта</returns>
        public static string GetDisplayName(this Type source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // With inherit true, an attribute on a base class also counts; without any, the
            // fallback is Type.Name, the short name without namespace.
            var att = source.GetCustomAttributes(typeof(DisplayNameAttribute), true).FirstOrDefault() as DisplayNameAttribute;
            return att != null ? att.DisplayName : source.Name;
        }

        /// <summary>
        /// Получить DisplayName
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>DisplayName из атрибута обьекта</returns>
        public static string GetDisplayName(this PropertyInfo source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Without the attribute the property's own name is returned, never null.
            var att = source.GetCustomAttributes(typeof(DisplayNameAttribute), true).FirstOrDefault() as DisplayNameAttribute;
            return att != null ? att.DisplayName : source.Name;
        }

        /// <summary>
        /// Получить описание
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>Description из атрибута обьекта</returns>
        public static string GetDescription(this Type source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var att = source.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute;
            // An empty string rather than null is returned when the type has no description, so
            // callers need no null check.
            return att != null ? att.Description : string.Empty;
        }

        /// <summary>
        /// Получить описание
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>Description из атрибута обьекта</returns>
        public static string GetDescription(this PropertyInfo source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var att = source.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute;
            return att != null ? att.Description : string.Empty;
        }

        /// <summary>
        /// Получает идентификатор
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>ИД обьекта</returns>
        public static Guid GetId(this Type source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Without an IdAttribute, Guid.Empty is returned; that result looks the same as an
            // attribute whose Id equals Guid.Empty.
            var att = source.GetCustomAttributes(typeof(IdAttribute), true).FirstOrDefault() as IdAttribute;
            return att != null ? att.Id : Guid.Empty;
        }

        /// <summary>
        /// Получает идентификатор
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>ИД обьекта</returns>
        public static Guid GetId(this PropertyInfo source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var att = source.GetCustomAttributes(typeof(IdAttribute), true).FirstOrDefault() as IdAttribute;
            return att != null ? att.Id : Guid.Empty;
        }

        /// <summary>
        /// Получает версию
        /// </summary>
        /// <param name="source">Обьект</param>
        /// <returns>Версия обьекта</returns>
        public static string GetVersion(this Type source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Only a Type overload exists, matching VersionAttribute's class-only usage; the
            // Version string is returned as the attribute's constructor stored it.
            var att = source.GetCustomAttributes(typeof(VersionAttribute), true).FirstOrDefault() as VersionAttribute;
            return att != null ? att.Version : string.Empty;
        }
    }
}
