/*
 * Holds a mounting matrix row whose three coating columns are comma-separated id lists; each
 * getter parses its column into integers.
 */
namespace BrivoVex.DTO {
    class MountingMatrixDTO {
        public MountingMatrixDTO() {

        }

        public int FamilyId { get; set; }
        public string EscaCoatingIds { get; set; }
        public string LestaCoatingIds { get; set; }
        public string NestaCoatingIds { get; set; }

        /// <summary>Парсит строку CSV «2,3,4» в List&lt;int&gt;.</summary>
        private static List<int> ParseCsv(string csv) {
            if(string.IsNullOrWhiteSpace(csv)) {
                return [];
            }

            return csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => {
                          int.TryParse(s.Trim(), out int result);
                          return result;
                      })
                      .Where(v => v != 0)
                      .ToList();
        }

        public List<int> GetEscaIds() {
            return ParseCsv(EscaCoatingIds);
        }
        public List<int> GetLestaIds() {
            return ParseCsv(LestaCoatingIds);
        }
        public List<int> GetNestaIds() {
            return ParseCsv(NestaCoatingIds);
        }
    }
}
