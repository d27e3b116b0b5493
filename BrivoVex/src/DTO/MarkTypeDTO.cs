/*
 * Row of the marks table, mapped by MarkTypeDAL.
 */
namespace BrivoVex.DTO {
    class MarkTypeDTO {
        public MarkTypeDTO() { }

        public int Id { get; set; }
        public string Name { get; set; }
    }
}
