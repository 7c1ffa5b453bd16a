using System.Linq;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using Sytetro.Data.LogCore;
using Sytetro.Data.SYNCLogCore;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Three data-layer queries, each seen through the library's public calls (database Central).
    public class DataLayerQueryTests
    {
        [Fact]
        public void GetAllByGuidsKeepsOnlyGreaterValues()
        {
            IDBExe exe = CentralDB.NewDbExe();
            string c = Db.New();
            // Four logs in one community, with Success twice, so a filter that dropped only one
            // Success row would still fail the assertion below.
            string[] guids = new[] { SYNCLogState.Success, SYNCLogState.Fail, SYNCLogState.Success, SYNCLogState.SYNC }
                .Select(state => { SYNCLog s = new SYNCLog(c, "127.0.0.1", state, "", exe); s.SaveToDB(); return s.SYNCLogGUID; }).ToArray();

            // Only the given GUIDs are searched, and only rows whose State is greater than the
            // value come back. Of Success, Fail, Success and SYNC, that leaves Fail and SYNC.
            SYNCLog[] greater = AElement.GetAll<SYNCLog>(exe, guids, "State", ((int)SYNCLogState.Success).ToString());
            // States are sorted before comparing because GetAll's row order is not part of what is
            // checked.
            Assert.Equal(new[] { SYNCLogState.Fail, SYNCLogState.SYNC }, greater.Select(s => s.State).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void GetParentsSkipsARemovedParent()
        {
            IDBExe exe = CentralDB.NewDbExe();
            SYNCLog live = new SYNCLog(Db.New(), "127.0.0.1", SYNCLogState.SYNC, "live", exe), removed = new SYNCLog(Db.New(), "127.0.0.1", SYNCLogState.SYNC, "removed", exe);
            live.AddToDB();
            removed.AddToDB();
            Log child = Log.AddLog(null, live, "child", null, "", "", "", exe);
            Assert.True(live.AddChild(child));
            Assert.True(removed.AddChild(child));
            // Only the parent row's IsLive flag is changed, so the link to the child is left in
            // place. GetParents must leave this parent out on the flag alone.
            using (DbSession db = CentralDB.NewSession())
                db.Update(SYNCLog.TABLE_NAME, new[] { "IsLive" }, new object[] { false }, new[] { "SYNCLogGUID" }, new object[] { removed.SYNCLogGUID });

            // Single() throws if the removed parent is returned next to the live one.
            Assert.Equal(live.SYNCLogGUID, child.GetParents(new[] { typeof(SYNCLog) }, new IElement[0]).Single().ElementGUID);
        }

        [Fact]
        public void QueryScaleDataCountsTheSelectedColumn()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                string c = Db.New();
                // One of the three rows has a null Msg.
                foreach (string msg in new[] { "a", null, "c" })
                    db.Insert(SYNCLog.TABLE_NAME, new[] { "SYNCLogGUID", "CommunityGUID", "State", "Msg", "CreateTime", "IsLive" },
                        new object[] { Db.New(), c, 1, msg, DbDateTime.SERVER_NOW, true });
                // Counting the column Msg gives 2 because COUNT of a column skips NULL values.
                Assert.Equal(2, db.QueryScaleData(SYNCLog.TABLE_NAME, new[] { "Msg" }, new[] { "CommunityGUID" }, new object[] { c }));
            }
        }
    }
}
