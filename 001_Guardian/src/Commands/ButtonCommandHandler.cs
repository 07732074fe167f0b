/*
 * Wraps a delegate as an ICommand: Execute hands its parameter straight to the delegate, and
 * CanExecute keeps the base's true.
 */
using System;

namespace Guardian.Commands
{
    public class ButtonCommandHandler : CommandBase
    {
        private readonly Action<object?> _action;

        public ButtonCommandHandler(Action<object?> action)
        {
            _action = action;
        }

        public override void Execute(object? parameter)
        {
            _action(parameter);
        }
    }
}
