/*
 * Finds Revit Family elements in one document by name, loads a family file when no match exists,
 * and builds case-insensitive sets of loaded family names. Every name is compared in two forms:
 * trimmed, and normalized by NormalizeFamilyName, which turns underscores into spaces. Requested
 * names and family names both get the two forms, so either spelling matches the other.
 */
using Autodesk.Revit.DB;
using EvleTra.Utils.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services
{
    internal sealed class ProjectFamilyService
    {
        private readonly Document _document;
        private readonly FindOnModelService _finder;
        private readonly UtilFilesUploadService _uploader;

        public ProjectFamilyService(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _finder = new FindOnModelService(document);
            _uploader = new UtilFilesUploadService(document);
        }

        public Family FindExisting(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName))
                return null;

            // Three lookups run in order and the first non-null wins: full name, then part name
            // with the raw input, then part name with the normalized input. For example,
            // "Cable_Bracket" is tried as "Cable Bracket" only on the last step.
            string normalized = NormalizeFamilyName(familyName);
            return _finder.FindFamilyByFullName(familyName)
                ?? _finder.FindFamilyByPartName(familyName)
                ?? _finder.FindFamilyByPartName(normalized);
        }

        /// <summary>
        /// Searches first, uploads familyFileName only on a miss, then searches again with the same
        /// search name. It throws if the family is still absent, so callers get a Family or an
        /// exception, never null.
        /// </summary>
        public Family EnsureLoaded(string familySearchName, string familyFileName)
        {
            Family family = FindExisting(familySearchName);
            if (family != null)
                return family;

            _uploader.UploadFamilyFromRFA(familyFileName);
            family = FindExisting(familySearchName);

            if (family == null)
                throw new InvalidOperationException($"После загрузки семейство '{familySearchName}' не найдено в проекте.");

            return family;
        }

        public HashSet<string> GetLoadedFamilyNameLookup(IEnumerable<string> requestedNames = null)
        {
            HashSet<string> requestedLookup = BuildRequestedLookup(requestedNames);
            // A null request means every loaded family; a non-null request with no non-blank names
            // returns an empty set without scanning the document.
            if (requestedNames != null && (requestedLookup == null || requestedLookup.Count == 0))
                return new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            IEnumerable<string> names = new FilteredElementCollector(_document)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Select(family => family.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name));

            if (requestedLookup != null)
            {
                // Because the lookup holds both forms of each request, a request "A_B" matches a
                // family named "A B", and the reverse also works.
                names = names.Where(name =>
                    requestedLookup.Contains(name.Trim())
                    || requestedLookup.Contains(NormalizeFamilyName(name)));
            }

            HashSet<string> result = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (string name in names)
            {
                // Both forms of each match are added, so callers can test either spelling against
                // the result.
                result.Add(name.Trim());
                result.Add(NormalizeFamilyName(name));
            }

            return result;
        }

        internal static string NormalizeFamilyName(string value)
        {
            // Null becomes empty; underscores are replaced before trimming, so "  Wall_Bracket "
            // becomes "Wall Bracket".
            return (value ?? string.Empty).Replace('_', ' ').Trim();
        }

        private static HashSet<string> BuildRequestedLookup(IEnumerable<string> requestedNames)
        {
            if (requestedNames == null)
                return null;

            HashSet<string> result = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            foreach (string name in requestedNames.Where(name => !string.IsNullOrWhiteSpace(name)))
            {
                result.Add(name.Trim());
                result.Add(NormalizeFamilyName(name));
            }

            return result;
        }
    }
}
