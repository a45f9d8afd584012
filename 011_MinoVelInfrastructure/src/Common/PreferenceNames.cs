namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Names of server preferences such as ports, connection strings and identifiers; the values
    /// are looked up as written.
    /// </summary>
    public static class PreferenceNames
    {
        /// <summary>
        /// Admin port name
        /// </summary>
        public const string AdminPort = "AdminPort";

        /// <summary>
        /// Agent path name
        /// </summary>
        public const string AgentPath = "AgentPath";
        
        /// <summary>
        /// Command Port name
        /// </summary>
        public const string CommandPort = "CommandPort";
        
        /// <summary>
        /// Data ConnectionString name
        /// </summary>
        public const string DataConnectionString = "DataConnectionString";
        
        /// <summary>
        /// Data Port name
        /// </summary>
        public const string DataPort = "DataPort";

        /// <summary>
        /// EventLogger ConnectionString name
        /// </summary>
        public const string EventLoggerConnectionString = "EventLoggerConnectionString";

        /// <summary>
        /// Same value as CommonNames.HttpPort, so either constant reads the same setting.
        /// </summary>
        public const string HttpPort = "HttpPort";

        /// <summary>
        /// Manager ID name
        /// </summary>
        public const string ManagerId = "ManagerId";

        /// <summary>
        /// State Port name
        /// </summary>
        public const string StatePort = "StatePort";

        /// <summary>
        /// Supplier ID name
        /// </summary>
        public const string SupplierId = "SupplierId";

        /// <summary>
        /// Tree ConnectionString name
        /// </summary>
        public const string TreeConnectionString = "TreeConnectionString";

        /// <summary>
        /// Tree Port name
        /// </summary>
        public const string TreePort = "TreePort";
        
        /// <summary>
        /// OPC Port name
        /// </summary>
        public const string OpcPort = "OpcPort";

        /// <summary>
        /// WebFolder name
        /// Папка wwwRoot
        /// </summary>
        public const string WebFolder = "WebFolder";

        /// <summary>
        /// Distinct from CommonNames.SafeMode ("safemode"); the two keys never match each other.
        /// </summary>
        public const string SaveMode = "SaveMode";
        public const string DatabaseServerType = "DatabaseServerType";
    }
}
