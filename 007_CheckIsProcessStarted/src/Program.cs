using System.Diagnostics;

namespace CheckIsProcessStarted
{
    class Program
    {
        static int Main(string[] args)
        {
            // Despite its name, this holds the exit code: 1 if any match, else 0.
            int idOfProcess = 0;
            if (args.Length == 0)
            {
                return idOfProcess;
            }
            // Matches the name without the ".exe" extension; only processes on the local machine
            // are checked.
            var processes = Process.GetProcessesByName(args[0]);
            if (processes.Length != 0)
            {
                idOfProcess = 1;
            }
            else
            {
                idOfProcess = 0;
            }
            return idOfProcess;
        }   
    }
}
