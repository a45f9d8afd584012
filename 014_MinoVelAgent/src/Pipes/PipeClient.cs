using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MinoVel.Agent.Config;
using MinoVel.Agent.VMs;
using TransmissionUnitName = System.Collections.Generic.KeyValuePair<
    MinoVel.Agent.Pipes.TransmissionUnitType, object>;


namespace MinoVel.Agent.Pipes
{
    public class PipeClient : PipeHandler
    {
        readonly Guid _componentId;
        public PipeClient(Guid componentId) :
            base(componentId + "_client", componentId + "_server")
        {
            _componentId = componentId;
            StartConnectionProcess();
            StartListenProcess();
        }

        protected override void HandleMessage(TransmissionUnitName msg)
        {
            switch (msg.Key)
            {
                case TransmissionUnitType.Settings:
                    UpdateLoggerSettingsView(GetObject<SettingsTransmissionUnit>(msg.Value));
                    break;
                case TransmissionUnitType.Log:
                    UpdateLogView(GetObject<LogTransmissionUnit>(msg.Value));
                    break;
                case TransmissionUnitType.ComponentsInfo:
                    var components = GetObject<ComponentsTransmissionUnit>(msg.Value);
                    UpdateComponentsView(components == null ? null : components.componentsList);
                    break;
            }
        }

        private void UpdateComponentsView(ComponentInfoLight[] componentInfo)
        {
            if (MainViewModel.Instance.Components == null)
                return;
            if (componentInfo == null)
                return;
            foreach (var cInfo in componentInfo)
            {
                MainViewModel.DoInMainThread(() =>
                {
                    var cvm = MainViewModel.Instance.Components.FirstOrDefault(c => c.ComponentId == cInfo.componentId);
                    if (cvm != null)
                    {
                        cvm.Name = cInfo.componentName;
                        return;
                    }
                    MainViewModel.Instance.Components.Add(new ComponentViewModel(cInfo.componentId)
                    {
                        Name = cInfo.componentName
                    });
                });
            }
        }

        private void UpdateLogView(LogTransmissionUnit log)
        {
            if (log == null)
                return;
            RunInBackground(() =>
                              {
                                  MainViewModel.Instance.AddLog(log.componentId, log.logSender, log.logTime,
                                      log.logMessage, MainViewModel.Levels.First(l => l.Value == log.logLevel), log.Thread);

                              });

        }

        private void RunInBackground(Action act)
        {
            var bw = new BackgroundWorker();
            bw.DoWork += (a, b) =>
                              {
                                  act();
                                  bw.Dispose();
                              };
            bw.RunWorkerAsync();
        }

        private void UpdateLoggerSettingsView(SettingsTransmissionUnit settings)
        {
            if (MainViewModel.Instance.Components == null)
                return;
            if (settings == null)
                return;
            var pref = LogPreference.Instance.Merge(settings.groups, settings.senders, settings.level);
            MainViewModel.DoInMainThread(() =>
            {
                var cvm = MainViewModel.Instance.Components.FirstOrDefault(c => c.ComponentId == settings.componentId);
                if (cvm != null)
                {
                    cvm.Preference = pref;
                    return;
                }
                MainViewModel.Instance.Components.Add(new ComponentViewModel(settings.componentId)
                {
                    Name = "<Неизвестный компонент " + settings.componentId + ">",
                    Preference = pref
                });
            });
        }

        public void SendSettings(LogPreference settings)
        {
            if (settings == null)
                return;
            var obj = new SettingsTransmissionUnit
            {
                componentId = _componentId,
                level = settings.Level,
                groups = settings.Groups == null ? null : settings.Groups.Cast<ConfigGroupItem>().Select(g => new Tuple<string, string, bool>(g.KeyWord, g.DisplayName, g.Check)).ToArray(),
                senders = settings.Senders == null ? null : settings.Senders.Cast<ConfigSenderItem>().ToDictionary(x => x.DisplayName, x => x.Value)
            };
            DoEnqueueMessage(TransmissionUnitType.Settings, obj);
        }
    }
}
