// Stand-in for SQL Server (stubs/SqlServer): the T-SQL rewriter.
// It splits a T-SQL batch into statements and rewrites each one into SQLite's dialect, token by token:
// TOP n -> LIMIT n, N'..' -> '..', string + -> ||, ISNULL -> IFNULL, DATEADD(DAY,..) -> DATEADD('DAY',..),
// @@IDENTITY/SCOPE_IDENTITY() -> last_insert_rowid(), WITH (NOLOCK) and dbo. dropped, DELETE t -> DELETE FROM t,
// { fn X } -> X, table variables (@t) -> temp tables. [bracketed] names SQLite reads as they are; GETDATE() and the
// other T-SQL functions are SQLite functions of the stand-in (Databases.cs). A plain token rewriter, not a T-SQL parser.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    enum TokenKind { Word, Ident, String, Number, Op }

    class Token
    {
        public TokenKind Kind;
        public string Text;
        public string Space = "";

        public Token(TokenKind kind, string text, string space = " ")
        {
            Kind = kind;
            Text = text;
            Space = space;
        }

        public bool Is(string word)
        {
            return (Kind == TokenKind.Word || Kind == TokenKind.Op) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The identifier without [..] or ".." quoting.</summary>
        public string Name
        {
            get
            {
                if (Kind == TokenKind.Ident)
                {
                    return Text.Substring(1, Text.Length - 2).Replace(Text[0] == '[' ? "]]" : "\"\"", Text[0] == '[' ? "]" : "\"");
                }
                return Text;
            }
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>One T-SQL statement of a batch, as tokens.</summary>
    class Statement
    {
        public List<Token> Tokens;

        public Statement(List<Token> tokens)
        {
            Tokens = tokens;
        }

        public string FirstWord
        {
            get { return Tokens.Count > 0 && Tokens[0].Kind == TokenKind.Word ? Tokens[0].Text.ToUpperInvariant() : ""; }
        }

        public Token At(int i)
        {
            return i < Tokens.Count ? Tokens[i] : null;
        }

        public string Sql
        {
            get { return TSqlRewriter.Join(Tokens); }
        }
    }

    static class TSqlRewriter
    {
        /// <summary>
        /// Without a ';', only these words and SELECT begin a new statement in this stub; SQL
        /// Server also ends a statement before one starting with SET, EXEC, IF, DROP, ALTER and
        /// other keywords, and here such statements stay joined to the one before them.
        /// </summary>
        static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "DECLARE", "USE", "CREATE"
        };

        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            var space = new StringBuilder();
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    space.Append(c);
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    space.Append(' ');
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    space.Append(' ');
                    continue;
                }
                int start = i;
                TokenKind kind;
                if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    // N'..' is a plain string for SQLite
                    i++;
                    start = i;
                    i = EndOfQuoted(sql, i, '\'');
                    kind = TokenKind.String;
                }
                else if (c == '\'')
                {
                    i = EndOfQuoted(sql, i, '\'');
                    kind = TokenKind.String;
                }
                else if (c == '[')
                {
                    i = EndOfQuoted(sql, i, ']');
                    kind = TokenKind.Ident;
                }
                else if (c == '"')
                {
                    i = EndOfQuoted(sql, i, '"');
                    kind = TokenKind.Ident;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < sql.Length && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                    {
                        i += 2;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                    kind = TokenKind.Number;
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    kind = TokenKind.Word;
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    i += (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||") ? 2 : 1;
                    kind = TokenKind.Op;
                }
                tokens.Add(new Token(kind, sql.Substring(start, i - start), space.ToString()));
                space.Clear();
            }
            return tokens;
        }

        static int EndOfQuoted(string sql, int i, char close)
        {
            i++;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            throw new SqlError(105, "Unclosed quotation mark after the character string '" + sql.Substring(Math.Max(0, i - 40)) + "'.");
        }

        public static string Join(IEnumerable<Token> tokens)
        {
            var sb = new StringBuilder();
            foreach (var t in tokens)
            {
                if (sb.Length > 0) sb.Append(t.Space.Length > 0 ? t.Space : NeedsSpace(sb[sb.Length - 1], t.Text) ? " " : "");
                sb.Append(t.Text);
            }
            return sb.ToString();
        }

        static bool NeedsSpace(char last, string next)
        {
            return (char.IsLetterOrDigit(last) || last == '_' || last == ']' || last == '\'') && next.Length > 0 && (char.IsLetterOrDigit(next[0]) || next[0] == '_' || next[0] == '@' || next[0] == '[' || next[0] == '\'');
        }

        /// <summary>Splits a batch into statements: at ';' and where a statement keyword starts a new one (T-SQL needs no ';').</summary>
        public static List<Statement> Split(string sql)
        {
            var result = new List<Statement>();
            var current = new List<Token>();
            int depth = 0;
            bool insertHasBody = false;
            foreach (var t in Tokenize(sql))
            {
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
                if (depth == 0 && t.Is(";"))
                {
                    Flush(result, ref current);
                    continue;
                }
                if (depth == 0 && current.Count > 0 && t.Kind == TokenKind.Word)
                {
                    string first = current[0].Text.ToUpperInvariant();
                    Token prev = current[current.Count - 1];
                    bool starts = t.Is("SELECT")
                        ? !(prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || (first == "INSERT" && !insertHasBody) || first == "CREATE" || first == "WITH")
                        : StatementStarts.Contains(t.Text);
                    if (starts) Flush(result, ref current);
                }
                if (current.Count == 0) insertHasBody = false;
                else if (depth == 0 && (t.Is("VALUES") || t.Is("SELECT"))) insertHasBody = true;
                current.Add(t);
            }
            Flush(result, ref current);
            return result;
        }

        static void Flush(List<Statement> result, ref List<Token> current)
        {
            if (current.Count > 0) result.Add(new Statement(current));
            current = new List<Token>();
        }

        /// <summary>Rewrites one statement's tokens into SQLite's dialect (in place).</summary>
        /// <param name="tableVariables">declared table variables of the batch: @name -> temp table name</param>
        public static void Rewrite(Statement st, IDictionary<string, string> tableVariables)
        {
            var t = st.Tokens;
            if (st.FirstWord == "DELETE" && t.Count > 1 && !t[1].Is("FROM"))
            {
                t.Insert(1, new Token(TokenKind.Word, "FROM"));
            }
            for (int i = 0; i < t.Count; i++)
            {
                Token tok = t[i], next = i + 1 < t.Count ? t[i + 1] : null;
                // dbo.X / [dbo].X
                if ((tok.Is("dbo") || (tok.Kind == TokenKind.Ident && tok.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase))) && next != null && next.Is("."))
                {
                    string sp = tok.Space;
                    t.RemoveRange(i, 2);
                    if (i < t.Count) t[i].Space = sp;
                    i--;
                    continue;
                }
                // WITH (NOLOCK) / (NOLOCK)
                int hint = i;
                if (tok.Is("WITH") && next != null && next.Is("(")) hint = i + 1;
                if (hint + 2 < t.Count && t[hint].Is("(") && IsTableHint(t[hint + 1]) && t[hint + 2].Is(")"))
                {
                    t.RemoveRange(i, hint + 3 - i);
                    i--;
                    continue;
                }
                // an empty IN () is a syntax error in T-SQL (SQLite would take it)
                if (tok.Is("IN") && next != null && next.Is("(") && i + 2 < t.Count && t[i + 2].Is(")"))
                {
                    throw new SqlError(102, "Incorrect syntax near ')'.");
                }
                // { fn X } -> X
                if (tok.Is("{") && next != null && next.Is("fn"))
                {
                    int close = FindAtDepth(t, i + 2, "}");
                    if (close > 0) t.RemoveAt(close);
                    t.RemoveRange(i, 2);
                    i--;
                    continue;
                }
                // Here || or + is chosen from the neighbouring tokens, not from the types. 1 + '2'
                // becomes 1 || '2' and gives '12', where SQL Server converts '2' to int and gives
                // 3. A + between two string columns with no literal near it stays an addition in
                // SQLite, where SQL Server joins the strings.
                if (tok.Is("+") && ((i > 0 && t[i - 1].Kind == TokenKind.String) || (next != null && next.Kind == TokenKind.String) || ComparedToString(t, i)))
                {
                    t[i] = new Token(TokenKind.Op, "||", tok.Space);
                }
                else if (tok.Kind == TokenKind.Word && next != null && next.Is("("))
                {
                    string name = tok.Text.ToUpperInvariant();
                    if (name == "ISNULL") t[i] = new Token(TokenKind.Word, "IFNULL", tok.Space);
                    else if (name == "SCOPE_IDENTITY" && i + 2 < t.Count && t[i + 2].Is(")")) t[i] = new Token(TokenKind.Word, "last_insert_rowid", tok.Space);
                    else if (name == "DATEADD" && i + 2 < t.Count && t[i + 2].Kind == TokenKind.Word)
                    {
                        t[i + 2] = new Token(TokenKind.String, "'" + t[i + 2].Text.ToUpperInvariant() + "'", t[i + 2].Space);
                    }
                }
                else if (tok.Is("@@IDENTITY"))
                {
                    // @@IDENTITY and SCOPE_IDENTITY() both become last_insert_rowid(), which gives
                    // 0 before the connection has inserted anything. SQL Server gives NULL then,
                    // and it tells the two apart when a trigger inserts into another identity
                    // table.
                    t[i] = new Token(TokenKind.Word, "last_insert_rowid()", tok.Space);
                }
                else if (tok.Kind == TokenKind.Word && tok.Text.StartsWith("@") && tableVariables.TryGetValue(tok.Text, out string temp))
                {
                    // A table variable becomes a temp table here, and SQLite undoes its rows on
                    // ROLLBACK, while SQL Server table variables keep their rows through a
                    // rollback.
                    t[i] = new Token(TokenKind.Ident, "temp.\"" + temp + "\"", tok.Space);
                }
                // a number = a parameter: T-SQL converts the parameter (e.g. '1') to the number's type; SQLite compares as is
                else if (tok.Kind == TokenKind.Number && next != null && next.Is("=") && i + 2 < t.Count && t[i + 2].Text.StartsWith("@"))
                {
                    t.InsertRange(i + 3, new[] { new Token(TokenKind.Op, "+"), new Token(TokenKind.Number, "0") });
                }
            }
            RewriteTop(t);
        }

        /// <summary>col + col = 'x': a chain of + between names whose value is compared with a string joins strings.</summary>
        static bool ComparedToString(List<Token> t, int i)
        {
            int j = i + 1;
            while (j < t.Count && (t[j].Kind == TokenKind.Word || t[j].Kind == TokenKind.Ident || t[j].Is(".") || t[j].Is("+"))) j++;
            return j + 1 < t.Count && t[j].Is("=") && t[j + 1].Kind == TokenKind.String;
        }

        static bool IsTableHint(Token t)
        {
            return t.Is("NOLOCK") || t.Is("READUNCOMMITTED");
        }

        static int FindAtDepth(List<Token> t, int from, string text)
        {
            int depth = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (depth == 0 && t[i].Is(text)) return i;
                if (t[i].Is("(")) depth++;
                if (t[i].Is(")")) depth--;
            }
            return -1;
        }

        /// <summary>SELECT [DISTINCT] TOP n / TOP (n) ... -> SELECT [DISTINCT] ... LIMIT n, at the end of that SELECT.</summary>
        static void RewriteTop(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                // Only SELECT ... TOP becomes LIMIT here; UPDATE TOP (n) and DELETE TOP (n), which
                // SQL Server accepts, pass through unchanged.
                if (!t[i].Is("SELECT")) continue;
                int top = i + 1;
                if (top < t.Count && (t[top].Is("DISTINCT") || t[top].Is("ALL"))) top++;
                if (top >= t.Count || !t[top].Is("TOP")) continue;
                int n = top + 1;
                List<Token> count;
                int after;
                if (n < t.Count && t[n].Is("("))
                {
                    int close = FindAtDepth(t, n + 1, ")");
                    count = t.GetRange(n + 1, close - n - 1);
                    after = close + 1;
                }
                else
                {
                    count = t.GetRange(n, 1);
                    after = n + 1;
                }
                // TOP n WITH TIES, which SQL Server supports, is not recognized here, so the words
                // WITH TIES stay in the statement.
                if (after < t.Count && t[after].Is("PERCENT")) throw new SqlError(102, "TOP n PERCENT is not supported by this stand-in.");
                t.RemoveRange(top, after - top);
                // end of this SELECT: a ')' closing its level, or UNION/EXCEPT/INTERSECT at its level, or the end
                int end = top, depth = 0;
                for (; end < t.Count; end++)
                {
                    if (t[end].Is("(")) depth++;
                    if (t[end].Is(")"))
                    {
                        if (depth == 0) break;
                        depth--;
                    }
                    if (depth == 0 && (t[end].Is("UNION") || t[end].Is("EXCEPT") || t[end].Is("INTERSECT"))) break;
                }
                var limit = new List<Token> { new Token(TokenKind.Word, "LIMIT") };
                limit.AddRange(count.Select(c => new Token(c.Kind, c.Text, c.Space)));
                limit[1].Space = " ";
                t.InsertRange(end, limit);
            }
        }

        /// <summary>The expressions of the outer SELECT list (with "AS alias" left on), or null when it holds a '*'.</summary>
        public static List<string> SelectList(List<Token> t)
        {
            int start = 0;
            while (start < t.Count && !t[start].Is("SELECT")) start++;
            if (start >= t.Count) return null;
            start++;
            if (start < t.Count && (t[start].Is("DISTINCT") || t[start].Is("ALL"))) start++;
            var items = new List<string>();
            var item = new List<Token>();
            int depth = 0;
            for (int i = start; i < t.Count; i++)
            {
                if (depth == 0 && (t[i].Is("FROM") || t[i].Is("LIMIT") || t[i].Is("WHERE") || t[i].Is("ORDER") || t[i].Is("GROUP") || t[i].Is("UNION") || t[i].Is("INTO"))) break;
                if (t[i].Is("(")) depth++;
                if (t[i].Is(")")) depth--;
                if (depth == 0 && t[i].Is(","))
                {
                    items.Add(Join(item));
                    item.Clear();
                    continue;
                }
                if (t[i].Is("*") && depth == 0 && (item.Count == 0 || item[item.Count - 1].Is("."))) return null;
                item.Add(t[i]);
            }
            items.Add(Join(item));
            return items;
        }
    }
}
