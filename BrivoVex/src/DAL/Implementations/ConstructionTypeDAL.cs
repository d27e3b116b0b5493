/*
 * Reads construction_types via Dapper, one short-lived connection per call.
 */
using System.Data.SQLite;
using Dapper;
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;

namespace BrivoVex.DAL.Implementations {
    class ConstructionTypeDAL : IConstructionTypeDAL {
        private string TABLE_NAME = "construction_types";

        /// <summary>
        /// Dapper's default buffering loads all rows before the connection closes.
        /// </summary>
        public IEnumerable<ConstructionTypeDTO> GetAll() {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * FROM {TABLE_NAME} ";
            return connection.Query<ConstructionTypeDTO>(sql);
        }

        /// <summary>
        /// QuerySingle throws when no row, or more than one row, has this id, rather than returning
        /// null.
        /// </summary>
        public ConstructionTypeDTO GetById(int id) {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * " +
                $"FROM {TABLE_NAME} " +
                $"WHERE id=@id ";
            var param = new { id = id };
            return connection.QuerySingle<ConstructionTypeDTO>(sql, param);
        }
    }
}
