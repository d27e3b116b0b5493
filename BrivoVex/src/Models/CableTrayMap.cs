/*
 * Named integer indexes for cable tray fields; the values skip 8 and 10 to 14, so they do not form
 * a dense range.
 */
namespace BrivoVex.Models
{
    internal enum CableTrayMap
    {
        BlockAttrName = 0,
        RevitName = 1,
        ViewName = 2,
        Image = 3,
        NameFull = 4,
        CoatingType = 5,
        Article = 6,
        Supplier = 7,
        Weight = 9,
        Height = 15,
        Width = 16,
        Lenght = 17
    }
}
