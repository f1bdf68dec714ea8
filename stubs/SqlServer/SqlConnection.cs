// Stand-in for SQL Server (Microsoft.Data.SqlClient) over PostgreSQL: SqlConnection,
// SqlConnectionStringBuilder and SqlException with the members the project calls. A connection
// holds an NpgsqlConnection; the SQL Server connection string is mapped to an Npgsql one.
using System.Data.Common;
using System.Runtime.CompilerServices;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    internal static class StandIn
    {
        /// <summary>
        /// datetime2 takes any DateTime as it is: PostgreSQL's timestamp without time zone, with
        /// Npgsql's legacy behaviour (no DateTimeKind checks).
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public sealed class SqlConnection : IDisposable, IAsyncDisposable
    {
        internal readonly NpgsqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(SqlConnectionStringBuilder.ToNpgsql(connectionString));
        }

        public void Open() => SqlException.Wrap(() => { Inner.Open(); return 0; });

        public Task OpenAsync() => SqlException.WrapAsync(async () => { await Inner.OpenAsync(); return 0; });

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();

        public ValueTask DisposeAsync() => Inner.DisposeAsync();

        /// <summary>
        /// USE [name]: SQL Server database names are case-insensitive, so the PostgreSQL database
        /// is looked up without case; master is PostgreSQL's postgres database.
        /// </summary>
        internal void Use(string name)
        {
            if (name.Equals("master", StringComparison.OrdinalIgnoreCase))
            {
                name = "postgres";
            }
            using var command = new NpgsqlCommand("SELECT datname FROM pg_database WHERE lower(datname) = lower(@n) ORDER BY datname = @n DESC", Inner);
            command.Parameters.AddWithValue("n", name);
            var actual = command.ExecuteScalar() as string
                ?? throw new SqlException($"Database '{name}' does not exist. Make sure that the name is entered correctly.", null);
            if (actual != Inner.Database)
            {
                Inner.ChangeDatabase(actual);
            }
        }
    }

    /// <summary>
    /// The SQL Server keywords the project writes and reads. ToNpgsql maps them: Data Source (also
    /// "host\instance" and "host,port") to Host and Port, Initial Catalog to Database (none: the
    /// postgres database, as master), User ID / Password to a password role over TCP, Integrated
    /// Security to the OS user's role over the local socket (peer authentication, set up by
    /// setup-db.sh). Other keywords (TrustServerCertificate, Encrypt, ...) have no counterpart.
    /// </summary>
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }

        public SqlConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        public string DataSource { get => Get("Data Source", "Server", "Address", "Addr"); set => this["Data Source"] = value; }

        public string InitialCatalog { get => Get("Initial Catalog", "Database"); set => this["Initial Catalog"] = value; }

        public string UserID { get => Get("User ID", "UID", "User"); set => this["User ID"] = value; }

        public string Password { get => Get("Password", "PWD"); set => this["Password"] = value; }

        public bool IntegratedSecurity
        {
            get => Get("Integrated Security", "Trusted_Connection").ToLowerInvariant() is "true" or "sspi" or "yes";
            set => this["Integrated Security"] = value;
        }

        private string Get(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (TryGetValue(key, out var value) && value is not null)
                {
                    return value.ToString()!;
                }
            }
            return "";
        }

        internal static string ToNpgsql(string? connectionString)
        {
            var sql = new SqlConnectionStringBuilder(connectionString ?? "");
            var host = sql.DataSource.Split('\\')[0];
            var parts = host.Split(',');
            host = parts[0].Trim();
            var local = host is "" or "." or "(local)" or "localhost" or "127.0.0.1" || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            var pg = new NpgsqlConnectionStringBuilder
            {
                Database = sql.InitialCatalog == "" ? "postgres" : sql.InitialCatalog,
                Timeout = 15
            };
            if (parts.Length > 1 && int.TryParse(parts[1], out var port))
            {
                pg.Port = port;
            }
            if (sql.IntegratedSecurity)
            {
                pg.Host = local ? "/var/run/postgresql" : host;
                pg.Username = Environment.UserName;
            }
            else
            {
                pg.Host = local ? "localhost" : host;
                pg.Username = sql.UserID;
                pg.Password = sql.Password;
            }
            return pg.ConnectionString;
        }
    }

    /// <summary>
    /// What the server or the connection reported; the PostgreSQL error is the inner exception.
    /// </summary>
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, Exception? inner) : base(message, inner) { }

        internal static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (NpgsqlException e)
            {
                throw new SqlException(e.Message, e);
            }
        }

        internal static async Task<T> WrapAsync<T>(Func<Task<T>> action)
        {
            try
            {
                return await action();
            }
            catch (NpgsqlException e)
            {
                throw new SqlException(e.Message, e);
            }
        }
    }
}
