/*
 * Data access contract for cable trays: read all, read by width and height, and batch-update one
 * field.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface ICableTrayDAL
    {
        internal IEnumerable<CableTrayDTO> GetAll();
        internal void UpdateFieldBatch(IList<int> ids, string fieldName, IList<object> values);
        internal IEnumerable<CableTrayDTO> GetBySizes(double width, double height);
    }
}
