/*
 * Capitalizes the first character of a string, rejecting null and empty input with argument
 * exceptions.
 */
using Autodesk.Revit.DB.Mechanical;

using System;

namespace BrivoVex.Infrastructure.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// For example "tray" becomes "Tray"; ToUpper uses the current culture.
        /// </summary>
        public static string FirstCharToUpper(this string input) =>
            input switch
            {
                null => throw new ArgumentNullException(nameof(input)),
                "" => throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input)),
                _ => input[0].ToString().ToUpper() + input.Substring(1)
            };
    }
}
