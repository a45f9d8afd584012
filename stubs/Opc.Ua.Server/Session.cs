// Stand-in for an OPC UA client session (the OPC UA stack is not served): an in-process session
// on an endpoint opened by the stand-in's server, with the browse, read and write services
// handed to the server's node managers; a write of a value of another type than the variable's is
// refused first, as the server does.
using System;
using System.Collections.Generic;

namespace Opc.Ua.Server
{
    public enum NodeClass
    {
        Object = 1,
        Variable = 2
    }

    public class ReferenceDescription
    {
        public ReferenceDescription(NodeId nodeId, QualifiedName browseName, LocalizedText displayName, NodeClass nodeClass)
        {
            NodeId = nodeId;
            BrowseName = browseName;
            DisplayName = displayName;
            NodeClass = nodeClass;
        }

        public NodeId NodeId { get; }
        public QualifiedName BrowseName { get; }
        public LocalizedText DisplayName { get; }
        public NodeClass NodeClass { get; }
    }

    public class Session
    {
        private readonly ReverseConnectServer _server;

        /// <summary>The value type of each built-in data type (Date and Time carry a DateTime).</summary>
        private static readonly Dictionary<NodeId, Type> ValueTypes = new Dictionary<NodeId, Type>
        {
            { DataTypeIds.Boolean, typeof(bool) }, { DataTypeIds.SByte, typeof(sbyte) }, { DataTypeIds.Byte, typeof(byte) },
            { DataTypeIds.Int16, typeof(short) }, { DataTypeIds.UInt16, typeof(ushort) }, { DataTypeIds.Int32, typeof(int) },
            { DataTypeIds.UInt32, typeof(uint) }, { DataTypeIds.Int64, typeof(long) }, { DataTypeIds.UInt64, typeof(ulong) },
            { DataTypeIds.Float, typeof(float) }, { DataTypeIds.Double, typeof(double) }, { DataTypeIds.String, typeof(string) },
            { DataTypeIds.DateTime, typeof(DateTime) }, { DataTypeIds.Guid, typeof(Guid) }, { DataTypeIds.Decimal, typeof(decimal) },
            { DataTypeIds.Date, typeof(DateTime) }, { DataTypeIds.Time, typeof(DateTime) }
        };

        private Session(ReverseConnectServer server)
        {
            _server = server;
        }

        /// <summary>Fails when no server has that endpoint open.</summary>
        public static Session Open(string endpointUrl)
        {
            var server = ReverseConnectServer.Find(endpointUrl)
                         ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No server at " + endpointUrl);
            return new Session(server);
        }

        public IList<ReferenceDescription> Browse(NodeId nodeId) =>
            _server.NodeManager.Browse(new OperationContext(this), nodeId);

        public DataValue Read(NodeId nodeId) => _server.NodeManager.Read(new OperationContext(this), nodeId);

        public StatusCode Write(NodeId nodeId, object value)
        {
            // The server refuses a value of another type than the variable's before a node manager sees it.
            if ((_server.NodeManager.GetManagerHandle(nodeId, out _) as NodeHandle)?.Node is BaseDataVariableState variable &&
                value != null && variable.DataType != null && ValueTypes.TryGetValue(variable.DataType, out var type) && value.GetType() != type)
                return StatusCodes.BadTypeMismatch;
            var nodesToWrite = new List<WriteValue>
            {
                new WriteValue { NodeId = nodeId, AttributeId = Attributes.Value, Value = new DataValue(value, StatusCodes.Good, DateTime.UtcNow) }
            };
            var errors = new List<ServiceResult> { new ServiceResult(StatusCodes.BadNodeIdUnknown) };
            _server.NodeManager.Write(new OperationContext(this), nodesToWrite, errors);
            return errors[0].StatusCode;
        }

        /// <summary>The text the server gives for a status code.</summary>
        public string GetStatusText(StatusCode code) => _server.ResourceManager.Translate(code.Code, "en-US");
    }
}
