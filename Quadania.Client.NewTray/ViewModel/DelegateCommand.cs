/*
 * Wraps delegates as WPF ICommand objects so view models can expose actions to bindings. Execute
 * always re-checks CanExecute and does nothing when it is false. The generic form casts the
 * binding parameter to T and announces changes only when RaiseCanExecuteChanged is called. The
 * parameterless form ignores its parameter and relies on the CommandManager requery.
 */
using System;
using System.Windows.Input;

namespace Quadania.Client.NewTray.ViewModel
{
    internal class DelegateCommand<T> : ICommand
    {
        readonly Func<T, bool> _canExecute;
        readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
            : this(execute, _ => true) { }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // A null predicate is allowed, and CanExecute then treats the command as always
            // enabled.
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter) => (_canExecute?.Invoke((T) parameter) ?? true);
        
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute((T) parameter);
        }

        /// <summary>
        /// Call this after state behind the predicate changes, because nothing else raises this
        /// event.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// Command without a parameter. WPF re-queries CanExecute whenever input may have changed it,
    /// so a predicate over view-model flags disables bound buttons without further calls.
    /// </summary>
    internal class DelegateCommand : ICommand
    {
        readonly Func<bool> _canExecute;
        readonly Action _execute;

        public DelegateCommand(Action execute)
            : this(execute, null) { }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute();
        }
    }
}
