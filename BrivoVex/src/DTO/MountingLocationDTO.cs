/*
 * Mounting location record with an id and a name.
 */
namespace BrivoVex.DTO {
    class MountingLocationDTO {
        public MountingLocationDTO() {

        }

        public int Id { get; set; }
        public string Name { get; set; }
    }
}
