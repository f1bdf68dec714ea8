// Stand-in for SQL Server (Microsoft.Data.SqlClient) over PostgreSQL: SqlCommand, its parameters
// and SqlDataReader with the members the project calls. The T-SQL text or stored procedure is
// run by TSqlBatch; the reader streams its result sets in order.
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable, IAsyncDisposable
    {
        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public SqlConnection Connection { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        private IEnumerable<DbDataReader> Run(TSqlBatch batch)
        {
            // A null Value is sent as SQL NULL here, and SqlDbType is never read. In SqlClient, a
            // null Value (as opposed to DBNull.Value) counts as not supplied, and SqlDbType sets
            // the parameter's server type.
            var arguments = Parameters.ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value ?? DBNull.Value, StringComparer.OrdinalIgnoreCase);
            return CommandType == CommandType.StoredProcedure ? batch.RunProcedure(CommandText, arguments) : batch.RunText(CommandText, arguments);
        }

        /// <summary>
        /// The behavior argument is ignored here, so flags such as CloseConnection have no effect,
        /// unlike SqlClient, which honours them.
        /// </summary>
        public SqlDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default) => new SqlDataReader(Run(new TSqlBatch(Connection)));

        public Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior = CommandBehavior.Default) => Task.Run(() => ExecuteReader(behavior));

        public int ExecuteNonQuery()
        {
            var batch = new TSqlBatch(Connection);
            using (new SqlDataReader(Run(batch)))
            {
            }
            return batch.RecordsAffected;
        }

        public Task<int> ExecuteNonQueryAsync() => Task.Run(ExecuteNonQuery);

        public void Dispose() { }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, object? value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object? Value { get; set; }

        public SqlDbType SqlDbType { get; set; }
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> _parameters = new();

        public SqlParameter AddWithValue(string parameterName, object? value)
        {
            var parameter = new SqlParameter(parameterName, value);
            _parameters.Add(parameter);
            return parameter;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var parameter = AddWithValue(parameterName, null);
            parameter.SqlDbType = sqlDbType;
            return parameter;
        }

        public IEnumerator<SqlParameter> GetEnumerator() => _parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Reads the result sets that the batch yields one after the other (each a live Npgsql
    /// reader). Closing it runs the rest of the batch, as SQL Server finishes a batch.
    /// </summary>
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly IEnumerator<DbDataReader> _results;
        private DbDataReader? _current;
        private bool _closed;

        internal SqlDataReader(IEnumerable<DbDataReader> results)
        {
            _results = results.GetEnumerator();
            NextResult();
        }

        private DbDataReader Current => _current ?? throw new InvalidOperationException("No result set.");

        public override bool NextResult()
        {
            _current?.Dispose();
            _current = SqlException.Wrap(() => _results.MoveNext()) ? _results.Current : null;
            return _current is not null;
        }

        public override bool Read() => _current is not null && SqlException.Wrap(() => _current.Read());

        public override void Close()
        {
            if (!_closed)
            {
                _closed = true;
                while (NextResult())
                {
                }
                _results.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public override int Depth => 0;
        public override int FieldCount => _current?.FieldCount ?? 0;
        public override bool HasRows => _current?.HasRows ?? false;
        public override bool IsClosed => _closed;
        /// <summary>
        /// Always -1 in this stub. SqlClient's reader gives the number of rows changed by inserts,
        /// updates and deletes, and returns -1 only for statements such as SELECT.
        /// </summary>
        public override int RecordsAffected => -1;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool GetBoolean(int ordinal) => Current.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => Current.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => Current.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => Current.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => Current.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => Current.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => Current.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => Current.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => Current.GetDouble(ordinal);
        public override Type GetFieldType(int ordinal) => Current.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => Current.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => Current.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => Current.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => Current.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => Current.GetInt64(ordinal);
        public override string GetName(int ordinal) => Current.GetName(ordinal);
        public override int GetOrdinal(string name) => Current.GetOrdinal(name);
        public override string GetString(int ordinal) => Current.GetString(ordinal);
        public override object GetValue(int ordinal) => Current.GetValue(ordinal);
        public override int GetValues(object[] values) => Current.GetValues(values);
        public override bool IsDBNull(int ordinal) => Current.IsDBNull(ordinal);
        public override IEnumerator GetEnumerator() => Current.GetEnumerator();
    }
}
