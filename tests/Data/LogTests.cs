/*
 * Writes two log entries between a pair of SYNCLog elements, one through the IDBExe overload of
 * AddLog and one through a DbSession, then reads them back through the target, user, period and
 * event-type queries.
 */
using System;
using System.Linq;
using Sytetro.Data.LogCore;
using Sytetro.Data.SYNCLogCore;
using Sytetro.Database;
using CALLANO.DBStructure;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Log (LogCore) in a community database.
    public class LogTests
    {
        [Fact]
        public void AddAndRead()
        {
            IDBExe exe = Db.Community();
            SYNCLog user = new SYNCLog(Db.New(), "", SYNCLogState.None, "", exe), target = new SYNCLog(Db.New(), "", SYNCLogState.None, "", exe);
            Log first = Log.AddLog(user, target, LogEvent.Login, null, "/login", "10.0.0.9", "它's", exe);
            using (DbSession db = exe.ToSession())
                Log.AddLog(user, target, LogEvent.Logout, null, "/logout", "10.0.0.9", "", db);

            Log[] logs = Log.GetTargetEvents(target, exe);
            Assert.Equal(2, logs.Length);
            Assert.Contains(first.LogGUID, logs.Select(l => l.LogGUID));
            // The annotation mixes a CJK character with an apostrophe, so the read-back checks
            // that quoting and Unicode survive the round trip.
            Assert.Equal("它's", Log.GetTargetEvents(target, LogEvent.Login, exe).Single().Annotation);
            // Both entries are the user's Login or Logout after yesterday, yet only one comes
            // back, matching the count argument of 1.
            Assert.Single(Log.GetUserEvents(user.ElementGUID, user.ElementType, new[] { LogEvent.Login, LogEvent.Logout }, 1, exe, DateTime.Today.AddDays(-1)));
            Assert.Equal(2, Log.GetUserPeriodLogs(user, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5), exe).Length);
            Assert.Contains(first.LogGUID, Log.GetTypePeriodLogs(LogEvent.Login, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5), exe).Select(l => l.LogGUID));
        }
    }
}
