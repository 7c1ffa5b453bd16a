/*
 * Exercises notifications at three levels: direct database calls on Notification and
 * NotificationReadLog, the NotificationAPI handlers called with a null first argument, and live
 * delivery to a NotificationCaster and a NotificationCatcher. Queries take a community, a user key
 * such as S1 or S2, a start time and a further number, and return that community's notifications
 * earliest release first. Read and delete marks are kept per notification, community and user, and
 * they decide what a later query returns and whether an entry counts as new.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Sytetro.Database.DbProvider;
using Sytetro.Net.NotificationUtility;
using Xunit;
using static Sytetro.Net.NotificationUtility.NotificationAPI;

namespace CALLANO.Tests.Data
{
    // 035: notifications in the database MessageCentral, through the Center (stubs/CenterServer, Notification.aspx), and
    // relayed from the Center's peer server to NotificationCaster and over the named pipe to NotificationCatcher.
    public class NotificationTests
    {
        /// <summary>
        /// Listener given to both the caster and the catcher; the blocking collection lets each
        /// relay check wait up to a timeout for the next delivered message.
        /// </summary>
        class Adapter : NotificationAdapter
        {
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

            public void OnNotificationReceived(string msg)
            {
                Received.Add(msg);
            }
        }

        /// <summary>
        /// A fixed noon today keeps creation and release times exactly comparable, whenever the
        /// test runs.
        /// </summary>
        static readonly DateTime Noon = DateTime.Today.AddHours(12);

        [Fact]
        public void NotificationsInTheDatabase()
        {
            string comm = Db.New();
            string notice = Notification.AddNotify(comm, "S1", Notification.EVENT_NOTICE, new[] { "停水" }, Noon, Noon.AddHours(1), Db.New());
            string todo = Notification.AddNotify(comm, "S1", Notification.EVENT_TODO, new[] { "王", "修水管" }, Noon, Noon, Db.New());
            Notification.AddNotify(comm, "S1", Notification.EVENT_NOTICE, new[] { "later" }, Noon, Noon.AddHours(2), Db.New());
            Notification.AddNotify(Db.New(), "S1", Notification.EVENT_NOTICE, new[] { "elsewhere" }, Noon, Noon, Db.New());

            Assert.Equal(new[] { todo, notice }, Notification.QueryNotificationAfter(comm, Noon, 2).Select(n => n.NotificationGUID));
            Notification loaded = new Notification(notice);
            Assert.Equal(new object[] { comm, "NOTICE", "停水", Noon.AddHours(1) }, new object[] { loaded.CommunityGUID, loaded.EventCode, loaded.Arguments.Single(), loaded.ReleaseTime });
            // Description puts a fixed prefix per event code before the arguments; the string form
            // "NOTICE;停水" (event code, then arguments, separated by semicolons) gives the same
            // text without a stored Notification.
            Assert.Equal(new[] { "新公告：停水", "王 提出交辦事項：修水管" },
                new[] { new Notification.NotifyData(loaded).Description, new Notification.NotifyData(new Notification(todo)).Description });
            Assert.Equal("新公告：停水", new Notification.NotifyData(null, "NOTICE;停水").Description);

            // The creator has read it; a deleted notification is gone.
            Assert.Equal(new[] { notice }, NotificationReadLog.QueryLog(comm, "S1", new List<string> { notice })[NotificationReadLog.ReadStatus.Read]);
            // With the same query arguments, the notice released two hours after noon stays out
            // even after this deletion, so its release time excludes it, not the number of rows.
            loaded.DeleteToDB();
            Assert.Equal(new[] { todo }, Notification.QueryNotificationAfter(comm, Noon, 2).Select(n => n.NotificationGUID));
        }

        [Fact]
        public void ReadAndDeleteMarks()
        {
            string comm = Db.New(), a = Db.New(), b = Db.New(), c = Db.New();
            // S2's delete mark on a must not change what S1 sees for a.
            NotificationReadLog.AddLog(new[] { a, b }, comm, "S1", NotificationReadLog.ReadStatus.Read);
            new NotificationReadLog(c, comm, "S1", NotificationReadLog.ReadStatus.Delete, Noon).AddToDB();
            NotificationReadLog.AddLog(new[] { a }, comm, "S2", NotificationReadLog.ReadStatus.Delete);

            // QueryLog groups the given GUIDs by status; the OrderBy only puts a before b, because
            // the returned order is not asserted.
            Dictionary<NotificationReadLog.ReadStatus, List<string>> marks = NotificationReadLog.QueryLog(comm, "S1", new List<string> { a, b, c });
            Assert.Equal(new[] { a, b }, marks[NotificationReadLog.ReadStatus.Read].OrderBy(g => g == b));
            Assert.Equal(new[] { c }, marks[NotificationReadLog.ReadStatus.Delete]);
            // Loaded by notification GUID alone, c's mark reports Delete.
            Assert.Equal(NotificationReadLog.ReadStatus.Delete, new NotificationReadLog(c).Status);

            // Deleting b's mark takes b out of the Read group and leaves a.
            new NotificationReadLog(b).DeleteToDB();
            Assert.Equal(new[] { a }, NotificationReadLog.QueryLog(comm, "S1", new List<string> { a, b, c })[NotificationReadLog.ReadStatus.Read]);
        }

        /// <summary>
        /// Goes through the Center's add handler with arguments packed by FormatArgument; the
        /// creator is always S1, creation is noon, and the returned string is the new
        /// notification's GUID.
        /// </summary>
        static string Add(string comm, string eventCode, string[] args, DateTime release)
        {
            return AddNotification(null, new NotificationRequest("add", NotificationRequest.FormatArgument(comm, "S1", eventCode, args, Noon, release, Db.New())));
        }

        [Fact]
        public void NotificationsThroughTheCenter()
        {
            string comm = Db.New();
            string later = Add(comm, Notification.EVENT_NOTICE, new[] { "停電" }, Noon.AddHours(1));
            string first = Add(comm, Notification.EVENT_TODO, new[] { "王", "修水管" }, Noon);
            Add(comm, Notification.EVENT_NOTICE, new[] { "outside" }, Noon.AddHours(3));
            // A request with no arguments throws instead of adding a row.
            Assert.Throws<Exception>(() => AddNotification(null, new NotificationRequest("add", new string[0])));
            // The malformed query must also throw, and within ten seconds.
            DateTime asked = DateTime.Now;
            Assert.Throws<Exception>(() => QueryNotification(null, new NotificationRequest("query", new string[0])));
            Assert.True(DateTime.Now - asked < TimeSpan.FromSeconds(10));

            Notification[] found = QueryNotification(null, new NotificationRequest("query", NotificationRequest.FormatArgument(comm, "S2", Noon, 2)));
            Assert.Equal(new[] { first, later }, found.Select(n => n.NotificationGUID));
            Assert.Equal(new object[] { "TODO", "王;修水管", Noon, true }, new object[] { found[0].EventCode, string.Join(";", found[0].Arguments), found[0].ReleaseTime, found[0].IsNew });
            Assert.False(QueryNotification(null, new NotificationRequest("query", NotificationRequest.FormatArgument(comm, "S1", Noon, 2)))[0].IsNew);

            AddNotificationReadLog(null, new NotificationRequest("read", NotificationRequest.FormatArgument(first, comm, "S2")));
            AddNotificationReadLog(null, new NotificationRequest("delete", NotificationRequest.FormatArgument(later, comm, "S2")));
            found = QueryNotification(null, new NotificationRequest("query", NotificationRequest.FormatArgument(comm, "S2", Noon, 2)));
            Assert.Equal(new object[] { first, false }, new object[] { found.Single().NotificationGUID, found.Single().IsNew });
        }

        [Fact]
        public void AddedNotificationRelayedToCasterAndCatcher()
        {
            string comm = Db.New();
            Adapter peer = new Adapter(), piped = new Adapter();
            // The catcher starts first and is stopped in finally, so its pipe listener ends with
            // the test even when an assertion fails.
            NotificationCatcher catcher = new NotificationCatcher(piped);
            NotificationCaster caster = new NotificationCaster(peer);
            catcher.start();
            try
            {
                // The caster listens for comm only: the add in another community must not reach
                // either adapter, so the first message taken is this community's notice in
                // event;arguments form.
                caster.start(comm, "A1", "B2", "1.0");
                Add(Db.New(), Notification.EVENT_NOTICE, new[] { "elsewhere" }, Noon);
                Add(comm, Notification.EVENT_NOTICE, new[] { "停水" }, Noon);
                Assert.True(peer.Received.TryTake(out string message, 5000));
                Assert.Equal("NOTICE;停水", message);
                Assert.True(piped.Received.TryTake(out message, 5000));
                Assert.Equal("NOTICE;停水", message);

                // After stop the caster delivers nothing; the one-second wait has to time out.
                caster.stop();
                Add(comm, Notification.EVENT_NOTICE, new[] { "after stop" }, Noon);
                Assert.False(peer.Received.TryTake(out message, 1000));

                // A local program that leaves without the end line: its lines, and nothing else.
                using (NamedPipeClientStream client = new NamedPipeClientStream(Notification.SERVICE_SERVER_NAME))
                {
                    // The client sends one line and disposes without the end line; the catcher
                    // must deliver exactly that line and no extra message.
                    client.Connect(5000);
                    StreamWriter writer = new StreamWriter(client);
                    writer.WriteLine("TODO;王;修水管");
                    writer.Flush();
                }
                Assert.True(piped.Received.TryTake(out message, 5000));
                Assert.Equal("TODO;王;修水管", message);
                Assert.False(piped.Received.TryTake(out message, 1000));
            }
            finally
            {
                catcher.stop();
            }
        }
    }
}
