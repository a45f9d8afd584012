using System;
using System.Windows.Input;

namespace MinoVel.Agent.VMs
{
    /// <summary>
    /// Команда, всегда доступная, которая выполняет переданное действие
    /// </summary>
    public class SimpleCommand : ICommand
    {
        private readonly Action<object> _execute;

        public SimpleCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
