using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.Security;

// ReSharper disable once CheckNamespace
namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Модель редактирования пользователя
    /// </summary>
    public class UserEditModel
    {
        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Логин пользователя
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Фамилия пользователя
        /// </summary>
        public string Surname { get; set; }

        /// <summary>
        /// Должность
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// Подразделение
        /// </summary>
        public string Department { get; set; }

        /// <summary>
        /// Краткое имя
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// Отчество
        /// </summary>
        public string Patronymic { get; set; }

        /// <summary>
        /// Группы, в которой состооит пользователь
        /// </summary>
        public IEnumerable<Guid> Groups { get; set; }

        /// <summary>
        /// Может ли пользователь релактировать группы
        /// </summary>
        public bool CanEditGroups { get; set; }

        /// <summary>
        /// Создание полной модели пользователя на основе интерфейса пользователя
        /// </summary>
        /// <param name="user">Интерфейс безопасности пользователя</param>
        /// <returns>Модель</returns>
        public static UserEditModel Create(IUser user)
        {
            // Group ids are copied into an array at creation time, so later changes to the user's
            // groups are not reflected. CanEditGroups is left false here.
            return new UserEditModel
            {
                Id = user.Id,
                Login = user.Login,
                FirstName = user.FirstName,
                Surname = user.Surname,
                Position = user.Position,
                Department = user.Department,
                ShortName = user.ShortName,
                Patronymic = user.Patronymic,
                Groups = user.Groups.Select(g => g.Id).ToArray()
            };
        }
    }

    /// <summary>
    /// Результирующая модель пользователя для редактирования
    /// </summary>
    public class UserEditResult : UserEditModel
    {
        /// <summary>
        /// Является ли пользователь новым
        /// </summary>
        public bool IsNew { get; set; }

        /// <summary>
        /// Старый пароль (зашифрованный)
        /// </summary>
        public string OldPassword { get; set; }

        /// <summary>
        /// Новый пароль (зашифрованный)
        /// </summary>
        public string NewPassword { get; set; }

        /// <summary>
        /// Подтвержденный пароль (зашифрованный)
        /// </summary>
        public string ConfirmNewPassword { get; set; }
    }

    /// <summary>
    /// Модель группы пользователей
    /// </summary>
    public class UserGroupEditModel
    {
        /// <summary>
        /// Идентификатор группы
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Имя группы
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Создание модели группы пользователя
        /// </summary>
        /// <param name="group">Группа</param>
        /// <returns>Модель группы</returns>
        public static UserGroupEditModel Create(IUserGroup group)
        {
            // The group's DisplayName is exposed as Name.
            return new UserGroupEditModel
            {
                Id = group.Id,
                Name = group.DisplayName,
                Description = group.Description
            };
        }
    }

    /// <summary>
    /// Результирующая модель группы пользователей
    /// </summary>
    public class UserGroupEditResult : UserGroupEditModel
    {
        /// <summary>
        /// Является ли группа новой
        /// </summary>
        public bool IsNew { get; set; }
    }
}
