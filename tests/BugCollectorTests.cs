/*
 * Exercises BugCollector.BugSubmit end to end. Each test submits an exception or a trace, then
 * reads the stored row back from the Bugs table by the returned hash. For a new bug, it also finds
 * the mail that was sent in the mail directory. Titles carry a fresh Guid, so rows and mails from
 * earlier runs never match. A known hash updates its row instead of adding a new one.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using BugUtility;
using MimeKit;
using Sytetro.Database;
using Sytetro.GuidUtility;
using Xunit;

namespace CALLANO.Tests
{
    /// <summary>
    /// 001 BugCollector with its own null-session connection (bugdb.example,7366, BugCollect on the SQL Server stand-in);
    /// its mail goes through SendGridUtility to the mail sink that test.sh runs, which keeps it in $CALLANO_MAILDIR.
    /// </summary>
    public class BugCollectorTests
    {
        /// <summary>
        /// Read-back connection used by Bug and KnownHashCountsUp; it must name the database that
        /// BugSubmit writes to when it is given no session.
        /// </summary>
        const string BugDb = "server=bugdb.example,7366;uid=sa;pwd=x;database=BugCollect";
        const string Host = "www.example";

        const string ZhTrace = "   於 Sytetro.Demo.Worker.Run(String name) 於 D:\\src\\Demo\\Worker.cs: 行 42\r\n" +
                               "   於 Sytetro.Demo.Program.Main() 於 D:\\src\\Demo\\Program.cs: 行 7";
        const string EnTrace = "   at Sytetro.Demo.Worker.Run(String name) in D:\\src\\Demo\\Worker.cs:line 42\r\n" +
                               "   at Sytetro.Demo.Program.Main()";

        /// <summary>An exception with the stack trace a zh-TW or English .NET Framework writes.</summary>
        class TracedException : Exception
        {
            readonly string _trace;
            public TracedException(string message, string trace) : base(message) { _trace = trace; }
            /// <summary>
            /// Overriding StackTrace lets a test supply a trace without throwing; null stands for
            /// an exception that has no trace.
            /// </summary>
            public override string StackTrace { get { return _trace; } }
        }

        static DataRow Bug(string hash)
        {
            // Returns null when no row has the hash, which KnownHashCountsUp relies on to check
            // that a row was removed.
            return new DbSessionMSSQL(BugDb).QuerySingleDataRow("Bugs", new[] { "Hash" }, new object[] { hash });
        }

        static MimeMessage Mail(string title)
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("CALLANO_MAILDIR"), "new");
            // Polls up to 100 times at 200 ms, about 20 s, and reloads every file on each pass,
            // because the mail may land after BugSubmit returns.
            for (int i = 0; i < 100; i++)
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    MimeMessage mail = MimeMessage.Load(file);
                    // Matches on the subject suffix, because the subject starts with "E" and the
                    // row ID, which is not known until the row is read.
                    if (mail.Subject.EndsWith(" - " + title)) return mail;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("no mail \"" + title + "\" in 20 s");
        }

        [Fact]
        public void NewBugIsRecordedAndMailed()
        {
            string title = "物件參考未設定為物件的執行個體 " + Guid.NewGuid();
            var raw = new BugCollector.RawPack("dump.txt", "text/plain", new byte[] { 65, 66, 67 });
            string hash = BugCollector.BugSubmit(null, Host, "Center", "1.2", new TracedException(title, ZhTrace), raw);

            DataRow row = Bug(hash);
            Assert.Equal(new object[] { "Center", "1.2", title + "^D:\\src\\Demo\\Worker.cs, line 42", 1, Host, false, "小明", "dump.txt" },
                new[] { row["App"], row["Version"], row["Message"], row["Count"], row["Host"], row["Hidden"], row["Handler"], row["RawName"] });

            MimeMessage mail = Mail(title);
            Assert.Equal("E" + row["ID"] + " - " + title, mail.Subject);
            Assert.Equal(new[] { "developer@mail.example" }, mail.To.Mailboxes.Select(m => m.Address));
            Assert.Equal(new[] { "manager@mail.example" }, mail.Cc.Mailboxes.Select(m => m.Address));
            // The link in the body carries the row ID and an advkey parameter.
            Assert.Contains("Bug/Collector.aspx?id=" + row["ID"] + "&advkey=", mail.HtmlBody);
            Assert.Contains("D:\\src\\Demo\\Worker.cs, line 42", mail.HtmlBody);
            MimePart attachment = mail.Attachments.OfType<MimePart>().Single();
            var data = new MemoryStream();
            // DecodeTo undoes the attachment's transfer encoding, so the bytes 65, 66, 67 compare
            // as "ABC".
            attachment.Content.DecodeTo(data);
            Assert.Equal(new object[] { "dump.txt", "text/plain", "ABC" },
                new object[] { attachment.FileName, attachment.ContentType.MimeType, System.Text.Encoding.ASCII.GetString(data.ToArray()) });
        }

        [Fact]
        public void TracesInChineseAndEnglish()
        {
            string zh = "zh " + Guid.NewGuid(), en = "en " + Guid.NewGuid(), none = "none " + Guid.NewGuid();
            DataRow zhRow = Bug(BugCollector.BugSubmit(null, Host, "Center", "1.2", new TracedException(zh, ZhTrace), null));
            DataRow enRow = Bug(BugCollector.BugSubmit(null, Host, "Center", "1.2", new TracedException(en, EnTrace), null));
            DataRow noneRow = Bug(BugCollector.BugSubmit(null, Host, "Center", "1.2", new TracedException(none, null), null));

            Assert.Equal(zh + "^D:\\src\\Demo\\Worker.cs, line 42", zhRow["Message"]);
            // The Trace column joins frames with carets. Each zh-TW location marker becomes two
            // spaces and "in", and the line marker becomes ", line".
            Assert.Equal("Sytetro.Demo.Worker.Run(String name)  in D:\\src\\Demo\\Worker.cs, line 42^" +
                         "Sytetro.Demo.Program.Main()  in D:\\src\\Demo\\Program.cs, line 7", zhRow["Trace"]);
            Assert.Equal(en + "^D:\\src\\Demo\\Worker.cs, line 42", enRow["Message"]);
            // With no trace, Message ends in "^As-Title" instead of a file location.
            Assert.Equal(none + "^As-Title", noneRow["Message"]);

            // a local or in-house host is not recorded
            Assert.Null(BugCollector.BugSubmit(null, "192.168.1.5", "Center", "1.2", new TracedException(zh, ZhTrace), null));
        }

        [Fact]
        public void KnownHashCountsUp()
        {
            var db = new DbSessionMSSQL(BugDb);
            // Two random MD5 strings: one hash the table does not know yet, and one for a stale
            // row.
            string hash = HashString.ToMD5String(Guid.NewGuid().ToString()), old = HashString.ToMD5String(Guid.NewGuid().ToString());
            // The stale row is hidden and four months old, past the three-month limit.
            db.Insert("Bugs", new[] { "Hash", "Count", "Time", "Hidden" }, new object[] { old, 1, DateTime.Now.AddMonths(-4), true });
            var trace = new TraceItem(new[] { "count " + hash, "   at Sytetro.Demo.Program.Main()" });

            // This overload takes the hash and a TraceItem directly and returns that same hash.
            Assert.Equal(hash, BugCollector.BugSubmit(null, hash, Host, "Center", "1.2", trace, null));
            Assert.Null(Bug(old)); // a new bug clears hidden ones older than 3 months
            db.Update("Bugs", new[] { "Hidden" }, new object[] { true }, new[] { "Hash" }, new object[] { hash });
            // The bug is submitted a second time while hidden, now from another host and with a
            // raw pack.
            Assert.Equal(hash, BugCollector.BugSubmit(null, hash, "db2.example", "Center", "1.2", trace, new BugCollector.RawPack("a.bin", "application/octet-stream", new byte[] { 1 })));

            DataRow row = Bug(hash);
            // Count rises to 2, Host and RawName take the latest submit's values, and Hidden is
            // reset to false.
            Assert.Equal(new object[] { 2, "db2.example", false, "a.bin" }, new[] { row["Count"], row["Host"], row["Hidden"], row["RawName"] });
        }
    }
}
