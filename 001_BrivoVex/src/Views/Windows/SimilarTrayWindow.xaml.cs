using Autodesk.Revit.DB;
using BrivoVex.Settings;
using System.Windows;
using System.Windows.Controls;

namespace BrivoVex.Views.Windows
{
    public partial class CreateSimilarTrayWindow
        : CommonAppWindow
    {
        /// <summary>
        /// Only loads the XAML; the window declares no content of its own.
        /// </summary>
        public CreateSimilarTrayWindow()
            => InitializeComponent();
    }
}
