/*
 * Perforation type record with an id and a name.
 */
namespace BrivoVex.DTO {
    class PerforationTypeDTO {
        public PerforationTypeDTO() {

        }

        public int Id { get; set; }
        public string Name { get; set; }
    }
}
