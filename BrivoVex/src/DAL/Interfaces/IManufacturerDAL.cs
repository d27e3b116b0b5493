/*
 * Read access to manufacturer records, either all or by id.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface IManufacturerDAL
    {
        internal IEnumerable<ManufacturerDTO> GetAll();
        internal ManufacturerDTO GetById(int id);
    }
}
