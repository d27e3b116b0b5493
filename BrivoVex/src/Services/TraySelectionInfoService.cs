/*
 * Gathers what a set of tray elements has in common: the distinct, trimmed, sorted values of the
 * article, mark and coating parameters, plus the distinct mark/coating pairs read from the same
 * element. TraySelectionInfoService reads each value through ElementParameterHelper against the
 * document it was built with. It returns everything in a TraySelectionInfo, which stores the lists
 * it receives. TrayCompatibilityNormalization separately maps free-text mark and coating
 * descriptions to short codes by substring tests.
 */
using Autodesk.Revit.DB;
using BrivoVex.Infrastructure.Utilities;
using BrivoVex.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services
{
    internal static class TrayCompatibilityNormalization
    {
        /// <summary>
        /// Null or blank input gives an empty string.
        /// </summary>
        public static string NormalizeMarkName(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            // Tests run in this order and the first hit wins, so a value that contains the first
            // substring and also "inox" still returns ESCA.
            if (normalized.IndexOf("лист", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "ESCA";
            if (normalized.IndexOf("лест", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "LESTA";
            if (normalized.IndexOf("провол", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "NESTA";
            if (normalized.IndexOf("inox", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "INOX";

            // A value with no known substring is returned trimmed and upper-cased: " abc " becomes
            // "ABC".
            return normalized.ToUpperInvariant();
        }

        public static string NormalizeCoatingName(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            // As with marks, the first matching substring decides the code, so the order of these
            // tests matters for values that contain more than one.
            if (normalized.IndexOf("сендзимир", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "SZ";
            if (normalized.IndexOf("горяч", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "HDZ";
            if (normalized.IndexOf("порош", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "RAL";
            // Either of two substrings gives the same EZ code.
            if (normalized.IndexOf("гальван", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                normalized.IndexOf("электрол", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "EZ";
            if (normalized.IndexOf("inox", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                normalized.IndexOf("нерж", StringComparison.CurrentCultureIgnoreCase) >= 0)
                return "INOX";

            // Unmatched coatings fall back to the trimmed, invariant upper-case text, as marks do.
            return normalized.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Read-only holder; the constructor keeps the list references it is given without copying or
    /// checking them.
    /// </summary>
    internal sealed class TraySelectionInfo
    {
        public TraySelectionInfo(
            IReadOnlyList<string> articles,
            IReadOnlyList<string> marks,
            IReadOnlyList<string> coatings,
            IReadOnlyList<(string MarkName, string CoatingName)> markCoatingPairs)
        {
            Articles = articles;
            Marks = marks;
            Coatings = coatings;
            MarkCoatingPairs = markCoatingPairs;
        }

        public IReadOnlyList<string> Articles { get; }
        public IReadOnlyList<string> Marks { get; }
        public IReadOnlyList<string> Coatings { get; }
        public IReadOnlyList<(string MarkName, string CoatingName)> MarkCoatingPairs { get; }
    }

    internal sealed class TraySelectionInfoService
    {
        private readonly Document _document;

        public TraySelectionInfoService(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public TraySelectionInfo Collect(IEnumerable<Element> trays)
        {
            // A null sequence or null elements are dropped, so the value lists and pairs below are
            // empty rather than failing.
            List<Element> traysList = trays?.Where(tray => tray != null).ToList() ?? new List<Element>();

            List<string> articles = GetDistinctParameterValues(traysList, StaticAppSettings.SYNONIX_ARTICLE_PARAM);
            List<string> marks = GetDistinctParameterValues(traysList, StaticAppSettings.CABLE_TRAY_MARKS_TYPE);
            List<string> coatings = GetDistinctParameterValues(traysList, StaticAppSettings.CABLE_TRAY_COATING_TYPE);

            // Mark and coating are read from the same tray, so each pair reflects one element.
            // Trays missing either value are skipped. The tuple Distinct compares strings
            // case-sensitively, unlike the value lists, so ("A", "B") and ("a", "B") both stay
            // before sorting by mark, then coating.
            List<(string MarkName, string CoatingName)> markCoatingPairs = traysList
                .Select(tray => (
                    MarkName: ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.CABLE_TRAY_MARKS_TYPE, _document),
                    CoatingName: ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.CABLE_TRAY_COATING_TYPE, _document)))
                .Where(pair => !string.IsNullOrWhiteSpace(pair.MarkName) && !string.IsNullOrWhiteSpace(pair.CoatingName))
                .Select(pair => (MarkName: pair.MarkName.Trim(), CoatingName: pair.CoatingName.Trim()))
                .Distinct()
                .OrderBy(pair => pair.MarkName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(pair => pair.CoatingName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return new TraySelectionInfo(articles, marks, coatings, markCoatingPairs);
        }

        private List<string> GetDistinctParameterValues(IEnumerable<Element> trays, string parameterName)
        {
            // Blank values are dropped, and the rest are trimmed, deduplicated ignoring case with
            // the first spelling kept, and sorted by current culture.
            return trays
                .Select(tray => ElementParameterHelper.GetParameterValue(tray, parameterName, _document))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}
