using BrivoVex.Minor.ViewModels;
using BrivoVex.Views.Windows;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;

namespace BrivoVex.Minor.Views
{
    /// <summary>
    /// Логика взаимодействия для FeedBack_View.xaml
    /// </summary>
    public sealed partial class FeedBack_View : CommonAppWindow
    {
        private readonly FeedBack_ViewModel _viewModel;
        public FeedBack_View(FeedBack_ViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            _viewModel = viewModel;
            // The view model requests closing and error display through events, and this window
            // handles both.
            _viewModel.CloseRequest += (s, e) => Close();
            _viewModel.OnErrorMessage += ShowErrorMessage;
        }
        /// <summary>
        /// Detaches the error handler so the view model stops calling into this window after it
        /// closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _viewModel.OnErrorMessage -= ShowErrorMessage;
            base.OnClosed(e);
        }
        private void ShowErrorMessage(string title, string message)
        {
            NotificationManager.Show(title, message, NotificationType.Error);
        }
    }
}
