/*
 * Backs a dialog holding a route name and two commands that each close the Window passed as their
 * parameter; the work command leaves IsDoCoreCommand true and the exit command leaves it false,
 * recording which one ended the dialog.
 */
using BrivoVex.ViewModels.Base;
using BrivoVex.ViewModels.Commands;
using System.Windows;
using System.Windows.Input;

namespace BrivoVex.ViewModels
{
    internal class CreateSimularTrayVM : ViewModel
    {
        private bool _isDoCoreCommand;
        /// <summary>
        /// Starts false, so a window closed without either command reads as not confirmed.
        /// </summary>
        public bool IsDoCoreCommand { get => _isDoCoreCommand; set => Set(ref _isDoCoreCommand, value); }
        private string _routeName;
        public string RouteName { get => _routeName; set => Set(ref _routeName, value); }
        public ICommand DoWorkCommand { get; set; }
        public ICommand DoExitCommand { get; set; }

        public CreateSimularTrayVM()
        {
            RouteName = string.Empty;
            IsDoCoreCommand = false;
            DoWorkCommand = new RelayCommand(OnDoWorkExecuted, CanDoWorkExecute);
            DoExitCommand = new RelayCommand(OnDoExitExecuted, CanDoExitExecute);
        }

        #region DoWorkCommand

        /// <summary>
        /// The parameter must be the Window itself or the cast throws; the flag changes only after
        /// Close returns, so handlers running during closing still see the old value.
        /// </summary>
        private void OnDoWorkExecuted(object obj)
        {
            ((Window)obj).Close();
            IsDoCoreCommand = true;
        }

        private bool CanDoWorkExecute(object arg) => true;

        #endregion DoWorkCommand

        #region DoExitCommand

        private void OnDoExitExecuted(object obj)
        {
            ((Window)obj).Close();
            IsDoCoreCommand = false;
        }

        private bool CanDoExitExecute(object arg) => true;

        #endregion DoExitCommand
    }
}
