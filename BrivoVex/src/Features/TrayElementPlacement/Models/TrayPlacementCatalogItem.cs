/*
 * One catalog entry in the placement dialog. It holds descriptive names, kind, placement mode,
 * mount location, fitting flags and an image, and whether its family is loaded in the project. It
 * is an ObservableObject, so bindings update when IsLoadedToProject changes. MatchesSearch lets
 * the dialog filter entries by typed text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrivoVex.Services;
using System.Windows.Media;

namespace BrivoVex.Features.TrayElementPlacement.Models;

internal partial class TrayPlacementCatalogItem : ObservableObject
{
    /// <summary>
    /// The CommunityToolkit generator builds the IsLoadedToProject property from this field. The
    /// extra attribute also raises a change for IsAvailableInProject, which is computed and would
    /// not notify by itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailableInProject))]
    private bool _isLoadedToProject;

    public string Name => DisplayName;
    public string SeriesKey { get; set; } = string.Empty;
    public string SeriesName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string FamilySearchName { get; set; } = string.Empty;
    public string FamilyFileName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string CatalogKey { get; set; } = string.Empty;
    public TrayPlacementKind Kind { get; set; }
    public TrayPlacementMode PlacementMode { get; set; }
    public MountLocation? MountLocation { get; set; }
    public bool IsUnionLike { get; set; }
    public bool UsesPlanRotation { get; set; }
    public FittingDirectionMode FittingDirectionMode { get; set; }
    public ImageSource Image { get; set; }
    public bool IsAvailableInProject => IsLoadedToProject;

    /// <summary>
    /// Blank or whitespace text matches every item. Otherwise the trimmed text is searched as a
    /// case-insensitive substring, using the current culture, in four fields, so "  tee " finds a
    /// DisplayName containing "Tee".
    /// </summary>
    public bool MatchesSearch(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        var trimmed = searchText.Trim();
        return Contains(DisplayName, trimmed)
               || Contains(FamilySearchName, trimmed)
               || Contains(SeriesName, trimmed)
               || Contains(GroupName, trimmed);
    }

    private static bool Contains(string source, string searchText)
    {
        // Empty or whitespace fields never match, and null fields never reach IndexOf.
        return !string.IsNullOrWhiteSpace(source)
               && source.IndexOf(searchText, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
}
