/*
 * Command that passes its parameter, cast to T, to the execute and can-execute delegates, with
 * CanExecute re-queried through CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Command
{
    /// <summary>
    /// コマンドパラメータを受け取るコマンド
    /// </summary>
    public class GenericRelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, so re-evaluation follows WPF's own
        /// requery after input or focus changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public GenericRelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// A null canExecute means the command is always executable. The parameter must be a T, and
        /// a null parameter fails when T is a value type.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);

        public void Execute(object parameter) => _execute((T)parameter);
    }
}
