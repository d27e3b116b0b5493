/*
 * Read access to perforation type records, either all or by id.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface IPerforationTypeDAL
    {
        internal IEnumerable<PerforationTypeDTO> GetAll();
        internal PerforationTypeDTO GetById(int id);
    }
}
