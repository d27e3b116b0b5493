/*
 * Reads perforation types from the perforation_types table through Dapper, opening and disposing a
 * fresh connection for each call.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Dapper;
using BrivoVex.DAL.Interfaces;
using BrivoVex.DTO;

namespace BrivoVex.DAL.Implementations
{
    internal class PerforationTypeDAL : IPerforationTypeDAL
    {
        private string TABLE_NAME = "perforation_types";

        /// <summary>
        /// Получить все типы перфорации.
        /// </summary>
        /// <returns>Список dto типов перфорации.</returns>
        public IEnumerable<PerforationTypeDTO> GetAll()
        {
            using (SQLiteConnection connection = DBConnections.CreateConnection())
            {
                string query = $"SELECT * " +
                    $"FROM {TABLE_NAME} ";

                return connection.Query<PerforationTypeDTO>(query);
            }
        }
        /// <summary>
        /// Получить тип перфорации по ID.
        /// </summary>
        /// <returns>DTO типа перфорации.</returns>
        public PerforationTypeDTO GetById(int id)
        {
            using (SQLiteConnection connection = DBConnections.CreateConnection())
            {
                string query = $"SELECT * " +
                    $"FROM {TABLE_NAME} " +
                    $"WHERE id=@id ";

                var param = new { id = id };
                // QuerySingle throws when no row has this id or when several do, so callers get
                // exactly one DTO or an exception, never null.
                return connection.QuerySingle<PerforationTypeDTO>(query, param);
            }
        }
    }
}
