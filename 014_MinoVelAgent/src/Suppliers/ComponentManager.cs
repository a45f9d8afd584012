using System;
using System.Collections.Generic;

namespace MinoVel.Agent.Suppliers
{
    public enum ComponentState
    {
        Started,
        Stopped,
    }

    public interface IComponentManager
    {
        event Action<ComponentInfo, ComponentState> ComponentStateChanged;

        event Action<ComponentInfo> ComponentAdded;

        List<ComponentInfo> Components { get; }
    }
}
