// Stand-in for the OPC UA stack's constants (package Opc.Ua, not served): the well-known node ids,
// attribute flags and status codes that MinoVel's OPC UA server (026) names. The numbers are this
// stand-in's own; only the severity bits of a status code (good, uncertain, bad) carry meaning.
namespace Opc.Ua
{
    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = 1u;
        public static readonly NodeId SByte = 2u;
        public static readonly NodeId Byte = 3u;
        public static readonly NodeId Int16 = 4u;
        public static readonly NodeId UInt16 = 5u;
        public static readonly NodeId Int32 = 6u;
        public static readonly NodeId UInt32 = 7u;
        public static readonly NodeId Int64 = 8u;
        public static readonly NodeId UInt64 = 9u;
        public static readonly NodeId Float = 10u;
        public static readonly NodeId Double = 11u;
        public static readonly NodeId String = 12u;
        public static readonly NodeId DateTime = 13u;
        public static readonly NodeId Guid = 14u;
        public static readonly NodeId Decimal = 50u;
        public static readonly NodeId Date = 51u;
        public static readonly NodeId Time = 52u;
    }

    public static class Attributes
    {
        public const uint Value = 13;
    }

    public static class ReferenceTypes
    {
        public const uint Organizes = 100;
        public const uint HasComponent = 101;
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId Organizes = ReferenceTypes.Organizes;
        public static readonly NodeId HasComponent = ReferenceTypes.HasComponent;
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = 200u;
    }

    public static class ObjectTypeIds
    {
        public static readonly NodeId FolderType = 300u;
    }

    public static class VariableTypeIds
    {
        public static readonly NodeId BaseDataVariableType = 400u;
    }

    public static class EventNotifiers
    {
        public const byte None = 0;
        public const byte SubscribeToEvents = 1;
    }

    [System.Flags]
    public enum AttributeWriteMask : uint
    {
        None = 0,
        ValueForVariableType = 1
    }

    public static class AccessLevels
    {
        public const byte CurrentRead = 1;
        public const byte CurrentWrite = 2;
        public const byte CurrentReadOrWrite = CurrentRead | CurrentWrite;
    }

    public static class ValueRanks
    {
        public const int Scalar = -1;
    }

    /// <summary>Result code of a value or an operation; the top two bits give its severity.</summary>
    public struct StatusCode
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public static implicit operator StatusCode(uint code) => new StatusCode(code);

        public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

        public override string ToString() => $"0x{Code:X8}";
    }

    public static class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint GoodLocalOverride = 0x00010000;

        public const uint Uncertain = 0x40000000;
        public const uint UncertainInitialValue = 0x40010000;
        public const uint UncertainLastUsableValue = 0x40020000;
        public const uint UncertainSensorCalibration = 0x40030000;
        public const uint UncertainEngineeringUnitsExceeded = 0x40040000;
        public const uint UncertainSubNormal = 0x40050000;

        public const uint Bad = 0x80000000;
        public const uint BadConfigurationError = 0x80010000;
        public const uint BadNotConnected = 0x80020000;
        public const uint BadDeviceFailure = 0x80030000;
        public const uint BadSensorFailure = 0x80040000;
        public const uint BadNoCommunication = 0x80050000;
        public const uint BadCommunicationError = 0x80060000;
        public const uint BadOutOfService = 0x80070000;
        public const uint BadNotFound = 0x80080000;
        public const uint BadNodeIdUnknown = 0x80090000;
        public const uint BadNotWritable = 0x800A0000;
        public const uint BadUserAccessDenied = 0x800B0000;
        public const uint BadTypeMismatch = 0x800C0000;
    }
}
