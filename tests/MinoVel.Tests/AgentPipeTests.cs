using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Core;
using MinoVel.Agent.Config;
using MinoVel.Agent.Pipes;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// The Manager's log to the Agent: log4net as the Manager's config sets it up, its PipeServer
    /// and, at the other end of the named pipe, the Agent's PipeClient.
    /// </summary>
    public class AgentPipeTests
    {
        /// <summary>The Agent's client, keeping the last log it handles.</summary>
        private class Client : PipeClient
        {
            public volatile LogTransmissionUnit Log;

            public Client(Guid managerId) : base(managerId) { }

            protected override void HandleMessage(KeyValuePair<TransmissionUnitType, object> msg)
            {
                if (msg.Key == TransmissionUnitType.Log)
                    Log = GetObject<LogTransmissionUnit>(msg.Value);
                base.HandleMessage(msg);
            }
        }

        [Fact]
        public void ManagerLogReachesAgentClient()
        {
            // As the Manager does: log4net from its config first, then the pipe's name (ManagerId).
            var repository = LogManager.CreateRepository(nameof(AgentPipeTests));
            XmlConfigurator.Configure(repository,
                new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MinoVel.Manager.exe.config")));
            PipeServer.ComponentId = Guid.NewGuid();
            var client = new Client(PipeServer.ComponentId);
            try
            {
                var log = LogManager.GetLogger(nameof(AgentPipeTests), "Probe");
                // The server sends only once the client has connected; then one event comes alone.
                Assert.True(Wait.Eventually(() => { log.Info("connected?"); return client.Log != null; }));
                log.Info("to the agent");
                Assert.True(Wait.Eventually(() => client.Log.logMessage == "to the agent"));
                Assert.Equal("Probe", client.Log.logSender);
                // The other way: the Agent's settings reach the Manager's preferences (saved in
                // the test's config, so a level other than the saved one) once connected.
                var level = LogPreference.Instance.Level == Level.Warn.Value ? Level.Error.Value : Level.Warn.Value;
                var settings = new LogPreference { Level = level };
                Assert.True(Wait.Eventually(() =>
                {
                    client.SendSettings(settings);
                    return LogPreference.Instance.Level == level;
                }));
            }
            finally
            {
                client.Dispose();
                PipeServer.Instance.Dispose();
                repository.Shutdown();
            }
        }
    }
}
