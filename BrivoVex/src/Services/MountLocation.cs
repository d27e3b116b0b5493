/*
 * Mount placement location; values start at 1, so a default zero is no defined member.
 */
namespace BrivoVex.Services
{
    public enum MountLocation
    {
        Ceiling = 1,
        Wall = 2,
        Floor = 3,
        Vertical = 4
    }
}
