// Stand-in for SQL Server over PostgreSQL: runs a T-SQL batch or a stored procedure kept in
// __tsql_procedures, statement by statement, on the connection's NpgsqlConnection. Control flow
// and variables are done here (BEGIN/END, IF, USE, DECLARE, SET, SELECT @v = ..., EXEC,
// sp_executesql), logins and grants become PostgreSQL roles and privileges, and every other
// statement is translated by TSql and sent; each one that returns rows is a result set.
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient
{
    internal sealed class TSqlBatch
    {
        internal abstract record Stmt;
        internal sealed record Block(List<Stmt> Body) : Stmt;
        internal sealed record If(List<Token> Condition, Stmt Then, Stmt? Else) : Stmt;
        internal sealed record Use(string Database) : Stmt;
        internal sealed record Simple(List<Token> Tokens) : Stmt;

        /// <summary>Variables by lower-case name without @, with the declared type when known.</summary>
        private sealed class Variables : Dictionary<string, (object Value, NpgsqlDbType? Type)>
        {
            public Variables() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        private static readonly string[] StatementStart = { "BEGIN", "SELECT", "INSERT", "UPDATE", "DELETE", "DROP", "CREATE", "EXEC", "EXECUTE", "SET", "DECLARE", "USE", "GRANT", "RETURN", "PRINT" };

        private readonly SqlConnection _connection;

        public TSqlBatch(SqlConnection connection)
        {
            _connection = connection;
        }

        public int RecordsAffected { get; private set; }

        internal static List<Stmt> Parse(List<Token> t)
        {
            int i = 0;
            return Parse(t, ref i, false);
        }

        private static List<Stmt> Parse(List<Token> t, ref int i, bool inBlock)
        {
            var list = new List<Stmt>();
            while (i < t.Count)
            {
                if (t[i].Text == ";" && t[i].Kind == 'p') { i++; continue; }
                if (inBlock && t[i].Is("END")) { i++; break; }
                list.Add(ParseOne(t, ref i));
            }
            return list;
        }

        private static Stmt ParseOne(List<Token> t, ref int i)
        {
            if (t[i].Is("BEGIN"))
            {
                i++;
                return new Block(Parse(t, ref i, true));
            }
            if (t[i].Is("USE"))
            {
                i += 2;
                return new Use(t[i - 1].Text);
            }
            int start = i, depth = 0, cases = 0;
            if (t[i].Is("IF"))
            {
                for (i++; i < t.Count && !(depth == 0 && t[i].IsAny(StatementStart)); i++)
                {
                    depth += t[i].Text == "(" ? 1 : t[i].Text == ")" ? -1 : 0;
                }
                var condition = t.GetRange(start + 1, i - start - 1);
                var then = ParseOne(t, ref i);
                while (i < t.Count && t[i].Text == ";") i++;
                Stmt? otherwise = null;
                if (i < t.Count && t[i].Is("ELSE"))
                {
                    i++;
                    otherwise = ParseOne(t, ref i);
                }
                return new If(condition, then, otherwise);
            }
            for (; i < t.Count; i++)
            {
                var k = t[i];
                if (k.Kind == 'p') depth += k.Text == "(" ? 1 : k.Text == ")" ? -1 : 0;
                if (k.Is("CASE")) cases++;
                if (k.Is("END") && cases-- == 0) break;
                if (depth == 0 && k.Kind == 'p' && k.Text == ";") break;
            }
            return new Simple(t.GetRange(start, i - start));
        }

        public IEnumerable<DbDataReader> RunText(string text, Dictionary<string, object> arguments)
        {
            var variables = new Variables();
            foreach (var argument in arguments)
            {
                variables[argument.Key] = (argument.Value, null);
            }
            return Run(Parse(TSql.Tokenize(text)), variables);
        }

        public IEnumerable<DbDataReader> RunProcedure(string name, Dictionary<string, object> arguments)
        {
            var definition = Scalar("SELECT definition FROM __tsql_procedures WHERE name = @name",
                new Variables { ["name"] = (TSql.Name(name), NpgsqlDbType.Text) }) as string
                ?? throw new SqlException($"Could not find stored procedure '{name}'.", null);
            var t = TSql.Tokenize(definition);
            int i = t.FindIndex(k => k.IsAny("PROC", "PROCEDURE"));
            TSql.Name(t, i + 1, out i);
            int body = i;
            for (int depth = 0; body < t.Count && !(depth == 0 && t[body].Is("AS")); body++)
            {
                depth += t[body].Text == "(" ? 1 : t[body].Text == ")" ? -1 : 0;
            }
            var list = t.GetRange(i, body - i);
            if (list.Count > 0 && list[0].Text == "(" && TSql.Matching(list, 0) == list.Count - 1)
            {
                list = list.GetRange(1, list.Count - 2);
            }
            var variables = new Variables();
            foreach (var parameter in TSql.SplitCommas(list))
            {
                if (parameter.Count == 0) continue;
                int equals = parameter.FindIndex(k => k.Text == "=");
                var type = DbType(parameter.Skip(1).Take((equals < 0 ? parameter.Count : equals) - 1).ToList());
                var key = parameter[0].Text.TrimStart('@');
                // A parameter with neither an argument nor a default is NULL, and an argument that
                // names no parameter is dropped, where SQL Server refuses either call.
                variables[key] = arguments.TryGetValue(key, out var value) ? (value, type)
                    : (equals < 0 ? DBNull.Value : Evaluate(parameter.GetRange(equals + 1, parameter.Count - equals - 1), variables), type);
            }
            return Run(Parse(t.GetRange(body + 1, t.Count - body - 1)), variables);
        }

        private IEnumerable<DbDataReader> Run(List<Stmt> statements, Variables variables)
        {
            foreach (var statement in statements)
            {
                foreach (var reader in Run(statement, variables))
                {
                    yield return reader;
                }
            }
        }

        private IEnumerable<DbDataReader> Run(Stmt statement, Variables v)
        {
            switch (statement)
            {
                case Block block:
                    return Run(block.Body, v);
                case If branch:
                    var holds = Convert.ToInt32(Scalar("SELECT CASE WHEN " + TSql.Sql(branch.Condition) + " THEN 1 ELSE 0 END", v)) == 1;
                    return holds ? Run(branch.Then, v) : branch.Else is null ? Array.Empty<DbDataReader>() : Run(branch.Else, v);
                case Use use:
                    _connection.Use(use.Database);
                    return Array.Empty<DbDataReader>();
                default:
                    return Run(((Simple)statement).Tokens, v);
            }
        }

        private IEnumerable<DbDataReader> Run(List<Token> t, Variables v)
        {
            if (t.Count == 0) yield break;
            if (t[0].Is("DECLARE"))
            {
                foreach (var declaration in TSql.SplitCommas(t.GetRange(1, t.Count - 1)))
                {
                    int equals = declaration.FindIndex(k => k.Text == "=");
                    var type = DbType(declaration.GetRange(1, (equals < 0 ? declaration.Count : equals) - 1));
                    v[declaration[0].Text.TrimStart('@')] = (equals < 0 ? DBNull.Value : Evaluate(declaration.GetRange(equals + 1, declaration.Count - equals - 1), v), type);
                }
            }
            else if (t[0].Is("SET"))
            {
                // SET NOCOUNT ON and other session options have nothing to do here.
                if (t.Count > 2 && t[1].Kind == 'v')
                {
                    Assign(v, t[1].Text, Evaluate(t.GetRange(3, t.Count - 3), v));
                }
            }
            else if (t[0].Is("SELECT") && t.Count > 2 && t[1].Kind == 'v' && t[2].Text == "=")
            {
                SelectAssign(t, v);
            }
            else if (t[0].IsAny("EXEC", "EXECUTE"))
            {
                foreach (var reader in Exec(t, v))
                {
                    yield return reader;
                }
            }
            else if (t[0].Is("PRINT"))
            {
            }
            else
            {
                var command = Command(Principals(t) ?? TSql.Sql(t), v);
                var reader = command.ExecuteReader();
                if (reader.FieldCount > 0)
                {
                    yield return reader;
                }
                else
                {
                    // Each statement that returns no rows adds its count even after SET NOCOUNT
                    // ON, which is not acted on here, while SQL Server then reports no counts.
                    RecordsAffected += Math.Max(0, reader.RecordsAffected);
                    reader.Dispose();
                }
            }
        }

        /// <summary>
        /// SELECT @a = x, @b = y FROM ...: the select list's values of the last row.
        /// </summary>
        private void SelectAssign(List<Token> t, Variables v)
        {
            int from = t.Count, depth = 0;
            for (int i = 1; i < t.Count; i++)
            {
                depth += t[i].Text == "(" ? 1 : t[i].Text == ")" ? -1 : 0;
                if (depth == 0 && t[i].Is("FROM")) { from = i; break; }
            }
            var items = TSql.SplitCommas(t.GetRange(1, from - 1));
            var sql = "SELECT " + string.Join(", ", items.Select(item => TSql.Sql(item.GetRange(2, item.Count - 2)))) + " " + TSql.Sql(t.GetRange(from, t.Count - from));
            using var reader = Command(sql, v).ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < items.Count; i++)
                {
                    Assign(v, items[i][0].Text, reader.GetValue(i));
                }
            }
        }

        private static void Assign(Variables v, string name, object value)
        {
            name = name.TrimStart('@');
            v[name] = (value, v.TryGetValue(name, out var old) ? old.Type : null);
        }

        private IEnumerable<DbDataReader> Exec(List<Token> t, Variables v)
        {
            var name = TSql.Name(t, 1, out int i);
            var arguments = i < t.Count ? TSql.SplitCommas(t.GetRange(i, t.Count - i)) : new List<List<Token>>();
            if (name == "sp_executesql")
            {
                // EXEC sp_executesql @SQL, N'@a INT, ...', @a = value, ...: the text runs with only
                // the declared parameters as its variables.
                var sql = (string)Evaluate(arguments[0], v);
                var inner = new Variables();
                var declared = arguments.Count > 1 ? TSql.SplitCommas(TSql.Tokenize((string)Evaluate(arguments[1], v))) : new();
                for (int a = 2; a < arguments.Count; a++)
                {
                    var argument = arguments[a];
                    var named = argument.Count > 2 && argument[1].Text == "=";
                    var key = named ? argument[0].Text.TrimStart('@') : declared[a - 2][0].Text.TrimStart('@');
                    var declaration = declared.FirstOrDefault(d => d[0].Text.TrimStart('@').Equals(key, StringComparison.OrdinalIgnoreCase));
                    inner[key] = (Evaluate(named ? argument.GetRange(2, argument.Count - 2) : argument, v), declaration is null ? null : DbType(declaration.Skip(1).ToList()));
                }
                return Run(Parse(TSql.Tokenize(sql)), inner);
            }
            if (name == "sp_addrolemember")
            {
                // Role membership becomes privileges on the tables of public (db_datareader
                // SELECT, db_datawriter INSERT, UPDATE, DELETE, any other role ALL), where SQL
                // Server adds the member to the role itself.
                var role = (string)Evaluate(arguments[0], v);
                var member = TSql.Quote((string)Evaluate(arguments[1], v));
                var privileges = role.ToLowerInvariant() switch { "db_datareader" => "SELECT", "db_datawriter" => "INSERT, UPDATE, DELETE", _ => "ALL" };
                return Run(new List<Token>(TSql.Tokenize($"GRANT {privileges} ON SCHEMA::dbo TO {member}")), v);
            }
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Only @name = value arguments reach the procedure; positional arguments, which SQL
            // Server matches to parameters by order, are dropped here.
            foreach (var argument in arguments.Where(a => a.Count > 2 && a[1].Text == "="))
            {
                values[argument[0].Text.TrimStart('@')] = Evaluate(argument.GetRange(2, argument.Count - 2), v);
            }
            return RunProcedure(name, values);
        }

        /// <summary>
        /// Logins are PostgreSQL roles (the name as written; a Windows login is a role without a
        /// password), a database user is CONNECT on the database (a role of its own that the login
        /// is a member of when the names differ), and schema rights are rights on the tables of
        /// public, now and to come. GRANT EXECUTE needs nothing: procedures are
        /// rows that the SELECT right reads.
        /// </summary>
        private string? Principals(List<Token> t)
        {
            string Last(string word) => TSql.Quote(t[t.FindLastIndex(k => k.Is(word)) + 1].Text);
            if (t[0].Is("CREATE") && t[1].Is("LOGIN"))
            {
                int password = t.FindIndex(k => k.Is("PASSWORD"));
                // Only PASSWORD is read, as the token two after it; other login options such as
                // DEFAULT_DATABASE or CHECK_POLICY have no effect here.
                return $"CREATE ROLE {TSql.Quote(t[2].Text)} LOGIN" + (password < 0 ? "" : " PASSWORD " + t[password + 2].Text);
            }
            if (t[0].Is("DROP") && t[1].Is("LOGIN"))
            {
                return $"DROP ROLE {TSql.Quote(t[2].Text)}";
            }
            if (t[0].Is("CREATE") && t[1].Is("USER"))
            {
                var user = TSql.Quote(t[2].Text);
                var login = t.Any(k => k.Is("LOGIN")) ? Last("LOGIN") : user;
                var connect = $"GRANT CONNECT ON DATABASE {TSql.Quote(_connection.Inner.Database)} TO {user}";
                return user == login ? connect : $"CREATE ROLE {user}; GRANT {user} TO {login}; {connect}";
            }
            if (t[0].Is("GRANT") && t.Any(k => k.Is("OBJECT")))
            {
                // A grant on one object sends a statement that does nothing, so the grant is not
                // made, unlike SQL Server.
                return "SELECT WHERE false";
            }
            if (t[0].Is("GRANT") && t.Any(k => k.Is("SCHEMA")))
            {
                var privileges = TSql.Sql(t.GetRange(1, t.FindIndex(k => k.Is("ON")) - 1));
                var to = Last("TO");
                return $"GRANT {privileges} ON ALL TABLES IN SCHEMA public TO {to}; ALTER DEFAULT PRIVILEGES IN SCHEMA public GRANT {privileges} ON TABLES TO {to}";
            }
            return null;
        }

        private object Evaluate(List<Token> t, Variables v)
        {
            if (t.Count == 1 && t[0].Kind == 'v')
            {
                // This error comes only when the statement is reached, after earlier statements
                // have run, while SQL Server rejects the whole batch before running any of it.
                return v.TryGetValue(t[0].Text.TrimStart('@'), out var value) ? value.Value : throw new SqlException($"Must declare the scalar variable \"{t[0].Text}\".", null);
            }
            if (t.Count == 1 && t[0].Kind == 's')
            {
                return t[0].Unquoted;
            }
            return Scalar("SELECT " + TSql.Sql(t), v) ?? DBNull.Value;
        }

        private object? Scalar(string sql, Variables v)
        {
            using var command = Command(sql, v);
            var value = command.ExecuteScalar();
            return value;
        }

        private NpgsqlCommand Command(string sql, Variables v)
        {
            var command = new NpgsqlCommand(sql, _connection.Inner);
            foreach (var variable in v)
            {
                var parameter = new NpgsqlParameter(variable.Key.ToLowerInvariant(), variable.Value.Value ?? DBNull.Value);
                if (variable.Value.Type is { } type)
                {
                    parameter.NpgsqlDbType = type;
                }
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static NpgsqlDbType? DbType(List<Token> type)
        {
            if (type.Count == 0) return null;
            // Types not listed, such as DATE, SMALLINT or MONEY, are bound as text parameters
            // rather than as their SQL Server types.
            return type[0].Text.ToUpperInvariant() switch
            {
                "INT" or "INTEGER" => NpgsqlDbType.Integer,
                "BIGINT" => NpgsqlDbType.Bigint,
                "BIT" => NpgsqlDbType.Boolean,
                "DECIMAL" or "NUMERIC" => NpgsqlDbType.Numeric,
                "FLOAT" => NpgsqlDbType.Double,
                "DATETIME" or "DATETIME2" => NpgsqlDbType.Timestamp,
                "UNIQUEIDENTIFIER" => NpgsqlDbType.Uuid,
                _ => NpgsqlDbType.Text
            };
        }
    }
}
