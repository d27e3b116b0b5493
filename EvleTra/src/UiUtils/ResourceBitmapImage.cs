using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvleTra.UiUtils;

/// <summary>
/// Loads an embedded resource of the given assembly as a WPF image; a missing resource throws.
/// </summary>
public sealed class ResourceBitmapImage
{
    public ResourceBitmapImage(Assembly assembly, string resourceName)
    {
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
                              ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' was not found.");

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        Image = image;
    }

    public ImageSource Image { get; }
}
