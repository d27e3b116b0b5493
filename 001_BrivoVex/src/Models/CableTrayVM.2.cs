using BrivoVex.DTO;

namespace BrivoVex.Models
{
    /// <summary>
    /// Tray with list flags for favourite and uploaded types. It adds no behaviour.
    /// </summary>
    internal class CableTrayVM : CableTray
    {
        public CableTrayVM() : base() { }
        public CableTrayVM(CableTrayDTO dto) : base(dto) { }
        public bool IsFavoriteType { get; set; }
        public bool IsUploadedType { get; set; }
    }
}
