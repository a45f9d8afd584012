/*
 * Backs the sender-selection dialog. Each sender becomes a row holding its checked state, a
 * visibility flag and its display name split into three parts around the current filter match.
 * Rows are grouped by keyword, and each group recounts its checked rows whenever any row raises a
 * change. The model over all groups applies one filter query to every row and hides groups that
 * have no visible rows. When nothing at all is visible, it shows a text and hides a button.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MinoVel.Agent.Windows;
using MinoVel.Core.Annotations;

namespace MinoVel.Agent.VMs
{
    /// <summary>
    /// One row of the dialog. Sender keeps the SenderContext the row was built from, so an accepted
    /// dialog in ComponentViewModel.ChooseSenders can write Value back to it.
    /// </summary>
    public class ChooseSenderItem : INotifyPropertyChanged
    {
        private bool _isVisible = true;
        private bool _value;
        /// <summary>
        /// The filter fills these three with the display name split at the match. For name
        /// "PipeServer" and query "serv" the match index is 4, so BeforeString is "Pipe",
        /// SelectedString is "Serv" and AfterString is "er".
        /// </summary>
        private string _beforeString;
        private string _selectedString;
        private string _afterString;
        
        public string DisplayName { get; set; }

        public string BeforeString
        {
            get { return _beforeString; }
            set
            {
                _beforeString = value;
                RaisePropertyChanged();
            }
        }
        public string SelectedString
        {
            get { return _selectedString; }
            set
            {
                _selectedString = value;
                RaisePropertyChanged();
            }
        }
        public string AfterString
        {
            get { return _afterString; }
            set
            {
                _afterString = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// This is the checked state of the row. The group and model commands set it, and the
        /// owning group listens to its change notification to refresh its caption.
        /// </summary>
        public bool Value
        {
            get { return _value; }
            set
            {
                _value = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The filter sets this to false when the lower-cased display name does not contain the
        /// lower-cased query.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                RaisePropertyChanged();
            }
        }

        public SenderContext Sender { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Holds the sender rows that share one keyword, with commands to check or uncheck all of them
    /// and a "(checked/total)" caption.
    /// </summary>
    public class ChooseSenderGroup : INotifyPropertyChanged
    {
        private List<ChooseSenderItem> _items;
        private string _stringOfNumberActiveSender;
        private bool _check;
        private bool _isVisible = true;
        /// <summary>
        /// Items are sorted by DisplayName into a new list before subscribing, so the caller's list
        /// keeps its order and each sorted row notifies this group.
        /// </summary>
        public ChooseSenderGroup(string groupName, string keyWord, bool check, List<ChooseSenderItem> items)
        {
            DisplayName = groupName;
            KeyWord = keyWord;
            Check = check;
            Content = "Включать новый элемент";
            Items = items.OrderBy(s=>s.DisplayName).ToList();
            foreach (var item in Items)
            {
                // Any property change of a row triggers a recount, not only Value, so filtering
                // also recomputes the caption.
                item.PropertyChanged += item_PropertyChanged;
            }
            SelectAll = new SimpleCommand(s => SelectAllInGroup());
            DeselectAll = new SimpleCommand(s => DeselectAllInGroup());
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshData();
        }
        /// <summary>
        /// These are bound commands; their parameter is ignored.
        /// </summary>
        public ICommand SelectAll { get; private set; }
        public ICommand DeselectAll { get; private set; }
        public string KeyWord { get; set; }
        public string DisplayName { get; set; }
        public string Content { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Sets Value on each row, including rows hidden by the filter. Each assignment raises a
        /// change, so the caption is recomputed once per row.
        /// </summary>
        private void SelectAllInGroup()
        {
            foreach (var item in Items)
            {
                item.Value = true;
            }
        }
        private void DeselectAllInGroup()
        {
            foreach (var item in Items)
            {
                item.Value = false;
            }
        }
        /// <summary>
        /// Counts the rows with Value set and formats the count against the total. For example, 3
        /// checked rows out of 5 give "(3/5)".
        /// </summary>
        private void RefreshData()
        {
            var activeSender = Items.Where(p => p.Value).Count();
            StringOfNumberActiveSender = "" +
                string.Format("({0}/{1})", activeSender, Items.Count);
        }
        /// <summary>
        /// The setter recomputes the caption before announcing the new list, so the caption is
        /// already valid when the constructor finishes.
        /// </summary>
        public List<ChooseSenderItem> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                RefreshData();
                RaisePropertyChanged();
            }
        }

        public string StringOfNumberActiveSender
        {
            get { return _stringOfNumberActiveSender; }
            set
            {
                _stringOfNumberActiveSender = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// After the dialog closes, ComponentViewModel copies this flag back to its groups and
        /// settings. There it becomes the IsSelected value given to senders that the keyword
        /// matches later.
        /// </summary>
        public bool Check
        {
            get { return _check; }
            set
            {
                _check = value;
                RaisePropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Serves as the root data context of the dialog: GroupItems, commands over all groups, the
    /// filter query, and two visibility flags that start as opposites and that the filter always
    /// sets as opposites.
    /// </summary>
    public class ChooseSendersModel : INotifyPropertyChanged
    {
        private bool _isVisibleText;
        private bool _isVisibleButton = true;
        private string _filterQuery;
        public List<ChooseSenderGroup> GroupItems { get; set; }
        public ICommand SelectAllCommand { get; private set; }
        public ICommand DeselectAllCommand { get; private set; }

        public bool IsVisibleText
        {
            get { return _isVisibleText; }
            set
            {
                _isVisibleText = value;
                RaisePropertyChanged();
            }
        }

        public bool IsVisibleButton
        {
            get { return _isVisibleButton; }
            set
            {
                _isVisibleButton = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// A null list becomes an empty one, so the commands and the filter can iterate without
        /// checks.
        /// </summary>
        public ChooseSendersModel(List<ChooseSenderGroup> groups)
        {
            SelectAllCommand = new SimpleCommand(s => SelectAll());
            DeselectAllCommand = new SimpleCommand(s => DeselectAll());
            if (groups == null)
            {
                GroupItems = new List<ChooseSenderGroup>();
            }
            else
                GroupItems = groups;
        }
        /// <summary>
        /// Checks every row of every group, whether or not the filter shows it.
        /// </summary>
        private void SelectAll()
        {
            foreach (var item in GroupItems)
            {
                foreach (var itemSender in item.Items)
                {
                    itemSender.Value = true;
                }                
            }
        }
        private void DeselectAll()
        {
            foreach (var item in GroupItems)
            {
                foreach (var itemSender in item.Items)
                {
                    itemSender.Value = false;
                }
            }
        }

        /// <summary>
        /// Setting the query reruns the filter at once; the setter raises no change notification
        /// for FilterQuery itself.
        /// </summary>
        public string FilterQuery
        {
            get { return _filterQuery; }
            set
            {
                _filterQuery = value;
                Filter(_filterQuery);
            }
        }

        /// <summary>
        /// For each group, the filter first sets row visibility, then computes the highlight split
        /// for matching rows and counts the visible ones. Rows that do not match keep their
        /// previous split but are hidden.
        /// </summary>
        private void Filter(string query)
        {
            foreach (var item in GroupItems)
            {
                item.Items.ForEach(p => p.IsVisible = p.DisplayName.ToLower().Contains(query.ToLower()));
                int k = 0;
                foreach (var itemSender in item.Items)
                {
                    // An empty query matches at index 0. That leaves BeforeString and
                    // SelectedString empty and puts the whole name in AfterString, while every row
                    // stays visible.
                    int index = itemSender.DisplayName.ToLower().IndexOf(query.ToLower());
                    if (index != -1)
                    {
                        itemSender.BeforeString = itemSender.DisplayName.Substring(0, index);
                        itemSender.SelectedString = itemSender.DisplayName.Substring(index, query.Count());
                        // AfterString starts right after the two parts just computed, so it holds
                        // the rest of the name.
                        itemSender.AfterString = itemSender.DisplayName.Substring(itemSender.BeforeString.Count() +
                                                                                  itemSender.SelectedString.Count());
                    }
                    if (itemSender.IsVisible)
                    {
                        k++;
                    }
                }
                // A group is shown only while at least one of its rows is visible.
                item.IsVisible = k != 0 ? true : false;
            }
            // When no group is visible, the text is shown and the button hidden; otherwise it is
            // the reverse.
            if (GroupItems.Count(p => p.IsVisible) == 0)
            {
                IsVisibleText = true;
                IsVisibleButton = false;
            }
            else
            {
                IsVisibleText = false;
                IsVisibleButton = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
