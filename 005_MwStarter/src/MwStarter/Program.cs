/*
 * Prints the running assembly's location, waits for Enter, then starts the manager executable
 * through the shell with a request for administrator rights.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace MwStarter
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Текущая папка: " + Assembly.GetExecutingAssembly().Location);
            Console.ReadLine();

            // This relative path resolves against the current working directory, not the assembly
            // location printed above.
            string programPath = @"..\\..\\manager\\MinoVel.Manager.exe";

            Process proc = new Process();
            proc.StartInfo.FileName = programPath;
            proc.StartInfo.UseShellExecute = true;
            // With shell execution on, the runas verb makes Windows show the UAC elevation prompt.
            proc.StartInfo.Verb = "runas";
            proc.Start();
        }
    }
}
