using Autodesk.Revit.DB;

namespace EvleTra.Utils.Services
{
    /// <summary>
    /// Defines methods for searching families within a Revit model by partial or full name and
    /// for checking their existence.
    /// </summary>
    /// <remarks>
    /// <para>All name comparisons are <b>case-insensitive</b>: "Wall", "wall", and "WALL"
    /// all match the same family.</para>
    /// <para>Two levels of name matching are supported:</para>
    /// <list type="bullet">
    ///   <item>
    ///     <description><b>Partial name</b> — the search string needs only be a
    ///     <em>substring</em> of the family's name; case is ignored.
    ///     Example: searching "wall" matches both "Basic Wall" and "WALL-Curtain".</description>
    ///   </item>
    ///   <item>
    ///     <description><b>Full family name</b> — the search string must match the
    ///     complete family name exactly (ignoring case).
    ///     Example: only "Basic Wall" matches the full name "Basic Wall";
    ///     "Basic Wall (1400)" does <b>not</b>.</description>
    ///   </item>
    /// </list>
    /// </remarks>
    public interface IFindFamilyOnModel
    {
        /// <summary>
        /// Finds a family in the model whose <b>full name</b> matches
        /// <paramref name="nameForSearch"/> exactly (case-insensitive).
        /// </summary>
        /// <param name="nameForSearch">Exact family name to search for.
        /// Comparison is case-insensitive.</param>
        /// <returns>The matching <see cref="Family"/>, or <c>null</c> if no family
        /// with that exact name is found.</returns>
        Family? FindFamilyByFullName(string nameForSearch);

        /// <summary>
        /// Finds a family whose name <b>contains</b> <paramref name="nameForSearch"/>
        /// as a substring (case-insensitive).
        /// Returns the <b>first</b> match in document order.
        /// </summary>
        /// <param name="nameForSearch">Substring to look for within family names.
        /// Comparison is case-insensitive.</param>
        /// <returns>The first matching <see cref="Family"/>, or <c>null</c> if none
        /// of the families in the model contain that substring.</returns>
        Family? FindFamilyByPartName(string nameForSearch);

        /// <summary>
        /// Checks whether a family with the given <b>full name</b> exists in the model
        /// (exact, case-insensitive match).
        /// </summary>
        /// <param name="nameForSearch">Exact family name to check.
        /// Comparison is case-insensitive.</param>
        /// <returns><c>true</c> if the family exists; <c>false</c> if it does not.</returns>
        bool IsFamilyOnModelByFullName(string nameForSearch);

        /// <summary>
        /// Checks whether any family in the model contains
        /// <paramref name="nameForSearch"/> in its name (substring match,
        /// case-insensitive).
        /// </summary>
        /// <param name="nameForSearch">Substring to look for within family names.
        /// Comparison is case-insensitive.</param>
        /// <returns><c>true</c> if at least one family contains the substring;
        /// <c>false</c> otherwise.</returns>
        bool IsFamilyOnModelByPartName(string nameForSearch);
    }
}
