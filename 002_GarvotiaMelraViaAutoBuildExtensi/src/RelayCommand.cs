using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	/// <summary>
	/// A simple command that relies upon two delegates: one to execute the command, and another to determine if the command can be executed.
	/// </summary>
	public class RelayCommand : RelayCommand<Object>
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="RelayCommand" /> class that
		/// can always execute.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		public RelayCommand(Action execute)
			: base(o => execute.Invoke())
		{
			// The base constructor receives a lambda that captures execute, so a null execute
			// would only fail later on Execute; this check fails early instead.
			if (execute == null)
				throw new ArgumentNullException("execute");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RelayCommand" /> class that
		/// can always execute.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <param name="canExecute">The execution status logic.</param>
		public RelayCommand(Action execute, Func<bool> canExecute)
			: base(o => execute.Invoke(), o => canExecute.Invoke())
		{
			// canExecute is not checked; a null one throws on the first CanExecute call.
			if (execute == null)
				throw new ArgumentNullException("execute");
		}
		#endregion

		#region Command Methods

		/// <summary>
		/// Executes the command
		/// </summary>
		public void Execute()
		{
			Execute(null);
		}
		/// <summary>
		/// Determines and returns whether the command can currently be executed
		/// </summary>
		/// <returns>Returns true if the command can be executed, otherwise false</returns>
		[DebuggerStepThrough]
		public bool CanExecute()
		{
			return CanExecute(null);
		}
		#endregion
	}
	/// <summary>
	/// A simple command that relies upon two delegates: one to execute the command, and another to determine if the command can be executed.
	/// </summary>
	public class RelayCommand<T> : ICommand
	{
		#region Fields
		readonly Predicate<T> m_canExecute;
		readonly Action<T> m_execute;
		#endregion // Fields

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="RelayCommand" /> class that
		/// can always execute.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		public RelayCommand(Action<T> execute)
			: this(execute, null)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="RelayCommand" /> class.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <param name="canExecute">The execution status logic.</param>
		public RelayCommand(Action<T> execute, Predicate<T> canExecute)
		{
			if (execute == null)
				throw new ArgumentNullException("execute");

			m_execute = execute;
			m_canExecute = canExecute;
		}
		#endregion // Constructors

		#region Command Methods

		/// <summary>
		/// Determines whether this instance can execute the specified parameter.
		/// </summary>
		/// <param name="parameter">The parameter.</param>
		/// <returns>
		///   <c>true</c> if this instance can execute the specified parameter; otherwise, <c>false</c>.
		/// </returns>
		[DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			T specifiedParameter = ConvertParameter(parameter);
			// With no predicate the command can always execute.
			return m_canExecute == null || m_canExecute(specifiedParameter);
		}
		/// <summary>
		/// Occurs when changes occur that affect whether or not the command should execute.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			// Hooks WPF's global requery event; CommandManager keeps only weak references, so
			// subscribers must keep their handlers alive.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public void RaiseCanExecuteChanged()
		{
			// Requeries every command, not only this one.
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Executes the command
		/// </summary>
		public void Execute(object parameter)
		{
			T specifiedParameter = ConvertParameter(parameter);
			m_execute(specifiedParameter);
		}
		/// <summary>
		/// Null, or a value of another type that cannot be converted, becomes default(T) rather
		/// than throwing.
		/// </summary>
		private T ConvertParameter(object parameter)
		{
			if (parameter == null)
				return default(T);
			if (parameter is T t)
				return t;
			// Strings such as "True" from XAML command parameters are parsed into bool.
			if (typeof(T) == typeof(bool))
			{
				if (bool.TryParse(parameter.ToString(), out var tmp))
					return (T)(object)tmp;
			}

			return default(T);
		}
		#endregion
	}
}
