/*
 * Abstract ICommand whose CanExecuteChanged is forwarded to WPF CommandManager.RequerySuggested,
 * so bound controls recheck CanExecute whenever WPF requeries.
 */
using System;
using System.Windows.Input;

namespace BrivoVex.ViewModels.Commands
{
    abstract class Command : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract  bool CanExecute( object parameter );

        public abstract void Execute( object parameter );
    }
}
