namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Typrs of node properties
    /// </summary>
    public static class PropertyTypes
    {
        /// <summary>
        /// Alarm property type names start with a dollar sign like the system node types; lookups
        /// must include it.
        /// </summary>
        public const string AlarmPreference = "$AlarmPreference";
        public const string AlarmInstance = "$AlarmInstance";
        /// <summary>
        /// All entities property type
        /// </summary>
        public const string AllEntities = "AllEntities";

        /// <summary>
        /// Allocation memory size property type
        /// </summary>
        public const string AllocatedMemory = "AllocatedMemory";

        /// <summary>
        /// is netvars are readable property type
        /// </summary>
        public const string AllowReadNetVars = "AllowReadNetVars";

        /// <summary>
        /// The Arch* names are property types of archiving statistics and settings.
        /// </summary>
        public const string ArchCleanPeriod = "ArchCleanPeriod";

        public const string ArchCountLastSave = "ArchCountLastSave";

        public const string ArchGenerateSpeed = "ArchGenerateSpeed";

        public const string ArchDataBaseCapacity = "ArchDataBaseCapacity";

        public const string ArchLogCapacity = "ArchLogCapacity";

        public const string ArchInterval = "ArchInterval";

        public const string ArchMaxCount = "ArchMaxCount";

        /// <summary>
        /// Same value as CommonNames.ArchPeriod.
        /// </summary>
        public const string ArchPeriod = "ArchPeriod";

        public const string ArchQueueCount = "ArchQueueCount";

        public const string ArchTotalCount = "ArchTotalCount";

        public const string ArchWriteSpeed = "ArchWriteSpeed";

        /// <summary>
        /// is attached to manager
        /// </summary>
        public const string Attached = "Attached";

        /// <summary>
        /// average rate event of a specific period property type
        /// </summary>
        public const string AverageRateEvent = "AverageRateEvent";

        /// <summary>
        /// Channel command property type
        /// </summary>
        public const string ChannelCommand = "ChannelCommand";

        /// <summary>
        /// channel answer property type
        /// </summary>
        public const string ChannelAnswer = "ChannelAnswer";

        /// <summary>
        /// channel error property type
        /// </summary>
        public const string ChannelError = "Channel.Error";

        /// <summary>
        /// channel logics property type
        /// </summary>
        public const string ChannelLogics = "ChannelLogics";

        /// <summary>
        /// The constant is ChannelIsOpen but the key is "Channel.IsOpened"; use the constant rather
        /// than retyping the key.
        /// </summary>
        public const string ChannelIsOpen = "Channel.IsOpened";

        /// <summary>
        /// Channel source description property type
        /// </summary>
        public const string ChannelSourceDescription = "ChannelSourceDescription";

        /// <summary>
        /// Channel sources property type
        /// </summary>
        public const string ChannelSources = "ChannelSources";

        public const string ChannelStatInfo = "ChannelStatInfo";

        /// <summary>
        /// command info property type
        /// </summary>
        public const string CommandInfo = "CommandInfo";

        /// <summary>
        /// common properties [common flags:omited, null]
        /// </summary>
        public const string CommonProps = "CommonProps";

        /// <summary>
        /// Component managment control property type
        /// </summary>
        public const string CompManagCommand = "CompManagCommand";

        public const string Company = "Company";

        public const string ComputedValues = "ComputedValues";

        /// <summary>
        /// config component item property type
        /// </summary>
        public const string ConfigComponentItem = "ConfigComponentItem";

        public const string ConnectionList = "ConnectionList";

        public const string CountEvents = "CountEvents";

        /// <summary>
        /// cycle pause property type
        /// </summary>
        public const string CyclePause = "CyclePause";

        /// <summary>
        /// current task info property type
        /// </summary>
        public const string CurrentTaskInfo = "CurrentTaskInfo";

        /// <summary>
        /// current connection count property type
        /// </summary>
        public const string CurrentSessoinCount = "CurrentSessoinCount";

        /// <summary>
        /// data node property type
        /// </summary>
        public const string Data = "Data";

        public const string DataGenerateRate = "DataGenerateRate";

        public const string DataReceiveRate = "DataReceiveRate";

        public const string Debug = "Debug";

        public const string DebugLevel = "DebugLevel";

        /// <summary>
        /// Driver or state node department property type
        /// </summary>
        public const string Department = "Department";

        public const string DriverName = "DriverName";

        public const string DriverVersion = "DriverVersion";

        public const string DriverState = "DriverState";

        public const string DisableSubscribe = "DisableSubscribe";

        /// <summary>
        /// error property type
        /// </summary>
        public const string Error = "Error";

        public const string EventCount = "EventCount";

        public const string FailCount = "FailCount";

        /// <summary>
        /// user name property type
        /// </summary>
        public const string FullName = "FullName";

        public const string FilePath = "FilePath";

        public const string FirstName = "FirstName";

        /// <summary>
        /// GeoCoordX positional property type.
        /// </summary>
        public const string GeoCoordX = "$GeoCoordX";

        /// <summary>
        /// GeoCoordY positional property type.
        /// </summary>
        public const string GeoCoordY = "$GeoCoordY";

        public const string GeoData = "GeoData";

        public const string VariablesCount = "VariablesCount";

        /// <summary>
        /// icon property type
        /// </summary>
        public const string Icon = "Icon";

        /// <summary>
        /// is deleted property type
        /// </summary>
        public const string IsDeleted = "IsDeleted";

        /// <summary>
        /// is online property type
        /// </summary>
        public const string IsOnline = "Online";

        public const string IsReset = "IsReset";

        /// <summary>
        /// is started property type
        /// </summary>
        public const string IsStarted = "IsStarted";

        /// <summary>
        /// last action info store time property type
        /// </summary>
        public const string LastActionTime = "LastActionTime";

        /// <summary>
        /// last response received time property type
        /// </summary>
        public const string LastAnswerTime = "LastResponseTime";

        /// <summary>
        /// last request sended time property type
        /// </summary>
        public const string LastQueryTime = "LastRequestTime";

        /// <summary>
        /// Last tree update time for node type 漏Server漏
        /// </summary>
        public const string LastTreeUpdateTime = "LastTreeUpdateTime";

        /// <summary>
        /// component load time property type
        /// </summary>
        public const string LoadTime = "LoadTime";

        public const string Locale = "Locale";

        public const string Location = "Location";

        public const string LocationX = "LocationX";

        public const string LocationY = "LocationY";

        /// <summary>
        /// Login, Mail, Password and the other user name parts carry a leading dollar sign;
        /// FirstName does not.
        /// </summary>
        public const string Login = "$Login";

        public const string LoggedInUsersCount = "LoggedInUsersCount";

        public const string Mail = "$Mail";

        public const string MaxFailCount = "MaxFailCount";

        /// <summary>
        /// current count of netVars property type
        /// </summary>
        public const string NetworkVarCount = "NetworkVarCount";

        /// <summary>
        /// NetVar connection state property type
        /// </summary>
        public const string NetVarConnectionStat = "NetVarConnectionStat";

        /// <summary>
        /// common not NULL flag property type
        /// </summary>
        public const string NotNull = "NotNull";

        /// <summary>
        /// scale given input value property type
        /// </summary>
        public const string NonSavable = "NonSavable";

        public const string PacketsReceived = "PacketsReceived";

        public const string PacketsSent = "PacketsSent";

        /// <summary>
        /// password property type
        /// </summary>
        public const string Password = "$Password";

        public const string Path = "Path";

        /// <summary>
        /// $Patronymic свойство [FullName + Position]
        /// </summary>
        public const string Patronymic = "$Patronymic";

        /// <summary>
        /// $PhoneNumber свойство [FullName + Position]
        /// </summary>
        public const string PhoneNumber = "$PhoneNumber";

        /// <summary>
        /// current rate events property type
        /// </summary>
        public const string RateEvent = "RateEvent";

        /// <summary>
        /// received (in bytes) length property type
        /// </summary>
        public const string ReceivedBytes = "ReceivedBytes";

        /// <summary>
        /// received (in packets) length property type
        /// </summary>
        public const string ReceivedPackets = "ReceivedPackets";

        public const string Restart = "Restart";
        /// <summary>
        /// consist retries connect count (0 - unlimited) property type
        /// </summary>
        public const string Retries = "Retries";

        public const string GroupProp = "GroupProp";

        public const string RtmMwNvCrc = "RtmMwNvCrc";

        /// <summary>
        /// last com01 store value time property type
        /// </summary>
        public const string SaveTime = "SaveTime";

        /// <summary>
        /// should channel connect to source property type
        /// </summary>
        public const string ShouldConnect = "ShouldConnect";

        /// <summary>
        /// channel command source property type
        /// </summary>
        public const string SourceCommand = "SourceCommand";

        /// <summary>
        /// channel source count property type
        /// </summary>
        public const string SourceCount = "SourceCount";

        /// <summary>
        /// channel source information property type
        /// </summary>
        public const string SourceInfo = "SourceInfo";

        /// <summary>
        /// channel source command answer property type
        /// </summary>
        public const string SourceCommandAnswer = "SourceCommandAnswer";

        /// <summary>
        /// current count of subscribed netVars property type
        /// </summary>
        public const string SubscribedNetVarsCount = "SubscribedNetVarsCount";

        public const string UpdateData = "UpdateData";
        /// <summary>
        /// sended (in bytes) length property type
        /// </summary>
        public const string SentBytes = "SentBytes";

        /// <summary>
        /// sended (in packets) length property type
        /// </summary>
        public const string SentPackets = "SentPackets";

        public const string ScaleUpper = "ScaleUpper";

        public const string ScaleLower = "ScaleLower";

        /// <summary>
        /// component startup command property type
        /// </summary>
        public const string StartupCommand = "StartupCommand";

        /// <summary>
        /// Агента, описывающая его состояние
        /// </summary>
        public const string StateInfo = "StateInfo";

        /// <summary>
        /// State possible values property type
        /// </summary>
        public const string StateValues = "StateValues";

        /// <summary>
        /// statistic of all connection property type
        /// </summary>
        public const string Statistics = "Statistics";

        public const string StructFile = "StructFile";

        /// <summary>
        /// success count property type
        /// </summary>
        public const string SuccessCount = "SuccessCount";

        /// <summary>
        /// Фамилия пользователя свойство
        /// </summary>
        public const string Surname = "$Surname";

        /// <summary>
        /// request timeout property type
        /// </summary>
        public const string Timeout = "Timeout";

        public const string TaskList = "TaskList";

        /// <summary>
        /// Свойство приоритета элемента в очереди
        /// </summary>
        public const string Priority = "Priority";

        /// <summary>
        /// $Position свойство [FullName + Position]
        /// </summary>
        public const string Position = "$Position";

        /// <summary>
        /// is updatable property type
        /// </summary>
        public const string Updatable = "Updatable";

        /// <summary>
        /// current count of usedNetVars property type
        /// </summary>
        public const string UsedNetworkVarCount = "UsedNetworkVarCount";

        /// <summary>
        /// value property type
        /// </summary>
        public const string Value = "Value";

        /// <summary>
        /// value-object property type
        /// </summary>
        public const string ValuesObject = "valuesObject";

        /// <summary>
        /// wait period property type
        /// </summary>
        public const string WaitPeriod = "WaitPeriod";

        /// <summary>
        /// Папка wwwRoot
        /// </summary>
        public const string WebFolder = "WebFolder";

        /// <summary>
        /// Свойство значения по умолчанию для свойства шаблона
        /// </summary>
        /// <remarks>используется в cs</remarks>
        public const string PresCompPropDefaultValue = "DefaultValue";

        /// <summary>
        /// Свойство типа данных для свойства шаблона
        /// </summary>
        /// <remarks>используется в cs</remarks>
        public const string PresCompPropDataType = "DataType";

        /// <summary>
        /// Свойство определяющее необходимость синхронизации текущего времени для узла 漏Server漏
        /// </summary>
        public const string NeedSyncTime = "NeedSyncTime";

        /// <summary>
        /// DLM агента, описывающая количество элементов в очередии
        /// </summary>
        public const string QueueLength = "QueueLength";

        public const int UpperAlarmLevel = 902;
        /// <summary>
        /// Numeric alarm level codes, not name strings: the 900s are alarm levels, the 700s warning
        /// levels, and the last digit is 1 for lower and 2 for upper.
        /// </summary>
        public const int LowerAlarmLevel = 901;
        public const int UpperWarnLevel = 702;
        public const int LowerWarnLevel = 701;
    }
}
