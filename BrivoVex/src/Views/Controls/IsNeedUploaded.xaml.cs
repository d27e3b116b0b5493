/*
 * Code-behind for a WPF user control; the constructor loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoVex.Views.Controls
{
    public partial class IsNeedUploadedControl : UserControl
    {
        public IsNeedUploadedControl()
        {
            InitializeComponent();
        }
    }
}
