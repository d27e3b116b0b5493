/*
 * Reads coating_types through Dapper, opening one connection per call.
 */
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;
using System.Data.SQLite;
using Dapper;

namespace BrivoVex.DAL.Implementations {
    class CoatingTypeDAL : ICoatingTypeDAL {
        private string TABLE_NAME = "coating_types";

        /// <summary>
        /// Dapper buffers rows by default, so results are read before the connection is disposed.
        /// </summary>
        public IEnumerable<CoatingTypeDTO> GetAll() {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            string sql = $"SELECT * FROM {TABLE_NAME} ";
            return connection.Query<CoatingTypeDTO>(sql);
        }

        /// <summary>
        /// QuerySingle throws unless exactly one row matches. Only short_name and description are
        /// selected, aliased to ShortName and Description, so any other DTO properties keep their
        /// default values.
        /// </summary>
        public CoatingTypeDTO GetById(int id) {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT " +
                $"CoatType.short_name AS ShortName, " +
                $"CoatType.description AS Description " + 
                $"FROM {TABLE_NAME} AS CoatType " +
                $"WHERE id=@id ";
            var param = new { id = id };
            return connection.QuerySingle<CoatingTypeDTO>(sql, param);
        }
    }
}
