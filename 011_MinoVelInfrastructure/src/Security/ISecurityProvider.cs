using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Security
{
    /// <summary>
    /// Обработчик информации о пользователях и группах из базы данных.
    /// </summary>
    public interface ISecurityProvider
    {
        /// <summary>
        /// Returns users
        /// </summary>
        /// <returns></returns>
        IEnumerable<IUser> GetUsers();

        /// <summary>
        /// Returns user by login
        /// </summary>
        /// <param name="login"></param>
        /// <returns></returns>
        IUser GetUser(string login);
        /// <summary>
        /// Lookup by user id rather than by login.
        /// </summary>
        IUser GetUser(Guid userId);
        /// <summary>
        /// Returns the user group with this id, or null.
        /// </summary>
        IUserGroup GetUserGroup(Guid groupId);
        /// <summary>
        /// Whether a user with this id is known.
        /// </summary>
        bool ContainsUser(Guid userId);
        /// <summary>
        /// Returns every user group, in the same way GetUsers returns every user.
        /// </summary>
        IEnumerable<IUserGroup> GetUserGroups();

        /// <summary>
        /// Plain EventHandler, so handlers receive no user details in the event arguments.
        /// </summary>
        event EventHandler UserBlocked;
        event EventHandler UserRemoved;
        event EventHandler UserLoaded;
    }
    /// <summary>
    /// Общие сведения о пользователе.
    /// </summary>
    public interface IUser
    {
        /// <summary>
        /// Id пользователя
        /// </summary>
        Guid Id { get; }
        /// <summary>
        /// Отображаемое имя
        /// </summary>
        string DisplayName { get; }
        /// <summary>
        /// Описание
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Логин
        /// </summary>
        string Login { get; }
        /// <summary>
        /// Пароль
        /// </summary>
        string Password { get; }
        /// <summary>
        /// Включен/выключен
        /// </summary>
        bool Enable { get; }
        /// <summary>
        /// Имя
        /// </summary>
        string FirstName { get; set; }
        /// <summary>
        /// Фамилия
        /// </summary>
        string Surname { get; set; }
        /// <summary>
        /// Отчество
        /// </summary>
        string Patronymic { get; set; }
        /// <summary>
        /// Имя + фамилия
        /// </summary>
        string ShortName { get; }
        /// <summary>
        /// Инициалы
        /// </summary>
        string Initials { get; }
        /// <summary>
        /// Должность
        /// </summary>
        string Position { get; }
        /// <summary>
        /// Подразделение
        /// </summary>
        string Department { get; }
        /// <summary>
        /// Словарь уникальных атрибутов
        /// </summary>
        IReadOnlyDictionary<string, string> Attributes { get; }
        /// <summary>
        /// Возвращает группы
        /// </summary>
        IEnumerable<IUserGroup> Groups { get; }
        /// <summary>
        /// Коллекция ключей доступа
        /// </summary>
        IEnumerable<Guid> AccessKeys { get; }

    }

    /// <summary>
    /// Общие сведения о группе пользователей.
    /// </summary>
    public interface IUserGroup
    {
        /// <summary>
        /// Идентификатор группы
        /// </summary>
        Guid Id { get; }
        /// <summary>
        /// Отображаемое имя
        /// </summary>
        string DisplayName { get; }
        /// <summary>
        /// Описание
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Является ли группой админов
        /// </summary>
        bool AdminGroup { get; }
        /// <summary>
        /// Является ли группой гостей
        /// </summary>
        bool GuestGroup { get; }
    }

}
