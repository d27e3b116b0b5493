/*
 * Model element identified by UniqueId and Name, with a level id and a GUID string that ToString
 * returns. IsAvailableInProject notifies bindings through ObservableObject, and Image loads a PNG
 * from the Resources/img folder of the assembly containing UnifiedMountVM.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;

using BrivoVex.ViewModels;

namespace BrivoVex.Models;

/// <summary>
/// Объект с определенным именем и айди в проекте
/// </summary>
public class BimDefinedElement : ObservableObject, IEquatable<BimDefinedElement>
{
    private bool _isAvailableInProject;

    public string Name { get; set; } = string.Empty;

    public string UniqueId { get; set; } = string.Empty;

    public string LevelUniqueId { get; set; } = string.Empty;

    public string GUID { get; set; } = string.Empty;

    public BimDefinedElement() { }

    public bool IsAvailableInProject
    {
        get => _isAvailableInProject;
        set => SetProperty( ref _isAvailableInProject, value );
    }

    public BimDefinedElement(string uniqueId, string name, string levelUniqueId)
    {
        UniqueId = uniqueId;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        LevelUniqueId = levelUniqueId;
        // Each call makes a new GUID, so two elements equal by Equals still print differently; the
        // parameterless constructor leaves GUID empty.
        GUID = Guid.NewGuid().ToString();
    }
    public bool Equals ( BimDefinedElement other )
    {
        // Compares only UniqueId and Name, ignoring LevelUniqueId, GUID and availability.
        return this.UniqueId == other.UniqueId && this.Name == other.Name;
    }
    public override string ToString()
    {
        return GUID;
    }

    public ImageSource Image
    {
        get
        {
            var AssemblyName = typeof( UnifiedMountVM ).Assembly.GetName().Name;

            string name = Name ?? "noImage";

            try
            {
                // A name of Cap gives /{assembly};component/Resources/img/Cap.png, and a null name
                // uses noImage. If creating the image throws, noImage.png is tried, then null is
                // returned.
                return new BitmapImage( new Uri( $"/{AssemblyName};component/{"Resources/img"}/{name}.png", UriKind.Relative ) );
            }
            catch
            {
                try
                {
                    return new BitmapImage( new Uri( $"/{AssemblyName};component/{"Resources/img"}/noImage.png", UriKind.Relative ) );
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
