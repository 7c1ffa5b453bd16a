// Stand-in for SQL Server (stubs/SqlServer): CREATE TABLE from T-SQL to SQLite.
// Reads a T-SQL CREATE TABLE ([dbo].[T] ( [Col] type NOT NULL PRIMARY KEY IDENTITY(1,1) DEFAULT (..), ...,
// CONSTRAINT .. PRIMARY KEY (..) )) and writes the SQLite table: each column's affinity and collation from its type
// (SqlType.SqliteDeclaration), NOT NULL, PRIMARY KEY / UNIQUE, DEFAULT; an IDENTITY column becomes
// INTEGER PRIMARY KEY AUTOINCREMENT. Other clauses (foreign keys, checks, CLUSTERED, ...) are left out. The declared
// types are handed back so that they can be recorded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    static class SchemaTranslator
    {
        public static string CreateTable(List<Token> t, bool temporary, ref string table, List<KeyValuePair<string, SqlType>> columns)
        {
            int open = t.FindIndex(x => x.Is("("));
            if (open < 3) throw new SqlError(102, "Incorrect syntax near CREATE TABLE: " + TSqlRewriter.Join(t));
            table = t[open - 1].Name;
            int close = Close(t, open);
            var items = new List<List<Token>>();
            var item = new List<Token>();
            for (int i = open + 1; i < close; i++)
            {
                if (t[i].Is(","))
                {
                    items.Add(item);
                    item = new List<Token>();
                    continue;
                }
                if (t[i].Is("("))
                {
                    int end = Close(t, i);
                    item.AddRange(t.GetRange(i, end - i + 1));
                    i = end;
                    continue;
                }
                item.Add(t[i]);
            }
            items.Add(item);

            bool hasIdentity = items.Any(x => x.Any(y => y.Is("IDENTITY")));
            var defs = new List<string>();
            var constraints = new List<string>();
            foreach (var it in items.Where(x => x.Count > 0))
            {
                int k = it[0].Is("CONSTRAINT") ? 2 : 0;
                if (it[k].Is("PRIMARY") || it[k].Is("UNIQUE"))
                {
                    int group = it.FindIndex(k, x => x.Is("("));
                    var keys = it.Skip(group + 1).Take(Close(it, group) - group - 1).Where(x => !x.Is(",") && !x.Is("ASC") && !x.Is("DESC")).Select(x => "\"" + x.Name + "\"");
                    constraints.Add((it[k].Is("PRIMARY") && !hasIdentity ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", keys) + ")");
                    continue;
                }
                // Foreign keys, checks and inline indexes are dropped, so rows that SQL Server
                // would reject for breaking them are stored here.
                if (it[k].Is("FOREIGN") || it[k].Is("CHECK") || it[k].Is("INDEX")) continue;
                defs.Add(Column(it, hasIdentity, columns));
            }
            return "CREATE " + (temporary ? "TEMP " : "") + "TABLE \"" + table + "\" (" + string.Join(", ", defs.Concat(constraints)) + ")";
        }

        static string Column(List<Token> it, bool hasIdentity, List<KeyValuePair<string, SqlType>> columns)
        {
            string name = it[0].Name;
            string typeText = it[1].Name;
            int j = 2;
            if (j < it.Count && it[j].Is("("))
            {
                int end = Close(it, j);
                typeText += "(" + string.Join("", it.Skip(j + 1).Take(end - j - 1).Select(x => x.Text)) + ")";
                j = end + 1;
            }
            var type = SqlType.Parse(typeText);
            columns.Add(new KeyValuePair<string, SqlType>(name, type));
            bool notNull = false, primary = false, unique = false, identity = false;
            string defaultValue = null;
            while (j < it.Count)
            {
                Token a = it[j++];
                if (a.Is("NOT") && j < it.Count && it[j].Is("NULL"))
                {
                    notNull = true;
                    j++;
                }
                else if (a.Is("IDENTITY"))
                {
                    identity = true;
                    // The seed and increment are skipped, so the column counts as SQLite's
                    // AUTOINCREMENT does (from 1, by 1), not as SQL Server's IDENTITY(seed,
                    // increment).
                    if (j < it.Count && it[j].Is("(")) j = Close(it, j) + 1;
                }
                else if (a.Is("PRIMARY"))
                {
                    primary = true;
                }
                else if (a.Is("UNIQUE"))
                {
                    unique = true;
                }
                else if (a.Is("DEFAULT"))
                {
                    int end = j;
                    if (it[j].Is("(")) end = Close(it, j);
                    else if (it[j].Is("-")) end = j + 1;
                    defaultValue = TSqlRewriter.Join(it.Skip(j).Take(end - j + 1));
                    j = end + 1;
                }
            }
            string sql = "\"" + name + "\" " + (identity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : type.SqliteDeclaration);
            if (notNull) sql += " NOT NULL";
            // With an IDENTITY column in the table, a declared key is kept only as UNIQUE, so its
            // columns take NULL unless NOT NULL is written; SQL Server never allows NULL in a
            // primary key.
            if (primary && !identity) sql += hasIdentity ? " UNIQUE" : " PRIMARY KEY";
            if (unique) sql += " UNIQUE";
            if (defaultValue != null) sql += " DEFAULT (" + defaultValue + ")";
            return sql;
        }

        /// <summary>The index of the ')' that closes the '(' at open.</summary>
        static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                if (t[i].Is(")") && --depth == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax: missing ')'.");
        }
    }
}
