/*
 * Sets the contract a host uses to drive a function block: load inputs, execute, reset dirty
 * flags, and read its legs and run flags.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;

namespace MinoVel.CalcController
{
    public interface IFbFunction : IDisposable
    {
        /// <summary>
        /// Keys are input leg names, each with one or more candidate values.
        /// </summary>
        void SetValues(Dictionary<string, List<PropertyValue>> inputs);
        string Execute();
        void Initialize();
        void UpdateConstants(IEnumerable<TaskAlias> constAliases);
        void ResetValues();

        IEnumerable<FbLeg> Inputs { get; }
        IEnumerable<FbLeg> Outputs { get; }

        bool ErrorBrake { get; set; }

        bool AlwaysRun { get; set; }

        string Name { get; set; }

        bool Executed { get; }

        bool FirstLap { get; set; }

        DateTime LastExecuteTime { get; }
    }
}
