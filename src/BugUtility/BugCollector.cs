/*
 * Records exception reports from applications in a Bugs table and, for a report not seen before,
 * emails an HTML notice from a background thread. The exception overload splits the stack trace
 * into lines, swaps the localized "於" and "行" markers for English forms, and passes a TraceItem to
 * the main overload. That overload drops reports from loopback and the listed private ranges and
 * maps some IP hosts to names. Inside one transaction it either bumps an existing row found by its
 * hash, or inserts a new row, purges old hidden rows and reads the highest ID for the mail.
 * TraceItem parses the lines into a title, a first source location and one entry per frame.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Data;
using System.Threading;
using System.IO;

using Sytetro.Database;
using Sytetro.GuidUtility;
using Sytetro.Mail;

namespace BugUtility
{
    public class BugCollector
    {
        #region Types
        
        /// <summary>
        /// Optional attachment sent with a report; it fills the RawName, RawType and RawData
        /// columns, and for a new bug it is attached to the notice mail with Name as the file name
        /// and Type as the media type.
        /// </summary>
        public class RawPack
        {
            public string Name;
            public string Type;
            public byte[] Data;

            public RawPack(string name, string type, byte[] data)
            {
                this.Name = name;
                this.Type = type;
                this.Data = data;
            }
        }

        #endregion

        #region Private Variables

        /// <summary>
        /// Used only when a caller passes no session to BugSubmit, which then builds an MSSQL
        /// session from it.
        /// </summary>
        private static readonly string _dbConnection = 
                @"server=bugdb.example,7366;uid=sa;pwd=<PASSWORD>;database=BugCollect";

        /// <summary>
        /// Filled once by the static constructor; the lookup is an exact string match on the
        /// reported host, so any host not listed is stored as given.
        /// </summary>
        private static readonly Dictionary<string, string> _serverMap;
        private static readonly Random _rnd = new Random();

        /// <summary>
        /// One entry is picked at random for each notice mail and printed in its footer after a
        /// fixed prefix by nextAntiPattern.
        /// </summary>
        private static readonly string[] _antiPatterns = 
            {
                "拷貝修改現有的程式碼而不是開發通用的解決方案",
                "認為自己最喜歡的解決方案是到處通用的",
                "認為已知的錯誤不可能發生",
                
                "拒絕使用組織外的主意或方案",
                "拒絕組織內部實現的創新或解決方案，對成員沒有信心",
                "在開發初期為了追求程式碼效率，而犧牲好的設計和可維護性",
                
                "已經有一個很好的方案了，又再搞一個爛方案來替代它",
                "靠 bug 報告來決定要做什麼",
                "不直接提供用戶需要的功能，導致他們要用更上層的函數來重複實作",

                "給出一個模型卻沒有指出用意何在",
                "使用資料庫進行跨行程資料交換，而不使用更輕量級的合適機制",
                "系統可自訂義的彈性太多，變成一個蹩腳的複製工具",

                "沒有實作對異常輸入的處理",
                "把一個介面做得過於強大，導致實作困難",
                "直接在介面的程式碼中編寫邏輯程式碼",

                "輸出結果受到順序和時機的影響，忽略在多執行緒和分散式環境下的問題",
                "過度擴充類別的成員和方法，忽視了與其他系統和模組的共享",
                "在方案中引入不必要的複雜度",

                "意料外的在系統分離的部分形成相依性",
                "過度信任 bugfix 和函數傳回值的正確性",
                "在系統中保留無用的部分",

                "等待的時候還不斷佔用CPU",
                "錯誤被修正後忘記把應急的程式碼復原",
                "在不理解的情況下就使用模式和方法，企圖得到好的結果",

                "當有特例被發現時才添加程式碼去解決",
                "在顯示給用戶之前捕捉到錯誤信息，要麼什麼都不顯示，要麼顯示無意義的信息",
                "將對系統環境的假設寫入實作中",

                "保留冗餘的或是低品質的程式碼，僅因為除去這些程式碼會帶來不可預期的結果",
                "在循環結構中使用switch語句來編寫連續步驟",
                "在演算法里直接使用數字，而不解釋含義",

                "直接在程式碼里使用常數字串來比較，或作為事件代碼",
                "在設定檔裡存放工作邏輯而不是在程式碼中",
                "因為誤用程式碼結構，而產生結構上完全不可理解的系統",

                "一口氣在多個程式碼中修正同樣的錯誤"
            };

        /// <summary>
        /// Each entry is a format string with one {0} slot, which nextForward fills with the
        /// handler name wrapped in a styled span.
        /// </summary>
        private static readonly string[] _forwardPatterns =
            {
                "{0}在的話，一定會有辦法的。",
                "{0}正在調查，請大家不要圍觀逗留。",
                "{0}眉頭一皺，覺得案情並不單純。",
                "{0}你說說看。",
                "挺身而出的是一個外表看似小孩智慧卻過於常人的名工程師 - {0}",
                "{0}...大華在你後面，他看起來很火。",
                "先別管安麗了，{0}看過這個bug嗎？",
                "閃開！讓專業的{0}來",
                "{0}～快跟牛魔王出來看bug！",
                "{0}表示:.....",
                "{0}暗自下了決定，絕不再讓相同的悲劇發生。",
                "{0}～就決定是你了！"
            };

        /// <summary>
        /// The handler of every new bug is drawn from this array; with a single entry, every new
        /// bug gets the same handler.
        /// </summary>
        private static readonly string[] _forwardNames =
            {
                "小明"
            };

        #endregion

        static BugCollector()
        {
            _serverMap = new Dictionary<string, string>();
            _serverMap.Add("203.0.113.8", "db2.example");
            _serverMap.Add("203.0.113.9", "campus.example");
            _serverMap.Add("203.0.113.23", "www1.example");
            _serverMap.Add("203.0.113.216", @"bugdb.example");
        }

        /// <summary>
        /// Converts an exception into the line array that TraceItem expects and forwards it with a
        /// null hash, so the main overload derives the key itself; returns that overload's result.
        /// </summary>
        public static string BugSubmit(DbSession dbSession, string host, string app, string version, Exception e, RawPack rawPack)
        {
            // 自動忽略本機，類別區域網路的錯誤回報
            if (host.Equals("::1")
                || host.Equals("localhost")
                || host.StartsWith("203.0.113.")
                || host.StartsWith("192.168."))
            {
                // Null tells the caller the report was dropped without touching the database.
                return null;
            }

            // With no stack trace a single placeholder line is used, so the array still has the
            // second element that TraceItem reads when no frame carries a file location.
            string[] lines = e.StackTrace != null ? 
                e.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) :
                new string[] { "As-Title" };

            List<string> message = new List<string>();
            message.Add(e.Message);
            foreach (var line in lines)
            {
                // A localized frame such as "   於 A.B() 於 D:\src\Foo.cs: 行 42" loses its first
                // five characters and gains one leading space, giving " A.B() in D:\src\Foo.cs:
                // 42" after the replacements; removing "行" leaves the line number as the last
                // space-separated word.
                if (line.StartsWith("   於 "))
                {
                    message.Add(" " + line.Substring(5).Replace("於", "in").Replace("行", ""));
                }
                else
                {
                    message.Add(line.Replace("於", "in").Replace("行", ""));
                }
            }

            return BugCollector.BugSubmit(dbSession, null, host, app, version, new TraceItem(message.ToArray()), rawPack);
        }

        /// <summary>
        /// Main entry point: returns the bug's hash when the report is stored or counted, and null
        /// when the host is filtered out or any step throws.
        /// </summary>
        public static string BugSubmit(DbSession dbSession, string hash, string host, string app, string version, TraceItem trace, RawPack rawPack)
        {
            // 自動忽略本機，類別區域網路的錯誤回報
            if (host.Equals("::1") 
                || host.Equals("localhost")
                || host.StartsWith("203.0.113.") 
                || host.StartsWith("192.168."))
            {
                // The filter is repeated here so callers that pass a TraceItem directly are
                // filtered as well.
                return null;
            }

            // Some servers report with an IP address, so map it to the real host.
            if (_serverMap.ContainsKey(host))
            {
                // Mapping happens after the filter, so the private-range test always sees the raw
                // address the caller passed.
                host = _serverMap[host];
            }

            if (dbSession == null) dbSession = new DbSessionMSSQL(_dbConnection);

            try
            {
                if (hash == null) hash = HashString.ToMD5String(
                    app + "^" + version + "^" + trace.Title + "^" + trace.Loc2, false);
                
                // Everything from the hash lookup to the ID read runs in this transaction and is
                // rolled back as a whole in the catch block.
                dbSession.TransactionBegin();

                DataRow row = dbSession.QuerySingleDataRow("Bugs",
                    new string[] {"Version", "Count"},
                    new string[] {"Hash"}, new object[] { hash });

                // A repeat report raises Count by one, refreshes Host and Time and clears Hidden,
                // so a hidden bug becomes visible again; the stored message and trace keep the
                // first report's text, and raw data is replaced only when a new pack arrives.
                if (row != null)
                {
                    if (rawPack != null)
                    {
                        dbSession.Update("Bugs",
                            new string[] { "Count", "Host", "Time", "Hidden", "RawName", "RawType", "RawData" },
                            new object[] { Convert.ToInt32(row["Count"]) + 1, host, DbDateTime.SERVER_NOW, false, rawPack.Name, rawPack.Type, rawPack.Data },
                            new string[] { "Hash" }, new object[] { hash });
                    }
                    else
                    {
                        dbSession.Update("Bugs",
                            new string[] { "Count", "Host", "Time", "Hidden" },
                            new object[] { Convert.ToInt32(row["Count"]) + 1, host, DbDateTime.SERVER_NOW, false },
                            new string[] { "Hash" }, new object[] { hash });
                    }
                }
                else
                {
                    // Next() is never negative, so the modulo always gives an index inside the
                    // array.
                    string forward = _forwardNames[_rnd.Next() % _forwardNames.Length];

                    if (rawPack != null)
                    {
                        // Message stores the title and first location joined with "^", and Trace
                        // joins all parsed frames with "^".
                        dbSession.Insert("Bugs",
                        new string[] { "Hash", "App", "Version", "Message", "Trace", "Count", "Host", "Time", "Hidden", "Handler", "RawName", "RawType", "RawData" },
                        new object[] { hash, app, version, trace.Title + "^" + trace.Loc, String.Join("^", trace.Traces), 1, host, DbDateTime.SERVER_NOW, false, forward, rawPack.Name, rawPack.Type, rawPack.Data });
                    }
                    else
                    {
                        dbSession.Insert("Bugs",
                        new string[] { "Hash", "App", "Version", "Message", "Trace", "Count", "Host", "Time", "Hidden", "Handler" },
                        new object[] { hash, app, version, trace.Title + "^" + trace.Loc, String.Join("^", trace.Traces), 1, host, DbDateTime.SERVER_NOW, false, forward });
                    }

                    // Delete hidden bugs not recently modified.
                    dbSession.Delete("Bugs", 
                                        new[] { "Hidden", "Time" }, 
                                        new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LT }, 
                                        new object[] { true, DateTime.Now.AddMonths(-3) });

                    // The column-name slot holds the literal 1 compared with 1, which puts no real
                    // limit on the rows, so this reads the table's highest ID, taken as the ID of
                    // the row just inserted.
                    DataRow row2 = dbSession.QuerySingleDataRow("Bugs",
                        new string[] { "MAX(ID)" },
                        new string[] { "1" }, new object[] { 1 });

                    // Stays 0 when no row comes back or the value is null, and the mail subject
                    // then reads "E0".
                    Int32 id = 0;

                    if (row2 != null)
                    {
                        // A null maximum only writes a note to the error file; the transaction
                        // still goes on to commit.
                        if (row2.IsNull(0))
                        {
                            File.WriteAllText(@"E:\bug_collect_error.txt",
                                              "Can't query MAX(ID)", Encoding.Unicode);

                        }
                        else
                        {
                            id = Convert.ToInt32(row2[0]);
                        }
                    }

                    // The mail goes out on its own thread so the caller does not wait for it; the
                    // array order host, app, version, trace, id, handler, rawPack must match the
                    // unpacking in sendNotify.
                    new Thread(
                        new ParameterizedThreadStart(sendNotify))
                        .Start(new object[]{host, app, version, trace, id, forward, rawPack});
                }
                
                dbSession.TransactionCommit();

                return hash;
            }
            catch (Exception e)
            {
                // After rolling back, the exception text overwrites the error file, so only the
                // latest failure is kept there.
                dbSession.TransactionRollback();

                File.WriteAllText(@"E:\bug_collect_error.txt",
                                  e.Message + "\r\n" + e.StackTrace, Encoding.Unicode);

                return null;
            }
        }

        /// <summary>
        /// Unpacks the array built in BugSubmit, builds the HTML notice with action links and the
        /// parsed frames, attaches any raw pack and hands the mail to SendGridUtility.
        /// </summary>
        private static void sendNotify(object arg)
        {
            object[] ps = arg as object[];
            string host = ps[0] as string;
            string app = ps[1] as string;
            string version = ps[2] as string;
            TraceItem trace = ps[3] as TraceItem;
            // Unboxing with a cast, unlike the "as" lines, needs ps[4] to hold a boxed Int32.
            Int32 id = (Int32)ps[4];
            string handler = ps[5] as string;
            RawPack rawPack = (ps[6] == null) ? null : ps[6] as RawPack;

            MailMessage mail = new MailMessage();

            mail.From = new MailAddress("bug.collector@mail.example", "範例錯誤回報中心", Encoding.UTF8);
            mail.To.Add(new MailAddress("developer@mail.example", "王小明", Encoding.UTF8));
            mail.CC.Add(new MailAddress("manager@mail.example", "陳大華", Encoding.UTF8));

            // Line breaks in the title become spaces so the subject stays on one header line; e.g.
            // ID 17 gives "E17 - " followed by the title.
            mail.Subject = "E" + id.ToString() + " - " + trace.Title.Replace('\r', ' ').Replace('\n', ' ');
            mail.SubjectEncoding = Encoding.UTF8;

            mail.IsBodyHtml = true;
            
            StringBuilder body = new StringBuilder();

            body.Append(@"<html>");
            body.Append(@"<body style='background-color:#D9E9C5; min-width:640px; margin:0; padding:2px 0; font-family:Helvetica,Verdana,""LiHei Pro"",""Microsoft JhengHei"",sans-serif;'>");
            body.Append(@"<table width='636px' style='margin:0 auto;'>");
            body.Append(@"<tr><td><div style='border:1px solid #d3e0c3;'><div style='background-color: #FFF; color: #333; padding: 12px 20px; font-size: 11pt; line-height:22pt; border-left:1px solid #cdd7c1; border-right:1px solid #cdd7c1; border-bottom:1px solid #c7cdbf;'>");
            body.Append(@"<div style='width:100%; font-weight:bold; margin-bottom:24px; border-bottom:1px dashed #AAA;'>");

            // Host, app and version are HTML-encoded before being placed in the markup.
            body.Append("在 " + WebUtility.HtmlEncode(host) + " 上運行的 " + WebUtility.HtmlEncode(app) + " (" + WebUtility.HtmlEncode(version) + ")<br/>");
            body.Append("回報一個前所未見的錯誤，");
            body.Append(nextForward(handler));
            
            body.Append(@"</div>");
            body.Append(@"<div style='width:95%; background:#FFF; margin:8px 0; padding-left:5%;'>");
            
            body.Append(@"<div style='width:95%; background:#FFC; border-radius:8px; margin:8px 0; padding-left:5%;'>");

            // 處理決定連結（並決定哪幾台主機要接受此連結的功能）
            string advKey = GuidString.New();
            // A fresh GUID and its salted MD5 are made for each mail, and the same pair is
            // appended to all three links below.
            string advKey2 = HashString.ToMD5String(
                advKey + ";ADVKEY_SALT_PLACEHOLDER;" + advKey,  true);


            // Links the encoded title to the bug's page, keyed by the ID read in BugSubmit.
            body.Append(@"<a href='http://bugs.example/Center/admintools/Bug/Collector.aspx?id=")
                .Append(id)
                .Append(@"&advkey=").Append(advKey)
                .Append(@"&advkey2=").Append(advKey2)
                .Append(@"'>")
                .Append(WebUtility.HtmlEncode(trace.Title))
                .Append("</a><br/>");
            
            body.Append("<span style='color:#F00'>");
            body.Append(WebUtility.HtmlEncode(trace.Loc));
            body.Append("</span>");
            body.Append(@"<br/>");

            // An image whose source is a per-bug page, so the mail shows whatever that page
            // returns when it is opened.
            body.Append(@"<img alt='處理狀態' src='http://bugs.example/Center/admintools/Bug/Collector_Progress.aspx?id=")
                .Append(id)
                .Append(@"&advkey=").Append(advKey)
                .Append(@"&advkey2=").Append(advKey2)
                .Append(@"'/>");

            // Calls the service page with act=hide2 for this ID, opening in a named window.
            body.Append(@"&nbsp;&nbsp;<a target='_bugs' href='http://bugs.example/Center/admintools/Bug/Collector_Service.aspx?act=hide2&id=")
                .Append(id)
                .Append(@"&advkey=").Append(advKey)
                .Append(@"&advkey2=").Append(advKey2)
                .Append(@"'>")
                .Append("標記為已結案")
                .Append("</a>")
                .Append(@"<br/>");

            body.Append(@"</div>");
            
            foreach (string item in trace.Traces)
            {
                int p1 = item.IndexOf(" in ");

                if (p1 >= 0)
                {
                    string mes = item.Substring(0, p1);
                    string tar = item.Substring(p1 + 1);

                    body.Append("<li>");
                    body.Append(WebUtility.HtmlEncode(mes));
                    body.Append("<br/>");

                    body.Append("<span style='color:#F00'>");
                    body.Append(WebUtility.HtmlEncode(tar));
                    body.Append("</span>");

                    body.Append("</li>");
                }
                else
                {
                    /* Ignore */
                }
            }

            body.Append(@"</div>");

            body.Append(@"<div style='width:95%; font-weight:bold; color:#888; padding-left:5%; margin-top:24px;'>");
            body.Append(nextAntiPattern());
            body.Append(@"<br/>");
            body.Append(@"範例錯誤回報中心上");

            body.Append(@"</div>");
            
            body.Append(@"</div></div></td></tr>");

            body.Append(@"<tr><td>");
            body.Append(@"<table width='100%' style='padding:8px;'>");
            body.Append(@"<tr style='font-size:0.85em;'>");
            body.Append(@"<td style='text-align:right; vertical-align:top'>");
            body.Append(@"<span style='color:Black;'>e-Home ・</span>");
            body.Append(@"<span style='border:1px solid Green; background-color:Green; color:White; padding:4px;'>愛生活</span><span style='border:1px solid Green; background-color:White; color:Green; padding:4px;'>樂生活</span>");
            body.Append(@"<div style='color:#666; margin-top:0.6em; font-size:0.8em;'>©2011 Sytetro</div>");
            body.Append(@"</td>");
            body.Append(@"</tr>");
            body.Append(@"</table>");
            body.Append(@"</td></tr>");
            body.Append(@"</table>");
            body.Append(@"</body>");
            body.Append(@"</html>");

            mail.Body = body.ToString();

            // The attachment reads from a MemoryStream over Data; the file name drops any
            // directory part and the size is the array length.
            if (rawPack != null)
            {
                Stream stream = new MemoryStream(rawPack.Data);
                Attachment attach = new Attachment(stream, rawPack.Name, rawPack.Type);
                var disp = attach.ContentDisposition;
                disp.FileName = Path.GetFileName(rawPack.Name);
                disp.Size = rawPack.Data.Length;
                disp.DispositionType = "attachment";
                mail.Attachments.Add(attach);
            }

#pragma warning disable 219

            string outError = "";

            if (SendGridUtility.SendMail(mail, out outError))
            {
                
            }
            else
            {
                
            }

#pragma warning restore 219
        }

        /// <summary>
        /// Prefixes one entry picked from _antiPatterns by the same non-negative modulo indexing.
        /// </summary>
        private static string nextAntiPattern()
        {
            return "壞習慣：" + _antiPatterns[_rnd.Next() % _antiPatterns.Length];
        }

        /// <summary>
        /// Picks one pattern and puts the handler, wrapped in styled markup without encoding, into
        /// its {0} slot.
        /// </summary>
        private static string nextForward(string handler)
        {
            return string.Format(_forwardPatterns[_rnd.Next() % _forwardPatterns.Length],
                "<span style='color:#d16928;text-shadow:-0.04em -0.04em #e1e1e1, 0.05em 0.05em #fff;'>" + handler + "</span>");
        }
    }

    /// <summary>
    /// Parses trace lines whose first element is the title; each later line with two colons is
    /// rewritten as "target in file, line n", and the first such line sets Loc (full path) and Loc2
    /// (file name only).
    /// </summary>
    public class TraceItem
    {
        public string Title;
        public string Loc;
        public string Loc2;
        public List<string> Traces;

        public TraceItem(string[] mes)
        {
            Title = mes[0];

            Traces = new List<string>();

            int n = mes.Length;
            for (int i = 1; i < n; i++)
            {
                var p = mes[i];
                // The first colon is taken as the drive colon of the path and the second as the
                // one before the line number; lines with fewer than two colons are kept almost as
                // given.
                int p2 = p.IndexOf(':');
                int p3 = -1;

                if (p2 >= 0)
                {
                    p3 = p.IndexOf(':', p2 + 1);

                    int p4 = -1;

                    if (p3 >= 0)
                    { 
                        p4 = p.IndexOf(' ');

                        string target;
                        if (p4 >= 0)
                        {
                            // Mono: xxx xxx in D:\xxx.cs line 100
                            target = p.Substring(p4 + 1, p2 - p4 - 5);
                        }
                        else
                        {
                            // MSFT: xxx xxx D:\xxx.cs line 100
                            target = p.Substring(0, p2 - 4);
                        }

                        // Starts one character before the drive colon and stops before the second
                        // colon; for " A.B() in D:\src\Foo.cs:  42" this gives "D:\src\Foo.cs".
                        string file = p.Substring(p2 - 1, p3 - p2 + 1);
                        string fileName = System.IO.Path.GetFileName(file);

                        // The line number is the last space-separated word, "42" in the example
                        // above; with no space at all it falls back to the text two characters
                        // past the second colon.
                        int p6 = p.LastIndexOf(' ');

                        string line;
                        if (p6 >= 0)
                        {
                            line = p.Substring(p6 + 1);
                        }
                        else
                        {
                            line = p.Substring(p3 + 2);
                        }

                        p = target + " in " + file + ", line " + line;

                        // Only the first frame with a file location sets Loc and Loc2, so they
                        // point to the innermost located frame.
                        if (String.IsNullOrEmpty(Loc))
                        {
                            Loc = file + ", line " + line;
                            Loc2 = fileName + ", line " + line;
                        }
                    }
                }
                else
                {
                    // Lines with no colon lose everything up to and including their first space,
                    // so " A.B()" becomes "A.B()".
                    int p5 = p.IndexOf(' ');

                    if (p5 >= 0)
                    {
                        p = p.Substring(p5 + 1);
                    }
                }

                Traces.Add(p);
            }

            // Fallback when no frame had a file location: the second element, minus its first
            // word, becomes both Loc and Loc2; the array must hold at least two elements here.
            if (String.IsNullOrEmpty(Loc))
            {
                string buf = mes[1];

                int n2 = buf.IndexOf(' ');
                if (n2 >= 0)
                {
                    Loc = buf.Substring(n2 + 1);
                }
                else
                {
                    Loc = buf;
                }

                Loc2 = Loc;
            }
        }
    }
}
