/*
 * Reads manufacturers via Dapper with one connection per call.
 */
using System.Data.SQLite;
using Dapper;
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;

namespace BrivoVex.DAL.Implementations {
    class ManufacturerDAL : IManufacturerDAL {
        private string TABLE_NAME = "manufacturers";

        /// <summary>
        /// Rows are buffered by Dapper before the connection is disposed, so the returned sequence
        /// stays readable.
        /// </summary>
        public IEnumerable<ManufacturerDTO> GetAll() {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * FROM {TABLE_NAME} ";
            return connection.Query<ManufacturerDTO>(sql);
        }

        /// <summary>
        /// QuerySingle throws if the id is absent or duplicated, so callers never get null.
        /// </summary>
        public ManufacturerDTO GetById(int id) {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * " +
                $"FROM {TABLE_NAME} " +
                $"WHERE id=@id ";
            var param = new { id = id };
            return connection.QuerySingle<ManufacturerDTO>(sql, param);
        }
    }
}
