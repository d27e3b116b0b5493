/*
 * Holds a check's outcome: whether it passed, plus a message.
 */
using Autodesk.Revit.DB;


namespace BrivoVex.Infrastructure.Utilities
{
    internal class CheckResult
    {
        internal bool IsCorrect { get; set; }
        internal string Message { get; set; }
    }

}
