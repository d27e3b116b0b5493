/*
 * Vertical direction for offset copies; Up is the zero default.
 */
namespace BrivoVex.Minor.Models
{
    public enum CopyOffsetDirection
    {
        Up = 0,
        Down = 1
    }
}
