using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Service.Authorization;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Edit;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using log4net;

namespace MinoVel.Service.Services
{
    public class SecurityController : BaseController
    {
        #region Private fields and properties

        //Создание логгера
        private static readonly ILog Logger = LogManager.GetLogger("AlarmController");

        #endregion Private fields and properties

        #region Редактирование пользователя

        /// <summary>
        /// Метод для создания модели редактирования пользователя
        /// </summary>
        /// <param name="userId">Guid модели пользователя</param>
        /// <returns>UserEditModel</returns>
        /// <exception cref="HttpResponseException">HttpResponseException</exception>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult GetUserEditModel(Guid userId)
        {
            //Получаем текущего пользователя
            IUser user = GetCurrentUser();

            //Получаем ноду по переданному идентификатору
            NodeCache userNode = WebCache.FindNode(userId, user.AccessKeys, out EPermissionType permissions);

            //Проверяем наличие
            if (userNode == null)
                return StatusCode(HttpStatusCode.NotFound);

            //Проверяем права
            if ((permissions.HasFlag(EPermissionType.Read)
                && permissions.HasFlag(EPermissionType.Edit)) == false)
                return StatusCode(HttpStatusCode.Forbidden);

            //Получаем модель пользователя по Id
            IUser userRef = SecurityProvider.GetUser(userId);

            //Проверяем наличие
            if (userRef == null)
                return StatusCode(HttpStatusCode.NotFound);

            //Создаем UserEditModel
            UserEditModel userEditModel = UserEditModel.Create(userRef);

            //Проверяем CanEditGroups - если текущий пользователь является администратором, то true else false
            userEditModel.CanEditGroups = SecurityHelper.IsAdmin(user);

            //Возвращаем UserEditModel
            return Ok(userEditModel);
        }

        /// <summary>
        /// Метод для создания модели редактирования пользователя
        /// </summary>
        /// <remarks>Используется при создании новых пользователей</remarks>
        /// <returns>UserEditModel</returns>
        /// <exception cref="HttpResponseException">HttpResponseException</exception>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult CreateUser()
        {
            //Создаем UserEditModel
            UserEditModel userEditModel;

            try
            {
                //Получаем текущего пользователя
                IUser user = GetCurrentUser();

                //Получаем ноду папки с пользователями
                NodeCache userFolderNode = WebCache.FindNode("$UserFolder", user.AccessKeys, out EPermissionType permissions) ?? throw new Exception("User folder node not found");

                //Проверяем доступ
                if (permissions.HasFlag(EPermissionType.AddChild) == false)
                    return StatusCode(HttpStatusCode.Forbidden);

                //Создаем UserEditModel с пустыми полями
                userEditModel = new UserEditModel {Id = Guid.NewGuid()};
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при создании модели пользователя", ex);
                return InternalServerError(ex);
            }

            //Возвращаем UserEditModel
            return Ok(userEditModel);
        }

        /// <summary>
        /// Метод для проверки пар логин/пароль
        /// </summary>
        /// <param name="args">ValidateLoginArgs</param>
        /// <returns>бул если да, то пара верная, инаце false</returns>
        /// <exception cref="HttpResponseException">HttpResponseException</exception>
        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult ValidateLogin(ValidateLoginArgs args)
        {
            try
            {
                //Получаем заголовок
                string login = args.Login.Trim();

                //Получаем пользователя по входному аргументу
                IUser user = SecurityProvider.GetUser(login);

                //Проверяем только логин
                if (args.OnlyLogin)
                    return Ok(new { Value = user != null });

                //Отдаем результат ответа
                return Ok(new { Value = user != null && user.Password == args.Password.Trim() });
            }
            catch
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// Метод для сохранения полученной модели пользователя
        /// </summary>
        /// <param name="userEditResult">объект модели пользователя</param>
        /// <returns>Json json-массив guid[]</returns>
        /// <exception cref="HttpResponseException">HttpResponseException</exception>
        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult SaveUser(UserEditResult userEditResult)
        {

            //Получаем текущего пользователя
            IUser currentUser = GetCurrentUser();

            //Результат
            IHasId result;

            try
            {
                if (userEditResult.IsNew)
                {
                    //Получаем ноду папки с пользователями
                    NodeCache userFolderNode = WebCache.FindNode("$UserFolder", currentUser.AccessKeys, out EPermissionType permissions) ?? throw new Exception("User folder node not found");

                    //Проверяем доступ
                    if (permissions.HasFlag(EPermissionType.AddChild) == false)
                        return StatusCode(HttpStatusCode.Forbidden);

                    //Проверка наличия юзера
                    if (SecurityProvider.GetUser(userEditResult.Id) != null)
                        throw new Exception("User exist");

                    //Создаем новую ноду по модели юзера
                    Node newNode = CreateUserNode(userEditResult, userFolderNode.Id);

                    //Отправляем ноду в дерево
                    WebService.TreeClient.SendChangeRequest(new NodeDomainOperation(DomainOperation.ParseAdd(newNode), newNode.Id), currentUser.Id);

                    //Запоминаем значение новой ноды
                    result = newNode;
                }
                else
                {
                    //Получаем ноду юзера по guid
                    NodeCache userNode = WebCache.FindNode(userEditResult.Id, currentUser.AccessKeys, out EPermissionType permissions);

                    //Проверяем наличие
                    if (userNode == null)
                        return StatusCode(HttpStatusCode.NotFound);

                    //Проверяем доступ
                    if (permissions.HasFlag(EPermissionType.Edit) == false)
                        return StatusCode(HttpStatusCode.Forbidden);

                    //Редактируем ноду
                    IEnumerable<PropertyValue> propertyValues = EditUserNode(userNode, currentUser, userEditResult);

                    //Если есть пропертючка с изменениями, то сохраняем ее
                    if (propertyValues.Any())
                        WebService.DataClient.SendPropertyChangedRequest(propertyValues);

                    result = userNode;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при сохранении пользователя", ex);
                return InternalServerError(ex);
            }

            //Возвращаем результат
            return Ok(new {Value = new[] { result.Id }});
        }


        /// <summary>
        /// Метод для создания ноды пользователя по объекту модели пользователя
        /// </summary>
        /// <param name="userEditResult">объект модели пользователя</param>
        /// <param name="parentId">родительская нода</param>
        /// <returns>Node</returns>
        private Node CreateUserNode(UserEditResult userEditResult, Guid parentId)
        {
            //Получаем шаблон юзера
            NodeTemplate userTemplate = NativeTemplateProvider.GetObjectTemplates()
                    .Where(t => t.HasTagTemplate("$User")).FirstOrDefault() ??
                                        throw new Exception("User template not found");

            //Создаем новый NodeHierarchy
            NodeHierarchy newUser = TemplateUpdater.CreateNodes(userTemplate);

            //Удостоверяемся, что родительская нода - папка с юзерами
            newUser.Data.ParentId = parentId;

            //Проверки и присваивания

            //Проверка логина
            userEditResult.Login = userEditResult.Login == null
                                       ? string.Empty
                                       : userEditResult.Login.Trim();
            if (string.IsNullOrEmpty(userEditResult.Login))
                throw new Exception("Empty login field");
            SetPropertyValue(newUser, "$Login", userEditResult.Login);

            //Проверка 
            SetPropertyValue(newUser, "FirstName", userEditResult.FirstName);

            //Проверка 
            SetPropertyValue(newUser, "$Surname", userEditResult.Surname);

            //Проверка 
            SetPropertyValue(newUser, "$Patronymic", userEditResult.Patronymic);

            //Проверка 
            SetPropertyValue(newUser, "Position", userEditResult.Position);

            //Проверка 
            SetPropertyValue(newUser, "Department", userEditResult.Department);

            //Проверка пароля
            userEditResult.NewPassword = userEditResult.NewPassword == null
                                             ? string.Empty
                                             : userEditResult.NewPassword.Trim();
            if (string.IsNullOrEmpty(userEditResult.NewPassword))
                throw new Exception("Password must not be empty");
            userEditResult.ConfirmNewPassword = userEditResult.ConfirmNewPassword == null
                                                    ? string.Empty
                                                    : userEditResult.ConfirmNewPassword.Trim();
            if (userEditResult.ConfirmNewPassword != userEditResult.NewPassword)
                throw new Exception("Password confirmation does not match");
            SetPropertyValue(newUser, "$Password", userEditResult.NewPassword);

            //Проверка групп доступа
            if (userEditResult.Groups != null)
            {
                //Парсим группы к виду "x;x;x"
                string groupPropVal = string.Join(';'.ToString(),
                                                  userEditResult.Groups.Where(g => SecurityProvider.GetUserGroups().Any(gr => gr.Id == g)));
                SetPropertyValue(newUser, "GroupProp", groupPropVal);
            }

            //Получение ноды юзера
            Node newUserNode = newUser.Data;

            //Проверка отображаемого имени
            if (string.IsNullOrEmpty(newUserNode.DisplayName))
                newUserNode.DisplayName = (userEditResult.Surname + " " + userEditResult.FirstName + " " + userEditResult.Patronymic).Trim();

            #region Если нода пустая

            if (string.IsNullOrEmpty(newUserNode.DisplayName) || (newUserNode.DisplayName == userEditResult.Patronymic))
                newUserNode.DisplayName = userEditResult.Login;

            #endregion

            //Возвращаем ноду юзера
            return newUserNode;
        }

        /// <summary>
        /// Метод редактирования полей ноды пользователя согласно объекту модели пользователя
        /// </summary>
        /// <param name="userNode">Редактируемая нода NodeCache</param>
        /// <param name="user">Текущий пользователь</param>
        /// <param name="userEditResult">объект модели пользователя</param>
        /// <returns>Список PropertyValue</returns>
        private IEnumerable<PropertyValue> EditUserNode(NodeCache userNode, IUser user, UserEditResult userEditResult)
        {
            //Список изменений свойств
            List<PropertyValue> propertyValues = new List<PropertyValue>();

            //Проверка логина
            userEditResult.Login = userEditResult.Login == null
                                       ? string.Empty
                                       : userEditResult.Login.Trim();
            if (string.IsNullOrEmpty(userEditResult.Login))
                throw new Exception("Empty login field");
            propertyValues.AddNotNull(SetPropertyValue(userNode, "$Login", userEditResult.Login));

            //Проверка имени
            propertyValues.AddNotNull(SetPropertyValue(userNode, "FirstName", userEditResult.FirstName));

            //Проверка фамилии
            propertyValues.AddNotNull(SetPropertyValue(userNode, "$Surname", userEditResult.Surname));

            //Проверка отчества
            propertyValues.AddNotNull(SetPropertyValue(userNode, "$Patronymic", userEditResult.Patronymic));

            //Проверка позиции
            propertyValues.AddNotNull(SetPropertyValue(userNode, "Position", userEditResult.Position));

            //Проверка подразделения
            propertyValues.AddNotNull(SetPropertyValue(userNode, "Department", userEditResult.Department));

            //Проверка групп ользователей
            if (userEditResult.Groups != null)
            {
                //Парсим группы к виду "x;x;x"
                string groupPropVal = string.Join(';'.ToString(),
                                                  userEditResult.Groups.Where(g => SecurityProvider.GetUserGroups().Any(gr => gr.Id == g)));
                propertyValues.AddNotNull(SetPropertyValue(userNode, user, "GroupProp", groupPropVal));
            }

            //Проверка пароля
            userEditResult.OldPassword = userEditResult.OldPassword == null
                                             ? string.Empty
                                             : userEditResult.OldPassword.Trim();
            userEditResult.NewPassword = userEditResult.NewPassword == null
                                             ? string.Empty
                                             : userEditResult.NewPassword.Trim();
            userEditResult.ConfirmNewPassword = userEditResult.ConfirmNewPassword == null
                                                    ? string.Empty
                                                    : userEditResult.ConfirmNewPassword.Trim();
            if (!string.IsNullOrEmpty(userEditResult.OldPassword)
             || !string.IsNullOrEmpty(userEditResult.NewPassword)
             || !string.IsNullOrEmpty(userEditResult.ConfirmNewPassword))
            {
                //Сравниваем
                var passPropCache = userNode.Properties.FirstOrDefault(p => p.Value.HasTag("$Password"));
                if (passPropCache.Equals(default(KeyValuePair<Guid, PropCache>)))
                {
                    throw new Exception("User node not contains $Password property");
                }

                var oldPassVal = passPropCache.Value.Value.ValueContainer.GetStringSafe();

                if ((oldPassVal == userEditResult.OldPassword)
                 && !string.IsNullOrEmpty(userEditResult.NewPassword)
                 && (userEditResult.OldPassword != userEditResult.NewPassword)
                 && (userEditResult.NewPassword == userEditResult.ConfirmNewPassword))
                    propertyValues.Add(PropertyValue.Create(passPropCache.Value.Id,
                                                            ValueContainer.Create(userEditResult.NewPassword, false),
                                                            null,
                                                            Quality.GOOD | Quality.GOOD_LOCAL_OVERRIDE));
            }

            //Возвращаем список изменений
            return propertyValues;
        }

        /// <summary>
        /// Метод для Установки значения свойства с указанным тэгом в ноду пользователя
        /// </summary>
        /// <param name="hier">Редактируемая нода NodeHierarchy</param>
        /// <param name="tag">тэг</param>
        /// <param name="val">новое значение</param>
        /// <exception cref="Exception">Если свойство не найдено</exception>
        private void SetPropertyValue(NodeHierarchy hier, string tag, string val)
        {
            //Ищем значение свойства по переданному тэгу 
            NodeProperty userNodeProperty = hier.FindProperty(tag);
            if (userNodeProperty == null)
                throw new Exception($"User node not contains {tag} property");

            //Создаем ValueContainer из переданного значения
            ValueContainer valueContainer = !string.IsNullOrEmpty(val)
                                               ? ValueContainer.Create(val, false)
                                               : ValueContainer.CreateDefault(userNodeProperty.DataType);

            //Создаем PropertyValue
            userNodeProperty.Value = PropertyValue.Create(userNodeProperty.Id, valueContainer, null,
                                                          Quality.GOOD | Quality.GOOD_LOCAL_OVERRIDE);
        }

        /// <summary>
        /// Метод для Установки значения свойства с указанным тэгом в ноду пользователя из кэша
        /// </summary>
        /// <param name="userNode">Редактируемая нода PropCache</param>
        /// <param name="tag">тэг</param>
        /// <param name="val">новое значение</param>
        /// <exception cref="Exception">Если свойство не найдено</exception>
        /// <returns>PropertyValue со свойством</returns>
        private PropertyValue SetPropertyValue(NodeCache userNode, string tag, string val)
        {
            //Ищем значение свойства по переданному тэгу 
            var prop = userNode.Properties.FirstOrDefault(p => p.Value.HasTag(tag));
            if (prop.Equals(default(KeyValuePair<Guid, PropCache>)))
            {
                throw new Exception($"User node not contains {tag} property");
            }
            PropCache userNodeProperty = prop.Value;

            //Создаем ValueContainer из переданного значения
            ValueContainer valueContainer = !string.IsNullOrEmpty(val)
                                                ? ValueContainer.Create(val, false)
                                                : ValueContainer.CreateDefault(userNodeProperty.DataType);

            if (userNodeProperty.Value != null && userNodeProperty.Value.ValueContainer.Equals(valueContainer))
                return null;

            //Создаем PropertyValue
            return PropertyValue.Create(userNodeProperty.Id, valueContainer, null,
                                        Quality.GOOD | Quality.GOOD_LOCAL_OVERRIDE);
        }

        /// <summary>
        /// Метод для Установки значения свойства с указанным тэгом в ноду пользователя из кэша для указанного пользователя
        /// </summary>
        /// <param name="userNode">Редактируемая нода PropCache</param>
        /// <param name="user">пользователь</param>
        /// <param name="tag">тэг</param>
        /// <param name="val">новое значение</param>
        /// <exception cref="Exception">Если свойство не найдено</exception>
        /// <returns>PropertyValue со свойством</returns>
        private PropertyValue SetPropertyValue(NodeCache userNode, IUser user, string tag, string val)
        {
            //Ищем значение свойства по переданному тэгу 
            var prop = userNode.Properties
                .FirstOrDefault(p => EntityHelper.HasTag(p.Value, tag));
            if (prop.Equals(default(KeyValuePair<Guid, PropCache>)))
            {
                throw new Exception($"User node not contains {tag} property");
            }
            PropCache userNodeProperty = prop.Value;

            if (!userNodeProperty.IsAllowed(EPermissionType.Edit, user.AccessKeys))
                return null;

            //Создаем ValueContainer из переданного значения
            ValueContainer valueContainer = !string.IsNullOrEmpty(val)
                                                ? ValueContainer.Create(val, false)
                                                : ValueContainer.CreateDefault(userNodeProperty.DataType);

            if (userNodeProperty.Value != null && userNodeProperty.Value.ValueContainer.Equals(valueContainer))
                return null;

            //Создаем PropertyValue
            return PropertyValue.Create(userNodeProperty.Id, valueContainer, null,
                                        Quality.GOOD | Quality.GOOD_LOCAL_OVERRIDE);
        }

        #endregion Редактирование пользователя

        #region Пользователи и группы пользователей

        /// <summary>
        /// Метод для поиска пользователей с результатом поиска
        /// </summary>
        /// <returns>Json {<см. href="IUser.ShortName">IUser.ShortName</см>, <see cref="GetUserGroups"/>}</returns>
        [AuthorizeWebApi]
        public IHttpActionResult GetSecurityModels()
        {
            return Json(new
            {
                Users = SecurityProvider.GetUsers().Select(u => new { Key = u.Id, Value = u.ShortName }),
                UserGroups = SecurityProvider.GetUserGroups()
            });
        }

        /// <summary>
        /// Метод для пополнения группы доступа пользователя указанной группой
        /// </summary>
        /// <param name="groupId">группа</param>
        /// <param name="userId">пользователь</param>
        /// <returns><см href="Ok">Ок</см> если все ок, иначе <see cref="BadRequest"/>/<see cref="HttpStatusCode.NotFound"/>/<see cref="HttpStatusCode.Forbidden"/></returns>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult AddUserToGroup(Guid groupId, Guid userId)
        {
            //Проверка переданных id
            if (groupId == Guid.Empty || userId == Guid.Empty)
                return BadRequest();

            //Получение пользователя
            var user = GetCurrentUser();

            //Получение ноды пользователя
            var userNode = WebCache.FindNode(userId, user.AccessKeys, out EPermissionType permissions);
            if (userNode == null)
                return NotFound();

            //Получаем проперти с группами пользователей
            var groupProp = userNode.Properties.Values.FirstOrDefault(p => p.HasTag("GroupProp"));
            if (groupProp == null)
                return NotFound();

            //Проверка прав доступа (Update нода)
            if (!permissions.HasFlag(EPermissionType.Edit))
                return StatusCode(HttpStatusCode.Forbidden);

            //Проверка прав доступа (проперти)
            if (groupProp.ReadOnly || !groupProp.IsAllowed(EPermissionType.Edit, user.AccessKeys))
                return StatusCode(HttpStatusCode.Forbidden);

            //Получение ноды добавляемой группы
            var groupNode = WebCache.FindNode(groupId, user.AccessKeys, out permissions);
            if (groupNode == null || groupNode.HasNoTag("$UserGroup"))
                return NotFound();

            //Получаем значение проперти как стринг
            var propV = groupProp?.Value?.ValueContainer.GetString() ?? string.Empty;
            if (string.IsNullOrEmpty(propV))
            {
                //Если значения нет, то добавляем значение как есть
                propV = groupId.ToString();
            }
            else
            {
                if (!propV.Contains(groupId.ToString()))
                {
                    //Если нет значения добавляем ";"
                    propV += ";" + groupId.ToString();
                }
            }

            //Создаем ValueContainer из стринг нового значения
            ValueContainer valueContainer = ValueContainer.Create(propV);

            //Устанавливаем значение проперти
            WebService.DataClient.SendPropertyChangedRequest(new[] {
                                                    PropertyValue.Create(groupProp.Id, valueContainer,
                                                                         null, Quality.Best,
                                                                         null, user.Id)});

            Logger.InfoFormat("Group add to user: user: {0}, group: {1}", userNode.DisplayName, groupNode.DisplayName);

            return StatusCode(HttpStatusCode.Accepted);
        }

        /// <summary>
        /// Метод для удаления группы доступа пользователя указанной группой
        /// </summary>
        /// <param name="groupId">группа</param>
        /// <param name="userId">пользователь</param>
        /// <returns><см href="Ok">Ок</см> если все ок, иначе <see cref="BadRequest"/>/<see cref="HttpStatusCode.NotFound"/>/<see cref="HttpStatusCode.Forbidden"/></returns>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult RemoveUserFromGroup(Guid groupId, Guid userId)
        {
            //Проверка переданных id
            if (groupId == Guid.Empty || userId == Guid.Empty)
                return BadRequest();

            //Получение пользователя
            var user = GetCurrentUser();

            //Получение ноды пользователя
            var userNode = WebCache.FindNode(userId, user.AccessKeys, out EPermissionType permissions);
            if (userNode == null)
                return NotFound();

            //Получаем проперти с группами пользователей
            var groupProp = userNode.Properties.Values.FirstOrDefault(p => p.HasTag("GroupProp"));
            if (groupProp == null)
                return NotFound();

            //Проверка прав доступа
            if (!permissions.HasFlag(EPermissionType.Edit))
                return StatusCode(HttpStatusCode.Forbidden);

            //Проверка прав доступа
            if (groupProp.ReadOnly || !groupProp.IsAllowed(EPermissionType.Edit, user.AccessKeys))
                return StatusCode(HttpStatusCode.Forbidden);

            //Получение ноды удаляемой группы
            var groupNode = WebCache.FindNode(groupId, user.AccessKeys, out permissions);
            if (groupNode == null || groupNode.HasNoTag("$UserGroup"))
                return NotFound();

            //Получаем значение проперти как стринг
            var propV = groupProp?.Value?.ValueContainer.GetString() ?? string.Empty;
            if (string.IsNullOrEmpty(propV))
            {
                //Если значения нет, то ниче не делаем
                return StatusCode(HttpStatusCode.Accepted);
            }

            if (!propV.Contains(userId.ToString()))
            {
                //Убираем значение группы
                propV = string.Join(";", propV.Split(';').Where(s => s != groupId.ToString()));
            }

            //Создаем ValueContainer из стринг нового значения
            ValueContainer valueContainer = ValueContainer.Create(propV);

            //Устанавливаем значение проперти
            WebService.DataClient.SendPropertyChangedRequest(new[] {
                                                    PropertyValue.Create(groupProp.Id, valueContainer, null,
                                                                         Quality.Best, null, user.Id)});

            Logger.InfoFormat("Group delete user: user: {0}, group: {1}", userNode.DisplayName, groupNode.DisplayName);
            return StatusCode(HttpStatusCode.Accepted);
        }

        #endregion Пользователи и группы пользователей

        #region Редактирование группы пользователей

        /// <summary>
        /// Метод для создания модели редактирования группы пользователей
        /// </summary>
        /// <remarks>Используется при создании новых групп</remarks>
        /// <returns><see cref="UserGroupEditModel"/></returns>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult CreateUserGroup()
        {
            //Создаем UserGroupEditModel
            UserGroupEditModel groupEditModel;

            try
            {
                //Получаем текущего пользователя
                IUser user = GetCurrentUser();

                //Получаем ноду папки с группами пользователей
                var groupFolderNode = WebCache.FindNode("$UserGroupFolder", user.AccessKeys, out EPermissionType permissions) ?? throw new Exception("User folder node not found");

                //Проверяем доступ
                if (permissions.HasFlag(EPermissionType.AddChild) == false)
                    return StatusCode(HttpStatusCode.Forbidden);

                //Создаем UserEditModel с пустыми полями
                groupEditModel = new UserGroupEditModel() { Id = Guid.NewGuid() };
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при создании модели пользователя", ex);
                return InternalServerError(ex);
            }

            //Возвращаем UserEditModel
            return Ok(groupEditModel);
        }

        /// <summary>
        /// Метод для создания модели редактирования группы пользователей
        /// </summary>
        /// <param name="groupId">Группа</param>
        /// <returns><см href="Ok">Ок</см> если все ок, иначе <see cref="HttpStatusCode.NotFound"/>/<see cref="HttpStatusCode.Forbidden"/></returns>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult GetUserGroupEditModel(Guid groupId)
        {
            //Получаем текущего пользователя
            IUser user = GetCurrentUser();

            //Получаем ноду по переданному идентификатору
            var groupNode = WebCache.FindNode(groupId, user.AccessKeys, out EPermissionType permissions);

            //Проверяем наличие
            if (groupNode == null)
                return StatusCode(HttpStatusCode.NotFound);

            //Проверяем права
            if ((permissions.HasFlag(EPermissionType.Read)
                && permissions.HasFlag(EPermissionType.Edit)) == false)
                return StatusCode(HttpStatusCode.Forbidden);

            //Получаем модель группы по Id
            var group = SecurityProvider.GetUserGroup(groupId);

            //Проверяем наличие
            if (group == null)
                return StatusCode(HttpStatusCode.NotFound);

            //Создаем UserEditModel
            UserGroupEditModel userEditModel = UserGroupEditModel.Create(group);

            //Возвращаем UserEditModel
            return Ok(userEditModel);
        }

        /// <summary>
        /// Метод для сохранения полученной модели группы пользователей
        /// </summary>
        /// <param name="groupEditResult">объект модели группы пользователей</param>
        /// <returns>Json json-массив guid[]</returns>
        /// <exception cref="HttpResponseException">HttpResponseException</exception>
        [AuthorizeWebApi]
        [HttpPost]
        public async Task<IHttpActionResult> SaveUserGroup(UserGroupEditResult groupEditResult)
        {
            //Получаем текущего пользователя
            IUser user = GetCurrentUser();

            //Результат
            IHasId result;

            //Сохранение
            try
            {
                if (groupEditResult.IsNew)
                {
                    //Если новый

                    //Получаем ноду папки с группами пользователей по guid
                    var userGroupFolderNode = WebCache.FindNode("$UserGroupFolder", user.AccessKeys, out EPermissionType permissions) ?? throw new Exception("User group folder node not found");

                    //Проверяем доступ
                    if (permissions.HasFlag(EPermissionType.AddChild) == false)
                        return StatusCode(HttpStatusCode.Forbidden);

                    //Проверка наличия группы
                    if (SecurityProvider.GetUserGroup(groupEditResult.Id) != null)
                        throw new Exception("Group exist");

                    //Создаем новую ноду по модели группы пользователей
                    Node newNode = CreateUserGroupNode(groupEditResult, userGroupFolderNode.Id);

                    //Отправляем ноду в дерево
                    WebService.TreeClient.SendChangeRequest(new NodeDomainOperation(DomainOperation.ParseAdd(newNode), newNode.Id), user.Id);

                    //Запоминаем значение новой ноды
                    result = newNode;
                }
                else
                {
                    //Если редактирование

                    //Получаем ноду по переданному идентификатору
                    var groupNode = WebCache.FindNode(groupEditResult.Id, user.AccessKeys, out EPermissionType permissions);

                    //Проверяем наличие
                    if (groupNode == null)
                        return StatusCode(HttpStatusCode.NotFound);

                    //Проверяем доступ
                    if (permissions.HasFlag(EPermissionType.Edit) == false)
                        return StatusCode(HttpStatusCode.Forbidden);

                    //Получаем ноду полностью
                    var gNodeh = await WebService.TreeClient.RequestEntities(
                        new[] { new NodesById(ENodeContent.Map, groupNode.Id) })
                        .ConfigureAwait(false);

                    if (gNodeh.IsEmpty)
                    {
                        return StatusCode(HttpStatusCode.NotFound);
                    }
                    else
                    {
                        var gNode = gNodeh.GetNodes().First();
                        //Редактируем ноду
                        var dopers = EditUserGroupNode(gNode, groupEditResult);

                        //Если есть doper с изменениями, то сохраняем ее
                        if (dopers.Any())
                            WebService.TreeClient.SendChangeRequest(new NodeDomainOperation(dopers, gNode.Id), user.Id);

                        result = gNode;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при сохранении группа", ex);
                return InternalServerError(ex);
            }

            //Возвращаем результат
            return Ok(new { Value = new[] { result.Id } });
        }

        /// <summary>
        /// Метод для создания ноды группы пользователей по объекту модели группы пользователей
        /// </summary>
        /// <param name="groupEditResult">объект модели группы</param>
        /// <param name="parentId">родительская нода</param>
        /// <returns>Node</returns>
        private Node CreateUserGroupNode(UserGroupEditResult groupEditResult, Guid parentId)
        {
            //Получаем шаблон группы пользователей
            NodeTemplate userTemplate = NativeTemplateProvider.GetObjectTemplates().Where(t => t.HasTagTemplate("$UserGroup")).FirstOrDefault() ??
                                        throw new Exception("Group template not found");

            //Создаем новую группу
            NodeHierarchy newGroup = TemplateUpdater.CreateNodes(userTemplate);

            //Удостоверяемся, что родительская нода - папка с юзерами
            newGroup.Data.ParentId = parentId;

            //Проверка имени
            string name = groupEditResult.Name == null ? string.Empty : groupEditResult.Name.Trim();
            if (string.IsNullOrEmpty(name))
                throw new Exception();
            newGroup.Data.DisplayName = name;

            //Задаем описание
            newGroup.Data.Description = groupEditResult.Description;

            //Возвращаем ноду группы
            return newGroup.Data;
        }

        /// <summary>
        /// Метод редактирования полей ноды группы пользователей согласно объекту модели группы пользователей
        /// </summary>
        /// <param name="groupNode">Редактируемая нода группы пользователей</param>
        /// <param name="groupEditResult">Объект модели пользователя</param>
        /// <returns>Список DomainOperation</returns>
        private IEnumerable<DomainOperation> EditUserGroupNode(Node groupNode, UserGroupEditResult groupEditResult)
        {
            //Список операций
            List<DomainOperation> dopers = new List<DomainOperation>();

            //Признак наличия изменений
            bool minorCount = false;

            //Проверка имени
            string name = groupEditResult.Name == null ? string.Empty : groupEditResult.Name.Trim();
            if (string.IsNullOrEmpty(name))
                throw new NoNullAllowedException("Group name cannot be empty");
            if (groupNode.DisplayName != name)
            {
                groupNode.DisplayName = name;
                minorCount = true;
            }

            //Проверка описания
            if (groupNode.Description != groupEditResult.Description)
            {
                groupNode.Description = groupEditResult.Description;
                minorCount = true;
            }

            //Проверка minorCount
            if (minorCount)
                dopers.Add(DomainOperation.CreateForEdit(groupNode));

            //Возвращаем список операций
            return dopers;
        }

        #endregion Редактирование группы пользователей

        #region Группы пользователей


        /// <summary>
        /// Метод для обнаружения пользователей в указанной группе
        /// </summary>
        /// <param name="groupId">Группа</param>
        /// <returns>Json {<см. href="IUser.ShortName">IUser.ShortName</см>}</returns>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult GetUserGroup(Guid groupId)
        {
            if (SecurityProvider.GetUserGroup(groupId) == null)
                return NotFound();
            var users = SecurityProvider.GetUsers().Where((u) => u.AccessKeys.Contains(groupId));
            return Json(new { Users = users.Select((u) => new { Key = u.Id, Value = u.ShortName }) });
        }

        /// <summary>
        /// Метод для поиска пользователей с результатом поиска
        /// </summary>
        /// <returns>Json {<см. href="IUser.ShortName">IUserGroup.FullName</см>}</returns>
        [AuthorizeWebApi]
        [HttpGet]
        public IHttpActionResult GetUserGroups()
        {
            return Ok(SecurityProvider.GetUserGroups().Select((ug) => UserGroupReadModel.Create(ug)).ToArray());
        }

        #endregion Группы пользователей
    }
}
