/*
 * Base ICommand whose CanExecute returns true unless overridden; subclasses supply Execute and
 * call OnCanExecuteChanged so bound controls query CanExecute again.
 */
using System;
using System.Windows.Input;

namespace Guardian.Commands
{
    public abstract class CommandBase : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public virtual bool CanExecute(object? parameter)
        {
            return true;
        }

        public abstract void Execute(object? parameter);

        protected void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
