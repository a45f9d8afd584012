/*
 * Extends a supplier component with a method that receives new settings and a settings-changed
 * event.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Interfaces
{
    public interface ISupplierComponentEx : ISupplierComponent
    {
        void OnSettingsChanged(DynamicData settings);

        event EventHandler<SettingChangedEventArg> SettingChanged;
    }
}
