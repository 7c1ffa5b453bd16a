/*
 * Tests the element layer on the central database: SYNCLog and Log rows are saved, loaded, listed
 * and soft-deleted through AElement, and linked as parent and child. Each test works under fresh
 * GUIDs so rows from other runs don't change its counts. The last test works on the static tables
 * Pool keeps for RemotePool.
 */
using System;
using System.Linq;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using Sytetro.Data.LogCore;
using Sytetro.Data.SYNCLogCore;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // AElement through SYNCLog and Log (database Central), and Hierarchy between them.
    public class ElementTests
    {
        [Fact]
        public void LoadGetAllSaveDelete()
        {
            IDBExe exe = CentralDB.NewDbExe();
            string c = Db.New();
            SYNCLog s = new SYNCLog(c, "10.1.1.1", SYNCLogState.Fail, "first", exe);
            // SaveToDB writes the new element here, and after the change to Msg below it updates
            // the loaded one instead of adding a row.
            s.SaveToDB();
            new SYNCLog(c, "10.1.1.2", SYNCLogState.Success, "second", exe).SaveToDB();

            // Loading by GUID reads back the fields the constructor set.
            SYNCLog loaded = new SYNCLog(s.SYNCLogGUID, exe);
            Assert.Equal(new object[] { c, "10.1.1.1", SYNCLogState.Fail, "first" }, new object[] { loaded.CommunityGUID, loaded.IP, loaded.State, loaded.Msg });
            loaded.Msg = "changed";
            loaded.SaveToDB();

            SYNCLog[] all = AElement.GetAll<SYNCLog>(exe, "CommunityGUID", c);
            Assert.Equal(2, all.Length);
            // Only the first row matches State >= Fail, so Success is stored as a lower number
            // than Fail; its Msg shows the earlier save was an update.
            SYNCLog[] fails = AElement.GetAll<SYNCLog>(exe, new[] { "CommunityGUID", "State" },
                new[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.GE }, new object[] { c, (int)SYNCLogState.Fail });
            Assert.Equal("changed", fails.Single().Msg);
            // A GUID with no row is skipped: three GUIDs in, two elements out.
            Assert.Equal(2, AElement.GetAll<SYNCLog>(exe, all.Select(e => e.SYNCLogGUID).Concat(new[] { Db.New() }).ToArray()).Length);

            // Deleting keeps the row with IsLive false; GetAll then skips it and loading it by
            // GUID throws.
            Assert.True(AElement.DeleteElement(s.SYNCLogGUID, s.ElementType, exe));
            Assert.Single(AElement.GetAll<SYNCLog>(exe, "CommunityGUID", c));
            Assert.Equal(1, exe.QueryScaleData(SYNCLog.TABLE_NAME, new[] { "SYNCLogGUID", "IsLive" }, new object[] { s.SYNCLogGUID, false }));
            Assert.ThrowsAny<Exception>(() => new SYNCLog(s.SYNCLogGUID, exe));
        }

        [Fact]
        public void Hierarchy()
        {
            IDBExe exe = CentralDB.NewDbExe();
            SYNCLog parent = new SYNCLog(Db.New(), "10.1.1.3", SYNCLogState.SYNC, "parent", exe);
            parent.AddToDB();
            Log a = Log.AddLog(null, parent, "A", null, "", "", "", exe);
            Log b = Log.AddLog(null, parent, "B", null, "", "", "", exe);

            Assert.True(parent.AddChild(a));
            Assert.True(parent.AddChild(b));
            // GetChildren's order isn't fixed, so both sides are sorted before comparing.
            Assert.Equal(new[] { a.LogGUID, b.LogGUID }.OrderBy(g => g), parent.GetChildren().Select(e => e.ElementGUID).OrderBy(g => g));
            // GetParents returns the parent as its own element type, SYNCLog.
            IElement up = b.GetParents().Single();
            Assert.IsType<SYNCLog>(up);
            Assert.Equal(parent.SYNCLogGUID, up.ElementGUID);

            // After DeleteChild only b is listed under the type filter and a has no SYNCLog
            // parent; adding a again succeeds.
            Assert.True(parent.DeleteChild(a));
            Assert.Equal(b.LogGUID, parent.GetChildren(typeof(Log)).Single().ElementGUID);
            Assert.Empty(a.GetParents(typeof(SYNCLog)));
            Assert.True(parent.AddChild(a));
            Assert.Equal(2, parent.GetChildren(typeof(Log)).Length);

            // Deleting the parent also drops it from its children's parent lists.
            parent.DeleteToDB();
            Assert.Empty(b.GetParents());
        }

        [Fact]
        public void RemotePoolDropsOnlyKeysOlderThanADay()
        {
            // Pool's two tables are static and shared by every RemotePool; the fresh db key keeps
            // this test's entries apart.
            var pool = new RemotePool();
            string db = Db.New();
            DateTime old = DateTime.Now.AddDays(-3);
            // A three-day-old update time and its key are seeded; after AddKey only the new key is
            // read from MinValue, and the last update time is the one AddKey returned.
            Pool.UpdateLogHT[db] = new System.Collections.Generic.List<DateTime> { old };
            Pool.UpdateKeyHT[old] = "old";
            DateTime added = pool.AddKey("new", db);
            Assert.Equal(added, pool.GetLastUpdateTime(db));
            Assert.Equal(new[] { "new" }, pool.GetUpdateKey(DateTime.MinValue, db));
        }
    }
}
