/*
 * Read access to coating type records, either all or by id.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface ICoatingTypeDAL
    {
        internal IEnumerable<CoatingTypeDTO> GetAll();
        internal CoatingTypeDTO GetById(int id);
    }
}
