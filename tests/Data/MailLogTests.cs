/*
 * Logs four events by a new staff user against a new mail within a window of two seconds on each
 * side, then checks MailLog's user, period and event filters. It also checks TurnBackList barcode
 * numbering, formatting and lookup, and that the note and position enumerations save, read by key
 * or by name, and clear independently.
 */
using System;
using System.Linq;
using CALLANO.Data.MailCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 017: the mail log's queries, return-to-sender lists by barcode and the mail enumerations in the community database.
    public class MailLogTests
    {
        [Fact]
        public void LogQueries()
        {
            IDBExe exe = Db.Community();
            User staff = new User(exe) { UserID = "m" + Db.New(), LastName = "郵", CreateTime = DateTime.Now.AddHours(-1) };
            staff.AddToDB();
            Mail mail = new Mail(exe) { MailSource = 27, DeadLine = DateTime.Today.AddDays(3) };
            mail.AddToDB();
            // begin and end bracket the four inserts, so the period queries see exactly them and a
            // query from end onward finds none.
            DateTime begin = DateTime.Now.AddSeconds(-2);
            foreach (MailLogEvent e in new[] { MailLogEvent.IntoMailbox, MailLogEvent.Notify_SMS, MailLogEvent.Receive, MailLogEvent.CancelReceive })
                new MailLog(exe) { TargetMail = mail, ActionUser = staff, Event = e }.AddToDB();
            DateTime end = DateTime.Now.AddSeconds(2);

            MailLog[] mine = MailLog.GetUserPeriodMailLogs(staff.UserGUID, begin, end, exe);
            Assert.Equal(4, mine.Length);
            Assert.Empty(MailLog.GetUserPeriodMailLogs(staff.UserGUID, end, end.AddHours(1), exe));
            // A tens event takes its whole group; any other event only itself.
            Assert.Equal(MailLogEvent.Notify_SMS, MailLog.GetEventMailLogs(MailLogEvent.Notify, mine).Single().Event);
            Assert.Equal(MailLogEvent.Notify_SMS, MailLog.GetEventMailLogs(MailLogEvent.Notify_SMS, mine).Single().Event);
            Assert.Empty(MailLog.GetEventMailLogs(MailLogEvent.Notify_App, mine));

            Func<MailLog[], int[]> ofMail = logs => logs.Where(l => l.TargetMailGUID == mail.MailGUID).Select(l => (int)l.Event).OrderBy(e => e).ToArray();
            int[] states = { (int)MailLogEvent.IntoMailbox, (int)MailLogEvent.Receive, (int)MailLogEvent.CancelReceive };
            // MailStateEvents covers IntoMailbox, Receive and CancelReceive but not Notify_SMS;
            // ofMail keeps only this mail's logs and sorts them by numeric value.
            Assert.Equal(states, ofMail(MailLog.GetEventMailLogs(MailLog.MailStateEvents, begin, end, exe)));
            // A null end leaves the period open after begin; a null begin with end set to begin
            // selects only earlier logs, none of them this mail's.
            Assert.Equal(states, ofMail(MailLog.GetEventMailLogs(MailLog.MailStateEvents, begin, null, exe)));
            Assert.Empty(ofMail(MailLog.GetEventMailLogs(MailLog.MailStateEvents, null, begin, exe)));
            Assert.Equal(4, ofMail(MailLog.GetAllPeriodMailLogs(begin, end, exe)).Length);
            // The same mail passed twice still yields 4 logs, not 8.
            Assert.Equal(4, MailLog.GetAllMailLogByMails(new[] { mail, mail }, exe).Length);
        }

        [Fact]
        public void TurnBackListByBarcode()
        {
            IDBExe exe = Db.Community();
            TurnBackList first = new TurnBackList(31, exe);
            first.AddToDB();
            TurnBackList second = new TurnBackList(31, exe);
            second.AddToDB();

            string today = DateTime.Now.ToString("yyyyMMdd");
            // The barcode is the source number, the date as yyyyMMdd and the order number padded
            // to four digits; order 12 of source 31 gives "31" + date + "0012".
            Assert.Equal("31" + today + second.OrderNO.ToString("0000"), second.BarCode);
            Assert.Equal(first.OrderNO + 1, second.OrderNO);
            Assert.Equal(second.TurnBackListGUID, TurnBackList.GetTurnBackListByBarcode(second.BarCode, exe).TurnBackListGUID);
            // A new list replaces the unprocessed one of its source.
            Assert.Null(TurnBackList.GetTurnBackListByBarcode(first.BarCode, exe));
            // FormatBarcode splits the date into year and month-day with dashes, giving
            // 31-yyyy-MMdd-0012 for that example.
            Assert.Equal("31-" + today.Substring(0, 4) + "-" + today.Substring(4) + "-" + second.OrderNO.ToString("0000"), TurnBackList.FormatBarcode(second.BarCode));
            // A barcode of only the source number is rejected with an exception rather than a null
            // result.
            Assert.Equal("回條條碼輸入格式錯誤", Assert.ThrowsAny<Exception>(() => TurnBackList.GetTurnBackListByBarcode("31", exe)).Message);
        }

        [Fact]
        public void Enumerations()
        {
            IDBExe exe = Db.Community();
            MailNoteEnumer notes = new MailNoteEnumer(exe);
            MailPositionEnumer positions = new MailPositionEnumer(exe);
            Assert.True(notes.Add("易碎", 3) && positions.Add("A櫃", 4));
            using (DbSession db = exe.ToSession())
                Assert.True(notes.Save(db) && positions.Save(db));
            // The enumerators are created anew, so these values come from the database, read by
            // integer key.
            Assert.Equal(new[] { "易碎", "A櫃" }, new[] { new MailNoteEnumer(exe)[3], new MailPositionEnumer(exe)[4] });

            MailNoteEnumer.RemoveAll(exe);
            Assert.Empty(new MailNoteEnumer(exe).Keys);
            // Clearing notes leaves positions untouched; looking a position up by name gives back
            // its key, 4.
            Assert.Equal(4, new MailPositionEnumer(exe)["A櫃"]);
            MailPositionEnumer.RemoveAll(exe);
            Assert.Empty(new MailPositionEnumer(exe).Keys);
        }
    }
}
