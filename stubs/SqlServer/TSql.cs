// Part of the SQL Server stand-in (see Program.cs): reads T-SQL and writes the SQLite that does the same work.
// It covers what EF6's SQL Server provider, DbMigrator and the plug-ins send: brackets and the [dbo] schema,
// N'' and 0x literals, TOP (n), IDENTITY, scope_identity() and @@ROWCOUNT, (max) types, CREATE TABLE with its
// constraints, ALTER TABLE ADD/DROP, indexes, IF/ELSE, DECLARE/SET, serverproperty, db_id, object_id,
// SCHEMA_NAME(), sys.databases, sys.default_constraints and INFORMATION_SCHEMA.TABLES/COLUMNS. Text columns are
// made COLLATE NOCASE, as SQL Server's default collation compares case-insensitively. Anything else is not T-SQL
// it knows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Turns T-SQL text into tokens and groups them into simple, IF/ELSE and BEGIN...END statements
    /// at starter keywords. It then rewrites one statement's tokens into SQLite text and collects
    /// the variables that statement names, so the caller can bind them. Catalog lookups go through
    /// ICatalogInfo. Parenthesis depth decides both the statement boundaries and where the LIMIT
    /// for TOP is placed.
    /// </summary>
    internal enum Kind { Word, Quoted, Str, NStr, Hex, Num, Var, Op, LParen, RParen, Comma, Dot, Semicolon }

    internal sealed class Token
    {
        public Kind Kind;
        public string Text; // the name for Word/Quoted, the content for Str/NStr, the digits for Hex

        public bool Is(string word) => Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsName => Kind == Kind.Word || Kind == Kind.Quoted;
        public bool IsString => Kind == Kind.Str || Kind == Kind.NStr;
        public override string ToString() => Text;
    }

    internal abstract class Statement
    {
    }

    internal sealed class Simple : Statement
    {
        public List<Token> Tokens;
    }

    internal sealed class IfElse : Statement
    {
        public List<Token> Condition;
        public Statement Then, Else;
    }

    internal sealed class Block : Statement
    {
        public List<Statement> Body = new List<Statement>();
    }

    /// <summary>What the translation needs to know about the database it runs in.</summary>
    internal interface ICatalogInfo
    {
        string Name { get; }
        IList<string> Databases { get; }
        bool TableExists(string name);
    }

    internal static class TSql
    {
        private static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END",
            "EXEC", "EXECUTE", "USE", "COMMIT", "ROLLBACK", "SAVE", "PRINT", "TRUNCATE", "RETURN", "WHILE",
        };

        private static readonly HashSet<string> CharTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvarchar", "varchar", "nchar", "char", "ntext", "text", "sysname",
        };

        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && At(sql, i + 1) == '*') { var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = end < 0 ? sql.Length : end + 2; continue; }
                var start = i;
                if (c == '[' || c == '"')
                {
                    var close = c == '[' ? ']' : '"';
                    var name = new StringBuilder();
                    for (i++; i < sql.Length; i++)
                    {
                        if (sql[i] == close)
                        {
                            if (At(sql, i + 1) != close) break;
                            i++;
                        }
                        name.Append(sql[i]);
                    }
                    i++;
                    tokens.Add(new Token { Kind = Kind.Quoted, Text = name.ToString() });
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    var kind = c == '\'' ? Kind.Str : Kind.NStr;
                    i += kind == Kind.Str ? 1 : 2;
                    var text = new StringBuilder();
                    for (; i < sql.Length; i++)
                    {
                        if (sql[i] == '\'')
                        {
                            if (At(sql, i + 1) != '\'') break;
                            i++;
                        }
                        text.Append(sql[i]);
                    }
                    i++;
                    tokens.Add(new Token { Kind = kind, Text = text.ToString() });
                }
                else if (c == '0' && (At(sql, i + 1) == 'x' || At(sql, i + 1) == 'X'))
                {
                    for (i += 2; i < sql.Length && Uri.IsHexDigit(sql[i]); i++) { }
                    tokens.Add(new Token { Kind = Kind.Hex, Text = sql.Substring(start + 2, i - start - 2) });
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' ||
                           ((sql[i] == 'e' || sql[i] == 'E') && (char.IsDigit(At(sql, i + 1)) || At(sql, i + 1) == '-' || At(sql, i + 1) == '+'))))
                        i += sql[i] == 'e' || sql[i] == 'E' ? 2 : 1;
                    tokens.Add(new Token { Kind = Kind.Num, Text = sql.Substring(start, i - start) });
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    for (i++; i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '$' || sql[i] == '#'); i++) { }
                    tokens.Add(new Token { Kind = c == '@' ? Kind.Var : Kind.Word, Text = sql.Substring(start, i - start) });
                }
                else
                {
                    i++;
                    var kind = c switch { '(' => Kind.LParen, ')' => Kind.RParen, ',' => Kind.Comma, '.' => Kind.Dot, ';' => Kind.Semicolon, _ => Kind.Op };
                    if (kind == Kind.Op && i < sql.Length && "=<>".IndexOf(sql[i]) >= 0 && "<>!".IndexOf(c) >= 0) i++;
                    tokens.Add(new Token { Kind = kind, Text = sql.Substring(start, i - start) });
                }
            }
            return tokens;
        }

        private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        public static List<Statement> Parse(List<Token> tokens)
        {
            var statements = new List<Statement>();
            var i = 0;
            while (i < tokens.Count)
            {
                if (tokens[i].Kind == Kind.Semicolon) { i++; continue; }
                statements.Add(ParseStatement(tokens, ref i));
            }
            return statements;
        }

        private static Statement ParseStatement(List<Token> t, ref int i)
        {
            while (i < t.Count && t[i].Kind == Kind.Semicolon) i++;
            if (i >= t.Count) return new Block();
            if (t[i].Is("IF"))
            {
                i++;
                var statement = new IfElse { Condition = ReadUntilBoundary(t, ref i, null) };
                statement.Then = ParseStatement(t, ref i);
                while (i < t.Count && t[i].Kind == Kind.Semicolon) i++;
                if (i < t.Count && t[i].Is("ELSE"))
                {
                    i++;
                    statement.Else = ParseStatement(t, ref i);
                }
                return statement;
            }
            if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION"))))
            {
                i++;
                var block = new Block();
                while (i < t.Count && !t[i].Is("END"))
                {
                    if (t[i].Kind == Kind.Semicolon) { i++; continue; }
                    block.Body.Add(ParseStatement(t, ref i));
                }
                i++;
                return block;
            }
            var first = t[i];
            var tokens = new List<Token> { first };
            i++;
            tokens.AddRange(ReadUntilBoundary(t, ref i, first));
            return new Simple { Tokens = tokens };
        }

        /// <summary>Reads up to the next statement at this level: a starter keyword outside parentheses and CASE.</summary>
        private static List<Token> ReadUntilBoundary(List<Token> t, ref int i, Token first)
        {
            var result = new List<Token>();
            int depth = 0, cases = 0;
            var sawValues = false;
            for (; i < t.Count; i++)
            {
                var k = t[i];
                if (depth == 0 && cases == 0)
                {
                    if (k.Kind == Kind.Semicolon) break;
                    if (k.Kind == Kind.Word && Starters.Contains(k.Text) && !Continues(t, i, first, sawValues)) break;
                }
                if (k.Kind == Kind.LParen) depth++;
                else if (k.Kind == Kind.RParen) depth--;
                else if (k.Is("CASE")) cases++;
                else if (k.Is("END") && cases > 0) cases--;
                else if (k.Is("VALUES")) sawValues = true;
                result.Add(k);
            }
            return result;
        }

        private static bool Continues(List<Token> t, int i, Token first, bool sawValues)
        {
            var k = t[i];
            var previous = i > 0 ? t[i - 1] : null;
            var next = i + 1 < t.Count ? t[i + 1] : null;
            if (first == null) return false;
            if (k.Is("SELECT")) return previous != null && (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT"))
                                    || (first.Is("INSERT") && !sawValues);
            if (k.Is("SET")) return first.Is("UPDATE") || (previous != null && (previous.Is("DELETE") || previous.Is("UPDATE")));
            if (k.Is("DELETE") || k.Is("UPDATE")) return previous != null && previous.Is("ON");
            if (k.Is("ALTER")) return next != null && next.Is("COLUMN");
            if (k.Is("DROP")) return next != null && (next.Is("COLUMN") || next.Is("CONSTRAINT"));
            if (k.Is("IF")) return previous != null && (previous.Is("TABLE") || previous.Is("INDEX"));
            return false;
        }

        /// <summary>
        /// The SQLite text of one simple statement (SELECT, INSERT, UPDATE, DELETE, DROP ...), with the variables it
        /// uses. @@ROWCOUNT and @@TRANCOUNT become the variables @__rowcount and @__trancount.
        /// </summary>
        public static string Translate(IList<Token> t, ICatalogInfo catalog, ISet<string> variables)
        {
            var output = new List<string>();
            var calls = new Stack<string>();
            var limits = new List<(int depth, string count)>();
            var depth = 0;
            for (var i = 0; i < t.Count; i++)
            {
                var k = t[i];
                var next = i + 1 < t.Count ? t[i + 1] : null;
                var previous = i > 0 ? t[i - 1] : null;
                switch (k.Kind)
                {
                    case Kind.LParen:
                        depth++;
                        calls.Push(previous != null && previous.Kind == Kind.Word ? previous.Text.ToLowerInvariant() : "");
                        output.Add("(");
                        continue;
                    case Kind.RParen:
                        CloseLimit(output, limits, depth);
                        depth--;
                        if (calls.Count > 0) calls.Pop();
                        output.Add(")");
                        continue;
                    case Kind.Str:
                    case Kind.NStr:
                        output.Add(Literal(k.Text));
                        continue;
                    case Kind.Hex:
                        output.Add("X'" + (k.Text.Length % 2 == 1 ? "0" : "") + k.Text + "'");
                        continue;
                    // Only a + next to a string literal becomes ||, so two string columns joined
                    // with + are added as numbers by SQLite, where SQL Server concatenates them.
                    case Kind.Op:
                        // T-SQL joins strings with +; SQLite with ||. A string literal beside + marks a join.
                        output.Add(k.Text == "+" && ((previous?.IsString ?? false) || (next?.IsString ?? false)) ? "||" : k.Text);
                        continue;
                    case Kind.Var:
                        // @@SPID is always 51 and @@VERSION a fixed text here, where SQL Server
                        // reports the session's own id and its real version.
                        var name = k.Text.ToUpperInvariant();
                        if (name == "@@ROWCOUNT") name = "@__rowcount";
                        else if (name == "@@TRANCOUNT") name = "@__trancount";
                        else if (name == "@@IDENTITY") { output.Add("last_insert_rowid()"); continue; }
                        else if (name == "@@SPID") { output.Add("51"); continue; }
                        else if (name == "@@VERSION") { output.Add(Literal("Microsoft SQL Server 2016 (stand-in over SQLite)")); continue; }
                        else name = k.Text;
                        variables.Add(name);
                        output.Add(name);
                        continue;
                    case Kind.Word:
                    case Kind.Quoted:
                        break;
                    default:
                        output.Add(k.Text);
                        continue;
                }

                // Multi-part names: [dbo].[X] is X; sys.* and INFORMATION_SCHEMA.* are the catalog views.
                if (next != null && next.Kind == Kind.Dot && i + 2 < t.Count && t[i + 2].IsName)
                {
                    if (string.Equals(k.Text, "dbo", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                    if (string.Equals(k.Text, "sys", StringComparison.OrdinalIgnoreCase) || string.Equals(k.Text, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    {
                        var view = k.Text.ToUpperInvariant() + "." + t[i + 2].Text.ToUpperInvariant();
                        i += 2;
                        output.Add(CatalogView(view, catalog));
                        if (!(i + 1 < t.Count && (t[i + 1].Is("AS") || t[i + 1].Kind == Kind.Quoted))) output.Add(Quote(t[i].Text));
                        continue;
                    }
                }
                if (k.Kind == Kind.Quoted)
                {
                    output.Add(Quote(k.Text));
                    continue;
                }
                var word = k.Text.ToUpperInvariant();
                if (next != null && next.Kind == Kind.LParen && Function(t, ref i, word, catalog, output)) continue;
                if (calls.Count > 0 && (calls.Peek() == "cast" || calls.Peek() == "convert") && previous != null && previous.Is("AS"))
                {
                    i = TypeName(t, i, output);
                    continue;
                }
                switch (word)
                {
                    case "INSERT":
                        output.Add(next != null && next.Is("INTO") ? "INSERT" : "INSERT INTO");
                        break;
                    case "DELETE":
                        output.Add(i == 0 && !(next != null && next.Is("FROM")) ? "DELETE FROM" : "DELETE");
                        break;
                    case "CLUSTERED":
                    case "NONCLUSTERED":
                        break;
                    case "TOP":
                        // TOP (n) becomes LIMIT n at the end of this SELECT.
                        string count;
                        if (next != null && next.Kind == Kind.LParen)
                        {
                            var close = Matching(t, i + 1);
                            count = "(" + Translate(t.Skip(i + 2).Take(close - i - 2).ToList(), catalog, variables) + ")";
                            i = close;
                        }
                        else
                        {
                            count = Translate(new[] { next }, catalog, variables);
                            i++;
                        }
                        limits.Add((depth, count));
                        break;
                    default:
                        output.Add(k.Text);
                        break;
                }
            }
            CloseLimit(output, limits, depth);
            return string.Join(" ", output);
        }

        private static void CloseLimit(List<string> output, List<(int depth, string count)> limits, int depth)
        {
            for (var j = limits.Count - 1; j >= 0; j--)
            {
                if (limits[j].depth != depth) continue;
                output.Add("LIMIT " + limits[j].count);
                limits.RemoveAt(j);
            }
        }

        /// <summary>T-SQL functions SQLite lacks or names otherwise. Returns false for the rest.</summary>
        private static bool Function(IList<Token> t, ref int i, string word, ICatalogInfo catalog, List<string> output)
        {
            var close = Matching(t, i + 1);
            var argument = t.Skip(i + 2).Take(close - i - 2).FirstOrDefault(a => a.IsString)?.Text;
            switch (word)
            {
                case "SCOPE_IDENTITY": output.Add("last_insert_rowid"); return true;
                case "ISNULL": output.Add("ifnull"); return true;
                case "SUBSTRING": output.Add("substr"); return true;
                case "COUNT_BIG": output.Add("count"); return true;
                case "SCHEMA_NAME": output.Add(Literal("dbo")); break;
                case "DB_NAME": output.Add(Literal(catalog.Name)); break;
                case "SERVERPROPERTY": output.Add(ServerProperty(argument)); break;
                case "DB_ID":
                    // Every catalog exists here: its file is made when it is first logged into (or by CREATE DATABASE).
                    var databases = catalog.Databases.ToList();
                    var index = databases.FindIndex(d => string.Equals(d, argument ?? catalog.Name, StringComparison.OrdinalIgnoreCase));
                    // DB_ID of a name with no file here gives a number past the last database,
                    // where SQL Server gives NULL.
                    output.Add((index < 0 ? databases.Count + 1 : index + 1).ToString());
                    break;
                case "OBJECT_ID":
                    var objectName = argument?.Split('.').Last().Trim('[', ']', '"');
                    // OBJECT_ID gives a number made from a hash of the name, not the id SQL Server
                    // keeps for the object, so two names can share a number.
                    output.Add(objectName != null && catalog.TableExists(objectName) ? (Math.Abs(objectName.ToLowerInvariant().GetHashCode()) | 1).ToString() : "NULL");
                    break;
                default:
                    return false;
            }
            i = close;
            return true;
        }

        private static string ServerProperty(string name)
        {
            // SERVERPROPERTY answers from fixed values, not from the running server.
            switch ((name ?? "").ToUpperInvariant())
            {
                case "ENGINEEDITION": return "3";
                case "PRODUCTVERSION": return Literal("13.0.4001.0");
                case "PRODUCTLEVEL": return Literal("RTM");
                case "EDITION": return Literal("Developer Edition (64-bit)");
                case "SERVERNAME": case "MACHINENAME": return Literal("127.0.0.1");
                case "COLLATION": return Literal("SQL_Latin1_General_CP1_CI_AS");
                default: return "NULL";
            }
        }

        /// <summary>The catalog views callers probe, as subqueries over SQLite's schema and the data folder.</summary>
        private static string CatalogView(string view, ICatalogInfo catalog)
        {
            const string tables = "FROM sqlite_master m WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite~_%' ESCAPE '~'";
            switch (view)
            {
                case "SYS.DATABASES":
                    // sys.databases here has only the name, database_id and collation_name
                    // columns.
                    return "(" + string.Join(" UNION ALL ", catalog.Databases.Select((d, n) =>
                        $"SELECT {Literal(d)} AS name, {n + 1} AS database_id, {Literal("SQL_Latin1_General_CP1_CI_AS")} AS collation_name")) + ")";
                case "INFORMATION_SCHEMA.TABLES":
                    return $"(SELECT {Literal(catalog.Name)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, " +
                           $"CASE m.type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE {tables})";
                case "INFORMATION_SCHEMA.COLUMNS":
                    return $"(SELECT {Literal(catalog.Name)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, " +
                           "p.cid + 1 AS ORDINAL_POSITION, CASE p.\"notnull\" WHEN 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, " +
                           "CASE WHEN p.type = 'INTEGER' THEN 'int' WHEN instr(p.type, '(') > 0 THEN lower(substr(p.type, 1, instr(p.type, '(') - 1)) ELSE lower(p.type) END AS DATA_TYPE " +
                           $"FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite~_%' ESCAPE '~')";
                case "SYS.DEFAULT_CONSTRAINTS": // SQLite keeps no named default constraints
                    return "(SELECT NULL AS name, NULL AS object_id, NULL AS parent_object_id, NULL AS parent_column_id WHERE 0)";
                default:
                    return Quote(view.ToLowerInvariant()); // SQLite answers "no such table", which becomes error 208
            }
        }

        /// <summary>A type name: [nvarchar](max) becomes nvarchar(-1), kept as the column's declared type.</summary>
        private static int TypeName(IList<Token> t, int i, List<string> output)
        {
            var name = t[i].Text;
            if (i + 1 < t.Count && t[i + 1].Kind == Kind.LParen)
            {
                var close = Matching(t, i + 1);
                var arguments = t.Skip(i + 2).Take(close - i - 2).Select(a => a.Is("max") ? "-1" : a.Text);
                output.Add(name + "(" + string.Join("", arguments) + ")");
                return close;
            }
            output.Add(name);
            return i;
        }

        /// <summary>A column definition: IDENTITY becomes SQLite's autoincrementing key; text columns compare case-insensitively.</summary>
        public static string ColumnDefinition(IList<Token> t, ICatalogInfo catalog, ISet<string> variables, out bool identity)
        {
            var output = new List<string> { Quote(t[0].Text) };
            var typeEnd = TypeName(t, 1, output);
            var rest = new List<Token>();
            identity = false;
            for (var i = typeEnd + 1; i < t.Count; i++)
            {
                if (t[i].Is("IDENTITY"))
                {
                    identity = true;
                    // The IDENTITY seed and increment are skipped, so keys start at 1 and step by
                    // 1 as SQLite's AUTOINCREMENT gives them, whatever IDENTITY(seed, increment)
                    // would give in SQL Server.
                    if (i + 1 < t.Count && t[i + 1].Kind == Kind.LParen) i = Matching(t, i + 1);
                    continue;
                }
                rest.Add(t[i]);
            }
            // SQLite's NOCASE folds only ASCII letters, so non-ASCII text still compares
            // case-sensitively, unlike SQL Server's case-insensitive default collation.
            if (identity) output[1] = "INTEGER PRIMARY KEY AUTOINCREMENT";
            else if (CharTypes.Contains(t[1].Text)) output.Add("COLLATE NOCASE");
            if (rest.Count > 0) output.Add(Translate(rest, catalog, variables));
            return string.Join(" ", output);
        }

        /// <summary>Splits a parenthesised list at its top-level commas.</summary>
        public static List<List<Token>> SplitList(IList<Token> t, int open, out int close)
        {
            close = Matching(t, open);
            return Split(t, open + 1, close);
        }

        /// <summary>Splits t[from..to) at its top-level commas.</summary>
        public static List<List<Token>> Split(IList<Token> t, int from, int to)
        {
            var items = new List<List<Token>> { new List<Token>() };
            var depth = 0;
            for (var i = from; i < to; i++)
            {
                if (t[i].Kind == Kind.LParen) depth++;
                if (t[i].Kind == Kind.RParen) depth--;
                if (t[i].Kind == Kind.Comma && depth == 0) items.Add(new List<Token>());
                else items[items.Count - 1].Add(t[i]);
            }
            return items;
        }

        public static int Matching(IList<Token> t, int open)
        {
            var depth = 0;
            for (var i = open; i < t.Count; i++)
            {
                if (t[i].Kind == Kind.LParen) depth++;
                else if (t[i].Kind == Kind.RParen && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        /// <summary>
        /// Declared types of computed result columns, by alias: EF writes CAST(... AS bit) AS [C1] (also inside
        /// CASE), and SQLite keeps no type for such a column.
        /// </summary>
        public static Dictionary<string, string> TypeHints(IList<Token> t)
        {
            var hints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i + 3 < t.Count; i++)
            {
                if (!t[i].Is("AS") || !t[i + 1].IsName) continue;
                var j = i + 2;
                if (t[j].Kind == Kind.LParen) j = Matching(t, j) + 1;
                if (j >= t.Count || t[j].Kind != Kind.RParen) continue;
                j++;
                if (j < t.Count && t[j].Is("END")) j++;
                if (j + 1 < t.Count && t[j].Is("AS") && t[j + 1].IsName) hints[t[j + 1].Text] = t[i + 1].Text;
            }
            return hints;
        }

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        public static string Literal(string text) => "'" + text.Replace("'", "''") + "'";
    }
}
