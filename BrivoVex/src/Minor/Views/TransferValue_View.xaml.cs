/*
 * Code-behind for the value-transfer window, which binds to its view model and closes itself when
 * the view model raises CloseRequest.
 */
using System.Windows;
using BrivoVex.Minor.ViewModels;
using BrivoVex.Views.Windows;

namespace BrivoVex.Minor.Views;

public sealed partial class TransferValue_View : CommonAppWindow
{
    public TransferValue_View(TransferValue_ViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequest += (s, e) => Close();
    }
}
