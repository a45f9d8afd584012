/*
 * Converts cache metadata into OPC UA address-space nodes. GetOpcDataType and GetOpcStatusCode
 * turn the cache's type and quality enums into SDK identifiers. TryCreateVariable uses the first
 * to refuse properties with no OPC type and the second to set each variable's initial status.
 * CreateFolder and TryCreateVariable attach the new node to the parent when one is given.
 * SetChildDeleteStatus walks an existing folder tree, marks its variables out of service and
 * pushes that change out.
 */
using MinoVel.Infrastructure.Common;
using Opc.Ua;
using System;
using System.Collections.Generic;
using MinoVel.Core.Cache;

namespace MinoVel.OPCUA
{
    internal class OpcUtils
    {
        /// <summary>
        /// Object and any value not listed give null, which TryCreateVariable treats as a type that
        /// cannot be exposed; Single maps to the OPC Float type.
        /// </summary>
        public static NodeId GetOpcDataType(EDataType dataType)
        {
            switch (dataType)
            {
                case EDataType.Boolean: return DataTypeIds.Boolean;
                case EDataType.SByte: return DataTypeIds.SByte;
                case EDataType.Byte: return DataTypeIds.Byte;
                case EDataType.Int16: return DataTypeIds.Int16;
                case EDataType.UInt16: return DataTypeIds.UInt16;
                case EDataType.Int32: return DataTypeIds.Int32;
                case EDataType.UInt32: return DataTypeIds.UInt32;
                case EDataType.Int64: return DataTypeIds.Int64;
                case EDataType.UInt64: return DataTypeIds.UInt64;
                case EDataType.Single: return DataTypeIds.Float;
                case EDataType.Double: return DataTypeIds.Double;
                case EDataType.Decimal: return DataTypeIds.Decimal;
                case EDataType.DateTime: return DataTypeIds.DateTime;
                case EDataType.String: return DataTypeIds.String;
                case EDataType.Date: return DataTypeIds.Date;
                case EDataType.Time: return DataTypeIds.Time;
                case EDataType.Guid: return DataTypeIds.Guid;
                case EDataType.Object: return null;
                default: return null;
            }
        }

        /// <summary>
        /// Qualities without a case, including out-of-range enum values, become BadNotFound. Some
        /// mappings do not match by name: BAD_LAST_KNOWN becomes BadNoCommunication and
        /// WaitingForInitialData becomes UncertainInitialValue.
        /// </summary>
        public static StatusCode GetOpcStatusCode(Quality quality)
        {
            switch (quality)
            {
                case Quality.BAD: return new StatusCode(StatusCodes.Bad);
                case Quality.BAD_CONFIG_ERROR: return new StatusCode(StatusCodes.BadConfigurationError);
                case Quality.BAD_NOT_CONNECTED: return new StatusCode(StatusCodes.BadNotConnected);
                case Quality.BAD_DEVICE_FAILURE: return new StatusCode(StatusCodes.BadDeviceFailure);
                case Quality.BAD_SENSOR_FAILURE: return new StatusCode(StatusCodes.BadSensorFailure);
                case Quality.BAD_LAST_KNOWN: return new StatusCode(StatusCodes.BadNoCommunication);
                case Quality.BAD_COMM_FAILURE: return new StatusCode(StatusCodes.BadCommunicationError);
                case Quality.BAD_OUT_OF_SERVICE: return new StatusCode(StatusCodes.BadOutOfService);
                case Quality.UNCERTAIN: return new StatusCode(StatusCodes.Uncertain);
                case Quality.UNCERTAIN_LAST_USABLE: return new StatusCode(StatusCodes.UncertainLastUsableValue);
                case Quality.UNCERTAIN_SENSOR_CAL: return new StatusCode(StatusCodes.UncertainSensorCalibration);
                case Quality.UNCERTAIN_EGU_EXCEEDED: return new StatusCode(StatusCodes.UncertainEngineeringUnitsExceeded);
                case Quality.UNCERTAIN_SUB_NORMAL: return new StatusCode(StatusCodes.UncertainSubNormal);
                case Quality.GOOD: return new StatusCode(StatusCodes.Good);
                case Quality.GOOD_LOCAL_OVERRIDE: return new StatusCode(StatusCodes.GoodLocalOverride);
                case Quality.WaitingForInitialData: return new StatusCode(StatusCodes.UncertainInitialValue);
                default: return new StatusCode(StatusCodes.BadNotFound);
            }
        }

        public static FolderState CreateFolder(NodeState parent, INodeCache minovelNode, ushort namespaceIndex)
        {
            // The node id and browse name both come from the cache Id, so two folders with the
            // same display name still get distinct browse names; clients can write no attribute.
            var opcNode = new FolderState(parent)
            {
                SymbolicName = minovelNode.DisplayName,
                ReferenceTypeId = ReferenceTypes.Organizes,
                TypeDefinitionId = ObjectTypeIds.FolderType,
                NodeId = new NodeId(minovelNode.Id, namespaceIndex),
                BrowseName = new QualifiedName(minovelNode.Id.ToString(), namespaceIndex),
                DisplayName = minovelNode.DisplayName,
                WriteMask = AttributeWriteMask.None,
                UserWriteMask = AttributeWriteMask.None,
                EventNotifier = EventNotifiers.None
            };
            // With a null parent the folder is returned without being added anywhere.
            parent?.AddChild(opcNode);
            return opcNode;
        }

        public static bool TryCreateVariable(NodeState parent, IPropCache nodeProperty, out BaseDataVariableState result, ushort namespaceIndex, bool canWrite)
        {
            // On false, result stays null and nothing is added to parent.
            result = null;
            var opcDataType = GetOpcDataType(nodeProperty.DataType);
            if (opcDataType == null)
            {
                return false;
            }

            // Unlike folders, the browse name comes from DisplayName. canWrite sets both the
            // access level and the user access level, so a read-only property is read-only for
            // every user, and the value rank is always scalar. If the property has no value yet,
            // the variable starts with a null value, status Bad and the current local time;
            // otherwise value, mapped quality and update time are copied from it.
            var opcProperty = new BaseDataVariableState(parent)
            {
                SymbolicName = nodeProperty.DisplayName,
                ReferenceTypeId = ReferenceTypes.Organizes,
                TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
                NodeId = new NodeId(nodeProperty.Id, namespaceIndex),
                BrowseName = new QualifiedName(nodeProperty.DisplayName, namespaceIndex),
                DisplayName = nodeProperty.DisplayName,
                WriteMask = AttributeWriteMask.ValueForVariableType,
                UserWriteMask = AttributeWriteMask.ValueForVariableType,
                DataType = opcDataType,
                ValueRank = ValueRanks.Scalar,
                AccessLevel = (canWrite ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead),
                UserAccessLevel = (canWrite ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead),
                Historizing = false,
                Value = nodeProperty.Value?.ValueContainer.GetObject(),
                StatusCode = nodeProperty.Value == null ? StatusCodes.Bad : GetOpcStatusCode(nodeProperty.Value.Quality),
                Timestamp = nodeProperty.Value?.UpdateTime ?? DateTime.Now,
            };

            result = opcProperty;
            parent?.AddChild(result);
            return true;
        }

        public static void SetChildDeleteStatus(ISystemContext systemContext, FolderState opcNode)
        {
            // Works depth-first: sub-folders are recursed into, and only BaseDataVariableState
            // children change; other kinds of child are left as they are.
            var children = new List<BaseInstanceState>();
            opcNode.GetChildren(systemContext, children);
            foreach (var child in children)
            {
                if (child is FolderState folder)
                {
                    SetChildDeleteStatus(systemContext, folder);
                    continue;
                }

                if (child is BaseDataVariableState varState)
                {
                    // Each variable's status becomes BadOutOfService through the same quality
                    // mapping, stamped with UTC time; its value is kept.
                    varState.StatusCode = GetOpcStatusCode(Quality.BAD_OUT_OF_SERVICE);
                    varState.Timestamp = DateTime.UtcNow;
                    // Reports the changed status and timestamp to monitoring clients; false limits
                    // this to the variable itself, not its own children.
                    varState.ClearChangeMasks(systemContext, false);
                }
            }
        }
    }
}
