/*
 * Read access to construction type records, either all or by id.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface IConstructionTypeDAL
    {
        internal IEnumerable<ConstructionTypeDTO> GetAll();
        internal ConstructionTypeDTO GetById(int id);
    }
}
