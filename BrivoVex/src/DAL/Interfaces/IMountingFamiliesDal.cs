/*
 * Read access to mounting families, their locations and matrices; the matrix lookup may return
 * null, and compatibility takes a coating id, unlike the fitting contract's coating name.
 */
using BrivoVex.DTO;

namespace BrivoVex.DAL.Interfaces
{
    internal interface IMountingFamiliesDAL
    {
        internal IEnumerable<MountingFamilyDTO> GetAll();
        internal MountingFamilyDTO GetById(int id);
        internal IEnumerable<MountingFamilyDTO> GetByLocationId(int locationId);
        internal IEnumerable<MountingLocationDTO> GetAllLocations();
        internal MountingMatrixDTO? GetMatrixByFamilyId(int familyId);
        internal IEnumerable<MountingFamilyDTO> GetCompatibleFamilies(int markId, int coatingId);

    }
}
