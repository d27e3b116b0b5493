using BrivoVex.Minor.ViewModels;
using BrivoVex.Views.Windows;
using System.Windows;
using System.Windows.Input;

namespace BrivoVex.Minor.Views
{
    public sealed partial class AddFittings_View : CommonAppWindow
    {
        public AddFittings_View(AddFittings_ViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
        /// <summary>
        /// The base handler runs first so other key handling still applies. Escape then closes the
        /// dialog.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
