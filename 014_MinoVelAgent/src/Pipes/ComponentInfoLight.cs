using System;

namespace MinoVel.Agent.Pipes
{
    public class ComponentInfoLight
    {
        public Guid componentId;
        public string componentName;
    }
}
