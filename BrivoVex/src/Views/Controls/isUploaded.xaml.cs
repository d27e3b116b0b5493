/*
 * Code-behind for a WPF user control; construction just loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoVex.Views.Controls
{
    public partial class IsUploadedControl : UserControl
    {
        public IsUploadedControl()
        {
            InitializeComponent();
        }
    }
}
