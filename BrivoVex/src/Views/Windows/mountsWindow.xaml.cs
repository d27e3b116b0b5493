/*
 * Mount window shell built on CommonAppWindow, adding Escape as a close shortcut.
 */
using BrivoVex.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivoVex.Views.Windows
{
    public partial class MountsWindow
        : CommonAppWindow
    {
        public MountsWindow()
            => InitializeComponent();
        /// <summary>
        /// Base handling runs first, then Escape closes the window.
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
