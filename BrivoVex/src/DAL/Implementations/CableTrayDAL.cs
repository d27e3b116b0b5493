/*
 * Reads and updates cable_trays via Dapper; each method opens its own connection from
 * DBConnections and disposes it on return.
 */
using System.Data.SQLite;
using Dapper;
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;

namespace BrivoVex.DAL.Implementations {
    class CableTrayDAL : ICableTrayDAL {
        private string TABLE_NAME = "cable_trays";

        public IEnumerable<CableTrayDTO> GetAll() {
            using SQLiteConnection connection = DBConnections.CreateConnection();
            var sql = $@"SELECT * FROM {TABLE_NAME} ";
            return connection.Query<CableTrayDTO>(sql);
        }

        /// <summary>
        /// Issues one UPDATE per index, pairing ids[i] with values[i], so values needs at least
        /// ids.Count entries. The column name is double-quoted with inner quotes doubled, keeping
        /// it one identifier; id and value are bound as parameters.
        /// </summary>
        public void UpdateFieldBatch(IList<int> ids, string fieldName, IList<object> values) {
            using var conn = DBConnections.CreateConnection();
            var quotedField = "\"" + fieldName?.Replace("\"", "\"\"") + "\"";
            var sql = $@"UPDATE {TABLE_NAME} SET {quotedField}=@value " +
                $"WHERE id=@id";
            for(int i = 0; i < ids.Count(); i++) {
                var param = new { id = ids[i], value = values[i] };
                conn.Execute(sql, param);
            }
        }

        /// <summary>
        /// Matches on exact equality of both doubles.
        /// </summary>
        public IEnumerable<CableTrayDTO> GetBySizes(double width, double height) {
            using var conn = DBConnections.CreateConnection();
            var sql = $@"SELECT * " +
                $"FROM {TABLE_NAME} " +
                $"WHERE width=@width AND height=@height";
            var param = new { width, height };
            return conn.Query<CableTrayDTO>(sql, param);
        }
    }
}
