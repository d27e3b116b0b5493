/*
 * Read access to mark type records, either all or by id.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface IMarkTypeDAL
    {
        internal IEnumerable<MarkTypeDTO> GetAll();
        internal MarkTypeDTO GetById(int id);
    }
}
