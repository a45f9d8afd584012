/*
 * Holds shared name strings for fields, settings and commands, two separator characters, and a
 * nested set of template action names. Nearly every string constant's value equals its field name;
 * the exceptions are noted where they occur. Because these are const fields, their values are
 * copied into each compiled caller. Changing a value therefore reaches other assemblies only after
 * those are rebuilt.
 */
namespace MinoVel.Infrastructure.Common
{
    public static class CommonNames
    {
        public const string AddForm = "AddForm";
        public const string Address = "Address";
        public const string Average = "Average";
        public const string AverageTime = "AverageTime";
        public const string AverageCount = "AverageCount";
        /// <summary>
        /// The value matches the field name letter for letter, including "Chidren", so any key
        /// compared against it must use that same spelling.
        /// </summary>
        public const string AllowedChidrenTypes = "AllowedChidrenTypes";
        public const string ArchConnectionString = "ArchConnectionString";
        public const string ChannelId = "ChannelId";
        public const string ChannelSource = "ChannelSource";
        public const string Color = "Color";
        public const string Command = "Command";
        public const string ComponentId = "ComponentId";
        public const string ConnectionId = "ConnectionId";
        public const string ConnectionState = "ConnectionState";
        public const string ConnectionString = "ConnectionString";
        public const string CycleCount = "CycleCount";
        public const string Data = "Data";
        public const string DataPort = "DataPort";
        public const string DateEnd = "DateEnd";
        public const string DateStart = "DateStart";
        public const string DeniedCopyStructure = "DeniedCopyStructure";
        public const string Department = "Department";
        public const string Description = "Description";
        public const string DisplayName = "DisplayName";
        public const string DllContent = "DllContent";
        public const string DllKey = "DllKey";
        public const string Enable = "Enable";
        public const string Forcibly = "Forcibly";
        /// <summary>
        /// PreferenceNames.HttpPort holds the same string, so either constant yields an equal key;
        /// the same holds for DataPort and TreePort.
        /// </summary>
        public const string HttpPort = "HttpPort";
        public const string Id = "Id";
        public const string IsHidden = "IsHidden";
        public const string IsDefault = "IsDefault";
        public const string IsSystem = "IsSystem";
        public const string Format = "Format";
        public const string JitterDuration = "JitterDuration";
        public const string Maximum = "Maximum";
        public const string MapItem = "MapItem";
        public const string MeasUnit = "MeasUnit";
        public const string MessageId = "MessageId";
        public const string NameInternal = "NameInternal";
        public const string NodeChangeType = "NodeChangeType";
        public const string NodePresentationId = "NodePresentationId";
        public const string NodePropertyId = "NodePropertyId";
        public const string NodeId = "NodeId";
        public const string Nodes = "Nodes";
        public const string NotTemplateBinding = "NotTemplateBinding";
        public const string OriginalSource = "OriginalSource";
        public const string OriginalTemplateId = "OriginalTemplateId";
        public const string OwnAddress = "OwnAddress";
        public const string OwnPort = "OwnPort";
        public const string OldValues = "OldValues";
        public const string ParentBinding = "ParentBinding";
        public const string ParentId = "ParentId";
        public const string Ping = "Ping";
        public const string Port = "Port";
        public const string Position = "Position";
        public const string PresentationId = "PresentationId";
        public const string PropertyId = "PropertyId";
        public const string PropertyLink = "PropertyLink";
        public const string ReadOnly = "ReadOnly";
        public const string Report = "Report";
        public const string Restart = "Restart";
        /// <summary>
        /// Unlike the others, this value is all lower case, so a case-sensitive comparison with
        /// "SafeMode" will not match it.
        /// </summary>
        public const string SafeMode = "safemode";
        public const string Self = "Self";
        public const string Sender = "Sender";
        public const string State = "State";
        public const string Subscribe = "Subscribe";
        public const string SubscribeType = "SubscribeType";
        public const string Tags = "Tags";
        public const string TemplateId = "TemplateId";
        /// <summary>
        /// The value starts with "$", like most node type names in NodeTypes, so it differs from a
        /// plain "TemplateVersion" key.
        /// </summary>
        public const string TemplateVersion = "$TemplateVersion";
        public const string Token = "Token";
        public const string Total = "Total";
        public const string Tree = "Tree";
        /// <summary>
        /// PropertyTypes.ArchPeriod holds the same string value.
        /// </summary>
        public const string ArchPeriod = "ArchPeriod";
        public const string Unsorted = "Unsorted";
        public const string Value = "Value";
        public const string ValueCount = "ValueCount";
        public const string Version = "Version";
        /// <summary>
        /// These four values are short codes rather than the field names: "SCP", then point number
        /// 1 or 2, then axis X or Y.
        /// </summary>
        public const string ScalePoint1X = "SCP1X";
        public const string ScalePoint2X = "SCP2X";
        public const string ScalePoint1Y = "SCP1Y";
        public const string ScalePoint2Y = "SCP2Y";
        public const string SupplierComponentId = "SupplierComponentId";
        public const string TreePort = "TreePort";
        public const string ArrayLength = "ArrayLength";
        public const string ArraySize = "ArraySize";
        public const string UseVar = "UseVar";
        public const string UpdateData = "UpdateData";
        public const string UserSession = "UserSession";
        public const string UserId = "UserId";
        public const string Daily = "Daily";
        // ReSharper disable InconsistentNaming
        public const char ArrayNumberSeparator = ' ';
        /// <summary>
        /// Both separators are char constants, not strings. The number separator above is a space
        /// and this one is ';', so numeric and string arrays split on different characters.
        /// </summary>
        public const char ArrayStringSeparator = ';';

        /// <summary>
        /// Internal, so these action names are visible only inside this assembly; code elsewhere
        /// cannot refer to CommonNames.TemplateAction.
        /// </summary>
        internal static class TemplateAction
        {
            public const string ChangeTemplate = "ChangeTemplate";
            public const string DeleteNode = "DeleteNode";
            public const string UpdateNodes = "UpdateNodes";
            public const string UpdateTemplate = "UpdateTemplate";
        }
    }
}
