/*
 * Lists three binding modes used by the edit view models: none, a constant, or a binding, which by
 * their order have the values 0, 1 and 2.
 */
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Tools;
using MinoVel.Service.Tools.Save;
using System.Runtime.Serialization.Formatters.Binary;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public enum EBindingTypes
    {
        NO_BINDING,
        CONSTANT,
        BIND
    }
}
