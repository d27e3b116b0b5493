/*
 * Holds one fitting_matrix row, whose three type columns are comma-separated strings; each getter
 * parses its column afresh into a trimmed list of names, which FittingFamiliesDAL matches against
 * a coating.
 */
using System.Collections.Generic;

namespace BrivoVex.DTO {
    class FittingMatrixDTO {
        public FittingMatrixDTO() {

        }

        public int FamilyId { get; set; }
        public string EscaTypes { get; set; }
        public string LestaTypes { get; set; }
        public string NestaTypes { get; set; }

        /// <summary>CSV "1,2,3" → [ "1","2","3" ]</summary>
        private static List<string> ParseCsv(string csv) {
            if(string.IsNullOrWhiteSpace(csv)) {
                return new List<string>();
            }
            return csv.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                      .Select(item => item.Trim())
                      .Where(item => !string.IsNullOrWhiteSpace(item))
                      .ToList();
        }

        public List<string> GetEscaTypes() {
            return ParseCsv(EscaTypes);
        }
        public List<string> GetLestaTypes() {
            return ParseCsv(LestaTypes);
        }
        public List<string> GetNestaTypes() {
            return ParseCsv(NestaTypes);
        }
    }
}
