// Stand-in for SQL Server over PostgreSQL: the T-SQL that the project sends, translated to
// PostgreSQL. Only the forms the project and its migrations use; not a general T-SQL engine.
// Names: [Name], "Name" and bare names meet as lower-case PostgreSQL names (EF's side is
// lower-cased by SqlServerNames); #temp tables are the connection's temporary tables.
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Kind: w word, v @variable, s string literal (Text with its quotes), i [identifier] or
    /// "identifier" (Text without delimiters), t #temp, n number, p punctuation.
    /// </summary>
    internal readonly record struct Token(char Kind, string Text, bool Space)
    {
        public bool Is(string word) => Kind == 'w' && Text.Equals(word, StringComparison.OrdinalIgnoreCase);

        public bool IsAny(params string[] words) => words.Any(Is);

        public string Unquoted => Kind == 's' ? Text[1..^1].Replace("''", "'") : Text;
    }

    internal static class TSql
    {
        /// <summary>
        /// Installed in a database by the migrations that create procedures: the table that keeps
        /// them, STRING_SPLIT, string + string and bit = 1.
        /// </summary>
        internal const string Helpers = @"CREATE TABLE IF NOT EXISTS __tsql_procedures (name text PRIMARY KEY, definition text NOT NULL);
CREATE OR REPLACE FUNCTION string_split(s text, separator text) RETURNS TABLE(value text) LANGUAGE sql IMMUTABLE AS 'SELECT string_to_table(s, separator)';
CREATE OR REPLACE FUNCTION tsql_concat(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT a || b';
CREATE OR REPLACE FUNCTION tsql_bit_equals(a boolean, b integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT a = (b <> 0)';
DO $$ BEGIN
IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat); END IF;
IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = 'boolean'::regtype AND oprright = 'integer'::regtype) THEN
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bit_equals); END IF;
END $$;
";

        /// <summary>
        /// The catalog views asked for, from PostgreSQL's catalogs. Role members are the current
        /// login's: db_owner when superuser or database owner, db_datareader with SELECT and
        /// db_datawriter with INSERT, UPDATE or DELETE on the tables.
        /// </summary>
        private static readonly Dictionary<string, string> SysViews = new(StringComparer.OrdinalIgnoreCase)
        {
            ["databases"] = "SELECT datname::text AS name, oid::int AS database_id FROM pg_database WHERE NOT datistemplate",
            ["server_principals"] = "SELECT rolname::text AS name, oid::int AS principal_id FROM pg_roles",
            ["database_principals"] = "SELECT rolname::text AS name, oid::int AS principal_id FROM pg_roles UNION ALL SELECT n, -v FROM (VALUES ('db_owner', 1), ('db_datareader', 2), ('db_datawriter', 3)) f(n, v)",
            ["database_role_members"] = "SELECT -f.v AS role_principal_id, u.oid::int AS member_principal_id FROM pg_roles u, (VALUES (1), (2), (3)) f(v) WHERE u.rolname = current_user AND CASE f.v WHEN 1 THEN u.rolsuper OR u.oid = (SELECT datdba FROM pg_database WHERE datname = current_database()) ELSE EXISTS (SELECT 1 FROM pg_tables t WHERE t.schemaname = 'public' AND has_table_privilege(quote_ident(t.tablename), CASE f.v WHEN 2 THEN 'SELECT' ELSE 'INSERT,UPDATE,DELETE' END)) END"
        };

        private static readonly Regex DropTemp = new(@"IF\s+OBJECT_ID\s*\(\s*N?'tempdb\.\.(#\w+)'\s*\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+#\w+", RegexOptions.IgnoreCase);

        internal static List<Token> Tokenize(string sql)
        {
            sql = DropTemp.Replace(sql, "DROP TABLE IF EXISTS $1");
            var tokens = new List<Token>();
            var space = false;
            for (int i = 0; i < sql.Length;)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    space = true;
                    i++;
                    continue;
                }
                if (c == '-' && At(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    space = true;
                    continue;
                }
                if (c == '/' && At(sql, i + 1) == '*')
                {
                    i = sql.IndexOf("*/", i + 2) is var end && end < 0 ? sql.Length : end + 2;
                    space = true;
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    i = Closing(sql, sql.IndexOf('\'', i), '\'');
                    tokens.Add(new Token('s', sql[sql.IndexOf('\'', start)..i], space));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    i = Closing(sql, i, close);
                    tokens.Add(new Token('i', sql[(start + 1)..(i - 1)].Replace($"{close}{close}", $"{close}"), space));
                }
                else if ((c == '@' || c == '#') && (char.IsLetterOrDigit(At(sql, i + 1)) || At(sql, i + 1) is '_' or '@'))
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@')) i++;
                    tokens.Add(new Token(c == '@' ? 'v' : 't', sql[start..i], space));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '$')) i++;
                    tokens.Add(new Token('w', sql[start..i], space));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token('n', sql[start..i], space));
                }
                else
                {
                    i += i + 1 < sql.Length && sql.Substring(i, 2) is "<>" or "<=" or ">=" or "!=" or "::" ? 2 : 1;
                    tokens.Add(new Token('p', sql[start..i], space));
                }
                space = false;
            }
            return tokens;
        }

        private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        /// <summary>Index after the closing delimiter; a doubled delimiter stays inside.</summary>
        private static int Closing(string s, int open, char close)
        {
            int i = open + 1;
            while (i < s.Length && (s[i] != close || At(s, i + 1) == close))
            {
                i += s[i] == close ? 2 : 1;
            }
            return Math.Min(i + 1, s.Length);
        }

        /// <summary>Index of the parenthesis that closes the one at open.</summary>
        internal static int Matching(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Text == "(" && t[i].Kind == 'p') depth++;
                if (t[i].Text == ")" && t[i].Kind == 'p' && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        /// <summary>Splits at the commas outside parentheses.</summary>
        internal static List<List<Token>> SplitCommas(List<Token> t)
        {
            var parts = new List<List<Token>> { new() };
            int depth = 0;
            foreach (var token in t)
            {
                if (token.Kind == 'p' && token.Text == "(") depth++;
                if (token.Kind == 'p' && token.Text == ")") depth--;
                if (token.Kind == 'p' && token.Text == "," && depth == 0) parts.Add(new());
                else parts[^1].Add(token);
            }
            return parts;
        }

        internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        internal static string Literal(string text) => "'" + text.Replace("'", "''") + "'";

        /// <summary>A table or procedure name ([dbo].[Name], dbo.Name, Name) as PostgreSQL's.</summary>
        internal static string Name(string name) => Name(Tokenize(name), 0, out _);

        /// <summary>
        /// Only the last dotted part is kept, lower-cased: [dbo].[Orders] and sales.Orders both
        /// give orders, where SQL Server keeps the schemas apart.
        /// </summary>
        internal static string Name(List<Token> t, int i, out int next)
        {
            var name = t[i].Text;
            next = i + 1;
            while (next + 1 < t.Count && t[next].Text == "." && t[next].Kind == 'p')
            {
                name = t[next + 1].Text;
                next += 2;
            }
            return name.ToLowerInvariant();
        }

        /// <summary>A SQL Server column type as PostgreSQL's (nvarchar(max) → text, bit → boolean, ...).</summary>
        internal static string StoreType(string type)
        {
            var m = Regex.Match(type.Trim(), @"^(\w+)\s*(?:\(\s*([^)]*?)\s*\))?$");
            if (!m.Success) return type;
            var size = m.Groups[2].Value.ToLowerInvariant();
            // float(n) drops its size here: float(24) becomes double precision, while SQL Server
            // stores float(1) to float(24) as a four-byte real.
            return m.Groups[1].Value.ToLowerInvariant() switch
            {
                "nvarchar" or "varchar" or "nchar" or "char" when size is "" or "max" => "text",
                "nvarchar" or "varchar" => $"character varying({size})",
                "nchar" or "char" => $"character({size})",
                "ntext" => "text",
                "int" => "integer",
                "tinyint" => "smallint",
                "bit" => "boolean",
                "uniqueidentifier" => "uuid",
                "datetime" or "datetime2" or "smalldatetime" => "timestamp without time zone",
                "float" => "double precision",
                "decimal" or "numeric" => size == "" ? "numeric" : $"numeric({size})",
                _ => type
            };
        }

        /// <summary>T-SQL text of one statement or expression as PostgreSQL text.</summary>
        internal static string Translate(string tsql) => Sql(Tokenize(tsql));

        internal static string Sql(List<Token> t)
        {
            var sb = new StringBuilder();
            var space = false;
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                bool next(string text) => i + 1 < t.Count && t[i + 1].Text.Equals(text, StringComparison.OrdinalIgnoreCase);
                string? text = null;
                space |= k.Space;
                if ((k.Is("dbo") || k.Is("master") || (k.Kind == 'i' && k.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase))) && next("."))
                {
                    i++;
                    continue;
                }
                // Only the four views in SysViews are translated, and in them the fixed roles
                // db_owner, db_datareader and db_datawriter carry the ids -1, -2 and -3, not SQL
                // Server's own ids.
                if (k.Is("sys") && next(".") && i + 2 < t.Count && SysViews.TryGetValue(t[i + 2].Text, out var view))
                {
                    i += 2;
                    var aliased = i + 1 < t.Count && (t[i + 1].Kind == 'w' || t[i + 1].Kind == 'i') && !t[i + 1].IsAny("WHERE", "JOIN", "INNER", "LEFT", "ON", "GROUP", "ORDER", "UNION");
                    text = "(" + view + ")" + (aliased ? "" : " AS " + t[i].Text);
                }
                else if (k.IsAny("NVARCHAR", "VARCHAR", "NCHAR", "DECIMAL", "NUMERIC", "DATETIME2") && next("("))
                {
                    int close = Matching(t, i + 1);
                    text = StoreType(string.Concat(t.GetRange(i, close - i + 1).Select(x => x.Text)));
                    i = close;
                }
                else if (k.IsAny("NVARCHAR", "NCHAR", "NTEXT", "BIT", "UNIQUEIDENTIFIER", "DATETIME", "DATETIME2", "SMALLDATETIME", "FLOAT", "TINYINT"))
                {
                    text = StoreType(k.Text);
                }
                else if (k.Is("ISNULL") && next("(")) text = "COALESCE";
                else if (k.Is("LIKE")) text = "ILIKE";
                else if (k.Is("ASC")) text = "ASC NULLS FIRST";
                else if (k.Is("DESC")) text = "DESC NULLS LAST";
                else if (k.Is("INTO") && i + 1 < t.Count && t[i + 1].Kind == 't' && !(i > 0 && t[i - 1].Is("INSERT"))) text = "INTO TEMP";
                else if (k.Is("TABLE") && i + 1 < t.Count && t[i + 1].Kind == 't' && i > 0 && t[i - 1].Is("CREATE")) text = "TEMP TABLE";
                else if (k.Is("COUNT") && next("("))
                {
                    int close = Matching(t, i + 1);
                    text = "CAST(COUNT(" + Sql(t.GetRange(i + 2, close - i - 2)) + ") AS integer)";
                    i = close;
                }
                else if (k.Is("IS_SRVROLEMEMBER") && next("("))
                {
                    // Only 'sysadmin' is asked, for the current login: a superuser.
                    text = "(SELECT CAST(rolsuper AS integer) FROM pg_roles WHERE rolname = current_user)";
                    // The argument is skipped unread, so any role name gives the login's superuser
                    // flag, while SQL Server answers for the role that is named.
                    i = Matching(t, i + 1);
                }
                else if (k.Kind == 'i') text = Quote(k.Text.ToLowerInvariant());
                else if (k.Kind == 't') text = Quote(k.Text.ToLowerInvariant());
                else if (k.Kind == 'v') text = k.Text.ToLowerInvariant();
                if (space && sb.Length > 0) sb.Append(' ');
                sb.Append(text ?? k.Text);
                space = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// The T-SQL of a migration's Sql operation as PostgreSQL's: CREATE PROCEDURE keeps the
        /// procedure's text in __tsql_procedures (run by TSqlBatch), DROP PROCEDURE removes it,
        /// other statements are translated.
        /// </summary>
        internal static string MigrationSql(string tsql)
        {
            var t = Tokenize(tsql);
            int i = t.Count > 2 && t[0].Is("CREATE") && t[1].Is("OR") ? 3 : 1;
            if (t.Count > i + 1 && t[0].IsAny("CREATE", "ALTER") && t[i].IsAny("PROC", "PROCEDURE"))
            {
                // The procedure's text is stored without being parsed, so a syntax error shows
                // only when EXEC runs it, where SQL Server rejects it at CREATE.
                return Helpers + $"INSERT INTO __tsql_procedures (name, definition) VALUES ({Literal(Name(t, i + 1, out _))}, {Literal(tsql)}) ON CONFLICT (name) DO UPDATE SET definition = EXCLUDED.definition;";
            }
            if (t.Count > 2 && t[0].Is("DROP") && t[1].IsAny("PROC", "PROCEDURE"))
            {
                // Removing a procedure that is not there deletes no row and raises nothing, with
                // or without IF EXISTS, while SQL Server's DROP PROCEDURE without IF EXISTS fails.
                i = t[2].Is("IF") ? 4 : 2;
                return $"DELETE FROM __tsql_procedures WHERE name = {Literal(Name(t, i, out _))};";
            }
            // Only Simple statements are kept, so IF, BEGIN ... END blocks with all they contain,
            // and USE in a migration's Sql are left out rather than run as SQL Server would run
            // them.
            return string.Join(";\n", TSqlBatch.Parse(t).OfType<TSqlBatch.Simple>().Select(s => Sql(s.Tokens))) + ";";
        }
    }
}
