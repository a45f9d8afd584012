/*
 * Provides the single shared view model of the main window. It owns the component list, routes
 * each log entry to the component with the matching id, and supplies the fixed list of log4net
 * levels plus a helper that runs actions on the UI thread. With service mode off, a default
 * component is kept in the list, and entries without a component id go to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using log4net.Core;
using MinoVel.Agent.Logs;

namespace MinoVel.Agent.VMs
{

    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Lists the levels from Debug to Fatal in ascending order. Components use this list for
        /// their level choice and their sender containers.
        /// </summary>
        public static IEnumerable<Level> Levels
        {
            get
            {
                return _levels;
            }
        }

        /// <summary>
        /// Set when the instance is created, which happens the first time Instance is read.
        /// OnWindowShown reports the time elapsed since then.
        /// </summary>
        public readonly DateTime StartTime = DateTime.Now;


        public ObservableCollection<ComponentViewModel> Components
        {
            get { return _components; }
            set
            {
                _components = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The field is set before the default component is created, so that component's
        /// constructor already reads false and creates no pipe client. Setting the value to true
        /// leaves existing components in place.
        /// </summary>
        public bool ServiceMode
        {
            get { return _serviceMode; }
            set
            {
                _serviceMode = value;
                if (_serviceMode == false)
                {
                    if (_components == null)
                    {
                        _components = new ObservableCollection<ComponentViewModel> { DefaultComponent };
                    }
                    else if (_components.All(c => c != DefaultComponent))
                    {
                        _components.Insert(0, DefaultComponent);
                    }
                }
            }
        }

        /// <summary>
        /// With a non-empty list the default is simply its first item; otherwise one with an empty id
        /// is created once and cached.
        /// </summary>
        private ComponentViewModel DefaultComponent 
        {
            get
            {
                if (_components != null && _components.Count > 0)
                {
                    return _components.FirstOrDefault();
                }
                return _defaultComponent ?? (_defaultComponent = new ComponentViewModel(Guid.Empty));
            }
        }

        /// <summary>
        /// Created on the first read and reused afterwards; ComponentViewModel reads it for
        /// ServiceMode.
        /// </summary>
        public static MainViewModel Instance
        {
            get
            {
                return _instance ?? (_instance = new MainViewModel());
            }
        }

        /// <summary>
        /// A null id goes to the default component, creating it if needed. An id with no matching
        /// component, or no list yet, drops the entry.
        /// </summary>
        public void AddLog(Guid? componentId, string sender, DateTime timeStamp, string message, Level level, string thread)
        {
            ComponentViewModel cmpVm;
            if (componentId == null)
            {
                cmpVm = DefaultComponent;
            }
            else
            {
                cmpVm = _components == null ? null : _components.FirstOrDefault(cmp => cmp.ComponentId == componentId);
            }
            if (cmpVm != null)
            {
                cmpVm.AddLog(sender, timeStamp, message, level, thread);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static readonly IEnumerable<Level> _levels = 
            new List<Level>
                {Level.Debug, Level.Info, Level.Warn, Level.Error, Level.Fatal};
        private ObservableCollection<ComponentViewModel> _components;
        private bool _serviceMode;
        private ComponentViewModel _defaultComponent;
        private static MainViewModel _instance;

        /// <summary>
        /// When there is no application or dispatcher, the action is dropped. On the UI thread it
        /// runs at once. From another thread it is queued with BeginInvoke, and the caller does not
        /// wait for it.
        /// </summary>
        public static void DoInMainThread(Action method)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
			{
				return;
			}
            if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
            {
                method();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(method);
            }
        }

        public void OnWindowShown()
        {
            var now = DateTime.Now;
            // The elapsed seconds are formatted with two decimals; for example, 1.5 s appears as
            // 1.50.
            AddLog(null, "Main", now, String.Format("Главное окно открылось. Время {0:0.00} с ", (now - StartTime).TotalSeconds), Level.Info, Thread.CurrentThread.Name);
        }
        private string _title;
        public string Title
        {
            get { return _title;}
            set
            {
                _title = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Iterates over a copy, because removing from Components while enumerating it would throw.
        /// </summary>
        public void Dispose()
        {
            foreach (var component in Components.ToList())
            {
                component.Dispose();
                Components.Remove(component);
            }
        }
    }
}
