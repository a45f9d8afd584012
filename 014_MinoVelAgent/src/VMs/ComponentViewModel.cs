/*
 * Keeps the log view of one component: its senders, keyword groups of senders, the selected level
 * and the merged list of entries on screen. Every incoming entry is stored in its sender's
 * container. It is also inserted at the top of LogItems when the sender is selected, the level is
 * high enough and display is not paused, and LogItems is trimmed to MaxMessages. Changing the
 * level, changing the sender selection or resuming display rebuilds LogItems from the containers.
 * Settings changes go through the pipe client in service mode and through
 * LogPreference.SaveSettings otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using log4net.Core;
using MinoVel.Agent.Config;
using MinoVel.Agent.Logs;
using MinoVel.Agent.Pipes;
using MinoVel.Agent.Windows;

namespace MinoVel.Agent.VMs
{
    public class ComponentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This limit is enforced when AddLog inserts: the oldest entries are removed from the
        /// bottom of LogItems.
        /// </summary>
        public const int MaxMessages = 1000;
        /// <summary>
        /// Created only in service mode, so every use sits behind a ServiceMode check; otherwise it
        /// is null.
        /// </summary>
        private readonly PipeClient _pipeClient;
        private ObservableCollection<LogEntryVm> _logItems;
        private string _name;
        private LogPreference _preference;
        private Level _selectedLevel;
        private int _selectedItems;
        private bool _work;
        public Guid ComponentId { get; private set; }
        public ICommand ChooseSendersCommand { get; private set; }
        public ICommand ClearLogsCommand { get; private set; }
        public ICommand CallGCCommand { get; private set; }
        public ICommand ShowWP { get; private set; }
        public ICommand ChangeStateCommand { get; private set; }

        public IEnumerable<Level> Levels { get { return MainViewModel.Levels; } }

        /// <summary>
        /// Acts as the display switch. While it is false, AddLog still stores entries in the sender
        /// containers but stops adding them to LogItems. Turning it back on rebuilds LogItems, so
        /// entries that arrived during the pause appear. The equality check avoids a rebuild when
        /// the value does not change.
        /// </summary>
        public bool Work
        {
            get { return _work; }
            set
            {
                if (_work == value) return;
                _work = value;
                if (_work) UpdateLogs();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The Preference setter replaces this collection as a whole. AddLog and UpdateLogs change
        /// it on the UI thread while holding a lock on the collection.
        /// </summary>
        public ObservableCollection<LogEntryVm> LogItems
        {
            get { return _logItems; }
            set { _logItems = value; RaisePropertyChanged(); }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// AddLog, UpdateLogs, Clear and ChooseSenders read or change this collection while holding
        /// a lock on it. Entries are looked up by Name.
        /// </summary>
        public ObservableCollection<SenderContext> Senders { get; private set; }
        public List<GroupsViewModel> Groups { get; set; }

        /// <summary>
        /// Assigning a different preference object rebuilds groups, senders and the list from it,
        /// and UpdateLogs runs before the collections are replaced. Each reload is followed by an
        /// explicit change notification, because Groups and Senders are assigned without one.
        /// </summary>
        public LogPreference Preference
        {
            get { return _preference; }
            set
            {
                if (!ReferenceEquals(_preference, value))
                {
                    _preference = value;
                    UpdateLogs();
                    Senders = new ObservableCollection<SenderContext>();
                    Groups = new List<GroupsViewModel>();
                    LogItems = new ObservableCollection<LogEntryVm>();
                    RaiseGroupFromConfig();
                    RaisePropertyChanged("Groups");
                    RaiseSenderFromConfig();
                    RaisePropertyChanged("Senders");
                    RaiseLevelFromConfig();
                    RaisePropertyChanged("SelectedLevel");
                }
            }
        }

        /// <summary>
        /// Writes the level's numeric value into the preference and sends or saves it at once, then
        /// rebuilds LogItems for the new threshold. RaiseLevelFromConfig also goes through this
        /// setter, so loading a preference sends or saves it too.
        /// </summary>
        public Level SelectedLevel
        {
            get { return _selectedLevel; }
            set
            {
                _selectedLevel = value;
                Preference.Level = value.Value;
                if (MainViewModel.Instance.ServiceMode)
                {
                    _pipeClient.SendSettings(Preference);
                }
                else
                {
                    LogPreference.SaveSettings();
                }
                RaisePropertyChanged();
                UpdateLogs();
            }
        }

        /// <summary>
        /// Holds the number of selected senders. UpdateLogs recounts it, and AddLog increments it
        /// for each new sender.
        /// </summary>
        public int SelectedItemsCount
        {
            get { return _selectedItems; }
            set
            {
                _selectedItems = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The order of steps matters here. The pipe client must exist before Preference is
        /// assigned, because that setter sets SelectedLevel, which sends settings through the pipe
        /// in service mode. The three calls after it repeat the loading the setter already did, and
        /// their duplicate checks keep groups and senders from being added twice.
        /// </summary>
        public ComponentViewModel(Guid componentId)
        {
            _work = true;
            ComponentId = componentId;
            ChooseSendersCommand = new SimpleCommand(s => ChooseSenders());
            ClearLogsCommand = new SimpleCommand(s => Clear());
            ChangeStateCommand = new SimpleCommand(c => ChangeState());
            CallGCCommand = new SimpleCommand(s =>  System.GC.Collect());
            ShowWP = new SimpleCommand(s => ShowWaypoints());
            Senders = new ObservableCollection<SenderContext>();
            Groups = new List<GroupsViewModel>();
            LogItems = new ObservableCollection<LogEntryVm>();
            if (MainViewModel.Instance.ServiceMode)
            {
                _pipeClient = new PipeClient(componentId);
            }
            Preference = LogPreference.Instance;
            RaiseGroupFromConfig();
            RaiseSenderFromConfig();
            RaiseLevelFromConfig();
        }

        /// <summary>
        /// This command only pauses display; unlike ChangeState, it does not toggle.
        /// </summary>
        private void ShowWaypoints()
        {
            Work = false;
        }

        /// <summary>
        /// Builds one group per ConfigGroupItem, skipping null entries, other types and
        /// name-and-keyword pairs already present. The default group is then appended once, taking
        /// its name and check flag from the group collection itself.
        /// </summary>
        private void RaiseGroupFromConfig()
        {
            foreach (var configGroup in Preference.Groups)
            {
                if (configGroup != null)
                {
                    if (configGroup is ConfigGroupItem)
                    {
                        ConfigGroupItem @group = configGroup as ConfigGroupItem;
                        if (
                            !Groups.Any(
                                gr => gr.DisplayName == @group.DisplayName && gr.KeyWord == @group.KeyWord))
                        {
                            Groups.Add(new GroupsViewModel(@group.DisplayName, @group.KeyWord, @group.Check));
                        }
                    }

                }
            }
            if (!Groups.Any(g=> g.DisplayName == Preference.Groups.DefaultGroup && g.KeyWord == ""))
            {
                Groups.Add(new GroupsViewModel(Preference.Groups.DefaultGroup, "", Preference.Groups.Check));
            }
        }

        /// <summary>
        /// For each ConfigSenderItem not yet in Senders, two separate SenderContext objects are
        /// made with the saved selection: one for Senders and one for its group. Because they are
        /// distinct objects, ChooseSenders finds the Senders entry by name to copy a new selection.
        /// Passing false means loading does not save settings in desktop mode.
        /// </summary>
        private void RaiseSenderFromConfig()
        {
            foreach (var configSender in Preference.Senders)
            {
                if (configSender != null)
                {
                    if (configSender is ConfigSenderItem)
                    {
                        ConfigSenderItem sender = configSender as ConfigSenderItem;
                        if (!Senders.Any(s1 => s1.Name == sender.DisplayName))
                        {
                            Senders.Add(new SenderContext(this, sender.DisplayName, MainViewModel.Levels, sender.Value));
                            AddSenderToGroups(new SenderContext(this, sender.DisplayName, MainViewModel.Levels, sender.Value), false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the level whose Value equals the saved number; an unknown number falls back to
        /// Info. Either way, the SelectedLevel setter sends or saves the result.
        /// </summary>
        private void RaiseLevelFromConfig()
        {
            var level = MainViewModel.Levels.FirstOrDefault(p => p.Value == Preference.Level);
            if (level != null)
            {
                SelectedLevel = level;
            }
            else
            {
                SelectedLevel = Level.Info;
            }
        }

        /// <summary>
        /// Puts the sender into the first non-default group whose KeyWord, used as a
        /// case-insensitive regular expression, matches the name. For example, KeyWord "pipe"
        /// matches "NamedPipeClient". That group's Check then becomes the sender's selection. The
        /// default group is skipped by name, so it only receives senders that no keyword group
        /// claims, and only if it exists.
        /// </summary>
        private void AddSenderToGroups(SenderContext sender, bool needSave)
        {
            foreach (GroupsViewModel item in Groups)
            {
                if (item.DisplayName != Preference.Groups.DefaultGroup &&
                    new Regex(item.KeyWord, RegexOptions.IgnoreCase).IsMatch(sender.Name))
                {
                    sender.IsSelected = item.Check;
                    // A sender entry is appended to the preference only when no entry with the
                    // same name exists yet.
                    if (!Preference.Senders.OfType<ConfigSenderItem>().Any(c => c.DisplayName == sender.Name))
                        Preference.Senders.Add(new ConfigSenderItem { DisplayName = sender.Name, Value = sender.IsSelected});
                    // In service mode, settings are sent on every match. In desktop mode they are
                    // saved only when needSave is true, which is the case for senders first seen
                    // in AddLog.
                    if (MainViewModel.Instance.ServiceMode)
                    {
                        _pipeClient.SendSettings(Preference);
                    }
                    else if(needSave)
                    {
                        LogPreference.SaveSettings();
                    }
                    item.Items.Add(sender);
                    return;
                }
            }
            if (Preference.Groups.DefaultGroup != null)
            {
                GroupsViewModel grDefault = Groups.FirstOrDefault(g => g.DisplayName == Preference.Groups.DefaultGroup);
                if (grDefault != null)
                {
                    grDefault.Items.Add(sender);
                }
            }
        }

        /// <summary>
        /// Rebuilds LogItems. While working, it gathers what each selected sender's container
        /// returns for SelectedLevel and refreshes SelectedItemsCount. While paused, it reuses the
        /// current list.
        /// </summary>
        public void UpdateLogs()
        {
            List<LogEntryVm> list = new List<LogEntryVm>();
            if (Work)
            {
                lock (Senders)
                {
                    foreach (var senderContext in Senders)
                    {
                        if (senderContext != null && senderContext.IsSelected)
                        {
                            list.AddRange(senderContext.LogContainer.GetLogs(SelectedLevel));
                        }
                    }
                    SelectedItemsCount = Senders.Count(s => s.IsSelected);
                }
            }
            else
            {
                //При паузе берём все из LogItems
                list = LogItems.ToList();
            }
            // Entries are sorted oldest first and then inserted one by one at index 0, so the
            // newest ends up on top. For example, timestamps 1, 2, 3 become the list 3, 2, 1.
            var ordered = list.OrderBy(i => i.TimeStamp);

            // The list is refilled on the UI thread. When called from another thread, this only
            // queues the work and returns.
            MainViewModel.DoInMainThread(() =>
            {
                lock (LogItems)
                {
                    LogItems.Clear();
                    foreach (var item in ordered)
                    {
                        LogItems.Insert(0, item);
                    }
                }
            });
        }

        /// <summary>
        /// Empties every sender container as well as the visible list, so a later rebuild does not
        /// bring cleared entries back.
        /// </summary>
        private void Clear()
        {
            lock (Senders)
            {
                foreach (var sender in Senders)
                {
                    sender.LogContainer.Clear();
                }
                LogItems.Clear();
            }
        }

        private void ChangeState()
        {
            Work = !Work;
        }

        /// <summary>
        /// The dialog gets copies of the groups and rows, built while holding the Senders lock.
        /// Each row keeps the group's SenderContext and starts with its full name in BeforeString,
        /// where it stays until a filter splits it.
        /// </summary>
        private void ChooseSenders()
        {
            ChooseSendersWindow chooseSendersWindow = new ChooseSendersWindow();
            lock (Senders)
            {
                chooseSendersWindow.DataContext = new ChooseSendersModel(Groups.Select(g => 
                    new ChooseSenderGroup(g.DisplayName, g.KeyWord, g.Check, g.Items.Select(i => 
                    new ChooseSenderItem { DisplayName = i.Name, Value = i.IsSelected, Sender = i, BeforeString = i.Name}).ToList())).ToList());
            }
                        // Changes are applied only when the dialog returns true. The dialog works
                        // on copies, so cancelling leaves groups, senders and settings unchanged.
                        if (chooseSendersWindow.ShowDialog() == true)
                        {
                            ChooseSendersModel chooseSendersModel = chooseSendersWindow.DataContext as ChooseSendersModel;
                            if (chooseSendersModel != null)
                            {
                                foreach (var chooseSenderGroup in chooseSendersModel.GroupItems)
                                {
                                    // The default group's check flag is stored on the group
                                    // collection itself rather than as a group entry.
                                    if (chooseSenderGroup.DisplayName != Preference.Groups.DefaultGroup)
                                    {
                                        // Every accepted dialog adds the group entries again; the
                                        // collection is keyed by name, so a saved entry is replaced.
                                        Preference.Groups.Add(new ConfigGroupItem
                                        {
                                            DisplayName = chooseSenderGroup.DisplayName,
                                            KeyWord = chooseSenderGroup.KeyWord,
                                            Check = chooseSenderGroup.Check
                                        });
                                    }
                                    else
                                        Preference.Groups.Check = chooseSenderGroup.Check;
                                    GroupsViewModel selectedGroup = Groups.FirstOrDefault(p => p.DisplayName == chooseSenderGroup.DisplayName);
                                    if (selectedGroup != null)
                                    {
                                        selectedGroup.Check = chooseSenderGroup.Check;
                                    }
                                    foreach (var chooseSenderItem in chooseSenderGroup.Items)
                                    {
                                        // The row refers to the group's SenderContext, so the
                                        // entry with the same name in Senders is updated
                                        // separately below.
                                        chooseSenderItem.Sender.IsSelected = chooseSenderItem.Value;
                                        SenderContext selectedSend = Senders.FirstOrDefault(p => p.Name == chooseSenderItem.Sender.Name);
                                        if (selectedSend != null)
                                        {
                                            selectedSend.IsSelected = chooseSenderItem.Value;
                                        }
                                        // Each row's choice is written to the sender settings
                                        // before they are sent or saved after the loop.
                                        Preference.Senders.Add(new ConfigSenderItem { DisplayName = chooseSenderItem.DisplayName, Value = chooseSenderItem.Value });
                                    }
                                }

                                if (MainViewModel.Instance.ServiceMode)
                                {
                                    _pipeClient.SendSettings(Preference);
                                }
                                else
                                {
                                    LogPreference.SaveSettings();
                                }
                            }
                            // Runs after any accepted dialog, so the list reflects the new
                            // selection at once.
                            UpdateLogs();
                        }
            }

        /// <summary>
        /// The whole body runs on the UI thread. A sender seen for the first time is created
        /// selected, counted, placed into a group and saved. The entry always goes into the
        /// sender's container, and into LogItems only when the sender was selected, the level
        /// reaches SelectedLevel and display is not paused.
        /// </summary>
        public void AddLog(string sender, DateTime timeStamp, string message, Level level, string thread)
        {
            MainViewModel.DoInMainThread(() =>
            {
                bool senderChecked;
                lock (Senders)
                {
                    SenderContext sc = Senders.FirstOrDefault(c => c.Name == sender);
                    if (sc == null)
                    {
                        sc = new SenderContext(this, sender, MainViewModel.Levels);
                        Senders.Add(sc);
                        senderChecked = true;
                        SelectedItemsCount++;
                        AddSenderToGroups(sc, true);
                    }
                    else
                        senderChecked = sc.IsSelected;
                    var log = new LogEntryVm(sender, timeStamp, message, level.DisplayName, thread);
                    sc.LogContainer.AddLog(log, level);
                    // log4net levels compare by their numeric value. For example, with Info
                    // selected, Warn passes and Debug does not.
                    if (senderChecked && level >= SelectedLevel && Work)
                    {
                        lock (LogItems)
                        {
                            //Удаляем лишнее
                            for (int i = LogItems.Count - MaxMessages; i > 0; i--)
                            {
                                // Removes Count minus MaxMessages entries from the bottom before
                                // the new entry goes on top. For example, 1003 entries lose 3.
                                LogItems.RemoveAt(LogItems.Count - 1);
                            }
                            LogItems.Insert(0, log);
                        }
                    }
                }
            });
        }

        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Releases the pipe client, which exists only in service mode. MainViewModel.Dispose calls
        /// this for each component.
        /// </summary>
        public void Dispose()
        {
            if (_pipeClient != null)
            {
                _pipeClient.Dispose();
            }
        }
    }

    /// <summary>
    /// A plain holder for one group. Items receives the SenderContext objects that
    /// AddSenderToGroups assigns, and Check is the selection given to senders matched by KeyWord.
    /// </summary>
    public class GroupsViewModel
    {
        public GroupsViewModel(string name, string keyWord, bool check)
        {
            DisplayName = name;
            KeyWord = keyWord;
            Check = check;
            Items = new List<SenderContext>();
        }

        public string DisplayName { get; set; }

        public string KeyWord { get; set; }

        public List<SenderContext> Items { get; set; }

        public bool Check { get; set; }
    }

}
