/*
 * Favorites config stored under CONFIG_NAME: a schema version starting at 1, a list of article
 * strings, and a UTC update time.
 */
using System;
using System.Collections.Generic;

namespace BrivoVex.Settings
{
    class CableTrayFavoritesSettings
    {
        internal const string CONFIG_NAME = "CableTrayFavorites";

        public int SchemaVersion { get; set; } = 1;

        public List<string> FavoriteArticles { get; set; } = new List<string>();

        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
