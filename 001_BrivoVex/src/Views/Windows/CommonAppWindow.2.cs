using System.Windows;
using System.Windows.Input;
using QuaneDex;
using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Core;

namespace BrivoVex.Views.Windows;

public class CommonAppWindow : Window
{
    public CommonAppWindow()
    {
        new InitUILib();
        new DefaultTriggerAttribute(typeof(Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);
        
    }
    
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Left-clicks anywhere that no child control handles start dragging, since every window
        // here is borderless-draggable.
        DragMove();
    }
}
