/*
 * Reads the marks table via Dapper, one connection per call.
 */
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;
using System.Data.SQLite;
using Dapper;

namespace BrivoVex.DAL.Implementations {
    class MarkTypeDAL : IMarkTypeDAL {
        private string TABLE_NAME = "marks";

        /// <summary>
        /// Returns all rows, buffered by Dapper before the connection closes.
        /// </summary>
        public IEnumerable<MarkTypeDTO> GetAll() {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * FROM {TABLE_NAME} ";
            return connection.Query<MarkTypeDTO>(sql);
        }

        /// <summary>
        /// Throws via QuerySingle unless exactly one row has this id; there is no null result.
        /// </summary>
        public MarkTypeDTO GetById(int id) {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * " +
                $"FROM {TABLE_NAME} " +
                $"WHERE id=@id ";
            var param = new { id = id };
            return connection.QuerySingle<MarkTypeDTO>(sql, param);
        }
    }
}
