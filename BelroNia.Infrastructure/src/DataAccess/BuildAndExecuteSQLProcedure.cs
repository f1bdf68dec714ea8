using Microsoft.Data.SqlClient;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using System.Data;
using System.Data.Common;

namespace BelroNia.Infrastructure.DataAccess
{
    /// <summary>
    /// Runs a stored procedure on the production database with the dictionary's values as
    /// parameters and hands the reader to the callback; the last call has finish set.
    /// </summary>
    public class BuildAndExecuteSQLProcedure : IBuildAndExecuteSQLProcedure
    {
        private readonly string _connectionString;

        public BuildAndExecuteSQLProcedure(IApplicationLogic applicationLogic)
        {
            _connectionString = applicationLogic.GetConnectionString;
        }

        /// <summary>
        /// Calls back once per row, then once with finish set.
        /// </summary>
        public void ExecuteProcedure(Action<DbDataReader, bool> readerCallback, string procedure, Dictionary<string, object> sqlParameters)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = CreateCommand(connection, procedure, sqlParameters);
            connection.Open();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                readerCallback(reader, false);
            }
            readerCallback(reader, true);
        }

        /// <summary>
        /// Calls back once before any row is read, so the callback reads all result sets itself,
        /// then once with finish set.
        /// </summary>
        public async Task ExecutePivotProcedureAsync(Action<DbDataReader, bool> readerCallback, string procedure, Dictionary<string, object> sqlParameters)
        {
            await using var connection = new SqlConnection(_connectionString);
            await using var command = CreateCommand(connection, procedure, sqlParameters);
            await connection.OpenAsync();
            await using var reader = await command.ExecuteReaderAsync();
            readerCallback(reader, false);
            readerCallback(reader, true);
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string procedure, Dictionary<string, object> sqlParameters)
        {
            var command = new SqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure };
            foreach (var parameter in sqlParameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }
}
