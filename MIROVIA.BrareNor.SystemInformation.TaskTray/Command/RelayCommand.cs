/*
 * Parameterless command: the parameter is ignored, and CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Command
{
    /// <summary>
    /// 引数なしのコマンド（実行可否は RaiseCanExecuteChanged で再評価させる）
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// This event is not tied to CommandManager, so bound controls re-check CanExecute only
        /// after RaiseCanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no canExecute delegate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
