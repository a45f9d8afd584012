using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.ObjectModel;


namespace MinoVel.Core.Security
{
	/// <summary>
	/// Защитник безопасности.
	/// </summary>
	public interface ISecurityChecker
	{
		/// <summary>
		/// Проверить объект на разрешённость запрашиваемого доступа.
		/// </summary>
		/// <param name="obj">Проверяемый объект.</param>
		/// <param name="requestedAccess">Запрашиваемый доступ.</param>
		/// <param name="userId">Идентификатор пользователя.</param>
		/// <returns>Наличие доступа.</returns>
		/// <remarks>
		/// Возвращается false если у пользователя userId нет доступа уровня
		/// requestedAccess к объекту obj, в противном случае возвращается true.
		/// </remarks>
		bool IsPermitted(Guid obj, EPermissionType requestedAccess, Guid? userId = null);

		/// <summary>
		/// Проверить объект на разрешённость запрашиваемого доступа со значением Read.
		/// </summary>
		/// <param name="entId">Проверяемая сущность.</param>
		/// <param name="userId">Идентификатор пользователя.</param>
		/// <returns>Наличие доступа.</returns>
		/// <remarks>
		/// Возвращается false если у пользователя userId нет доступа на чтение
		/// к сущности entId, в противном случае возвращается true.
		/// </remarks>
		bool IsReadPermitted(Guid entId, Guid? userId = null);

		/// <summary>
		/// Проверяет действие на возможность за счёт уровня доступа узла.
		/// </summary>
		/// <param name="change">Действие в базе.</param>
		/// <param name="userId">Идентификатор пользователя.</param>
		/// <returns>Результат.</returns>
		bool IsEditPermitted(NodeChange change, Guid? userId = null);

		/// <summary>
		/// Проверить запись значения в датчик.
		/// </summary>
		/// <param name="propertyId">Проверяемая сущность.</param>
		/// <param name="userId">Идентификатор пользователя.</param>
		/// <returns>Наличие доступа.</returns>
		/// <remarks>
		/// Проверяет есть доступ на изменение значения за счёт наличия атрибута PropertyRights.
		/// </remarks>
		bool IsWritePermitted(Guid propertyId, Guid? userId = null);

		/// <summary>
		/// Привязка пользователя.
		/// </summary>
		/// <param name="userId">Id пользователя.</param>
		/// <remarks>
		/// По userId создаётся экземпляр объекта MinoVel.Entities.User.
		/// Экземпляр передаётся в RolesStorage. В дальнейшем методы проверки прав сравнивают
		/// разрешения выдвинутые RolesStorage с передаваемым объектом.
		/// </remarks>
		void AssociateUser(Guid userId);

		/// <summary>
		/// Отвязать пользователя.
		/// </summary>
		/// <remarks>
		/// Задаёт экземпляр связанного пользователя равным null и передаёт его в RolesStorage.
		/// Далее методы защиты разрешают любой доступ.
		/// </remarks>
		void DisassociateUser();

		/// <summary>
		/// Отфильтрованный перечень изменений.
		/// </summary>
		/// <param name="source">Проверяемые изменения.</param>
		/// <returns>Доступные изменения.</returns>
		IEnumerable<NodeChange> GetAllowed(IEnumerable<NodeChange> source);

		/// <summary>
		/// Отфильтрованный перечень значений.
		/// </summary>
		/// <typeparam name="T">Тип значения.</typeparam>
		/// <param name="presentationItem">Проверяемые значения.</param>
		/// <returns>Доступные значения.</returns>
		IEnumerable<T> GetAllowed<T>(IEnumerable<T> presentationItem) where T : SecuredAttributeContainer;
	}
}
