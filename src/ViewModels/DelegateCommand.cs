/*
 * Wraps an Action and an optional Func<bool> as a WPF ICommand; a null CanExecuteFunc makes the
 * command always executable.
 */
using System;
using System.Windows.Input;

namespace DalvaTor.ViewModels
{
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public void Execute(object parameter)
        {
            // The parameter is ignored, and CommandAction must be set before Execute runs.
            CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers attach to CommandManager.RequerySuggested, so WPF re-checks CanExecute on
            // its own requery passes, such as after input or focus changes.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
