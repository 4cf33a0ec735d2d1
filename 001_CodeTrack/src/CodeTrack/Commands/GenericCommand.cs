/*
 * Runs an execute delegate and an optional can-execute delegate on one fixed context, passing them
 * the context and the command parameter.
 */
using System;

namespace CodeTrack.Commands
{
    /// <summary>
    /// A command whose work is given as delegates on its context.
    /// </summary>
    public class GenericCommand<T> : BaseCommand<T>
    {
        private readonly Action<T, object> _Execute;
        private readonly Func<T, object, bool> _CanExecute;

        public GenericCommand(T context, Action<T, object> execute, Func<T, object, bool> canExecute = null)
            : base(context)
        {
            _Execute = execute;
            _CanExecute = canExecute;
        }

        protected override bool OnCanExecute(object parameter)
        {
            // With no can-execute delegate, the command is always enabled.
            return _CanExecute == null || _CanExecute(Context, parameter);
        }

        protected override void OnExecute(object parameter)
        {
            // With no execute delegate, Execute does nothing.
            if (_Execute != null)
                _Execute(Context, parameter);
        }
    }
}
