// Stand-in for SQL Server (stubs/SqlServer): the schema changes that 006 MSSQLSchema sends, on the session's SQLite
// connection (hooked in at the start of SqlSession.ExecuteStatement, and in the batch split for CREATE TRIGGER):
// - ALTER TABLE t ADD col type ..[, ..]: one SQLite ADD COLUMN a column, its declared type recorded;
// - IF OBJECT_ID('name'[, 'TR' | 'U']) IS [NOT] NULL <statement>: the statement runs when the test holds;
// - CREATE TRIGGER name ON t AFTER|FOR UPDATE,INSERT,DELETE AS [BEGIN] .. [END]: one SQLite trigger an event, named
//   name$EVENT, its body rewritten like any statement. SQLite fires it for each row (T-SQL once a statement), and
//   only when rows change: the same end for a body that sets rather than counts. The body runs to the end of the
//   batch, as in T-SQL, so a batch that begins with CREATE TRIGGER is one statement;
// - DROP TRIGGER name: drops the SQLite triggers of that name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    partial class SqlSession
    {
        static List<Statement> SplitBatch(string sql)
        {
            var tokens = TSqlRewriter.Tokenize(sql);
            if (tokens.Count > 1 && tokens[0].Is("CREATE") && tokens[1].Is("TRIGGER")) return new List<Statement> { new Statement(tokens) };
            return TSqlRewriter.Split(sql);
        }

        /// <summary>Runs the statement when it is one of the schema changes above; false leaves it to the usual path.</summary>
        bool ExecuteSchemaChange(Statement st)
        {
            Token second = st.At(1);
            if (second == null) return false;
            switch (st.FirstWord)
            {
                case "IF":
                    return IfObjectId(st);
                case "ALTER":
                    if (!second.Is("TABLE") || !st.Tokens.Any(x => x.Is("ADD"))) return false;
                    AlterTableAdd(st.Tokens);
                    return true;
                case "CREATE":
                    if (!second.Is("TRIGGER")) return false;
                    CreateTrigger(st.Tokens);
                    return true;
                case "DROP":
                    if (!second.Is("TRIGGER")) return false;
                    DropTrigger(st.Tokens);
                    return true;
            }
            return false;
        }

        /// <summary>IF OBJECT_ID(..) IS [NOT] NULL: false (the usual path) with the statement left when the test holds.</summary>
        bool IfObjectId(Statement st)
        {
            var t = st.Tokens;
            Func<int, string, bool> at = (k, word) => k < t.Count && t[k].Is(word);
            if (!at(1, "OBJECT_ID") || !at(2, "(") || t.Count < 4 || t[3].Kind != TokenKind.String) return false;
            int i = 4;
            string type = null;
            if (at(i, ",") && i + 1 < t.Count && t[i + 1].Kind == TokenKind.String)
            {
                type = Literal(t[i + 1]).Trim().ToUpperInvariant();
                i += 2;
            }
            if (!at(i, ")") || !at(i + 1, "IS")) return false;
            bool not = at(i + 2, "NOT");
            i += not ? 3 : 2;
            if (!at(i, "NULL")) return false;
            bool exists = ObjectExists(LastName(TSqlRewriter.Tokenize(Literal(t[3]))), type);
            if (exists != not) return true;
            st.Tokens = t.Skip(i + 1).ToList();
            return st.Tokens.Count == 0 || ExecuteSchemaChange(st);
        }

        bool ObjectExists(string name, string type)
        {
            if (type == "TR") return TriggerNames(name).Count > 0;
            return SqliteNames("SELECT name FROM sqlite_master WHERE type IN ('table', 'view') AND lower(name) = lower($n)", name).Count > 0
                   || (type == null && TriggerNames(name).Count > 0);
        }

        void AlterTableAdd(List<Token> t)
        {
            int add = t.FindIndex(x => x.Is("ADD"));
            if (add < 3) throw new SqlError(102, "Incorrect syntax near 'ADD'.");
            string table = LastName(t.GetRange(2, add - 2));
            var columns = Database.Tables.TryGetValue(table, out var known) ? known.ToList() : new List<KeyValuePair<string, SqlType>>();
            int depth = 0;
            var item = new List<Token>();
            foreach (var tok in t.Skip(add + 1).Concat(new[] { new Token(TokenKind.Op, ",") }))
            {
                if (tok.Is("(")) depth++;
                if (tok.Is(")")) depth--;
                if (depth > 0 || !tok.Is(","))
                {
                    item.Add(tok);
                    continue;
                }
                if (item.Count == 0) throw new SqlError(102, "Incorrect syntax near ','.");
                if (item[0].Is("CONSTRAINT") || item[0].Is("PRIMARY") || item[0].Is("UNIQUE") || item[0].Is("FOREIGN") || item[0].Is("CHECK"))
                {
                    throw new SqlError(102, "ALTER TABLE ADD of a constraint is not supported by this stand-in.");
                }
                // the column's SQLite definition, as CREATE TABLE makes it
                var create = new List<Token> { new Token(TokenKind.Word, "CREATE"), new Token(TokenKind.Word, "TABLE"), new Token(TokenKind.Ident, "[" + table.Replace("]", "]]") + "]"), new Token(TokenKind.Op, "(") };
                create.AddRange(item);
                create.Add(new Token(TokenKind.Op, ")"));
                string name = null;
                string sql = SchemaTranslator.CreateTable(create, false, ref name, columns);
                string prefix = "CREATE TABLE \"" + table + "\" (";
                Run("ALTER TABLE " + Quote(table) + " ADD COLUMN " + sql.Substring(prefix.Length, sql.Length - prefix.Length - 1));
                item.Clear();
            }
            Databases.AddTable(Database, _conn, table, columns);
        }

        void CreateTrigger(List<Token> t)
        {
            while (t.Count > 0 && t[t.Count - 1].Is(";")) t.RemoveAt(t.Count - 1);
            int on = t.FindIndex(x => x.Is("ON"));
            int when = t.FindIndex(x => x.Is("AFTER") || x.Is("FOR") || x.Is("INSTEAD"));
            int body = t.FindIndex(x => x.Is("AS"));
            if (on < 3 || when < on || body < when) throw new SqlError(102, "Incorrect syntax near CREATE TRIGGER: " + TSqlRewriter.Join(t));
            if (t[when].Is("INSTEAD")) throw new SqlError(102, "INSTEAD OF triggers are not supported by this stand-in.");
            string name = LastName(t.GetRange(2, on - 2));
            string table = LastName(t.GetRange(on + 1, when - on - 1));
            var statements = t.Skip(body + 1).ToList();
            if (statements.Count > 1 && statements[0].Is("BEGIN") && statements[statements.Count - 1].Is("END"))
            {
                statements = statements.GetRange(1, statements.Count - 2);
            }
            var sql = new List<string>();
            foreach (var s in TSqlRewriter.Split(TSqlRewriter.Join(statements)))
            {
                TSqlRewriter.Rewrite(s, new Dictionary<string, string>());
                sql.Add(s.Sql + ";");
            }
            foreach (var e in t.GetRange(when + 1, body - when - 1).Where(x => !x.Is(",")))
            {
                string ev = e.Text.ToUpperInvariant();
                Run("CREATE TRIGGER " + Quote(name + "$" + ev) + " AFTER " + ev + " ON " + Quote(table) + " BEGIN " + string.Join(" ", sql) + " END");
            }
        }

        void DropTrigger(List<Token> t)
        {
            string name = LastName(t.Skip(2).Where(x => !x.Is(";")).ToList());
            var triggers = TriggerNames(name);
            if (triggers.Count == 0) throw new SqlError(3701, "Cannot drop the trigger '" + name + "', because it does not exist or you do not have permission.");
            foreach (string trigger in triggers) Run("DROP TRIGGER " + Quote(trigger));
        }

        /// <summary>The SQLite triggers (name$EVENT) of a T-SQL trigger.</summary>
        List<string> TriggerNames(string name)
        {
            return SqliteNames("SELECT name FROM sqlite_master WHERE type = 'trigger' AND lower(substr(name, 1, length($n) + 1)) = lower($n || '$')", name);
        }

        List<string> SqliteNames(string sql, string name)
        {
            var names = new List<string>();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$n", name);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) names.Add(r.GetString(0));
                }
            }
            return names;
        }

        /// <summary>The object of a [schema.]name: its last part, unquoted.</summary>
        static string LastName(List<Token> name)
        {
            return name.Last(x => !x.Is(".")).Name;
        }

        static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static string Literal(Token s)
        {
            return s.Text.Substring(1, s.Text.Length - 2).Replace("''", "'");
        }
    }
}
