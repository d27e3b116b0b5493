/*
 * Plain data holders for catalog records: cable trays with their dimensions and the ids of their
 * construction, perforation, coating, manufacturer and mark, plus construction types, fitting
 * families and coating types. They hold no behaviour, and other code fills and reads them.
 */
namespace BrivoVex.DTO;

public class CableTrayDTO
{
    public int Id { get; set; }
    public string? Article { get; set; }
    public int ConstructionTypeId { get; set; }
    public int PerforationTypeId { get; set; }
    public int CoatingTypeId { get; set; }
    /// <summary>
    /// These three flag-like members are stored as int, not bool, so callers compare numbers rather
    /// than test truth.
    /// </summary>
    public int IsAntiCorrosionCoating { get; set; }
    public int ManufacturerId { get; set; }
    public int MarkId { get; set; }
    public double Weight { get; set; }
    public double Height { get; set; }
    public double Width { get; set; }
    public double Length { get; set; }
    public double Thickness { get; set; }
    public string? Note { get; set; }
    public int IsUseOnBim { get; set; }
    public int IsFavorite { get; set; }
}

internal class ConstructionTypeDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

internal class FittingFamilyDTO
{
    public int Id { get; set; }
    public int? ManufacturerId { get; set; }
    /// <summary>
    /// Both strings start empty, so they are not null unless a caller sets them to null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}

public class CoatingTypeDTO
{
    public int Id { get; set; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }
}
