/*
 * Contract that maps an object into MapResult through DoMap.
 */
namespace BrivoVex.Infrastructure
{
    internal interface IUserSelectMapper
    {
        internal object MapResult { get; set; }
        internal void DoMap(object obj);
    }
}
