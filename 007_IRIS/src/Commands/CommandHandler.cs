namespace IRIS.Commands
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// Wraps a delegate as a command that can always execute.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private readonly Action<object> _action;

        public CommandHandler(Action<object> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _action(parameter);
    }
}
