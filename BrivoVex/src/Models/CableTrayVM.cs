/*
 * Tray model with two extra flags, marking whether a type is a favorite and whether it is
 * uploaded.
 */
namespace BrivoVex.Models;

internal class CableTrayVM : CableTray
{
    public bool IsFavoriteType { get; set; }
    public bool IsUploadedType { get; set; }
        
    public CableTrayVM() { }
    public CableTrayVM(DTO.CableTrayDTO dto) : base(dto) { }
}
