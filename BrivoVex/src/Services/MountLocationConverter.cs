/*
 * Turns a MountLocation into a Russian display label for WPF bindings; other enum values fall back
 * to ToString, and anything that is not a MountLocation, null included, becomes an empty string.
 * ConvertBack throws, so bindings must be one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrivoVex.Services;

[ValueConversion(sourceType: typeof(MountLocation), targetType: typeof(string))]
public class MountLocationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is MountLocation location
            ? location switch
            {
                MountLocation.Ceiling => "Потолочное крепление",
                MountLocation.Wall => "Стеновое крепление",
                MountLocation.Floor => "Напольное крепление",
                MountLocation.Vertical => "Вертикальное крепление",
                _ => location.ToString(), 
            }
            : string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
