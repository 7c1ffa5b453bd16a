// Stand-in for SQL Server (stubs/SqlServer): SQL Server types and values.
// A column's SQL Server type (as the schema declares it), the SQLite column it is kept in, the conversion of SQLite's
// values to the .NET values SQL Server gives (int, long, short, byte, bool, DateTime, decimal, double, float, string,
// byte[], Guid), the conversion of parameter values to SQLite, and the error that reaches the client as a SqlException.
using System;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>An error sent to the client as an ERROR token (class 16), so that SqlException reaches the code.</summary>
    class SqlError : Exception
    {
        public int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    class SqlType
    {
        /// <summary>Lower-case base name: int, nvarchar, decimal, ...</summary>
        public string Name;
        public int Precision;
        public int Scale;

        public SqlType(string name, int precision = 0, int scale = 0)
        {
            Name = name.ToLowerInvariant();
            Precision = precision;
            Scale = scale;
        }

        /// <summary>"decimal(18,4)", "nvarchar(max)", "int", ...</summary>
        public static SqlType Parse(string text)
        {
            text = text.Trim().Trim('[', ']');
            int open = text.IndexOf('(');
            if (open < 0) return Default(text);
            string name = text.Substring(0, open).Trim().Trim('[', ']');
            string[] args = text.Substring(open + 1).TrimEnd(')', ' ').Split(',');
            var type = Default(name);
            if (type.Name == "decimal" || type.Name == "numeric")
            {
                type.Precision = int.Parse(args[0].Trim(), CultureInfo.InvariantCulture);
                type.Scale = args.Length > 1 ? int.Parse(args[1].Trim(), CultureInfo.InvariantCulture) : 0;
            }
            return type;
        }

        static SqlType Default(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "decimal":
                case "numeric": return new SqlType(name, 18, 0);
                case "money": return new SqlType(name, 19, 4);
                case "smallmoney": return new SqlType(name, 10, 4);
                default: return new SqlType(name);
            }
        }

        public override string ToString()
        {
            return Precision > 0 ? Name + "(" + Precision + "," + Scale + ")" : Name;
        }

        public bool IsInteger { get { return Name == "int" || Name == "bigint" || Name == "smallint" || Name == "tinyint"; } }
        public bool IsBit { get { return Name == "bit"; } }
        public bool IsDateTime { get { return Name == "datetime" || Name == "datetime2" || Name == "smalldatetime" || Name == "date"; } }
        public bool IsDecimal { get { return Name == "decimal" || Name == "numeric" || Name == "money" || Name == "smallmoney"; } }
        public bool IsFloat { get { return Name == "float" || Name == "real"; } }
        public bool IsGuid { get { return Name == "uniqueidentifier"; } }
        public bool IsBinary { get { return Name == "varbinary" || Name == "binary" || Name == "image" || Name == "timestamp" || Name == "rowversion"; } }

        /// <summary>The SQLite column declaration: its affinity and collation (text compares case-insensitively).</summary>
        public string SqliteDeclaration
        {
            get
            {
                if (IsInteger) return "INTEGER";
                if (IsBit) return "TEXT COLLATE TSQLBIT";
                if (IsDateTime) return "TEXT COLLATE TSQLDATE";
                if (IsDecimal) return "NUMERIC";
                if (IsFloat) return "REAL";
                if (IsBinary) return "BLOB";
                // NOCASE folds only ASCII letters, so 'É' and 'é' compare as different here, while
                // a case-insensitive SQL Server collation also treats accented letters that differ
                // only in case as equal.
                return "TEXT COLLATE NOCASE";
            }
        }

        // ------------------------------------------------------------
        // values
        // ------------------------------------------------------------
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        static readonly string[] DateFormats =
        {
            DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy/MM/dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd HH:mm:ss",
            "yyyy/MM/dd HH:mm", "yyyy/MM/dd", "yyyy/M/d H:m:s", "yyyy/M/d", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy.MM.dd", "yyyy.MM.dd HH:mm:ss"
        };

        public static bool TryParseDate(string s, out DateTime value)
        {
            s = s.Trim();
            return DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        public static DateTime ToDate(object v)
        {
            if (v is DateTime d) return d;
            if (v is string s && TryParseDate(s, out d)) return d;
            if (v is long l && TryParseDate(l.ToString(CultureInfo.InvariantCulture), out d)) return d;
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string '" + v + "'.");
        }

        public static bool ToBit(object v)
        {
            if (v is long l) return l != 0;
            if (v is double f) return f != 0;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal n)) return n != 0;
            throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type bit.");
        }

        /// <summary>A value read from SQLite, as the .NET value SQL Server gives for this type.</summary>
        public object FromSqlite(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            try
            {
                if (IsInteger)
                {
                    long l = v is double f ? (long)Math.Truncate(f) : v is string s0 ? long.Parse(s0.Trim(), CultureInfo.InvariantCulture) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    switch (Name)
                    {
                        case "tinyint": return checked((byte)l);
                        case "smallint": return checked((short)l);
                        case "int": return checked((int)l);
                        default: return l;
                    }
                }
                if (IsBit) return ToBit(v);
                if (IsDateTime) return ToDate(v);
                if (IsDecimal) return Math.Round(v is string s1 ? decimal.Parse(s1.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture), Scale, MidpointRounding.AwayFromZero);
                if (Name == "real") return Convert.ToSingle(v, CultureInfo.InvariantCulture);
                if (IsFloat) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (IsGuid) return v is byte[] b16 ? new Guid(b16) : Guid.Parse(v.ToString());
                if (IsBinary) return v is byte[] ? v : Encoding.UTF8.GetBytes(v.ToString());
                if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
                if (v is byte[] bytes) return Encoding.UTF8.GetString(bytes);
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            catch (SqlError)
            {
                throw;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + Name + ".");
            }
        }

        /// <summary>A parameter's .NET value as SQLite keeps it: integers, bit 1/0, dates as text, decimal as REAL, GUIDs as text.</summary>
        public static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                // A decimal parameter becomes a double here, so 0.1 is kept as the nearest binary
                // fraction and digits beyond about 15 significant places are lost, whereas SQL
                // Server keeps decimal parameters exact.
                case decimal m: return (double)m;
                case float f: return (double)f;
                case Guid g: return g.ToString().ToUpperInvariant();
                case byte or short or int: return Convert.ToInt64(v);
                default: return v;
            }
        }
    }
}
