// Stand-in for SQL Server (Microsoft.Data.SqlClient) over PostgreSQL: SqlBulkCopy with the
// options the project passes, done with a binary COPY.
using System.Data;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    [Flags]
    public enum SqlBulkCopyOptions
    {
        Default = 0,
        KeepIdentity = 1,
        CheckConstraints = 2,
        TableLock = 4,
        KeepNulls = 8,
        FireTriggers = 16,
        UseInternalTransaction = 32
    }

    /// <summary>
    /// As SQL Server without ColumnMappings: the DataTable's columns go to the table's columns by
    /// position, and identity columns take new values unless KeepIdentity is set (their source
    /// column is skipped, position kept). COPY is one statement, so it is all-or-nothing as with
    /// UseInternalTransaction; PostgreSQL's COPY fires triggers and takes its own locks.
    /// </summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection _connection;
        private readonly SqlBulkCopyOptions _options;

        public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, object? externalTransaction)
        {
            _connection = connection;
            _options = copyOptions;
        }

        public string DestinationTableName { get; set; } = "";

        public int BulkCopyTimeout { get; set; } = 30;

        public Task WriteToServerAsync(DataTable table) => SqlException.WrapAsync(async () =>
        {
            var connection = _connection.Inner;
            var name = TSql.Name(DestinationTableName);
            var columns = new List<(string Name, string Type, bool Identity)>();
            await using (var command = new NpgsqlCommand(
                "SELECT attname, format_type(atttypid, NULL), attidentity <> '' FROM pg_attribute WHERE attrelid = to_regclass(@t) AND attnum > 0 AND NOT attisdropped ORDER BY attnum", connection))
            {
                command.Parameters.AddWithValue("t", "\"" + name + "\"");
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    columns.Add((reader.GetString(0), reader.GetString(1), reader.GetBoolean(2)));
                }
            }
            if (columns.Count == 0)
            {
                throw new SqlException($"Cannot access destination table '{DestinationTableName}'.", null);
            }
            var used = Enumerable.Range(0, Math.Min(columns.Count, table.Columns.Count))
                .Where(i => !columns[i].Identity || _options.HasFlag(SqlBulkCopyOptions.KeepIdentity)).ToList();
            var copy = $"COPY \"{name}\" ({string.Join(", ", used.Select(i => "\"" + columns[i].Name + "\""))}) FROM STDIN (FORMAT BINARY)";
            await using (var importer = await connection.BeginBinaryImportAsync(copy))
            {
                importer.Timeout = TimeSpan.FromSeconds(BulkCopyTimeout);
                foreach (DataRow row in table.Rows)
                {
                    await importer.StartRowAsync();
                    foreach (var i in used)
                    {
                        await importer.WriteAsync(row[i], columns[i].Type);
                    }
                }
                await importer.CompleteAsync();
            }
            return 0;
        });

        public void Dispose() { }
    }
}
