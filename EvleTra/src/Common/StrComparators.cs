/*
 * String extensions testing containment and equality, defaulting to invariant-culture
 * case-insensitive comparison.
 */
using System;

namespace EvleTra.Common
{
    public static class StrComparators
    {
        /// <summary>
        /// A null source yields false: null compared with 0 is false.
        /// </summary>
        public static bool ContainsIgnoreCase(this string source, string toCheck, StringComparison comp = StringComparison.InvariantCultureIgnoreCase) => source?.IndexOf(toCheck, comp) >= 0;
        public static bool EqualsIgnoreCase(this string source, string toCheck, StringComparison comp = StringComparison.InvariantCultureIgnoreCase) => source.Equals(toCheck, comp);
    }
}
