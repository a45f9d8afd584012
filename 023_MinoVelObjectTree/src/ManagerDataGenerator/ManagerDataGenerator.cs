/*
 * Builds the starting object tree for a service run and returns every node it created. The tree
 * has a root node, a supplier subtree with its folders, settings and component nodes, two users,
 * and access control lists on the root and on several folders. Generate runs OnGenerate.
 * OnGenerate builds nodes from system templates through CreateNodeByTemplate and finds folders
 * inside the supplier subtree by tag. Every creation helper registers its result in the shared
 * Nodes dictionary, keyed by Id. Later steps read that dictionary back: the reparenting pass in
 * OnGenerate and the template lookups in GeneratePresentationInObject and GenerateTaskInObject.
 * Icons, presentation content, driver and structure files are read from a samples folder next to
 * the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;
using System.Reflection;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;

namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    /// <summary>
    /// Класс для генерации данных при запуске сервиса.
    /// </summary>
    internal class ManagerDataGenerator
    {
        #region Поля

        /// <summary>
        /// Settings source for the fixed Ids: OnGenerate reads ManagerId for the root node and
        /// SupplierId for the supplier node through GetGuid.
        /// </summary>
        readonly DynamicData _settings;
        /// <summary>
        /// Supplies the system object templates, plus the channel and object base templates that
        /// the template builders derive from.
        /// </summary>
        readonly INativeTemplateProvider _tmplProvider;
        /// <summary>
        /// Filled once in the constructor and searched by GetSystemTemplate. All template lookups
        /// during generation use this one sequence.
        /// </summary>
        readonly IEnumerable<NodeTemplate> _systemTmpls;
        private Guid _nodeTemplateId;
        private Guid _supplierTemplateId;
        /// <summary>
        /// Holds the Id of the template named "Типовой тестовый объект 5" after
        /// GenerateTestTemplates has created it.
        /// </summary>
        private Guid _testObj5;

        /// <summary>
        /// Every helper that reads a file or reports progress writes to this log4net logger,
        /// obtained under a fixed logger name.
        /// </summary>
        readonly ILog _logger = LogManager.GetLogger("ManagerDataGenerator");

        #region Словарь узлов для которых будет производиться ручное обновление

        /// <summary>
        /// Словарь узлов для которых будет производиться ручное обновление
        /// </summary>
        protected readonly Dictionary<Guid, Node> Nodes = new Dictionary<Guid, Node>();

        #endregion

        #endregion

        #region Конструкторы

        /// <summary>
        /// Stores the dependencies and loads the system templates right away, so GetSystemTemplate
        /// can be called as soon as the instance exists.
        /// </summary>
        public ManagerDataGenerator(DynamicData settings, INativeTemplateProvider tmplProvider)
        {
            _settings = settings;
            _tmplProvider = tmplProvider;
            _systemTmpls = _tmplProvider.GetObjectTemplates();
        }


        #endregion


        /// <summary>
        /// Действия по генерации данных
        /// </summary>
        protected void OnGenerate()
        {
            _logger.InfoFormat("Генерация шаблонов");
            // Runs before any node is created. Anything it puts in Nodes without a parent is moved
            // under the template folders later in this method.
            GenerateTemplates();
            
            //Root
            var rid = _settings.GetGuid("ManagerId");
            // The root node is built from the "$Manager" system template with the Id from settings
            // and no parent, so it is the top of the tree. Its Id, rid, is later excluded from the
            // reparenting of parentless nodes.
            var rootNode = CreateNodeByTemplate("Узел", GetSystemTemplate("$Manager"), rid, "Узел МегаВеб");
            rootNode.Data.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    // Each record gets its own Id and points SourceId at the node it guards. The
                    // two records give the common group read access to the root and the admin
                    // group full access.
                    Id = Guid.NewGuid(),
                    SourceId = rootNode.Data.Id,
                    Allowed = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                },
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = rootNode.Data.Id,
                    Allowed = EPermissionType.Full,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.AdminGroup
                }
            };
            // The supplier node sits under the root and gets the extra tag "$ArmComponent". The
            // folders searched for below come from this template's hierarchy and are located with
            // First. If the supplier template lacks a node with any of the searched tags, First
            // throws InvalidOperationException and generation stops.
            var node = CreateNodeByTemplate("Основной поставщик", GetSystemTemplate("$Supplier"), _settings.GetGuid("SupplierId"), null, rootNode.Id, new [] { "$ArmComponent" });

            //server
            var serverNode = node.GetCollection().First(c => c.Data.HasTag("$ServerFolder"));
            // The server folder keeps its template children, and a single record denies read to
            // the common group. Settings nodes created below inherit this folder as their parent.
            var compServer = serverNode.Data;
            compServer.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = compServer.Id,
                    Denied = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                }
            };

            //setting
            CreateNodeByTemplate("Вычислитель", GetSystemTemplate("$SettingCalc"), null, null, serverNode.Id);
            // Like the calculator node before it, each settings node passes null for id and desc.
            // The Id is therefore left to TemplateUpdater.CreateNodes, and Description is set to
            // null rather than kept from the template.
            CreateNodeByTemplate("Журнал событий", GetSystemTemplate("$SettingEventLog"), null, null, serverNode.Id);
            CreateNodeByTemplate("Дерево", GetSystemTemplate("$SettingTree"), null, null, serverNode.Id);
            CreateNodeByTemplate("Архиватор", GetSystemTemplate("$SettingArch"), null, null, serverNode.Id);

            //items
            var compoNodeItems = node.GetCollection().First(c => c.Data.HasTag("ComponentFolder"));
            // The component folder is matched by the tag exactly as written, "ComponentFolder", so
            // the template folder must carry that exact tag string.
            var compoNodeItemsVal = compoNodeItems.Data;
            compoNodeItemsVal.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = compoNodeItemsVal.Id,
                    Denied = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                }
            };
            // The three component nodes go under the component folder. The OPC and outer server
            // templates are looked up by tags without the "$" prefix, exactly as the template
            // provider must tag them.
            CreateNodeByTemplate("Веб-сервер", GetSystemTemplate("$WebService"), null, null, compoNodeItems.Id);
            CreateNodeByTemplate("OPC-сервер", GetSystemTemplate("OpcServer"), null, null, compoNodeItems.Id);
            CreateNodeByTemplate("Mw-сервер", GetSystemTemplate("OuterServer"), null, null, compoNodeItems.Id);

            // The channel folder gets only a read denial for the common group. No channel nodes
            // are created under it here.
            var compoChannelItems = node.GetCollection().First(c => c.Data.HasTag("$ChannelFolder"));
            var channeListVal = compoChannelItems.Data;
            channeListVal.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = channeListVal.Id,
                    Denied = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                }
            };

            //security
            var userNodeItems = node.GetCollection().First(c => c.Data.HasTag("$SecurityFolder"));
            // The security folder denies read to the common group. The users folder searched for
            // right after lies inside this branch.
            var userNodeItemsVal = userNodeItems.Data;
            userNodeItemsVal.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = userNodeItemsVal.Id,
                    Denied = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                }
            };

            // Users are placed in the users folder inside the security folder, so they fall under its
            // read restriction and the security provider finds them in that folder's branch.
            GenerateUsers(node.GetCollection().First(c => c.Data.HasTag("$UserFolder")).Id);

            //template
            var templatesGroup = node.GetCollection().First(c => c.Data.HasTag("$TemplateFolder"));
            // The template folder denies read to the common group. It receives every parentless
            // generated node that does not fall into one of the three typed subfolders below.
            var templatesGroupVal = templatesGroup.Data;
            templatesGroupVal.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = templatesGroupVal.Id,
                    Denied = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                }
            };

            // The three typed template subfolders are located before reparenting starts, so a
            // missing subfolder throws before any ParentId has been changed.
            var templatePres = node.GetCollection().First(c => c.Data.HasTag("$TemplatePresFolder"));
            var templateTasks = node.GetCollection().First(c => c.Data.HasTag("$TemplateFbFolder"));
            var objectTemplates = node.GetCollection().First(c => c.Data.HasTag("$TemplateObjFolder"));

            // Selects every registered node with no parent except the root. ToList fixes the set,
            // so the loops below can change ParentId without altering which items they walk.
            // Example: a PresentationTemplate made by GeneratePresentationTemplate has no
            // ParentId, so it is picked here and moved under the presentation subfolder.
            var allData = GetAllNodes().Where(n => n.ParentId == null && n.Id != rid).ToList();
            // Node templates are moved under the object template subfolder, using the Id of the
            // folder's data node.
            foreach (var item in allData.Where(t => t is NodeTemplate))
                item.ParentId = objectTemplates.Data.Id;

            // Presentation templates are moved under the presentation subfolder. A node that
            // passes more than one type check ends up under the folder of the later loop.
            foreach (var item in allData.Where(t => t is PresentationTemplate))
                item.ParentId = templatePres.Data.Id;

            // FB templates are moved under the task subfolder.
            foreach (var item in allData.Where(t => t is FbTemplate))
                item.ParentId = templateTasks.Data.Id;

            // This pass runs last and filters allData on ParentId again. It therefore catches only
            // items the three typed loops left untouched, and they go to the general template
            // folder.
            foreach (var item in allData.Where(t => t.ParentId == null))
                item.ParentId = templatesGroup.Data.Id;

            // The object folder is the one folder here that opens access: the common group gets
            // full rights and the guest group gets read.
            var objectGroups = node.GetCollection().First(c => c.Data.HasTag("$ObjectFolder"));
            var objGroupData = objectGroups.Data;
            objGroupData.AccessControlList = new List<AccessControlRecord> {
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = objGroupData.Id,
                    Allowed = EPermissionType.Full,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.CommonGroup
                },
                new AccessControlRecord {
                    Id = Guid.NewGuid(),
                    SourceId = objGroupData.Id,
                    Allowed = EPermissionType.Read,
                    CreationTime = DateTime.UtcNow,
                    GroupId = SecurityConstants.GuestGroup
                }
            };
        }

        /// <summary>
        /// Генерация данных.
        /// </summary>
        public IEnumerable<Node> Generate()
        {
            // Generation and the return share this instance's Nodes dictionary. GenerateNodes
            // builds a fresh instance for each call, so each run starts from an empty dictionary.
            OnGenerate();
            _logger.InfoFormat("Генерация элементов окончена");
            // Values is a live view over the dictionary, not a copy. Later changes to Nodes show
            // through the returned sequence.
            return Nodes.Values;
        }

        #region Конфигурирование

        /// <summary>
        /// Creates the two user nodes under the given folder from the "$User" system template and
        /// fills their properties through SetPropertyValue. Only the admin user gets a "$Password"
        /// value here; the guest keeps whatever the template supplies.
        /// </summary>
        private void GenerateUsers(Guid parentId)
        {
            _logger.InfoFormat("добавление пользователей");

            //admin
            var adminUser = CreateNodeByTemplate("Администратор", GetSystemTemplate("$User"), null, null, parentId);

            adminUser.Data.SetPropertyValue("$Login", "admin");
            adminUser.Data.SetPropertyValue("$Password", "admin1");
            // The group property links each user to the same SecurityConstants group Ids that the
            // access control lists in OnGenerate grant or deny rights to.
            adminUser.Data.SetPropertyValue("GroupProp", SecurityConstants.AdminGroup);
            adminUser.Data.SetPropertyValue("$Surname", "Администратор");

            //guest
            var guestUser = CreateNodeByTemplate("Гость", GetSystemTemplate("$User"), null, null, parentId);
            guestUser.Data.SetPropertyValue("$Login", "guest");
            guestUser.Data.SetPropertyValue("GroupProp", SecurityConstants.GuestGroup);
            guestUser.Data.SetPropertyValue("$Surname", "Гость");
        }

        private void GenerateTemplates()
        {
        }

        /// <summary>
        /// Генерация узлов с заданными настройками
        /// </summary>
        public static IEnumerable<Node> GenerateNodes(DynamicData settings, INativeTemplateProvider tmplProvider)
        {
            // The static entry point creates a new generator for each call, so the Nodes
            // dictionary never carries nodes over from an earlier run.
            var generator = new ManagerDataGenerator(settings, tmplProvider);
            return generator.Generate();
        }

        /// <summary>
        /// Получение всех созданных узлов
        /// </summary>
        protected IEnumerable<Node> GetAllNodes()
        {
            // Returns the live values of Nodes. OnGenerate snapshots them with ToList before
            // changing parents.
            return Nodes.Values;
        }

        /// <summary>
        /// Получение системного шаблона по тэгу
        /// </summary>
        private NodeTemplate GetSystemTemplate(string tagTemplate)
        {
            // Returns the first system template with the given tag template. If none matches,
            // First throws InvalidOperationException; if several match, the earliest in the
            // provider's sequence wins.
            return _systemTmpls.First(t => t.HasTagTemplate(tagTemplate));
        }

        /// <summary>
        /// Builds channel templates from the provider's channel base template. Each template gets
        /// the two statistics presentations, a driver file as its ChannelLogics default, and a JSON
        /// source description stored as the default of the property tagged
        /// ChannelSourceDescription.
        /// </summary>
        private void GenerateChannelTemplates()
        {
            // Both presentation templates are registered in Nodes by GeneratePresentationTemplate.
            // They must exist before the CreateNodeTemplate calls below, because
            // GeneratePresentationInObject looks each one up in Nodes by PresentationId.
            var netVarsStatPres = GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон презентации статистики сетевых переменных", "netVarsStatistic.html", new List<string>(), null);
            var connectionStatPres = GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон перезентации статистики связи", "ConnectionStatistics.html", new List<string>(), null);

            // Shared by the COM variants only: port name and baud rate, both declared as strings,
            // with their defaults as text.
            var comProperties = new[]
            {
                new PropertyDesc { Name = "COM Name", DataType = EDataType.String, DefaultValue = "COM4" },
                new PropertyDesc { Name = "Baud Rate", DataType = EDataType.String, DefaultValue = "115200" }
            };

            // Every channel template reuses this list. The mappings are empty, so no presentation
            // alias gets bound to a template property.
            var statPresentations = new List<PresentationDesc>
            {
                new PresentationDesc { PresentationId = netVarsStatPres.Id, PresName = "Статистика сетевых переменных", Mapings = new List<PresentationMap>() },
                new PresentationDesc { PresentationId = connectionStatPres.Id, PresName = "Статистика связи", Mapings = new List<PresentationMap>() }
            };

            // Every channel template below derives from this one base template through
            // TemplateUpdater.CreateNodeTemplate.
            var channelBase = _tmplProvider.GetChannelBaseTemplate();

            // The TCP variants pass no properties, so CreateNodeTemplate keeps whatever
            // PropertyTemplates the base produced. The driver and description setters then search
            // those.
            var modbusTcp = CreateNodeTemplate("Типовой ModBusRTU_TCP", channelBase, "Rs232.png", presentations: statPresentations);
            // Reads the driver file from the samples folder as a string and stores it in the
            // property tagged ChannelLogics. If no property carries that tag, nothing changes. If
            // the read fails, the empty string returned by ReadBinaryFile is stored.
            SetChannelDriver(modbusTcp, "ModbusRTU_TCP.dll");
            // The JSON text is stored unparsed as the default value of the property tagged
            // ChannelSourceDescription. Its content is not validated at this point.
            SetPropertyDefaultValue(modbusTcp, "{\"DisplayName\":\"Новый источник\",\"Properties\":[{\"DisplayName\":\"Адрес\",\"Tags\":[\"Address\"],\"Value\":\"\"},{\"DisplayName\":\"Таймаут\",\"Tags\":[\"Timeout\"],\"Value\":\"1000\",\"group\":\"Прочие\"},{\"DisplayName\":\"Количество повторов\",\"Tags\":[\"Retries\"],\"Value\":\"3\",\"group\":\"Прочие\"},{\"DisplayName\":\"Опрос не чаще чем\",\"Tags\":[\"WaitPeriod\"],\"Value\":\"0\",\"group\":\"Прочие\"}],\"defaultPropertyDesc\":{\"group\":\"Прочие\"},\"Tags\":[\"ChannelAddresser\"],\"canRename\":true,\"items\":[{\"DisplayName\":\"Маршруты\",\"Tags\":[\"Route\"],\"canEditPropValues\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Новый маршрут\",\"Value\":\"\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить маршрут\",\"removeIfEmptyProps\":true},{\"DisplayName\":\"Сетевые переменные\",\"Tags\":[\"NetworkVariables\"],\"canEditPropValues\": false,\"canEditPropNames\": true,\"canEditPropTypes\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Сетевая переменная\",\"Value\":\"\",\"allowPropAttrs\":true,\"propAttrAddTitle\":\"Добавить атрибут\"},\"defaultPropertyDesc\":{\"allowPropAttrs\":true,\"propAttrAddTitle\":\"Добавить атрибут\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить СП\",\"newPropName\":\"Сетевая переменная\",\"removeIfEmptyProps\":true}]}", "ChannelSourceDescription");

            // Unlike the TCP variants, this one passes comProperties, so its PropertyTemplates are
            // built from that list in CreateNodeTemplate.
            var modbusCom = CreateNodeTemplate("Типовой ModBusRTU_COM", channelBase, "Rs232.png", properties: comProperties, presentations: statPresentations);
            SetChannelDriver(modbusCom, "ModbusRTU_COM.dll");
            SetPropertyDefaultValue(modbusCom, "{\"DisplayName\":\"Новый источник\",\"Properties\":[{\"DisplayName\":\"Адрес\",\"Tags\":[\"Address\"],\"Value\":\"\"},{\"DisplayName\":\"Таймаут\",\"Tags\":[\"Timeout\"],\"Value\":\"1000\",\"group\":\"Прочие\"},{\"DisplayName\":\"Количество повторов\",\"Tags\":[\"Retries\"],\"Value\":\"3\",\"group\":\"Прочие\"},{\"DisplayName\":\"Опрос не чаще чем\",\"Tags\":[\"WaitPeriod\"],\"Value\":\"0\",\"group\":\"Прочие\"}],\"defaultPropertyDesc\":{\"group\":\"Прочие\"},\"Tags\":[\"ChannelAddresser\"],\"canRename\":true,\"items\":[{\"DisplayName\":\"Маршруты\",\"Tags\":[\"Route\"],\"canEditPropNames\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Новый маршрут\",\"Value\":\"\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить маршрут\",\"removeIfEmptyProps\":true},{\"DisplayName\":\"Сетевые переменные\",\"Tags\":[\"NetworkVariables\"],\"canEditPropValues\": false,\"canEditPropNames\": true,\"canEditPropTypes\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Сетевая переменная\",\"Value\":\"\",\"allowPropAttrs\":true,\"propAttrAddTitle\":\"Добавить атрибут\"},\"defaultPropertyDesc\":{\"allowPropAttrs\":true,\"propAttrAddTitle\":\"Добавить атрибут\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить СП\",\"removeIfEmptyProps\":true}]}", "ChannelSourceDescription");

            // Same pattern as the ModBus TCP variant, with its own driver file and its own source
            // description text.
            var rtmMwTcp = CreateNodeTemplate("Типовой RtmMwTcp", channelBase, "Rs232.png", presentations: statPresentations);
            SetChannelDriver(rtmMwTcp, "RtmMinoVel_Tcp.dll");
            SetPropertyDefaultValue(rtmMwTcp, "{\"DisplayName\":\"Новый источник\",\"Properties\":[{\"DisplayName\":\"Адрес\",\"Tags\":[\"Address\"],\"Value\":\"\"},{\"DisplayName\":\"Максимальная длина поля данных команды\",\"Tags\":[\"MaxDataLen\"],\"Value\":\"2\",\"group\":\"Прочие\"},{\"DisplayName\":\"Таймаут\",\"Tags\":[\"Timeout\"],\"Value\":\"1000\",\"group\":\"Прочие\"},{\"DisplayName\":\"Количество повторов\",\"Tags\":[\"Retries\"],\"Value\":\"3\",\"group\":\"Прочие\"},{\"DisplayName\":\"IP адрес\",\"Tags\":[\"IPAddress\"],\"Value\":\"\"},{\"DisplayName\":\"Опрос не чаще чем\",\"Tags\":[\"WaitPeriod\"],\"Value\":\"0\",\"group\":\"Прочие\"},{\"DisplayName\":\"Команда\",\"Tags\":[\"SourceCommand\"],\"Value\":\"{}\",\"group\":\"Прочие\"},{\"DisplayName\":\"Ответ на команду\",\"Tags\":[\"SourceCommandAnswer\"],\"Value\":\"{}\",\"group\":\"Прочие\"},{\"DisplayName\":\"Описание команд\",\"Tags\":[\"CommandDescription\"],\"Value\":\"[{\\\"DisplayName\\\":\\\"Чтение СП\\\",\\\"Value\\\":\\\"{\\\\\\\"Command\\\\\\\":\\\\\\\"ReadNetVars\\\\\\\"}\\\",\\\"Icon\\\":\\\"download\\\"},{\\\"DisplayName\\\":\\\"Обновление значений СП\\\",\\\"Value\\\":\\\"{\\\\\\\"Command\\\\\\\":\\\\\\\"UpdateNetVars\\\\\\\"}\\\",\\\"Icon\\\":\\\"refresh\\\"}]\",\"group\":\"Прочие\"}],\"defaultPropertyDesc\":{\"group\":\"Прочие\"},\"Tags\":[\"ChannelAddresser\"],\"canRename\":true,\"items\":[{\"DisplayName\":\"Маршруты\",\"Tags\":[\"Route\"],\"canEditPropNames\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Новый маршрут\",\"Value\":\"\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить маршрут\",\"removeIfEmptyProps\":true},{\"DisplayName\":\"Сетевые переменные\",\"Tags\":[\"NetworkVariables\"],\"removeIfEmptyProps\":true,\"canEditPropValues\": false,\"canEditPropNames\": true,\"canEditPropTypes\": true}]}", "ChannelSourceDescription");

            // COM counterpart of the template above: it adds comProperties and uses the COM driver
            // file.
            var rtmMwCom = CreateNodeTemplate("Типовой RtmMwCom", channelBase, "Rs232.png", properties: comProperties, presentations: statPresentations);
            SetChannelDriver(rtmMwCom, "RtmMinoVel_COM.dll");
            SetPropertyDefaultValue(rtmMwCom, "{\"DisplayName\":\"Новый источник\",\"Properties\":[{\"DisplayName\":\"Адрес\",\"Tags\":[\"Address\"],\"Value\":\"\"},{\"DisplayName\":\"Максимальная длина поля данных команды\",\"Tags\":[\"MaxDataLen\"],\"Value\":\"2\",\"group\":\"Прочие\"},{\"DisplayName\":\"Таймаут\",\"Tags\":[\"Timeout\"],\"Value\":\"1000\",\"group\":\"Прочие\"},{\"DisplayName\":\"Количество повторов\",\"Tags\":[\"Retries\"],\"Value\":\"3\",\"group\":\"Прочие\"},{\"DisplayName\":\"Опрос не чаще чем\",\"Tags\":[\"WaitPeriod\"],\"Value\":\"0\",\"group\":\"Прочие\"},{\"DisplayName\":\"Команда\",\"Tags\":[\"SourceCommand\"],\"Value\":\"{}\",\"group\":\"Прочие\"},{\"DisplayName\":\"Ответ на команду\",\"Tags\":[\"SourceCommandAnswer\"],\"Value\":\"{}\",\"group\":\"Прочие\"},{\"DisplayName\":\"Описание команд\",\"Tags\":[\"CommandDescription\"],\"Value\":\"[{\\\"DisplayName\\\":\\\"Чтение СП\\\",\\\"Value\\\":\\\"{\\\\\\\"Command\\\\\\\":\\\\\\\"ReadNetVars\\\\\\\"}\\\",\\\"Icon\\\":\\\"download\\\"},{\\\"DisplayName\\\":\\\"Обновление значений СП\\\",\\\"Value\\\":\\\"{\\\\\\\"Command\\\\\\\":\\\\\\\"UpdateNetVars\\\\\\\"}\\\",\\\"Icon\\\":\\\"refresh\\\"}]\",\"group\":\"Прочие\"}],\"defaultPropertyDesc\":{\"group\":\"Прочие\"},\"Tags\":[\"ChannelAddresser\"],\"canRename\":true,\"items\":[{\"DisplayName\":\"Маршруты\",\"Tags\":[\"Route\"],\"canEditPropNames\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Новый маршрут\",\"Value\":\"\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить маршрут\",\"removeIfEmptyProps\":true},{\"DisplayName\":\"Сетевые переменные\",\"Tags\":[\"NetworkVariables\"],\"canEditPropValues\": false,\"canEditPropNames\": true,\"canEditPropTypes\": true,\"removeIfEmptyProps\":true}]}", "ChannelSourceDescription");

            // Another COM-based channel template, with the RTM_COM driver and a description that
            // lacks the extra command properties of the two templates above.
            var rtmCom = CreateNodeTemplate("Типовой RTM_COM", channelBase, "Rs232.png", properties: comProperties, presentations: statPresentations);
            SetChannelDriver(rtmCom, "RTM_COM.dll");
            SetPropertyDefaultValue(rtmCom, "{\"DisplayName\":\"Новый источник\",\"Properties\":[{\"DisplayName\":\"Адрес\",\"Tags\":[\"Address\"],\"Value\":\"\"},{\"DisplayName\":\"Таймаут\",\"Tags\":[\"Timeout\"],\"Value\":\"1000\",\"group\":\"Прочие\"},{\"DisplayName\":\"Количество повторов\",\"Tags\":[\"Retries\"],\"Value\":\"3\",\"group\":\"Прочие\"},{\"DisplayName\":\"Опрос не чаще чем\",\"Tags\":[\"WaitPeriod\"],\"Value\":\"0\",\"group\":\"Прочие\"}],\"defaultPropertyDesc\":{\"group\":\"Прочие\"},\"Tags\":[\"ChannelAddresser\"],\"canRename\":true,\"items\":[{\"DisplayName\":\"Маршруты\",\"Tags\":[\"Route\"],\"canEditPropNames\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Новый маршрут\",\"Value\":\"\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить маршрут\",\"removeIfEmptyProps\":true},{\"DisplayName\":\"Сетевые переменные\",\"Tags\":[\"NetworkVariables\"],\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Сетевая переменная\",\"Value\":\"\",\"propAttrAddTitle\":\"Добавить атрибут\",\"allowPropAttrs\":true},\"defaultPropertyDesc\":{\"allowPropAttrs\":true,\"propAttrAddTitle\":\"Добавить атрибут\"},\"canRemoveProps\":true,\"canEditPropValues\": false,\"canEditPropNames\": true,\"canEditPropTypes\": true,\"propAddTitle\":\"Добавить СП\",\"newPropName\":\"Сетевая переменная\",\"removeIfEmptyProps\":true}]}", "ChannelSourceDescription");

            // TCP counterpart of the RTM COM template, without comProperties.
            var rtmTcp = CreateNodeTemplate("Типовой RTM_TCP", channelBase, "Rs232.png", presentations: statPresentations);
            SetChannelDriver(rtmTcp, "RTM_TCP.dll");
            SetPropertyDefaultValue(rtmTcp, "{\"DisplayName\":\"Новый источник\",\"Properties\":[{\"DisplayName\":\"Адрес\",\"Tags\":[\"Address\"],\"Value\":\"\"},{\"DisplayName\":\"Таймаут\",\"Tags\":[\"Timeout\"],\"Value\":\"1000\",\"group\":\"Прочие\"},{\"DisplayName\":\"Количество повторов\",\"Tags\":[\"Retries\"],\"Value\":\"3\",\"group\":\"Прочие\"},{\"DisplayName\":\"Опрос не чаще чем\",\"Tags\":[\"WaitPeriod\"],\"Value\":\"0\",\"group\":\"Прочие\"}],\"defaultPropertyDesc\":{\"group\":\"Прочие\"},\"Tags\":[\"ChannelAddresser\"],\"canRename\":true,\"items\":[{\"DisplayName\":\"Маршруты\",\"Tags\":[\"Route\"],\"canEditPropNames\": true,\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Новый маршрут\",\"Value\":\"\"},\"canRemoveProps\":true,\"propAddTitle\":\"Добавить маршрут\",\"removeIfEmptyProps\":true},{\"DisplayName\":\"Сетевые переменные\",\"Tags\":[\"NetworkVariables\"],\"canAddProps\":true,\"addPropDesc\":{\"DisplayName\":\"Сетевая переменная\",\"Value\":\"\",\"propAttrAddTitle\":\"Добавить атрибут\",\"allowPropAttrs\":true},\"defaultPropertyDesc\":{\"allowPropAttrs\":true,\"propAttrAddTitle\":\"Добавить атрибут\"},\"canRemoveProps\":true,\"canEditPropValues\": false,\"canEditPropNames\": true,\"canEditPropTypes\": true,\"propAddTitle\":\"Добавить СП\",\"newPropName\":\"Сетевая переменная\",\"removeIfEmptyProps\":true}]}", "ChannelSourceDescription");
            // Only this template also gets a structure file. Its contents go into the property
            // tagged StructFile through ReadBinaryFile.
            SetChannelSources(rtmTcp, "АЛСУ-03_mdb.xlsx");
        }

        /// <summary>
        /// Creates sample presentation templates and two test object templates derived from the
        /// provider's object base template, all registered in Nodes.
        /// </summary>
        private void GenerateTestTemplates()
        {
            var objectTmpl = _tmplProvider.GetObjectBaseTemplate();

            // Passes null for plain alias names, so every alias comes from the extended list. All
            // five are static with the Doubled type, and the template gets the tag "Report".
            GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон блочного отчета", "BlockTable.html", null
                , new List<AliasDesc>
                {
                    new AliasDesc { Name = "Property1", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "numberOfWell", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "debit", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "measuringTime", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "tapAutoTime", IsStatic = true, Type = EPropArchType.Doubled }
                }, "Report");

            // Same aliases and tag as the block report. Only the display name and content file
            // differ.
            GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон простого отчета", "report.html", null
                , new List<AliasDesc>
                {
                    new AliasDesc { Name = "Property1", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "numberOfWell", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "debit", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "measuringTime", IsStatic = true, Type = EPropArchType.Doubled }
                    , new AliasDesc { Name = "tapAutoTime", IsStatic = true, Type = EPropArchType.Doubled }
                }, "Report");

            // One plain alias name, "rate", becomes a single static alias with no archive type. No
            // extra tags are passed, so the params array is empty and TagTemplates gets an empty
            // sequence.
            GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон презентации для срыва подачи", "sliderArea.html", new List<string> { "rate" }, null);

            // A single static extended alias, "points". With no trailing tag arguments, extraTags
            // is an empty array rather than null.
            GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон презентации для архива", "archive.html", null
                , new List<AliasDesc>
                {
                    new AliasDesc { Name = "points", Type =EPropArchType.Doubled, IsStatic = true },
                });

            // Mixes both sources. "staticProperty" is added as a plain static alias, and again
            // from the extended list with ObjectName "listProps". "singlePres" and "listPres" have
            // no ObjectName, so they become bare aliases with only Id, time, name and parent set.
            GeneratePresentationTemplate(Guid.NewGuid(), null, "Шаблон тестовой", "TestPresentation1.html", new[] { "staticProperty" }
                , new List<AliasDesc> {
                    new AliasDesc { Name = "singlePres", Type =EPropArchType.Doubled, IsList = false , IsStatic = false},
                    new AliasDesc { Name = "listPres", Type =EPropArchType.Doubled, IsList = true},
                    new AliasDesc { Name = "staticProperty", Type =EPropArchType.Doubled, IsList = true, ObjectName = "listProps" , IsStatic=false},
                });

            // Icon file shared by both test object templates, read through ReadBinaryFile in
            // CreateNodeTemplate.
            const string requrered = "icons-01.png";

            // Only this template's Id is kept, in _testObj5. Property50 is marked as archived, and
            // both properties carry "1" as their default value text.
            _testObj5 = CreateNodeTemplate("Типовой тестовый объект 5", objectTmpl, requrered, properties: new List<PropertyDesc> {
                        new PropertyDesc { Name = "Property50", DataType = EDataType.Double, CreateDefaultEqTask = true, DefaultValue="1", IsArchive = true},  
                        new PropertyDesc { Name = "Property51", DataType = EDataType.Boolean , CreateDefaultEqTask = true, DefaultValue="1"}
                }).Id;

            // The second test template gives its properties no DefaultValue, so
            // ValueContainer.Create receives null for each.
            CreateNodeTemplate("Типовой тестовый объект 4", objectTmpl, requrered, properties: new List<PropertyDesc> {
                        new PropertyDesc { Name = "Property40", DataType = EDataType.Double, CreateDefaultEqTask = true },  
                        new PropertyDesc { Name = "Property41", DataType = EDataType.Boolean , CreateDefaultEqTask = true}
                });
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Создание шаблона пресентации
        /// </summary>
        /// <param name="id">ID дочернего шаблона</param>
        /// <param name="parentId">ID родительский узел</param>
        /// <param name="displayName">Имя узла пресентации</param>
        /// <param name="fileName">Имя файла с контентом</param>
        /// <param name="aliasNames">Перечень алиасов пресентации</param>
        /// <param name="extendedProps">Расширенный перечень алиасов пресентации</param>
        /// <param name="extraTags">Тэги шаблона пресентации</param>
        private PresentationTemplate GeneratePresentationTemplate(Guid? id, Guid? parentId, string displayName, string fileName, IEnumerable<string> aliasNames
            , IEnumerable<AliasDesc> extendedProps, params string[] extraTags)
        {
            // The Id falls back to a new Guid when id is null. Content comes from ReadTextFile,
            // which yields an empty string for a missing name or a failed read, never null.
            var tmpl = new PresentationTemplate
            {
                Id = id ?? Guid.NewGuid(),
                DisplayName = displayName,
                Content = ReadTextFile(fileName)
            };

            // The null check only matters when a caller passes null explicitly. With no trailing
            // arguments, params supplies an empty array and the tag list is empty.
            if (extraTags != null)
                tmpl.TagTemplates = extraTags.Select(t => new TagTemplate
                {
                    Id = Guid.NewGuid(),
                    Name = t,
                    SourceId = tmpl.Id
                });

            // Collects plain names first and extended descriptions after them, so aliases keep
            // that order in PresentationProperties.
            var aliases = new List<PresentationPropertyTemplate>();

            // Each plain name becomes a static alias with a new Id and this template as parent. No
            // PropArchType is set.
            if (aliasNames != null)
                aliases.AddRange(aliasNames.Select(aliasName => new PresentationPropertyTemplate
                {
                    Id = Guid.NewGuid(),
                    Name = aliasName,
                    ParentId = tmpl.Id,
                    PropType = EPresPropType.Static,
                }));

            if (extendedProps != null)
            {
                foreach (var desc in extendedProps)
                {
                    // Descriptions without a name are skipped, so they never produce an alias.
                    if (string.IsNullOrEmpty(desc.Name)) continue;

                    // Static descriptions take their archive type from desc.Type. Unlike the
                    // non-static path, they get no CreationTime.
                    if (desc.IsStatic)
                    {
                        var val = new PresentationPropertyTemplate
                        {
                            Id = Guid.NewGuid(),
                            Name = desc.Name,
                            ParentId = tmpl.Id,
                            PropArchType = desc.Type,
                            PropType = EPresPropType.Static
                        };
                        aliases.Add(val);
                        continue;
                    }

                    // Non-static aliases without an ObjectName carry no archive type or object
                    // name. Those with one copy ObjectName and Type and are marked Static.
                    PresentationPropertyTemplate alias;

                    if (string.IsNullOrEmpty(desc.ObjectName))
                    {
                        alias = desc.IsList
                            ? new PresentationPropertyTemplate()
                            : new PresentationPropertyTemplate();
                    }

                    else
                    {
                        alias = desc.IsList
                            ? new PresentationPropertyTemplate { AliasObjectName = desc.ObjectName, PropArchType = desc.Type, PropType = EPresPropType.Static }
                            : new PresentationPropertyTemplate { AliasObjectName = desc.ObjectName, PropArchType = desc.Type, PropType = EPresPropType.Static };
                    }

                    // The fields shared by every non-static alias are filled here after the
                    // branch: a new Id, the current UTC time, the name and this template as
                    // parent.
                    alias.Id = Guid.NewGuid();
                    alias.CreationTime = DateTime.UtcNow;
                    alias.Name = desc.Name;
                    alias.ParentId = tmpl.Id;

                    aliases.Add(alias);
                }
            }

            // The alias list replaces PresentationProperties as a whole. Even with no aliases, the
            // template gets an empty list rather than null.
            tmpl.PresentationProperties = aliases;
            // Dictionary.Add throws ArgumentException if the Id is already registered, for example
            // when a caller passes an id used before.
            Nodes.Add(tmpl.Id, tmpl);

            return tmpl;
        }

        /// <summary>
        /// Генерация Пресентации в объекте
        /// </summary>
        private void GeneratePresentationInObject(PresentationDesc presInfo, NodeTemplate parent)
        {
            // A null parent stops here with InstanceNotFoundException, before any lookup in Nodes.
            if (parent == null)
            {
                throw new InstanceNotFoundException("Не найден шаблон объекта");
            }

            // The indexer throws KeyNotFoundException when no entry has this Id. The null check
            // below only catches an entry of another type, because the as cast then yields null.
            var presTmpl = Nodes[presInfo.PresentationId] as PresentationTemplate;
            
            if (presTmpl == null)
            {
                throw new InstanceNotFoundException("Не найден шаблон презентации " + presInfo.PresentationId);
            }

            // TemplateUpdater builds the instance for the given parent. The display name, parent
            // and hidden flag are then overwritten from the description.
            var newPresTmpl = TemplateUpdater.CreatePresInstance(presTmpl, parent.Id);
            newPresTmpl.DisplayName = presInfo.PresName;
            newPresTmpl.ParentId = parent.Id;
            newPresTmpl.IsHidden = presInfo.IsHidden;
            // Null mappings are treated as an empty list, so every alias is skipped and stays
            // unbound.
            var maps = presInfo.Mapings ?? new List<PresentationMap>();
            
            foreach(var alias in newPresTmpl.PresentationProperties)
            {
                // For each alias, the first mapping with the same AliasName is used. Aliases with
                // no mapping keep their current NodePropertyId.
                var mapping = maps.FirstOrDefault(m => m.AliasName == alias.Name);

                if (mapping == null) continue;

                // The mapping's PropertyName is matched against the display names of the parent's
                // property templates. CreateNodeTemplate calls this method after assigning
                // PropertyTemplates, so the new properties are visible here.
                var mapProp = parent.PropertyTemplates.FirstOrDefault(i => i.DisplayName == mapping.PropertyName);

                if (mapProp == null) continue;

                // Example: a mapping with AliasName "rate" and PropertyName "Property50" sets the
                // "rate" alias's NodePropertyId to the Id of the parent's Property50 template.
                alias.NodePropertyId = mapProp.Id;
            }
        }

        /// <summary>
        /// Генерация задачи ФБ в объекте
        /// </summary>
        private void GenerateTaskInObject(FbDescription fbDescription, NodeTemplate parent)
        {
            // Same lookup rule as for presentations: a missing Id throws KeyNotFoundException, and
            // an entry that is not an FbTemplate throws InstanceNotFoundException.
            var fbTmpl = Nodes[fbDescription.TemplateId] as FbTemplate;

            if (fbTmpl == null)
            {
                throw new InstanceNotFoundException("Не найден шаблон презентации " + fbDescription.TemplateId);
            }

            // The task instance is created through TemplateUpdater with the template provider. Its
            // name and parent are then set from the description.
            var newFbsTmpl = TemplateUpdater.CreateTaskInstance(fbTmpl, parent.Id, _tmplProvider);
            newFbsTmpl.DisplayName = fbDescription.DisplayName;
            newFbsTmpl.ParentId = parent.Id;

            // Descriptions are applied in order. Those whose Name matches no alias DisplayName are
            // ignored.
            if (fbDescription.Aliases != null)
                foreach (var fbAliasDesc in fbDescription.Aliases)
                {
                    var alias = newFbsTmpl.Aliases.FirstOrDefault(i => i.DisplayName == fbAliasDesc.Name);

                    if (alias == null)
                        continue;

                    // NetVarNames is copied before any property binding, so it is set even when a
                    // later continue skips the rest of this description.
                    alias.NetVarNames = fbAliasDesc.NetVarNames;

                    // A property binding is attempted only when PropertyName is given. Otherwise
                    // the code goes straight to the default value.
                    if (!string.IsNullOrEmpty(fbAliasDesc.PropertyName))
                    {
                        var propId = Guid.Empty;

                        if (!string.IsNullOrEmpty(fbAliasDesc.ObjectName))
                        {

                            // With an ObjectName, the property is searched in the nested template
                            // found by display name through FindTemplate, not in the parent's own
                            // properties.
                            var propTemplate = parent.FindTemplate(n => n.DisplayName == fbAliasDesc.ObjectName);

                            // A missing object template, or one without property templates, skips
                            // the whole description, including its DefaultValue.
                            if (propTemplate == null || propTemplate.PropertyTemplates == null)
                                continue;

                            var prop = propTemplate.PropertyTemplates.FirstOrDefault(n => n.DisplayName == fbAliasDesc.PropertyName);

                            if (prop != null)
                                propId = prop.Id;
                        }

                        else
                        {
                            // Without an ObjectName, the parent's own property templates are
                            // searched. If the parent has none, propId stays empty.
                            if (parent.PropertyTemplates != null)
                            {
                                var prop = parent.PropertyTemplates.FirstOrDefault(i => i.DisplayName == fbAliasDesc.PropertyName);

                                if (prop != null)
                                    propId = prop.Id;
                            }
                        }

                        // An unresolved property also skips the rest of the description, so
                        // DefaultValue is applied only when no binding was asked for or the
                        // binding succeeded.
                        if (propId.Equals(Guid.Empty)) continue;

                        alias.PropertyId = propId;
                    }

                    // Default values of any type are stored as text through ToString.
                    if (fbAliasDesc.DefaultValue != null)
                        alias.DefaultValue = fbAliasDesc.DefaultValue.ToString();
                }
        }

        /// <summary>
        /// Создание шаблона
        /// </summary>
        /// <param name="name">отображаемое имя элемента</param>
        /// <param name="baseTemplate">базовый шаблон, для создания на основе данного</param>
        /// <param name="iconFile">файл иконки</param>
        /// <param name="isHidden">признак скрытого шаблона</param>
        /// <param name="properties">перечень свойств</param>
        /// <param name="presentations">перечень пресентаций</param>
        /// <param name="tags">перечень тэгов</param>
        /// <param name="tasks">перечень задач ФБ</param>
        /// <param name="allowedChildrenTypes">разрешенные типы для дочерних элементов</param>
        private NodeTemplate CreateNodeTemplate(string name, NodeTemplate baseTemplate
            , string iconFile = null
            , bool isHidden = false
            , IEnumerable<PropertyDesc> properties = null
            , IEnumerable<PresentationDesc> presentations = null
            , IEnumerable<string> tags = null
            , IEnumerable<FbDescription> tasks = null
            , IEnumerable<string> allowedChildrenTypes = null)
        {
            // TemplateUpdater derives the new template from the base. Its Id is what every child
            // property, tag, presentation and task below uses as parent or source.
            var result = TemplateUpdater.CreateNodeTemplate(baseTemplate);

            result.DisplayName = name;
            // A null or empty icon name gives null content. A failed read gives an empty string.
            result.TemplatedIconContent = ReadBinaryFile(iconFile);
            result.IsHidden = isHidden;

            // Each description becomes a property template with a new Id, the current UTC times,
            // and a value container made from DefaultValue.
            if (properties != null)
            {
                var tmplProps = new List<NodePropertyTemplate>();

                foreach (var propDesc in properties)
                {
                    var propTmpl = new NodePropertyTemplate
                    {
                        Id = Guid.NewGuid(),
                        DisplayName = propDesc.Name,
                        Description = propDesc.Description,
                        ValueContainer = ValueContainer.Create(propDesc.DefaultValue),
                        CreationTime = DateTime.UtcNow,
                        UpdateValueTime = DateTime.UtcNow,
                        PropertyDataType = propDesc.DataType,
                        IsArchive = propDesc.IsArchive,
                        ParentId = result.Id,
                       
                    };

                    // Property tags get SourceId set to that property's Id, which is only
                    // available after the object above has been built.
                    if (propDesc.Tags != null)
                        propTmpl.AddTagTemplateRange(propDesc.Tags.Select(t => new TagTemplate
                        {
                            Id = Guid.NewGuid(),
                            Name = t,
                            SourceId = propTmpl.Id,
                            CreationTime = DateTime.UtcNow
                        }));

                    tmplProps.Add(propTmpl);
                }

                // The new list is assigned in place of whatever PropertyTemplates the derived
                // template had. It is not merged with them.
                result.PropertyTemplates = tmplProps;
            }

            // Presentations are created after properties so that their mappings can resolve
            // property names against the new list.
            if (presentations != null)
            {
                foreach(var pres in presentations)
                GeneratePresentationInObject(pres, result);
            }

            // Template tags point back at the template's Id. Unlike property tags, they carry no
            // CreationTime.
            if (tags != null)
                result.AddTagTemplateRange(tags.Select(t => new TagTemplate
                {
                    Id = Guid.NewGuid(),
                    Name = t,
                    SourceId = result.Id,
                }));

            // Tasks come after properties, since their aliases look up property templates by
            // display name.
            if (tasks != null)
            {
                foreach(var task in tasks)
                    GenerateTaskInObject(task, result);
            }

            // Joins the names with ";", so ["A", "B"] becomes "A;B". Aggregate without a seed
            // throws InvalidOperationException on an empty sequence.
            if (allowedChildrenTypes != null)
            {
                result.SetAttrValue("AllowedChidrenTypes", allowedChildrenTypes.Aggregate((a, b) => a + ";" + b));
            }

            // The template is registered last, after all children are built. A duplicate Id makes
            // Dictionary.Add throw.
            Nodes.Add(result.Id, result);

            return result;
        }

        /// <summary>
        /// Создание узла
        /// </summary>
        private Node CreateNode(string name, Guid? parentId, Guid? id = null, string desc = null
            , string iconFile = null
            , IEnumerable<PropertyDesc> properties = null
            , IEnumerable<PresentationDesc> presentations = null
            , IEnumerable<string> tags = null
            , IEnumerable<string> allowedChildrenTypes = null)
        {
            // The caller's id is used when given, otherwise a new one. Tags and properties below
            // use this value as their owner.
            var nid = id ?? Guid.NewGuid();

            var result = new Node
            {
                Id = nid,
                DisplayName = name,
                Description = desc,
                IconContent = ReadBinaryFile(iconFile),
                ParentId = parentId
            };


            // Every tag is marked system, owned by this node, with TemplateId left null.
            if (tags != null)
                result.Tags = tags.Select(t => new Tag
                {
                    Id = Guid.NewGuid(),
                    CreationTime = DateTime.UtcNow,
                    IsSystem = true,
                    Name = t,
                    SourceId = nid,
                    TemplateId = null
                }).ToArray();

            // Each property value is parsed from the default text according to its data type and
            // wrapped with the GOOD_LOCAL_OVERRIDE quality.
            if (properties != null)
            {
                var tmplProps = new List<NodeProperty>();

                foreach (var propDesc in properties)
                {
                    var propId = Guid.NewGuid();
                    var prop = new NodeProperty
                    {
                        Id = propId,
                        DisplayName = propDesc.Name,
                        DataType = propDesc.DataType,
                        NodeId = nid,
                        Value = PropertyValue.Create(propId, ValueContainer.Parse(propDesc.DefaultValue, propDesc.DataType), null, Quality.GOOD_LOCAL_OVERRIDE, null, null),
                        Description = propDesc.Description
                    };

                    tmplProps.Add(prop);
                }

                result.Properties = tmplProps.ToArray();
            }

            // Passing presentations throws NotImplementedException. Because this check comes
            // before Nodes.Add, the node is not registered in that case.
            if (presentations != null)
            {
                throw new NotImplementedException("presentations");
            }

            // A duplicate Id makes Dictionary.Add throw.
            Nodes.Add(result.Id, result);

            return result;
        }

        /// <summary>
        /// Создание дерева элементов
        /// </summary>
        /// <param name="name">имя корневно элемента дерева</param>
        /// <param name="template">шаблон дерева</param>
        /// <param name="id">ID корневого элемента</param>
        /// <param name="desc">Описание элемента, если идентичен описанию элемента в шаблоне не указывать</param>
        /// <param name="parentId">ID родительский элемент</param>
        /// <param name="tags">перечень тэгов для верхнего элемента</param>
        /// <param name="allowedChildrenTypes">разрешенные дочерние типы для верхнего элемента</param>
        private NodeHierarchy CreateNodeByTemplate(string name, NodeTemplate template, Guid? id = null
            , string desc = null, Guid? parentId = null, IEnumerable<string> tags = null, IEnumerable<string> allowedChildrenTypes = null)
        {
            // TemplateUpdater builds the whole hierarchy for the template. The given id, or null,
            // is passed through to it.
            var node = TemplateUpdater.CreateNodes(template, id);

            // Parent, name and description are always overwritten. A null desc clears any
            // description the template provided.
            node.Data.ParentId = parentId;
            node.Data.DisplayName = name;
            node.Data.Description = desc;

            // Extra tags and the allowed children attribute apply only to the top node, not to its
            // descendants.
            if (tags != null)
                node.Data.AddTagRange(tags);

            // Uses the same ";" join as CreateNodeTemplate, and the same exception when the
            // sequence is empty.
            if (allowedChildrenTypes != null)
                node.Data.SetAttrValue("AllowedChidrenTypes", allowedChildrenTypes.Aggregate((a, b) => a + ";" + b));

            // заносим все в словарь - если это не будет сделано, то при повторном применении к объекту 
            // системного шаблона объект, созданный по шаблону, будет ссылаться на системный шаблон 
            // (узнали при создании объекта набора версий из типового объекта - он из-за этого оказывался системным))

            Nodes.AddRange(node.GetCollectionData().ToList(), n=>n.Id);

            // Returns the hierarchy rather than the data node, so OnGenerate can search
            // descendants with GetCollection.
            return node;
        }

        /// <summary>
        /// Получение шаблона узла по ID-узла
        /// </summary>
        /// <param name="id">ID узла</param>
        private NodeTemplate GetNodeTemplate(Guid id)
        {
            // Throws KeyNotFoundException for an unknown Id and InvalidCastException when the
            // entry is not a NodeTemplate.
            return (NodeTemplate)Nodes[id];
        }

        private NodeTemplate GetFirstNodeTemplate(string tmplTag)
        {
            // Searches only templates already registered in Nodes, not the system templates. First
            // throws when no template carries the tag.
            return Nodes.Values
                        .OfType<NodeTemplate>()
                        .First(t => t.TagTemplates != null && t.TagTemplates.Any(tt => tt.Name == tmplTag));
        }

        /// <summary>
        /// Добавление шаблона источника данных в типовой шаблон канала
        /// </summary>
        private void SetChannelSources(NodeTemplate chRoot, string excelFileName)
        {
            // Stores the file contents, as read by ReadBinaryFile, as the default value of the
            // property tagged StructFile.
            SetPropertyDefaultValue(chRoot, ReadBinaryFile(excelFileName), "StructFile");
        }

        /// <summary>
        /// Добавление логики канала в шаблон канала
        /// </summary>
        private void SetChannelDriver(NodeTemplate chRoot, string driverName)
        {
            // The driver file read from the samples folder becomes the default value of the
            // property tagged ChannelLogics.
            SetPropertyDefaultValue(chRoot, ReadBinaryFile(driverName), "ChannelLogics");
        }

        private void SetPropertyDefaultValue(NodeTemplate template, string value, string propertyTag)
        {
            // Only the first property with the tag is changed. No match leaves the template
            // unchanged, and a null PropertyTemplates makes FirstOrDefault throw
            // ArgumentNullException.
            var prop = template.PropertyTemplates.FirstOrDefault(p => p.HasTagTemplate(propertyTag));

            if (prop != null)
                prop.ValueContainer = ValueContainer.Create(value);
        }

        /// <summary>
        /// открытие файла
        /// </summary>
        /// <param name="fileName">Путь и имя файла</param>
        /// <returns>Текстовые данные считанного файла</returns>
        private string ReadBinaryFile(string fileName)
        {
            // A null or empty name returns null, while a failed read returns an empty string.
            // Callers can therefore tell "no file requested" from "read failed".
            if (string.IsNullOrEmpty(fileName)) return null;
            
            // The base directory is that of the executing assembly, taken from its CodeBase URI
            // and converted to a local path.
            var exePath = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // The format arguments are swapped on purpose: {1} is the directory and {0} the file
            // name. For example, "Rs232.png" becomes "<dir>/samples/Rs232.png".
            var fileHref = string.Format("{1}/samples/{0}", fileName, exePath);

            try
            {
                // On success, the full path is logged at info level before the data is returned.
                var data = FileHelper.ReadBinaryFile(fileHref);
                _logger.InfoFormat("Файл {0} прочитан", fileHref);
                return data;
            }
            catch (Exception ex)
            {
                // Any read error is logged with its exception and not rethrown, so generation
                // continues with empty content.
                _logger.Error(string.Format("Ошибка при чтении файла с бинарными данными {0}", fileHref), ex);
            }

            return string.Empty;
        }
        /// <summary>
        /// открытие файла
        /// </summary>
        /// <param name="fileName">Путь и имя файла</param>
        /// <returns>Текстовые данные считанного файла</returns>
        private string ReadTextFile(string fileName)
        {
            // Unlike ReadBinaryFile, both a missing name and a failed read give an empty string
            // here.
            if (string.IsNullOrEmpty(fileName)) return string.Empty;

            var exePath = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            var fileHref = string.Format("{1}/samples/{0}", fileName, exePath);

            try
            {
                // Content is read as text from the same samples folder that ReadBinaryFile uses.
                return FileHelper.ReadStringFile(fileHref);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller receives an empty string.
                _logger.Error(string.Format("Ошибка при чтении файла с изображением {0}", fileHref), ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Добавление в коллекции вновь созданных элементов
        /// </summary>
        private void Add(NodeHierarchy nodeHierarchy)
        {
            // A null hierarchy is ignored. Otherwise every node in it is stored in Nodes under its
            // Id through AddOrUpdate, not through Dictionary.Add as in the creation helpers.
            if (nodeHierarchy == null) return;

            // ToList takes the hierarchy's data before any dictionary writes begin.
            foreach (var item in nodeHierarchy.GetCollectionData().ToList())
                Nodes.AddOrUpdate(item.Id, item);
        }

        /// <summary>
        /// Создание узла
        /// </summary>
        protected Node AddNode(string name, Guid? parent = null, Guid? template = null, Guid? id = null, IEnumerable<NodeProperty> props = null, IEnumerable<string> tags = null)
        {
            // Builds a plain node with an optional template reference. The Id falls back to a new
            // Guid.
            var node = new Node
            {
                Id = id ?? Guid.NewGuid(),
                ParentId = parent,
                DisplayName = name,
                TemplateId = template
            };


            if (props != null)
            {
                var listProps = props.ToList();
                
                foreach (var prop in listProps)
                {
                    // A property with an empty Id gets a new one before its tags are processed, so
                    // each tag's SourceId points at the final Id.
                    if (prop.Id == default(Guid))
                        prop.Id = Guid.NewGuid();
                    // Properties without tags keep their newly assigned Id and skip only the tag
                    // loop.
                    if (prop.Tags == null) continue;
                    foreach (var tag in prop.Tags)
                    {
                        if (tag.Id == default(Guid))
                            tag.Id = Guid.NewGuid();
                        // The caller's tag objects are changed in place: each is marked system and
                        // attached to its property.
                        tag.IsSystem = true;
                        tag.SourceId = prop.Id;
                    }
                }
                
                // The materialized list is stored on the node, so the Id and tag changes made
                // above are the ones the node holds.
                node.Properties = listProps;
            }

            // Node tags are built fresh from the names, marked system and owned by this node's Id.
            if (tags != null)
                node.Tags = tags.Select(t => new Tag
                {
                    Id = Guid.NewGuid(),
                    IsSystem = true,
                    Name = t,
                    SourceId = node.Id,
                }).ToList();

            // The node is stored through AddOrUpdate under its Id, unlike the Dictionary.Add calls
            // in the other creation helpers.
            Nodes.AddOrUpdate(node.Id, node);

            return node;
        }

        #endregion
    }
}
