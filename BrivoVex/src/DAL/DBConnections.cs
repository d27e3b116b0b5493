using System.Data.SQLite;
using Dapper;
using BrivoVex.Settings;
using EvleTra.Utils.Services;

namespace BrivoVex.DAL {
    class DBConnections {
        private static string dbFullPath = string.Empty;

        /// <summary>
        /// Returns an unopened connection that the caller must dispose. The path is looked up once
        /// and then cached for the process.
        /// </summary>
        public static SQLiteConnection CreateConnection() {
            // This is a global Dapper setting, so short_name maps to ShortName for every query.
            DefaultTypeMap.MatchNamesWithUnderscores = true; // For column and property compatibility

            UtilFilesUploadService filesUploadService = new UtilFilesUploadService();

            // Search the database file only if file path is empty
            if(dbFullPath == string.Empty) {
                dbFullPath = filesUploadService.SearchUtilFileByAssemblyPath(StaticAppSettings.SYNONIX_DATABASE_NAME);
            }

            return new SQLiteConnection($"Data Source={dbFullPath};Version=3;");
        }
    }

}
