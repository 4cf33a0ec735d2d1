/*
 * Wraps a pair of delegates as a WPF ICommand tied to a fixed context. Execute and CanExecute pass
 * Context and the command parameter to OnExecute and OnCanExecute. By default these do nothing and
 * always allow execution.
 */
using System;
using System.Windows.Input;

namespace CodeTrack.Common.Base
{
	public class ActionCommand<T> : ICommand
	{
		public T Context { get; private set; }

		public ActionCommand(T context)
		{
			this.Context = context;
		}

		private Action<T, object> _OnExecute = (c, p) => { };
		public Action<T, object> OnExecute
		{
			get { return this._OnExecute; }
			set { this._OnExecute = value; }
		}

		private Func<T, object, bool> _OnCanExecute = (c, p) => { return true; };
		public Func<T, object, bool> OnCanExecute
		{
			get { return this._OnCanExecute; }
			set { this._OnCanExecute = value; }
		}



		public void Execute(object parameter)
		{
			this._OnExecute(this.Context, parameter);
		}

		public bool CanExecute(object parameter)
		{
			return this._OnCanExecute(this.Context, parameter);
		}

		/// <summary>
		/// Handlers are attached to CommandManager.RequerySuggested, so WPF decides when CanExecute
		/// is queried again.
		/// </summary>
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
}
