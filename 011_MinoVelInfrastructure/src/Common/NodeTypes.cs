namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Описание типов узлов
    /// </summary>
    public static class NodeTypes
    {
        /// <summary>
        /// Компонент 
        /// </summary>
        public const string ArmComponent = "$ArmComponent";
        /// <summary>
        /// Тип-канал
        /// </summary>
        public const string Channel = "$Channel";
        /// <summary>
        /// Тип-Канал (папка)
        /// </summary>
        public const string ChannelFolder = "$ChannelFolder";
        /// <summary>
        /// Объект адреса канала
        /// </summary>
        public const string ChannelAddresser = "ChannelAddresser";
        /// <summary>
        /// Папка компонентов
        /// </summary>
        public const string ComponentFolder = "ComponentFolder";
        /// <summary>
        /// Шаблон коммуникации
        /// </summary>
        public const string ConnectionTmpl = "ConnectionTmpl";
        /// <summary>
        /// Тип-папка
        /// </summary>
        public const string Folder = "$Folder"; //NOTE: Старое название - $VirtualFolder
        /// <summary>
        /// Тип-цифровая карта
        /// </summary>
        public const string GeoPoint = "$GeoPoint";
        /// <summary>
        /// Головной узел 
        /// </summary>
        public const string Manager = "$Manager";
        /// <summary>
        /// Тип-строение
        /// </summary>
        public const string Object = "$Object";
        /// <summary>
        /// Тип-объект (папка)
        /// </summary>
        public const string ObjectFolder = "$ObjectFolder";
        /// <summary>
        /// SCADA MasterOPC компонент (получение данных в внешнего источника)
        /// </summary>
        public const string OuterData = "OuterData";
        /// <summary>
        /// SCADA MasterOPC компонент (сервер)
        /// </summary>
        public const string OuterServer = "OuterServer";
        /// <summary>
        /// SCADA Openutility OPC-соединение
        /// </summary>
        public const string OpcServer = "OpcServer";
        /// <summary>
        /// Маршрут подчиненности (управление, контроль)
        /// </summary>
        public const string Route = "Route";
        /// <summary>
        /// Папка фолдеров, отвечающих за логику работы подсистемы безопасности (Пользователи и группы)
        /// </summary>
        public const string SecurityFolder = "$SecurityFolder";
        /// <summary>
        /// Тип-Сервера (папка серверов)
        /// </summary>
        public const string ServerFolder = "$ServerFolder";
        /// <summary>
        /// Тип-параметры архивирования настроек
        /// </summary>
        public const string SettingArch = "$SettingArch";
        /// <summary>
        /// Тип-параметры вычислений настроек
        /// </summary>
        public const string SettingCalc = "$SettingCalc";
        /// <summary>
        /// Тип-параметры дерева настроек
        /// </summary>
        public const string SettingTree = "$SettingTree";
        /// <summary>
        /// Тип-параметры журналирования настроек
        /// </summary>
        public const string SettingEventLog = "$SettingEventLog";
        /// <summary>
        /// Тип-Поставщик
        /// </summary>
        public const string Supplier = "$Supplier";
        /// <summary>
        /// Тип-Папка шаблонов
        /// </summary>
        public const string TemplateFolder = "$TemplateFolder";
        /// <summary>
        /// Тип-Папка представлений
        /// </summary>
        public const string TemplatePresFolder = "$TemplatePresFolder";
        /// <summary>
        /// Тип-Папка компонентов
        /// </summary>
        public const string TemplatePresCompFolder = "$TemplatePresCompFolder";
        /// <summary>
        /// Тип-Папка функциональных блоков
        /// </summary>
        public const string TemplateFbFolder = "$TemplateFbFolder";
        /// <summary>
        /// Тип-Папка объектов
        /// </summary>
        public const string TemplateObjFolder = "$TemplateObjFolder";
        /// <summary>
        /// Тип-пользователь СРВ
        /// </summary>
        public const string User = "$User";
        /// <summary>
        /// Тип-группа пользователей СРВ
        /// </summary>
        public const string UserGroup = "$UserGroup";
        /// <summary>
        /// Папка групп пользователей
        /// </summary>
        public const string UserGroupFolder = "$UserGroupFolder";
        /// <summary>
        /// Отобразить пользователей, вошедших в сессию
        /// </summary>
        public const string UserSession = "$UserSession";
        /// <summary>
        /// Папка пользователей
        /// </summary>
        public const string UserFolder = "$UserFolder";
        /// <summary>
        /// Тип-веб-сервис
        /// </summary>
        public const string WebService = "$WebService";

        /// <summary>
        /// Template-related node type names, visible only inside this assembly.
        /// </summary>
        internal static class Templates
        {
            /// <summary>
            /// Ссылка на свойство
            /// </summary>
            public const string PropertyLink = "PropertyLink";
        }
    }
}
