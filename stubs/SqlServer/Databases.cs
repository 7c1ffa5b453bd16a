// Stand-in for SQL Server (stubs/SqlServer): the databases.
// One SQLite file per database name in the data folder. A database is made the first time it is opened, from
// schema/<Name>.sql (T-SQL CREATE TABLE statements), or from schema/Community.sql when the name has no file of its own
// (each community names its own database). The SQL Server type of every column is kept in the side table __columns,
// so that replies report the declared types. Each connection gets the T-SQL functions that SQLite lacks (GETDATE,
// NEWID, LEN, DATALENGTH, DATEADD) and the collations that compare dates as dates and bits as bits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class DatabaseFile
    {
        public string Name;
        public string Path;
        /// <summary>table -> column -> declared SQL Server type</summary>
        public Dictionary<string, Dictionary<string, SqlType>> Tables = new Dictionary<string, Dictionary<string, SqlType>>(StringComparer.OrdinalIgnoreCase);
    }

    static class Databases
    {
        public static string DataFolder;
        public static string SchemaFolder;
        static readonly Dictionary<string, DatabaseFile> _files = new Dictionary<string, DatabaseFile>(StringComparer.OrdinalIgnoreCase);

        public static DatabaseFile Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
            {
                throw new SqlError(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.");
            }
            lock (_files)
            {
                // A name with no file yet is built from a schema script below, where SQL Server
                // would refuse a database that does not exist with error 4060; here only a blank
                // name, a name with characters invalid in a file name, or one starting with a dot
                // gets that error.
                if (_files.TryGetValue(name, out DatabaseFile db)) return db;
                db = new DatabaseFile { Name = name, Path = System.IO.Path.Combine(DataFolder, name.ToLowerInvariant() + ".db") };
                if (!File.Exists(db.Path)) Create(db);
                using (var conn = Connect(db))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=WAL";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "SELECT tbl, col, type FROM __columns ORDER BY tbl, ord";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read()) AddColumn(db, r.GetString(0), r.GetString(1), SqlType.Parse(r.GetString(2)));
                        }
                    }
                }
                _files[name] = db;
                return db;
            }
        }

        static void AddColumn(DatabaseFile db, string table, string column, SqlType type)
        {
            if (!db.Tables.TryGetValue(table, out var columns))
            {
                db.Tables[table] = columns = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
            }
            columns[column] = type;
        }

        /// <summary>Makes the SQLite file from the schema script, in a temporary file first so that no half-made database is left.</summary>
        static void Create(DatabaseFile db)
        {
            string script = System.IO.Path.Combine(SchemaFolder, db.Name + ".sql");
            if (!File.Exists(script))
            {
                script = Directory.GetFiles(SchemaFolder, "*.sql").FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f).Equals(db.Name, StringComparison.OrdinalIgnoreCase))
                         ?? System.IO.Path.Combine(SchemaFolder, "Community.sql");
            }
            string temp = db.Path + ".new";
            File.Delete(temp);
            var building = new DatabaseFile { Name = db.Name, Path = temp };
            using (var session = new SqlSession())
            {
                session.Open(building);
                session.Run("BEGIN");
                session.Run("CREATE TABLE __columns (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT, ord INTEGER)");
                var results = new List<StatementResult>();
                SqlError error = session.Execute(File.ReadAllText(script), new List<Parameter>(), results);
                if (error != null) throw new SqlError(error.Number, script + ": " + error.Message);
                session.Run("COMMIT");
            }
            File.Move(temp, db.Path);
            Console.Error.WriteLine("SqlServer stand-in: created database " + db.Name + " from " + script);
        }

        /// <summary>Records a table's declared column types (in __columns and in memory).</summary>
        public static void AddTable(DatabaseFile db, SqliteConnection conn, string table, List<KeyValuePair<string, SqlType>> columns)
        {
            lock (_files)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM __columns WHERE tbl=@t";
                    cmd.Parameters.AddWithValue("@t", table);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO __columns (tbl, col, type, ord) VALUES (@t, @c, @y, @o)";
                    db.Tables.Remove(table);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@t", table);
                        cmd.Parameters.AddWithValue("@c", columns[i].Key);
                        cmd.Parameters.AddWithValue("@y", columns[i].Value.ToString());
                        cmd.Parameters.AddWithValue("@o", i);
                        cmd.ExecuteNonQuery();
                        AddColumn(db, table, columns[i].Key, columns[i].Value);
                    }
                }
            }
        }

        public static SqlType Lookup(DatabaseFile db, string table, string column)
        {
            lock (_files)
            {
                return table != null && db.Tables.TryGetValue(table, out var columns) && columns.TryGetValue(column, out SqlType type) ? type : null;
            }
        }

        /// <summary>A column's type found by its name alone: first in the tables the statement names, then in any table.</summary>
        public static SqlType LookupByName(DatabaseFile db, string column, string statement)
        {
            lock (_files)
            {
                SqlType any = null;
                foreach (var table in db.Tables)
                {
                    if (!table.Value.TryGetValue(column, out SqlType type)) continue;
                    if (statement.IndexOf(table.Key, StringComparison.OrdinalIgnoreCase) >= 0) return type;
                    any = any ?? type;
                }
                return any;
            }
        }

        // ------------------------------------------------------------
        // connections, with the T-SQL functions and collations
        // ------------------------------------------------------------
        public static SqliteConnection Connect(DatabaseFile db)
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db.Path, Pooling = false, DefaultTimeout = 20 }.ToString());
            conn.CreateCollation("TSQLDATE", CompareDates);
            conn.CreateCollation("TSQLBIT", (a, b) => string.CompareOrdinal(BitText(a), BitText(b)));
            conn.CreateFunction("GETDATE", () => Now(), false);
            conn.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            conn.CreateFunction<object, object>("LEN", s => IsNull(s) ? null : (object)(long)Text(s).TrimEnd(' ').Length, true);
            // Every integer counts as 8 bytes and all text as 2 bytes a character, where SQL
            // Server's DATALENGTH gives 1 for a tinyint, 2 for a smallint, 4 for an int and 1 a
            // character for varchar.
            conn.CreateFunction<object, object>("DATALENGTH", s => IsNull(s) ? null : (object)(long)(s is byte[] b ? b.Length : s is long ? 8 : s is double ? 8 : Text(s).Length * 2), true);
            conn.CreateFunction<string, object, object, object>("DATEADD", DateAdd, true);
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=20000; PRAGMA synchronous=NORMAL";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        static string Now()
        {
            return DateTime.Now.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture);
        }

        static bool IsNull(object v)
        {
            return v == null || v is DBNull;
        }

        static string Text(object v)
        {
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static int CompareDates(string a, string b)
        {
            if (a.Length == b.Length && a.Length == 23 && a[4] == '-' && b[4] == '-') return string.CompareOrdinal(a, b);
            if (SqlType.TryParseDate(a, out DateTime x) && SqlType.TryParseDate(b, out DateTime y)) return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }

        static string BitText(string s)
        {
            s = s.Trim();
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return "1";
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return "0";
            return s.ToUpperInvariant();
        }

        static object DateAdd(string part, object n, object d)
        {
            if (IsNull(n) || IsNull(d)) return null;
            DateTime date = SqlType.ToDate(d);
            double v = Convert.ToDouble(n, CultureInfo.InvariantCulture);
            int i = (int)Math.Truncate(v);
            switch (part.ToUpperInvariant())
            {
                case "YEAR": case "YY": case "YYYY": date = date.AddYears(i); break;
                case "MONTH": case "MM": case "M": date = date.AddMonths(i); break;
                case "DAY": case "DD": case "D": date = date.AddDays(i); break;
                case "HOUR": case "HH": date = date.AddHours(i); break;
                case "MINUTE": case "MI": case "N": date = date.AddMinutes(i); break;
                case "SECOND": case "SS": case "S": date = date.AddSeconds(i); break;
                // Only year down to second are known; dateparts that SQL Server also accepts, such
                // as QUARTER, WEEK, DAYOFYEAR, WEEKDAY and MILLISECOND, raise error 155 here.
                default: throw new SqlError(155, "'" + part + "' is not a recognized dateadd option.");
            }
            return date.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
