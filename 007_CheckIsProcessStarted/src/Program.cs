/*
 * Reports through its exit code whether any process with the name given as the first argument is
 * running.
 */
using System.Diagnostics;

namespace CheckIsProcessStarted
{
    class Program
    {
        static int Main(string[] args)
        {
            // 1 if any match, else 0.
            int exitCode = 0;
            // With no argument there is no name to look for, so the result is 0.
            if (args.Length == 0)
            {
                return exitCode;
            }
            // Only args[0] is used, and it is matched as a process name without its file
            // extension.
            var processes = Process.GetProcessesByName(args[0]);
            if (processes.Length != 0)
            {
                exitCode = 1;
            }
            else
            {
                exitCode = 0;
            }
            return exitCode;
        }   
    }
}
