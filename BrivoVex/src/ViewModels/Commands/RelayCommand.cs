/*
 * Command that delegates to supplied actions. A null Execute throws ArgumentNullException at
 * construction, and a missing CanExecute leaves the command always enabled.
 */
using System;

namespace BrivoVex.ViewModels.Commands
{
    class RelayCommand : Command
    {
        private readonly Action<object> _Execute;
        private readonly Func<object, bool> _CanExecute;

        public RelayCommand ( Action<object> Execute, Func<object, bool> CanExecute = null )
        {
            _Execute = Execute ?? throw new ArgumentNullException( nameof( Execute ) );
            _CanExecute = CanExecute;
        }

        public override bool CanExecute( object parameter ) => _CanExecute?.Invoke( parameter ) ?? true;

        public override void Execute( object parameter ) => _Execute( parameter );
    }
}
