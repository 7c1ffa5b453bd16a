/*
 * Writes two sync logs for one community without passing an executor, reads them back through a
 * central executor, and expects an empty array for an unknown community.
 */
using System;
using System.Linq;
using Sytetro.Data.SYNCLogCore;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // SYNCLog: written through its default CentralDB, read back per community.
    public class SYNCLogTests
    {
        [Fact]
        public void WriteAndRead()
        {
            string c = Db.New();
            // State is a flag set, so Success and SYNC combine in one log.
            new SYNCLog(c, "10.2.2.2", SYNCLogState.Success | SYNCLogState.SYNC, "ok").AddToDB();
            new SYNCLog(c, "10.2.2.2", SYNCLogState.Fail, "down").AddToDB();

            var exe = CentralDB.NewDbExe();
            SYNCLog[] logs = SYNCLog.GetLogsByCommunity(c, exe);
            Assert.Equal(2, logs.Length);
            Assert.Equal("down", logs.Single(l => l.State == SYNCLogState.Fail).Msg);
            // The last-time map is keyed by community, and the check allows a minute either side
            // of now.
            Assert.InRange((SYNCLog.GetLastDateTime(exe)[c] - DateTime.Now).TotalMinutes, -1, 1);
            Assert.True(SYNCLog.GetLastFailDateTime(exe).ContainsKey(c));
            Assert.Empty(SYNCLog.GetLogsByCommunity(Db.New(), exe));
        }
    }
}
