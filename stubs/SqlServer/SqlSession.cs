// Stand-in for SQL Server (stubs/SqlServer): one client connection's session.
// It runs a T-SQL batch statement by statement on the SQLite file of the current database: USE, DECLARE @t TABLE,
// CREATE TABLE (types recorded), and everything else rewritten by TSqlRewriter and handed to SQLite with the
// parameters bound; and the transactions of the client's transaction manager requests. Each SELECT result is read whole and each column given its SQL Server type: the declared type of
// the table column it comes from, else the type of the expression (COUNT, SUM(col), GETDATE(), ...), else its values.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Parameter
    {
        public string Name;
        public object Value;
    }

    class ColumnInfo
    {
        public string Name;
        public SqlType Type;
    }

    /// <summary>ENVCHANGE: Type 1 database (strings), 8/9/10 begin/commit/rollback transaction (descriptors).</summary>
    class EnvChange
    {
        public byte Type;
        public object New;
        public object Old;
    }

    class StatementResult
    {
        public const byte CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
        public byte CurCmd;
        public bool HasCount;
        public long Count;
        public List<ColumnInfo> Columns;
        public List<object[]> Rows;
        public List<EnvChange> Env = new List<EnvChange>();
    }

    partial class SqlSession : IDisposable
    {
        public DatabaseFile Database;
        public int TranCount;
        SqliteConnection _conn;
        byte[] _descriptor;
        static long _nextDescriptor;
        readonly Dictionary<string, string> _tableVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, SqlType>> _tempTypes = new Dictionary<string, Dictionary<string, SqlType>>(StringComparer.OrdinalIgnoreCase);

        public void Open(DatabaseFile db)
        {
            if (TranCount > 0) throw new SqlError(3902, "USE of another database is not supported in an open transaction by this stand-in.");
            _conn?.Dispose();
            Database = db;
            _conn = Databases.Connect(db);
        }

        public void Dispose()
        {
            _conn?.Dispose();
            _conn = null;
        }

        /// <summary>Runs SQL on SQLite as it is (no rewriting).</summary>
        public void Run(string sql)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        // ------------------------------------------------------------
        // transactions
        // ------------------------------------------------------------
        public EnvChange BeginTransaction()
        {
            if (TranCount++ > 0) return null;
            try
            {
                // SQL Server's BEGIN TRANSACTION takes no locks by itself, but BEGIN IMMEDIATE
                // takes SQLite's write lock on the whole file. A second session's BEGIN waits up
                // to the 20-second busy timeout and then comes back as error 1222.
                Run("BEGIN IMMEDIATE");
            }
            catch (SqliteException e)
            {
                TranCount = 0;
                throw Translate(e);
            }
            _descriptor = BitConverter.GetBytes(System.Threading.Interlocked.Increment(ref _nextDescriptor));
            return new EnvChange { Type = 8, New = _descriptor, Old = new byte[0] };
        }

        public EnvChange CommitTransaction()
        {
            if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount--;
            if (TranCount > 0) return null;
            Run("COMMIT");
            return new EnvChange { Type = 9, New = new byte[0], Old = _descriptor };
        }

        public EnvChange RollbackTransaction()
        {
            if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            Run("ROLLBACK");
            return new EnvChange { Type = 10, New = new byte[0], Old = _descriptor };
        }

        /// <summary>The pool's reset of a connection: back to the login database, open transaction rolled back unless kept.</summary>
        public void Reset(DatabaseFile loginDatabase, bool keepTransaction)
        {
            if (TranCount > 0 && !keepTransaction) RollbackTransaction();
            if (Database != loginDatabase && TranCount == 0) Open(loginDatabase);
        }

        // ------------------------------------------------------------
        // batches
        // ------------------------------------------------------------
        /// <summary>Runs a batch; the results of its statements go to results. Returns the error that stopped it, or null.</summary>
        public SqlError Execute(string sql, List<Parameter> parameters, List<StatementResult> results)
        {
            try
            {
                foreach (var st in SplitBatch(sql))
                {
                    var result = new StatementResult();
                    ExecuteStatement(st, parameters, result);
                    results.Add(result);
                }
                return null;
            }
            catch (SqlError e)
            {
                return e;
            }
            catch (SqliteException e)
            {
                return Translate(e);
            }
            finally
            {
                foreach (string temp in _tableVariables.Values)
                {
                    try
                    {
                        Run("DROP TABLE IF EXISTS temp.\"" + temp + "\"");
                    }
                    catch (SqliteException) { }
                    _tempTypes.Remove(temp);
                }
                _tableVariables.Clear();
            }
        }

        static SqlError Translate(SqliteException e)
        {
            string m = e.Message;
            if (m.Contains("UNIQUE constraint failed") || m.Contains("PRIMARY KEY")) return new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. (" + m + ")");
            if (m.Contains("NOT NULL constraint failed")) return new SqlError(515, "Cannot insert the value NULL into column; column does not allow nulls. (" + m + ")");
            if (m.Contains("no such table")) return new SqlError(208, "Invalid object name. (" + m + ")");
            if (m.Contains("no such column")) return new SqlError(207, "Invalid column name. (" + m + ")");
            if (m.Contains("syntax error")) return new SqlError(102, "Incorrect syntax. (" + m + ")");
            if (m.Contains("locked") || m.Contains("busy")) return new SqlError(1222, "Lock request time out period exceeded. (" + m + ")");
            return new SqlError(50000, m);
        }

        void ExecuteStatement(Statement st, List<Parameter> parameters, StatementResult result)
        {
            if (ExecuteSchemaChange(st)) return;    // SchemaChanges.cs
            var t = st.Tokens;
            Token second = st.At(1);
            switch (st.FirstWord)
            {
                case "USE":
                    var old = Database;
                    Open(Databases.Get(second.Name));
                    result.Env.Add(new EnvChange { Type = 1, New = Database.Name, Old = old.Name });
                    return;
                case "DECLARE":
                    DeclareTable(st);
                    return;
                case "CREATE":
                    if (second != null && second.Is("TABLE"))
                    {
                        CreateTable(t, false);
                        return;
                    }
                    break;
            }
            TSqlRewriter.Rewrite(st, _tableVariables);
            Query(st, parameters, result);
        }

        /// <summary>DECLARE @t [AS] TABLE (...) becomes a temp table for the batch.</summary>
        void DeclareTable(Statement st)
        {
            var t = st.Tokens;
            int table = t.FindIndex(x => x.Is("TABLE"));
            if (table < 0) throw new SqlError(137, "Only table variables (DECLARE @t TABLE) are supported by this stand-in: " + st.Sql);
            string variable = t[1].Text;
            string temp = "tv_" + variable.TrimStart('@');
            var create = new List<Token> { new Token(TokenKind.Word, "CREATE"), new Token(TokenKind.Word, "TABLE"), new Token(TokenKind.Ident, "\"" + temp + "\"") };
            create.AddRange(t.Skip(table + 1));
            Run("DROP TABLE IF EXISTS temp.\"" + temp + "\"");
            _tableVariables[variable] = temp;
            CreateTable(create, true);
        }

        /// <summary>CREATE TABLE in T-SQL -> SQLite, with each column's declared type recorded.</summary>
        void CreateTable(List<Token> t, bool temporary)
        {
            string table = null;
            var columns = new List<KeyValuePair<string, SqlType>>();
            string sql = SchemaTranslator.CreateTable(t, temporary, ref table, columns);
            Run(sql);
            if (temporary)
            {
                _tempTypes[table] = columns.ToDictionary(c => c.Key, c => c.Value, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                Databases.AddTable(Database, _conn, table, columns);
            }
        }

        void Query(Statement st, List<Parameter> parameters, StatementResult result)
        {
            using (var cmd = _conn.CreateCommand())
            {
                BindParameters(st, parameters, cmd);
                cmd.CommandText = st.Sql;
                string first = st.FirstWord;
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        while (reader.NextResult()) { }
                        result.CurCmd = first == "INSERT" ? StatementResult.CmdInsert : first == "UPDATE" ? StatementResult.CmdUpdate : first == "DELETE" ? StatementResult.CmdDelete : (byte)0;
                        result.HasCount = result.CurCmd != 0;
                        result.Count = Math.Max(0, reader.RecordsAffected);
                        return;
                    }
                    DataTable schema = reader.GetSchemaTable();
                    var raw = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        raw.Add(row);
                    }
                    List<string> selectList = TSqlRewriter.SelectList(st.Tokens);
                    if (selectList != null && selectList.Count != reader.FieldCount) selectList = null;
                    result.Columns = new List<ColumnInfo>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string baseTable = schema.Rows[i]["BaseTableName"] as string;
                        string baseColumn = schema.Rows[i]["BaseColumnName"] as string;
                        SqlType type = (baseColumn != null ? LookupType(baseTable, baseColumn) : null)
                                       ?? (selectList != null ? ExpressionType(selectList[i], st.Sql) : null)
                                       ?? ValueType(raw, i);
                        result.Columns.Add(new ColumnInfo { Name = ColumnName(reader.GetName(i)), Type = type });
                    }
                    result.Rows = raw.Select(r => r.Select((v, i) => result.Columns[i].Type.FromSqlite(v)).ToArray()).ToList();
                    result.CurCmd = StatementResult.CmdSelect;
                    result.HasCount = true;
                    result.Count = raw.Count;
                }
            }
        }

        /// <summary>Binds the parameters the statement names (T-SQL names are case-insensitive); an unknown one is an error, as in SQL Server.</summary>
        static void BindParameters(Statement st, List<Parameter> parameters, SqliteCommand cmd)
        {
            foreach (var tok in st.Tokens)
            {
                if (tok.Kind != TokenKind.Word || !tok.Text.StartsWith("@") || tok.Text.StartsWith("@@")) continue;
                var p = parameters.FirstOrDefault(x => string.Equals(x.Name, tok.Text, StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new SqlError(137, "Must declare the scalar variable \"" + tok.Text + "\".");
                tok.Text = p.Name;
                if (!cmd.Parameters.Contains(p.Name)) cmd.Parameters.AddWithValue(p.Name, SqlType.ToSqlite(p.Value));
            }
        }

        SqlType LookupType(string table, string column)
        {
            if (table != null && _tempTypes.TryGetValue(table, out var columns) && columns.TryGetValue(column, out SqlType type)) return type;
            return Databases.Lookup(Database, table, column);
        }

        static readonly Regex Aggregate = new Regex(@"^(SUM|MIN|MAX|AVG|IFNULL|COALESCE)\s*\(\s*(DISTINCT\s+)?([\w\[\]\.""]+)\s*[),]", RegexOptions.IgnoreCase);
        static readonly Regex IntFunction = new Regex(@"^(COUNT|LEN|DATALENGTH)\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex DateFunction = new Regex(@"^(GETDATE|DATEADD)\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex CanonicalDate = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

        /// <summary>The type of an expression of the select list: COUNT -> int, SUM(col), ISNULL(col, ..) -> col's type, GETDATE() -> datetime, ...</summary>
        SqlType ExpressionType(string expression, string statement)
        {
            expression = expression.Trim();
            if (IntFunction.IsMatch(expression)) return new SqlType("int");
            if (DateFunction.IsMatch(expression)) return new SqlType("datetime");
            if (expression.StartsWith("last_insert_rowid", StringComparison.OrdinalIgnoreCase)) return new SqlType("numeric", 38, 0);
            var m = Aggregate.Match(expression);
            if (!m.Success) return null;
            string[] parts = m.Groups[3].Value.Split('.');
            string column = parts[parts.Length - 1].Trim('[', ']', '"');
            SqlType type = parts.Length > 1 ? LookupType(parts[parts.Length - 2].Trim('[', ']', '"'), column) : null;
            type = type ?? _tempTypes.Values.Select(c => c.TryGetValue(column, out SqlType x) ? x : null).FirstOrDefault(x => x != null) ?? Databases.LookupByName(Database, column, statement);
            if (type == null) return null;
            string fn = m.Groups[1].Value.ToUpperInvariant();
            // AVG keeps the column's own scale here, where SQL Server gives AVG of a decimal a
            // scale of at least 6.
            if ((fn == "SUM" || fn == "AVG") && type.IsDecimal) return new SqlType("decimal", 38, type.Scale);
            if ((fn == "SUM" || fn == "AVG") && (type.Name == "tinyint" || type.Name == "smallint" || type.IsBit)) return new SqlType("int");
            return type;
        }

        /// <summary>A column with no known type: typed by its values (integers, reals, dates in the stored form, text, bytes).</summary>
        static SqlType ValueType(List<object[]> rows, int i)
        {
            var values = rows.Select(r => r[i]).Where(v => v != null && !(v is DBNull)).ToList();
            // A column with no rows, or with only NULLs, is reported as int whatever SQL Server
            // would give the expression; a long column is int only while every value fits in 32
            // bits.
            if (values.Count == 0) return new SqlType("int");
            object first = values[0];
            if (first is long) return values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? new SqlType("int") : new SqlType("bigint");
            if (first is double) return new SqlType("float");
            if (first is byte[]) return new SqlType("varbinary");
            if (values.All(v => v is string s && CanonicalDate.IsMatch(s))) return new SqlType("datetime");
            return new SqlType("nvarchar");
        }

        /// <summary>SQL Server names an expression column "" (the DataTable makes it Column1); a plain or aliased column keeps its name.</summary>
        static string ColumnName(string name)
        {
            string plain = name.Trim().TrimStart('(').TrimEnd(')').Trim().Trim('[', ']', '"');
            return Regex.IsMatch(plain, @"^[\w@#$]+$") ? plain : "";
        }
    }
}
