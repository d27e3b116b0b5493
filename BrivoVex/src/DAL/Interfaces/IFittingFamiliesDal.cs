/*
 * Read access to fitting families and their matrices; the matrix lookup by family id may return
 * null, and compatibility filters by mark id and coating name.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface IFittingFamiliesDAL 
    {
        internal IEnumerable<FittingFamilyDTO> GetAll();
        internal FittingFamilyDTO GetById(int id);
        internal IEnumerable<FittingMatrixDTO> GetAllMatrices();
        internal FittingMatrixDTO? GetMatrixByFamilyId(int familyId);
        internal IEnumerable<FittingFamilyDTO> GetCompatibleFamilies(int markId, string coatingName);
    }
}
