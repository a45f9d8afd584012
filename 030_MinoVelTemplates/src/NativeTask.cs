using System.Collections.Generic;
using MinoVel.CalcController;

namespace MinoVel.Templates
{
    /// <summary>
    /// Base for function blocks built in code; derived blocks set up their input and output legs in
    /// their own constructors.
    /// </summary>
    public abstract class NativeTask:FbInstanceBase
    {
        /// <summary>
        /// Default constructor. Used by inherited classes
        /// </summary>
        public NativeTask()
        {
            // Only this constructor sets Name; the dictionary overload leaves it as FbInstanceBase
            // sets it.
            Name = "NativeTask";
        }

        /// <summary>
        /// Constructor for native function blocks
        /// </summary>
        /// <param name="defaultValues">Default values for inputs</param>
        public NativeTask(System.Collections.Generic.IDictionary<string, string> defaultValues) { }
    }
}
