using System;
using System.Collections.Generic;
using System.Threading;
using Beldeno.Tools;
using MinoVel.Agent.Config;
using log4net.Core;
using MinoVel.Core.Tools;
using Newtonsoft.Json;
using TransmissionUnitName = System.Collections.Generic.KeyValuePair<
    MinoVel.Agent.Pipes.TransmissionUnitType, object>;

using System.Linq;

namespace MinoVel.Agent.Pipes
{
    public class PipeServer : PipeHandler
    {
        public static Guid ComponentId { get; set; }

        private PipeServer(): base(ComponentId + "_server", ComponentId + "_client")
        {
            _inst = this;
            StartListenProcess();
            StartConnectionProcess();
        }

        protected override void HandleMessage(TransmissionUnitName msg)
        {
            switch (msg.Key)
            {
                case TransmissionUnitType.Settings:
                    UpdateLoggerSettings(GetObject<SettingsTransmissionUnit>(msg.Value));
                    break;
            }
        }

        private void UpdateLoggerSettings(SettingsTransmissionUnit settings)
        {
            if (settings == null)
                return;
            LogPreference.Instance.Merge(settings.groups, settings.senders,settings.level);
            LogPreference.SaveSettings();
        }

        static PipeServer _inst;

        public static PipeServer Instance
        {
            get { return _inst ?? (_inst = new PipeServer()); }
        }

        public void SendLog(Level logLevel, string logMessage, string logSender, DateTime logTime, string thread)
        {
            var obj = new LogTransmissionUnit { componentId = ComponentId, logLevel = logLevel.Value, logMessage = logMessage, logSender = logSender, logTime = logTime, Thread = thread };
            DoEnqueueMessage(TransmissionUnitType.Log, obj);
        }

        public void SendComponents(ComponentInfoLight[] components)
        {
            var obj = new ComponentsTransmissionUnit { componentId = ComponentId, componentsList = components };
            DoEnqueueMessage(TransmissionUnitType.ComponentsInfo, obj);
        }

        public void SendSettings(LogPreference settings)
        {
            var obj = new SettingsTransmissionUnit
            {
                componentId = ComponentId,
                level = settings.Level,
                groups = settings.Groups == null ? null : settings.Groups.Cast<ConfigGroupItem>().Select(g => new Tuple<string, string, bool>(g.KeyWord, g.DisplayName, g.Check)).ToArray(),
                senders = settings.Senders == null ? null : settings.Senders.Cast<ConfigSenderItem>().ToDictionary(x => x.DisplayName, x => x.Value)
            };
            DoEnqueueMessage(TransmissionUnitType.Settings, obj);
        }
    }

    public class SettingsTransmissionUnit
    {
        public Guid componentId;
        public Tuple<string, string, bool>[] groups;
        public Dictionary<string, bool> senders;
        public int level;
    }
}
