using System;

namespace MinoVel.Agent.Pipes
{
    internal class ComponentsTransmissionUnit
    {
        public Guid componentId;

        public ComponentInfoLight[] componentsList;
    }
}
