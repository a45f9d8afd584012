// Stand-in for an OPC UA client session (the OPC UA stack is not served): an in-process session
// on an endpoint opened by the stand-in's server, with the browse, read and write services
// handed to the server's node managers.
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
            var nodesToWrite = new List<WriteValue>
            {
                new WriteValue { NodeId = nodeId, Value = new DataValue(value, StatusCodes.Good, DateTime.UtcNow) }
            };
            var errors = new List<ServiceResult> { new ServiceResult(StatusCodes.BadNodeIdUnknown) };
            _server.NodeManager.Write(new OperationContext(this), nodesToWrite, errors);
            return errors[0].StatusCode;
        }

        /// <summary>The text the server gives for a status code.</summary>
        public string GetStatusText(StatusCode code) => _server.ResourceManager.Translate(code.Code, "en-US");
    }
}
