/*
 * Mounting family row; nullable ids let Dapper map NULL location or manufacturer columns.
 */
namespace BrivoVex.DTO {
    class MountingFamilyDTO {
        public MountingFamilyDTO() {
            
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int? MountingLocationId { get; set; }
        public int? ManufacturerId { get; set; }
    }
}
