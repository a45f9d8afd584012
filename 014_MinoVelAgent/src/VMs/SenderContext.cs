/*
 * Represents one named log source inside a component. It keeps the source's entries in a container
 * built for the given levels, along with a selection flag whose changes are announced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using log4net.Core;
using MinoVel.Core.Annotations;
using MinoVel.Agent.Logs;

namespace MinoVel.Agent.VMs
{
    public sealed class SenderContext : INotifyPropertyChanged
    {
        private readonly ComponentViewModel _parent;
        private bool _isSelected;
        public LogContainer LogContainer { get; private set; }

        /// <summary>
        /// New senders are selected unless told otherwise, and the level list is handed to the
        /// LogContainer as given.
        /// </summary>
        public SenderContext(ComponentViewModel parent, string name, IEnumerable<Level> values, bool isSelected = true)
        {
            _parent = parent;
            Name = name;
            IsSelected = isSelected;
            LogContainer = new LogContainer(values);
        }

        public string Name { get; private set; }

        /// <summary>
        /// ComponentViewModel reads this flag to decide whether the sender's entries are shown and
        /// counted.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                RaisePropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
