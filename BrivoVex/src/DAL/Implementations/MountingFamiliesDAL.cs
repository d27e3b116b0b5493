/*
 * Reads mounting families, mounting locations and rows of the compatibility matrix with Dapper.
 * Each method opens its own connection through DBConnections.CreateConnection and disposes it
 * before returning, so calls share no state and can come in any order. Simple lookups filter in
 * SQL, while GetCompatibleFamilies loads the matrix and family tables in full and joins them in
 * memory, using the mark id to choose which id list of a matrix row to test.
 */
using Dapper;
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.DAL.Implementations
{
    /// <summary>
    /// Реализация IMountingFamiliesDAL.
    /// </summary>
    internal class MountingFamiliesDAL : IMountingFamiliesDAL
    {
        /// <summary>
        /// Table names are spliced into the SQL text; only the WHERE values go through Dapper
        /// parameters.
        /// </summary>
        private const string FAMILIES = "mounting_families";
        private const string LOCATIONS = "mounting_locations";
        private const string MATRIX = "mounting_matrix";

        /// <summary>
        /// Получить все семейства.
        /// </summary>
        public IEnumerable<MountingFamilyDTO> GetAll()
        {
            using (var conn = DBConnections.CreateConnection())
            {
                string query = $"SELECT * FROM {FAMILIES}";
                return conn.Query<MountingFamilyDTO>(query);
            }
        }

        /// <summary>
        /// Получить отдельнео семество.
        /// </summary>
        public MountingFamilyDTO GetById(int id)
        {
            using (var conn = DBConnections.CreateConnection())
            {
                string query = $"SELECT * FROM {FAMILIES} WHERE id=@id";
                // QuerySingleOrDefault yields null when no family has this id and throws if more
                // than one row matches.
                return conn.QuerySingleOrDefault<MountingFamilyDTO>(query, new { id });
            }
        }

        /// <summary>
        /// Получиить семейства по локации монтажа.
        /// </summary>
        public IEnumerable<MountingFamilyDTO> GetByLocationId(int locationId)
        {
            using (var conn = DBConnections.CreateConnection())
            {
                string query = $"SELECT * FROM {FAMILIES} WHERE mounting_location_id=@locationId";
                return conn.Query<MountingFamilyDTO>(query, new { locationId });
            }
        }

        /// <summary>
        /// Получить все места монтажа.
        /// </summary>
        public IEnumerable<MountingLocationDTO> GetAllLocations()
        {
            using (var conn = DBConnections.CreateConnection())
            {
                string query = $"SELECT * FROM {LOCATIONS}";
                return conn.Query<MountingLocationDTO>(query);
            }
        }

        /// <summary>
        /// Получить строку из матрицы совместимости по индентификатору семейства.
        /// </summary>
        public MountingMatrixDTO GetMatrixByFamilyId(int familyId)
        {
            using (var conn = DBConnections.CreateConnection())
            {
                string query = $"SELECT * FROM {MATRIX} WHERE family_id=@familyId";
                // Expects at most one matrix row per family: null when there is none, an exception
                // when there are several.
                return conn.QuerySingleOrDefault<MountingMatrixDTO>(query, new { familyId });
            }
        }

        /// <summary>
        /// Получить совместимые семейства по маркам и типу покрытия.
        /// </summary>
        public IEnumerable<MountingFamilyDTO> GetCompatibleFamilies(int markId, int coatingId)
        {
            IEnumerable<int> matchedFamilyIds;

            using (var conn = DBConnections.CreateConnection())
            {
                // Filtering happens in memory because a row's coating ids are read through its
                // GetEscaIds, GetLestaIds and GetNestaIds methods, not through SQL columns.
                var matrix = conn.Query<MountingMatrixDTO>("SELECT * FROM mounting_matrix").ToList();
                var families = conn.Query<MountingFamilyDTO>("SELECT * FROM mounting_families").ToList();

                // Mark id 1 tests GetEscaIds, 2 tests GetLestaIds and 3 tests GetNestaIds; for
                // example markId 2 with coatingId 5 keeps every row whose GetLestaIds list holds
                // 5. Any other mark id matches nothing, so the result is empty.
                switch (markId)
                {
                    case 1:
                        matchedFamilyIds = matrix
                            .Where(m => m.GetEscaIds().Contains(coatingId))
                            .Select(m => m.FamilyId);
                        break;
                    case 2:
                        matchedFamilyIds = matrix
                            .Where(m => m.GetLestaIds().Contains(coatingId))
                            .Select(m => m.FamilyId);
                        break;
                    case 3:
                        matchedFamilyIds = matrix
                            .Where(m => m.GetNestaIds().Contains(coatingId))
                            .Select(m => m.FamilyId);
                        break;
                    default:
                        matchedFamilyIds = Enumerable.Empty<int>();
                        break;
                }

                // matchedFamilyIds is a deferred query over the matrix list and is re-run for each
                // family; ToList forces the result before the connection is disposed, keeping
                // families in the order they were read.
                return families
                    .Where(f => matchedFamilyIds.Contains(f.Id))
                    .ToList();
            }
        }
    }
}
