using System;
using System.Windows.Input;

namespace CodeTrack.Commands
{
    /// <summary>
    /// Base of the program's commands: an ICommand working on a context (a view model, a control, ...).
    /// Derived commands override OnCanExecute and OnExecute.
    /// </summary>
    public abstract class BaseCommand<T> : ICommand
    {
        protected BaseCommand(T context)
        {
            this.Context = context;
        }

        public T Context { get; private set; }

        protected virtual bool OnCanExecute(object parameter)
        {
            return true;
        }

        protected virtual void OnExecute(object parameter)
        {
        }

        public bool CanExecute(object parameter)
        {
            return OnCanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            OnExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }
    }

    /// <summary>
    /// A command without a typed context.
    /// </summary>
    public abstract class CommandBase : BaseCommand<object>
    {
        protected CommandBase(object context)
            : base(context)
        {
        }
    }
}
