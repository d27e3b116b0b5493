/*
 * Base for view models that raise PropertyChanged. Set assigns the new value and notifies with the
 * calling property's name only when the value differs, returning whether it changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using BrivoVex.Commands;

namespace BrivoVex.ViewModels.Base
{
    internal abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;


        protected virtual void OnPropertyChanged( [CallerMemberName] string PropertyName = null )
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( PropertyName ) );
        }

        protected virtual bool Set<T>( ref T field, T value, [CallerMemberName] string PropertyName = null )
        {
            // Static object.Equals, so two nulls count as equal and no event fires.
            if ( Equals( field, value ) ) return false;
            field = value;
            OnPropertyChanged( PropertyName );
            return true;
        }
    }
}
