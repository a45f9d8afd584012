using System;
using System.Linq;
using MinoVel.Entities;

namespace MinoVel.Agent.Suppliers
{
    public class ComponentInfo
    {
        public Guid Id { get; set; }

        public string Path { get; set; }
        public string ProcessName { get; set; }

        public Int32? ProcessId { get; set; }

        public string Args { get; set; }

        public bool IsPublic { get; set; }

        public int AliveTimeout { get;  set; }

        public int StartAliveTimeout { get; set; }

        public Entities.Main.Node Node { get; set; }

        public IntPtr MainWindowHandle { get; set; }

        public Guid? GetErrorPropId()
        {
            if (Node == null)
                return null;
            var errorProp = Node.Properties.FirstOrDefault(p => p.HasTag("Error"));
            if (errorProp != null)
                return errorProp.Id;
            return null;
        }

        public Guid? GetIsStartedPropId()
        {
            if (Node == null)
                return null;
            var errorProp = Node.Properties.FirstOrDefault(p => p.HasTag("IsStarted"));
            if (errorProp != null)
                return errorProp.Id;
            return null;
        }
    }
}
