/*
 * Code-behind for a modal dialog: OK and Cancel set DialogResult to true or false and then close
 * the window, so ShowDialog returns that value. Text box edits are pushed to their binding source
 * on every change instead of waiting for the binding's own update trigger.
 */
using MinoVel.Agent.Config;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MinoVel.Agent.Windows
{
    /// <summary>
    /// Interaction logic for ChooseSendersWindow.xaml
    /// </summary>
    public partial class ChooseSendersWindow : Window
    {
        public ChooseSendersWindow()
        {
            InitializeComponent();
        }

        private void OkOnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelOnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TextBox_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            // Expects the sender's Text property to be data-bound; without a binding the
            // expression is null.
            BindingOperations.GetBindingExpressionBase(sender as DependencyObject, TextBox.TextProperty).UpdateSource();
        }
    }
}
