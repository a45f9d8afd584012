/*
 * Code-behind for the main window, which binds to the shared MainViewModel singleton. The
 * constructor sets the model's service mode before InitializeComponent. In client mode it replaces
 * the component list with a single entry for the manager named on the command line. When the
 * content first renders, the model is told the window is shown. The Closing handler asks for
 * confirmation and can cancel the close, and DisposeResources disposes the shared model.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MinoVel.Agent.Config;
using MinoVel.Agent.Suppliers;
using MinoVel.Agent.VMs;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace MinoVel.Agent.Windows
{
    public partial class MainWindow
    {
        [Obsolete("Только для дизайнера")]
        internal MainWindow() : this(false, null, null) { }

        public MainWindow(bool clientMode, string managerId, string managerName)
        {
            DataContext = MainViewModel.Instance;
            MainViewModel.Instance.ServiceMode = clientMode;

            InitializeComponent();
            // ContentRendered is used here instead of Activated, so OnWindowShown runs after the
            // first render rather than on every activation.
            ContentRendered += MainWindow_Activated;

            if (clientMode)
            {
                Guid guid;
                // If managerId does not parse, TryParse leaves guid as Guid.Empty, and the
                // component is created with that value.
                Guid.TryParse(managerId, out guid);
                MainViewModel.Instance.Components = new ObservableCollection<ComponentViewModel>
                {
                    new ComponentViewModel(guid)
                    {
                        Name = managerName
                    }
                };
            }
        }

        private void MainWindow_Activated(object sender, EventArgs e)
        {
            var m = DataContext as MainViewModel;
            if (m != null) m.OnWindowShown();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Answering No sets Cancel and keeps the window open; Yes lets the close go ahead.
            if (MessageBox.Show("После закрытия окна, сервер MinoVel остановится...", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        private void LogScrollValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void LogsRowChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

        }

        private void DisposeResources(object sender, EventArgs e)
        {
            // Disposes the singleton shared by every user of MainViewModel.Instance.
            MainViewModel.Instance.Dispose();
        }
    }
}
