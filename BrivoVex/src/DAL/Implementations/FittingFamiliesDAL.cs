/*
 * Reads fitting families and their compatibility matrix, and picks the families allowed for a mark
 * and coating. GetCompatibleFamilies loads both tables, chooses one CSV column of each matrix row
 * by mark id, and keeps a family when any listed type name matches the coating under
 * IsTypeCompatible's rules.
 */
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;
using System.Data.SQLite;
using Dapper;

namespace BrivoVex.DAL.Implementations {
    class FittingFamiliesDAL : IFittingFamiliesDAL {
        private const string FAMILIES = "fitting_families";
        private const string MATRIX = "fitting_matrix";
        /// <summary>
        /// A type name equal to this, ignoring case, matches every coating.
        /// </summary>
        private const string NonSpecifiableTypeName = "Неспецифицируемый";

        /// <summary>Все записи fitting_families.</summary>
        public IEnumerable<FittingFamilyDTO> GetAll() {
            using var connection = DBConnections.CreateConnection();
            var sql = $"SELECT * FROM {FAMILIES}";
            return connection.Query<FittingFamilyDTO>(sql);
        }

        /// <summary>Запись fitting_families по id или null.</summary>
        public FittingFamilyDTO GetById(int id) {
            using var connection = DBConnections.CreateConnection();
            var sql = $"SELECT * FROM {FAMILIES} WHERE id=@id";
            return connection.QuerySingleOrDefault<FittingFamilyDTO>(sql, new { id });
        }

        /// <summary>Все строки матрицы совместимости.</summary>
        public IEnumerable<FittingMatrixDTO> GetAllMatrices() {
            using var connection = DBConnections.CreateConnection();
            var sql = $"SELECT * FROM {MATRIX}";
            return connection.Query<FittingMatrixDTO>(sql);
        }

        /// <summary>Строка матрицы по family_id или null.</summary>
        public FittingMatrixDTO GetMatrixByFamilyId(int familyId) {
            using var connection = DBConnections.CreateConnection();
            var sql = $"SELECT * FROM {MATRIX} WHERE family_id=@familyId";
            return connection.QuerySingleOrDefault<FittingMatrixDTO>(sql, new { familyId });
        }

        public IEnumerable<FittingFamilyDTO> GetCompatibleFamilies(int markId, string coatingName) {
            using var connection = DBConnections.CreateConnection();

            // Both tables are loaded whole and filtered in memory; matrix rows link to families by
            // FamilyId.
            var matrixList = connection.Query<FittingMatrixDTO>($"SELECT * FROM {MATRIX}").ToList();
            var allFamilies = connection.Query<FittingFamilyDTO>($"SELECT * FROM {FAMILIES}").ToList();

            // A null, empty or blank coating yields an empty result, so no family counts as
            // compatible even when its type list contains NonSpecifiableTypeName.
            string normalizedCoating = (coatingName ?? string.Empty).Trim();
            if(string.IsNullOrWhiteSpace(normalizedCoating)) {
                return Enumerable.Empty<FittingFamilyDTO>();
            }

            // Mark ids 1 and 2 select the Esca and Lesta lists; 3 and 4 both use the Nesta list;
            // any other id matches nothing. For markId 2 and coating "Zn", a row whose LestaTypes
            // is "a_zn, b" contributes its FamilyId.
            IEnumerable<int> matchedFamilyIds = markId switch {
                1 => matrixList
                        .Where(m => HasCompatibleType(m.GetEscaTypes(), normalizedCoating))
                        .Select(m => m.FamilyId),
                2 => matrixList
                        .Where(m => HasCompatibleType(m.GetLestaTypes(), normalizedCoating))
                        .Select(m => m.FamilyId),
                3 => matrixList
                        .Where(m => HasCompatibleType(m.GetNestaTypes(), normalizedCoating))
                        .Select(m => m.FamilyId),
                4 => matrixList
                        .Where(m => HasCompatibleType(m.GetNestaTypes(), normalizedCoating))
                        .Select(m => m.FamilyId),
                _ => Enumerable.Empty<int>()
            };

            // Keeps families in table order; a family id listed by several matrix rows still
            // appears once.
            return allFamilies
                .Where(f => matchedFamilyIds.Contains(f.Id))
                .ToList();
        }

        /// <summary>
        /// True if at least one listed type is compatible; an empty list gives false.
        /// </summary>
        private static bool HasCompatibleType(IEnumerable<string> typeNames, string coatingName) {
            return typeNames.Any(typeName => IsTypeCompatible(typeName, coatingName));
        }

        /// <summary>
        /// Both inputs are trimmed and compared with the current culture, ignoring case. Matches
        /// when the type is NonSpecifiableTypeName, equals the coating, or ends with an underscore
        /// plus the coating: " ab_GZ " with "gz" matches, "abgz" does not.
        /// </summary>
        private static bool IsTypeCompatible(string typeName, string coatingName) {
            if(string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(coatingName)) {
                return false;
            }

            string normalizedType = typeName.Trim();
            string normalizedCoating = coatingName.Trim();

            if(string.Equals(normalizedType, NonSpecifiableTypeName, StringComparison.CurrentCultureIgnoreCase)) {
                return true;
            }

            if(string.Equals(normalizedType, normalizedCoating, StringComparison.CurrentCultureIgnoreCase)) {
                return true;
            }

            return normalizedType.EndsWith("_" + normalizedCoating, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
