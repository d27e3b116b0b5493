/*
 * Binding converter turning a bool into a new control: true gives IsUploadedControl, false gives
 * IsNeedUploadedControl. ConvertBack ignores its input and returns true.
 */
using System;
using System.Windows.Data;

using BrivoVex.Views.Controls;

namespace BrivoVex.ViewModels.Converters;

public class UploadStatusConverter : IValueConverter
{
    public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
    {
        return (bool)value ?
            new IsUploadedControl() :
            new IsNeedUploadedControl();
    }

    public object ConvertBack ( object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture )
    {
        return true;
    }
}
