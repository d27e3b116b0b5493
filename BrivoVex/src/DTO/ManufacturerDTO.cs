/*
 * Row of the manufacturers table as read by ManufacturerDAL.
 */
namespace BrivoVex.DTO {
    class ManufacturerDTO {
        public ManufacturerDTO() {

        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Suite { get; set; }
    }
}
