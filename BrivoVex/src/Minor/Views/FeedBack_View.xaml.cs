/*
 * Code-behind for the feedback window, which takes its view model and reacts to two of its events.
 * A close request closes the window, and an error message shows an error notification with the
 * given title and text. The error handler stays attached until the window closes.
 */
using BrivoVex.Minor.ViewModels;
using BrivoVex.Views.Windows;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System.Windows;

namespace BrivoVex.Minor.Views;

public sealed partial class FeedBack_View : CommonAppWindow
{
    private readonly FeedBack_ViewModel _viewModel;

    public FeedBack_View(FeedBack_ViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        _viewModel = viewModel;
        _viewModel.CloseRequest += (s, e) => Close();
        _viewModel.OnErrorMessage += ShowErrorMessage;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The error handler is detached here, so errors raised after closing no longer show
        // notifications.
        _viewModel.OnErrorMessage -= ShowErrorMessage;
        base.OnClosed(e);
    }

    private void ShowErrorMessage(string title, string message)
    {
        NotificationManager.Show(title, message, 
            NotificationType.Error);
    }
}
