/*
 * Base window that sets up the QuaneDex behaviors when it is built and lets the user drag the
 * window with the left mouse button.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using QuaneDex;

namespace BrivoVex.Views.Windows;

public class CommonAppWindow : Window
{
    public CommonAppWindow()
    {
        // Для инициализации Behaviors из библиотеки QuaneDex, нужно вызывать конструктор.
        new InitUILib();

        new DefaultTriggerAttribute(typeof(Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A left press that no child handles starts a drag of the window, after the base handling
        // has run.
        DragMove();
    }
}
