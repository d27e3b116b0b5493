/*
 * Keeps the set of favourite cable tray articles in a JSON settings file and applies it to tray
 * view models. The constructor loads the saved list into a case-insensitive lookup. ApplyTo marks
 * each tray from that lookup, while SetFavorite and SaveAll change the lookup and write it back at
 * once. When no settings file existed at construction, the first ApplyTo instead records the
 * trays' current IsFavoriteType flags and saves them. Later calls then read from the file's list.
 */
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra.SettingsManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrivoVex.Services
{
    internal class CableTrayFavoritesService
    {
        private const string SETTINGS_FILE_NAME = "CableTrayFavorites";

        private CableTrayFavoritesSettings _settings;
        private HashSet<string> _favoriteArticles;
        /// <summary>
        /// Captured before Deserialize runs and set to true by every Save; it decides whether
        /// ApplyTo reads the lookup onto the trays or records the trays into the lookup.
        /// </summary>
        private bool _settingsFileExists;

        public CableTrayFavoritesService()
        {
            _settingsFileExists = HasUserSettingsFile();

            var serializer = new JsonSettingsManager<CableTrayFavoritesSettings>(SETTINGS_FILE_NAME);
            serializer.Deserialize();
            _settings = serializer.Dataset ?? new CableTrayFavoritesSettings();
            _favoriteArticles = BuildFavoriteLookup(_settings.FavoriteArticles);
        }

        public void ApplyTo(IEnumerable<CableTrayVM> cableTrays)
        {
            var traysList = cableTrays?.ToList() ?? new List<CableTrayVM>();

            // Migration leaves the trays' flags untouched and only records them, so this path
            // returns without the loop below.
            if (!_settingsFileExists)
            {
                MigrateFromProductDatabaseState(traysList);
                return;
            }

            foreach (var tray in traysList)
                tray.IsFavoriteType = IsFavorite(tray);
        }

        public void SetFavorite(CableTrayVM tray, bool isFavorite)
        {
            string key = GetFavoriteKey(tray);

            // A tray with no article, or only whitespace, can't be stored, so the call does
            // nothing and nothing is saved.
            if (string.IsNullOrWhiteSpace(key))
                return;

            if (isFavorite)
                _favoriteArticles.Add(key);
            else
                _favoriteArticles.Remove(key);

            Save();
        }

        public void SaveAll(IEnumerable<CableTrayVM> cableTrays)
        {
            // Replaces the whole set rather than merging, so articles of trays absent from this
            // sequence are dropped.
            _favoriteArticles = BuildFavoriteLookup((cableTrays ?? Enumerable.Empty<CableTrayVM>())
                .Where(tray => tray.IsFavoriteType)
                .Select(GetFavoriteKey));
            Save();
        }

        private bool IsFavorite(CableTrayVM tray)
        {
            string key = GetFavoriteKey(tray);
            return !string.IsNullOrWhiteSpace(key) && _favoriteArticles.Contains(key);
        }

        private void MigrateFromProductDatabaseState(IEnumerable<CableTrayVM> cableTrays)
        {
            _favoriteArticles = BuildFavoriteLookup(cableTrays
                .Where(tray => tray.IsFavoriteType)
                .Select(GetFavoriteKey));
            Save();
        }

        private void Save()
        {
            _settings.SchemaVersion = 1;
            // Entries are sorted without regard to case, so "b2", "A1" is written as "A1", "b2".
            _settings.FavoriteArticles = _favoriteArticles
                .OrderBy(article => article, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _settings.UpdatedAtUtc = DateTime.UtcNow;

            var serializer = new JsonSettingsManager<CableTrayFavoritesSettings>(SETTINGS_FILE_NAME, _settings);
            serializer.Serialize();
            _settingsFileExists = true;
        }

        private static bool HasUserSettingsFile()
        {
            string settingsRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SYNONIX",
                "RevitPlugins",
                "Settings");
            string settingsFile = Path.Combine(settingsRoot, $"{SETTINGS_FILE_NAME}.json");
            return File.Exists(settingsFile);
        }

        /// <summary>
        /// Blank articles are dropped, and the rest are trimmed and compared without case, so "
        /// AB-1 " and "ab-1" become one entry. A null sequence gives an empty set.
        /// </summary>
        private static HashSet<string> BuildFavoriteLookup(IEnumerable<string> articles)
        {
            return (articles ?? Enumerable.Empty<string>())
                .Where(article => !string.IsNullOrWhiteSpace(article))
                .Select(article => article.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private static string GetFavoriteKey(CableTrayVM tray)
        {
            return tray?.Article?.Trim() ?? string.Empty;
        }
    }
}
