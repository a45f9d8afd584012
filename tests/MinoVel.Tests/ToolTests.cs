using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// The small tools are run as their own processes, as an installer runs them.
    /// </summary>
    public class ToolTests
    {
        private static int Run(string exe, string input, params string[] args)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            var quoted = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
            var onMono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(onMono ? "mono" : path, onMono ? "\"" + path + "\" " + quoted : quoted)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode & 0xFF;
            }
        }

        [Fact]
        public void ConfigHandlerWritesTheThreeConnectionStrings()
        {
            var config = Path.GetTempFileName();
            File.WriteAllText(config, @"<?xml version=""1.0""?><configuration><connectionStrings>
<add name=""Main"" connectionString=""old"" /><add name=""Arch"" connectionString=""old"" /><add name=""Event"" connectionString=""old"" />
</connectionStrings></configuration>");

            Assert.Equal(0, Run("MwConfigHandler.exe", "\n\n", config, "Host=main", "Host=event", "Host=arch"));

            var doc = new XmlDocument();
            doc.Load(config);
            Func<string, string> cs = name => doc.SelectSingleNode("//add[@name='" + name + "']/@connectionString").Value;
            Assert.Equal("Host=main", cs("Main"));
            Assert.Equal("Host=event", cs("Event"));
            Assert.Equal("Host=arch", cs("Arch"));
            File.Delete(config);
        }

        [Fact]
        public void ProcessCheckAnswersWhetherTheProcessRuns()
        {
            Assert.Equal(1, Run("CheckIsProcessStarted.exe", "", "CheckIsProcessStarted"));
            Assert.Equal(0, Run("CheckIsProcessStarted.exe", "", "no-such-process-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void DbExecutorAnswersItsCodes()
        {
            Assert.Equal(-3 & 0xFF, Run("DBExecutor.exe", "", "NO_SUCH_FUNCTION"));
            Assert.Equal(-1 & 0xFF, Run("DBExecutor.exe", "", "CHECK_C_S", "this is no connection string"));
        }
    }
}
