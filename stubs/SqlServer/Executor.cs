// Part of the SQL Server stand-in (see Program.cs): runs a session's statements on the SQLite file of its database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs T-SQL batches against one SQLite file per database in the data folder. Each batch is
    /// tokenized and parsed by TSql, and each simple statement is translated to SQLite and run on
    /// the one open connection. Result rows and DONE tokens are written through the TdsWriter. A
    /// statement's DONE is held back until the next output or the end of the batch decides its more
    /// flag. Transactions are counted here, and only the outermost BEGIN and COMMIT reach SQLite.
    /// </summary>
    internal sealed class Executor : ICatalogInfo, IDisposable
    {
        private const ushort Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5;

        private readonly Options _options;
        private SqliteConnection _connection;
        private Dictionary<string, object> _variables;
        private TdsWriter _writer;
        private byte _doneToken;
        private bool _donePending;
        private ushort _doneStatus, _doneCommand;
        private long _doneCount;
        private long _rowCount;
        private int _transactionCount;
        private long _transactionId;

        public Executor(Options options, string database)
        {
            _options = options;
            Open(database);
        }

        public string Name { get; private set; }

        public IList<string> Databases =>
            Directory.GetFiles(_options.DataFolder, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        public bool TableExists(string name)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type IN ('table', 'view') AND name = $name COLLATE NOCASE";
            command.Parameters.AddWithValue("$name", name);
            return (long)command.ExecuteScalar() > 0;
        }

        private void Open(string database)
        {
            if (database.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new TdsError(911, $"Database '{database}' does not exist.");
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(_options.DataFolder, database + ".db"),
                Pooling = false,
                DefaultTimeout = 30,
            }.ToString());
            connection.Open();
            using (var pragma = connection.CreateCommand())
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL";
                pragma.ExecuteNonQuery();
            }
            var inv = CultureInfo.InvariantCulture;
            connection.CreateFunction("len", (string s) => s?.TrimEnd(' ').Length);
            // DATALENGTH here counts two bytes for every character, even in varchar text, and 8
            // for any other non-null value; SQL Server gives the stored size instead, such as 4
            // for an int.
            connection.CreateFunction("datalength", (object v) => v is byte[] b ? b.Length : v is string s ? s.Length * 2 : v == null ? (int?)null : 8);
            connection.CreateFunction("charindex", (string find, string within) => within == null || find == null ? (int?)null : within.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
            // GETDATE and the other clock functions return text in this stub, where SQL Server
            // returns a datetime or datetime2 value.
            connection.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", inv), false);
            connection.CreateFunction("sysdatetime", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", inv), false);
            connection.CreateFunction("getutcdate", () => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", inv), false);
            connection.CreateFunction("sysutcdatetime", () => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", inv), false);
            // COL_NAME always gives NULL in this stub, unlike SQL Server, which returns the
            // column's name.
            connection.CreateFunction("col_name", (object table, object column) => (string)null);
            connection.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            _connection?.Dispose();
            _connection = connection;
            _transactionCount = 0;
            Name = database;
        }

        /// <summary>A pooled connection handed out again: its transaction is rolled back and its database restored.</summary>
        public void Reset(string loginDatabase, bool keepTransaction)
        {
            if (_transactionCount > 0 && !keepTransaction) Rollback("");
            if (!string.Equals(Name, loginDatabase, StringComparison.OrdinalIgnoreCase) && _transactionCount == 0) Open(loginDatabase);
        }

        public long Begin()
        {
            if (_transactionCount++ == 0)
            {
                Run("BEGIN IMMEDIATE");
                _transactionId++;
            }
            return _transactionId;
        }

        public long Commit()
        {
            if (_transactionCount == 0) throw new TdsError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--_transactionCount == 0) Run("COMMIT");
            return _transactionCount == 0 ? _transactionId : 0;
        }

        public long Rollback(string savepoint)
        {
            if (!string.IsNullOrEmpty(savepoint))
            {
                Run("ROLLBACK TO " + TSql.Quote(savepoint));
                return 0;
            }
            if (_transactionCount == 0) throw new TdsError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            _transactionCount = 0;
            Run("ROLLBACK");
            return _transactionId;
        }

        public void Save(string savepoint) => Run("SAVEPOINT " + TSql.Quote(savepoint));

        private void Run(string sql)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs a batch (or sp_executesql's statement with its parameters) and writes its results: a DONE (or
        /// DONEINPROC, then RETURNSTATUS and DONEPROC) after each statement, an ERROR token at the first failure.
        /// </summary>
        public void RunBatch(string sql, Dictionary<string, object> parameters, TdsWriter writer, bool procedure)
        {
            if (_options.Trace) Console.Error.WriteLine("sqlserver: " + sql.Trim() + (parameters.Count > 0 ? "  -- " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) : ""));
            _variables = parameters;
            _writer = writer;
            _doneToken = procedure ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken;
            _donePending = false;
            var failed = false;
            try
            {
                // The batch stops at its first failing statement, while SQL Server goes on after
                // many statement-level errors, such as a duplicate key.
                foreach (var statement in TSql.Parse(TSql.Tokenize(sql))) Execute(statement);
            }
            catch (Exception e)
            {
                FlushDone();
                var (number, message) = e is TdsError t ? (t.Number, t.Message) : e is SqliteException s ? FromSqlite(s) : (50000, e.Message);
                Console.Error.WriteLine($"sqlserver: error {number}: {message}\n  in: {sql.Trim()}");
                // Every error is sent with state 1 and severity 16, whatever SQL Server would
                // report for it.
                writer.Error(number, 1, 16, message);
                failed = true;
            }
            if (procedure)
            {
                FlushDone();
                writer.ReturnStatus(failed ? -6 : 0);
                writer.Done(TdsWriter.DoneProcToken, failed ? TdsWriter.DoneError : (ushort)0, 0, 0);
            }
            else if (failed) writer.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
            else if (_donePending) writer.Done(_doneToken, _doneStatus, _doneCommand, _doneCount);
            else writer.Done(TdsWriter.DoneToken, 0, 0, 0);
        }

        private static (int, string) FromSqlite(SqliteException e)
        {
            var text = e.Message;
            var quote = text.IndexOf('\'');
            if (quote >= 0) text = text.Substring(quote + 1).TrimEnd('.', '\'');
            Match m;
            if ((m = Regex.Match(text, @"no such table: (?:\w+\.)?(.+)")).Success) return (208, $"Invalid object name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(text, @"no such column: (?:.*\.)?(.+)")).Success) return (207, $"Invalid column name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(text, @"(?:table|index) ""?([^""]+)""? already exists")).Success) return (2714, $"There is already an object named '{m.Groups[1].Value}' in the database.");
            if ((m = Regex.Match(text, @"UNIQUE constraint failed: (.+)")).Success) return (2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key ({m.Groups[1].Value}).");
            if ((m = Regex.Match(text, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success)
                return (515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls.");
            if (text.Contains("syntax error")) return (102, "Incorrect syntax: " + text);
            return (50000, text);
        }

        private void Done(ushort status, ushort command, long count)
        {
            FlushDone();
            _donePending = true;
            _doneStatus = status;
            _doneCommand = command;
            _doneCount = count;
        }

        /// <summary>A statement's DONE is written once it is known whether more follow.</summary>
        private void FlushDone()
        {
            if (!_donePending) return;
            _writer.Done(_doneToken, (ushort)(_doneStatus | TdsWriter.DoneMore), _doneCommand, _doneCount);
            _donePending = false;
        }

        private void Execute(Statement statement)
        {
            switch (statement)
            {
                case Block block:
                    foreach (var s in block.Body) Execute(s);
                    break;
                case IfElse conditional:
                    var holds = Scalar("SELECT CASE WHEN (" + Translate(conditional.Condition, out var variables) + ") THEN 1 ELSE 0 END", variables);
                    if (Convert.ToInt64(holds) != 0) Execute(conditional.Then);
                    else if (conditional.Else != null) Execute(conditional.Else);
                    break;
                case Simple simple:
                    ExecuteSimple(simple.Tokens);
                    break;
            }
        }

        private void ExecuteSimple(List<Token> t)
        {
            var verb = t[0].Text.ToUpperInvariant();
            var second = t.Count > 1 ? t[1] : new Token { Kind = Kind.Semicolon, Text = "" };
            switch (verb)
            {
                case "SELECT" when second.Kind == Kind.Var && t.Count > 2 && t[2].Text == "=":
                    SelectIntoVariables(t);
                    return;
                case "SELECT":
                    Query(t, Select);
                    return;
                case "INSERT": Query(t, Insert); return;
                case "UPDATE": Query(t, Update); return;
                case "DELETE": Query(t, Delete); return;
                case "CREATE" when second.Is("TABLE"):
                    CreateTable(t);
                    return;
                case "CREATE" when t.Any(k => k.Is("INDEX")):
                case "DROP" when second.Is("INDEX"):
                    Index(t);
                    return;
                case "CREATE" when second.Is("DATABASE"):
                    if (Databases.Contains(t[2].Text, StringComparer.OrdinalIgnoreCase)) throw new TdsError(1801, $"Database '{t[2].Text}' already exists.");
                    new Executor(_options, t[2].Text).Dispose();
                    Done(0, 0, 0);
                    return;
                case "ALTER" when second.Is("DATABASE"): // database options (read_committed_snapshot, ...) change nothing here
                    Done(0, 0, 0);
                    return;
                case "ALTER" when second.Is("TABLE"):
                    AlterTable(t);
                    return;
                case "DROP":
                    Query(t, 0);
                    return;
                case "DECLARE":
                    foreach (var declaration in TSql.Split(t, 1, t.Count))
                    {
                        var equals = declaration.FindIndex(k => k.Text == "=");
                        _variables[declaration[0].Text] = equals < 0 ? null : Evaluate(declaration.Skip(equals + 1).ToList());
                    }
                    return;
                case "SET" when second.Kind == Kind.Var:
                    _variables[second.Text] = Evaluate(t.Skip(3).ToList());
                    Done(0, 0, 0);
                    return;
                case "SET": // session options (NOCOUNT, XACT_ABORT, ...) change nothing here
                    Done(0, 0, 0);
                    return;
                case "USE":
                    var database = second.Text;
                    if (!string.Equals(database, Name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_transactionCount > 0) throw new TdsError(226, "USE statement not allowed within a transaction.");
                        FlushDone();
                        var old = Name;
                        Open(database);
                        _writer.EnvChange(1, database, old);
                    }
                    Done(0, 0, 0);
                    return;
                case "BEGIN": Begin(); Done(0, 0, 0); return;
                case "COMMIT": Commit(); Done(0, 0, 0); return;
                case "ROLLBACK": Rollback(t.Skip(1).FirstOrDefault(k => !k.Is("TRAN") && !k.Is("TRANSACTION"))?.Text); Done(0, 0, 0); return;
                case "SAVE": Save(t.Last().Text); Done(0, 0, 0); return;
                case "EXEC" when second.Kind == Kind.LParen:
                case "EXECUTE" when second.Kind == Kind.LParen:
                case "EXEC" when second.Is("sp_executesql") && t.Count == 3:
                case "EXECUTE" when second.Is("sp_executesql") && t.Count == 3:
                    // EXECUTE('...') and EXECUTE sp_executesql N'...' run the text they are given.
                    var expression = second.Kind == Kind.LParen ? t.Skip(2).Take(TSql.Matching(t, 1) - 2).ToList() : t.Skip(2).ToList();
                    var text = Convert.ToString(Evaluate(expression), CultureInfo.InvariantCulture);
                    foreach (var statement in TSql.Parse(TSql.Tokenize(text))) Execute(statement);
                    return;
            }
            // PRINT, TRUNCATE, RETURN and WHILE are split off as statements by TSql but end here
            // with error 102, where SQL Server runs them.
            throw new TdsError(102, $"Statement not supported by the SQL Server stand-in: {string.Join(" ", t.Take(8))} ...");
        }

        private string Translate(IList<Token> t, out HashSet<string> variables)
        {
            variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return TSql.Translate(t, this, variables);
        }

        private SqliteCommand Command(string sql, IEnumerable<string> variables)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var name in variables)
            {
                object value;
                if (name == "@__rowcount") value = _rowCount;
                else if (name == "@__trancount") value = _transactionCount;
                else if (!_variables.TryGetValue(name, out value)) throw new TdsError(137, $"Must declare the scalar variable \"{name}\".");
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        private object Scalar(string sql, IEnumerable<string> variables)
        {
            using var command = Command(sql, variables);
            var value = command.ExecuteScalar();
            return value is DBNull ? null : value;
        }

        private object Evaluate(List<Token> expression) => Scalar("SELECT " + Translate(expression, out var variables), variables);

        private void Query(List<Token> t, ushort kind)
        {
            var sql = Translate(t, out var variables);
            if (_options.Trace) Console.Error.WriteLine("sqlserver:   sqlite: " + sql);
            using var command = Command(sql, variables);
            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                reader.Read();
                _rowCount = Math.Max(reader.RecordsAffected, 0);
                Done(kind == 0 ? (ushort)0 : TdsWriter.DoneCount, kind, _rowCount);
                return;
            }
            var declared = new SqlType?[reader.FieldCount];
            for (var i = 0; i < declared.Length; i++)
            {
                try { declared[i] = TdsTypes.FromDeclared(reader.GetDataTypeName(i)); }
                catch (InvalidOperationException) { }
            }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var hints = TSql.TypeHints(t);
            var columns = new List<Column>();
            for (var i = 0; i < declared.Length; i++)
            {
                var name = reader.GetName(i);
                var type = declared[i] ?? (hints.TryGetValue(name, out var hint) ? TdsTypes.FromDeclared(hint) : null) ?? TdsTypes.FromValues(rows, i);
                var max = rows.Any(r => r[i] is string s ? s.Length > 4000 : r[i] is byte[] b && b.Length > 8000);
                columns.Add(new Column { Name = name, Type = type, Max = max });
            }
            FlushDone();
            _writer.ColumnMetadata(columns);
            foreach (var row in rows) _writer.Row(columns, row);
            _rowCount = rows.Count;
            Done(TdsWriter.DoneCount, Select, rows.Count);
        }

        private void SelectIntoVariables(List<Token> t)
        {
            // SELECT @a = x, @b = y FROM ...: the last row's values are assigned; no row leaves them as they were.
            var fromAt = t.FindIndex(k => k.Is("FROM"));
            var items = TSql.Split(t, 1, fromAt < 0 ? t.Count : fromAt);
            var select = new List<Token> { t[0] };
            foreach (var item in items)
            {
                if (select.Count > 1) select.Add(new Token { Kind = Kind.Comma, Text = "," });
                select.AddRange(item.Skip(2));
            }
            if (fromAt >= 0) select.AddRange(t.Skip(fromAt));
            using var command = Command(Translate(select, out var variables), variables);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                for (var i = 0; i < items.Count; i++) _variables[items[i][0].Text] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            Done(0, 0, 0);
        }

        private void CreateTable(List<Token> t)
        {
            var open = t.FindIndex(k => k.Kind == Kind.LParen);
            var name = t[open - 1].Text;
            var definitions = new List<string>();
            var hasIdentity = false;
            var variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = TSql.SplitList(t, open, out _);
            foreach (var item in items.Where(i => !IsConstraint(i)))
            {
                definitions.Add(TSql.ColumnDefinition(item, this, variables, out var identity));
                hasIdentity |= identity;
            }
            // Table constraints: the primary key (unless IDENTITY made its column SQLite's key), unique and foreign keys.
            foreach (var item in items.Where(IsConstraint))
            {
                if (hasIdentity && item.Any(k => k.Is("PRIMARY"))) continue;
                definitions.Add(TSql.Translate(item, this, variables));
            }
            var sql = $"CREATE TABLE {TSql.Quote(name)} ({string.Join(", ", definitions)})";
            if (_options.Trace) Console.Error.WriteLine("sqlserver:   sqlite: " + sql);
            using var command = Command(sql, variables);
            command.ExecuteNonQuery();
            Done(0, 0, 0);
        }

        private static bool IsConstraint(List<Token> item) =>
            item.Count > 0 && (item[0].Is("CONSTRAINT") || item[0].Is("PRIMARY") || item[0].Is("UNIQUE") || item[0].Is("FOREIGN") || item[0].Is("CHECK"));

        private void AlterTable(List<Token> t)
        {
            // ALTER TABLE [dbo].[X] ADD [c] type ... | DROP COLUMN [c] | ADD/DROP CONSTRAINT | ALTER COLUMN
            var action = t.FindIndex(k => k.Is("ADD") || k.Is("DROP") || k.Is("ALTER") && k != t[0]);
            var table = TSql.Quote(t[action - 1].Text);
            var next = t[action + 1];
            string sql = null;
            if (t[action].Is("ADD") && !next.Is("CONSTRAINT") && !next.Is("PRIMARY") && !next.Is("FOREIGN") && !next.Is("UNIQUE"))
            {
                var variables = new HashSet<string>();
                sql = $"ALTER TABLE {table} ADD COLUMN " + TSql.ColumnDefinition(t.Skip(action + 1).ToList(), this, variables, out _);
            }
            else if (t[action].Is("DROP") && next.Is("COLUMN"))
                sql = $"ALTER TABLE {table} DROP COLUMN {TSql.Quote(t[action + 2].Text)}";
            // SQLite keeps no named constraints and no strict column types: the rest leaves the table as it is.
            if (sql != null) Run(sql);
            else Console.Error.WriteLine("sqlserver: kept the table as it is for: " + string.Join(" ", t));
            Done(0, 0, 0);
        }

        private void Index(List<Token> t)
        {
            // Index names are per table in SQL Server and per database in SQLite: the table name is put before them.
            var indexAt = t.FindIndex(k => k.Is("INDEX"));
            var onAt = t.FindIndex(k => k.Is("ON"));
            var table = t[onAt + 1].Is("dbo") || t[onAt + 2].Kind == Kind.Dot ? t[onAt + 3].Text : t[onAt + 1].Text;
            var name = TSql.Quote(table + "." + t[indexAt + 1].Text);
            if (t[0].Is("DROP"))
            {
                Run("DROP INDEX IF EXISTS " + name);
            }
            else
            {
                var unique = t.Take(indexAt).Any(k => k.Is("UNIQUE")) ? "UNIQUE " : "";
                var open = t.FindIndex(onAt, k => k.Kind == Kind.LParen);
                var columns = TSql.SplitList(t, open, out _).Select(c => string.Join(" ", c.Select(k => k.Kind == Kind.Quoted ? TSql.Quote(k.Text) : k.Text)));
                Run($"CREATE {unique}INDEX {name} ON {TSql.Quote(table)} ({string.Join(", ", columns)})");
            }
            Done(0, 0, 0);
        }

        public void Dispose() => _connection?.Dispose();
    }
}
