/*
 * Exercises DbSession against the central database's SYNCLog table. Each test opens its own
 * session from CentralDB and tags its rows with a fresh community GUID, so the counts it asserts
 * include only rows written in that test. The cases cover WHERE clauses built from parallel
 * column, operator and value arrays, raw SQL, nested transactions judged from a second session,
 * and recovery and copying after a failed command. The last test needs the central, message,
 * archive-image and community databases all reachable.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // DbSessionMSSQL from CentralDB against the SQL Server stand-in, on table SYNCLog of database Central.
    public class DbSessionTests
    {
        /// <summary>
        /// insert passes its values in this order, so adding or reordering a column means changing
        /// both together.
        /// </summary>
        static readonly string[] COLS = { "SYNCLogGUID", "CommunityGUID", "IP", "State", "Msg", "CreateTime", "IsLive" };
        /// <summary>
        /// Connection string for a server the tests expect to fail to reach; the two-second connect
        /// timeout makes that failure quick.
        /// </summary>
        const string DOWN = "server=127.0.0.1,1;uid=sa;pwd=x;database=Central;Connect Timeout=2";

        /// <summary>
        /// Adds one live row for the community and returns its new GUID; CreateTime takes the
        /// server's clock through SERVER_NOW, which is why the CreateTime &lt;= SERVER_NOW query
        /// below counts all three rows.
        /// </summary>
        static string insert(DbSession db, string community, int state, string msg)
        {
            string guid = Db.New();
            db.Insert("SYNCLog", COLS, new object[] { guid, community, "127.0.0.1", state, msg, DbDateTime.SERVER_NOW, true });
            return guid;
        }

        [Fact]
        public void InsertUpdateQueryDelete()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                string c = Db.New();
                // Three rows for one community: a with State 1, b with State 2 and a null Msg, d
                // with State 4.
                string a = insert(db, c, 1, "a"), b = insert(db, c, 2, null), d = insert(db, c, 4, "d");

                // Update returns the rows it changed; the quote in the new value must survive, as
                // the later read of row a checks.
                Assert.Equal(1, db.Update("SYNCLog", new[] { "Msg" }, new object[] { "a'2" }, new[] { "SYNCLogGUID" }, new object[] { a }));
                // State >= 2 matches b and d.
                Assert.Equal(2, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "State" },
                    new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.GE }, new object[] { c, 2 }));
                // A DbFunction value is compared as the SQL call's result: LOWER('D') is 'd',
                // which only row d holds.
                Assert.Equal(1, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "Msg" },
                    new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ }, new object[] { c, new DbFunction("LOWER", "D") }));
                // An array value matches any of its members, here a and d; an empty array matches
                // nothing rather than failing.
                Assert.Equal(2, db.QueryDataTable("SYNCLog", new[] { "CommunityGUID", "SYNCLogGUID" }, new object[] { c, new[] { a, d } }).Rows.Count);
                Assert.Equal(0, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "SYNCLogGUID" }, new object[] { c, new string[0] }));
                Assert.Equal(3, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "CreateTime" },
                    new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE }, new object[] { c, DbDateTime.SERVER_NOW }));
                // A null value with the default EQ finds the null Msg, row b only; with NE it
                // finds the other two.
                Assert.Equal(1, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "Msg" }, new object[] { c, null }));
                Assert.Equal(2, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "Msg" },
                    new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.NE }, new object[] { c, null }));

                // Ordered by State descending, the first row is d with State 4; the IsType checks
                // pin the CLR types read back for each column.
                DataRow row = db.QuerySingleDataRow("SYNCLog", new[] { "CommunityGUID", "IsLive" }, new object[] { c, true }, new[] { "State DESC" });
                Assert.Equal(d, row["SYNCLogGUID"]);
                Assert.IsType<int>(row["State"]);
                Assert.IsType<bool>(row["IsLive"]);
                Assert.IsType<DateTime>(row["CreateTime"]);
                Assert.Equal("a'2", db.QuerySingleDataRow("SYNCLog", new[] { "SYNCLogGUID" }, new object[] { a })["Msg"]);

                // Delete reports the three rows it removed; with none left, QuerySingleDataRow
                // returns null instead of throwing.
                Assert.Equal(3, db.Delete("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }));
                Assert.Null(db.QuerySingleDataRow("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }));
            }
        }

        [Fact]
        public void RawSqlAndServerTime()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                string c = Db.New();
                // ExecuteSQL returns the affected row count; the N prefix keeps the non-ASCII
                // message intact, and IP is left out of the column list.
                Assert.Equal(1, db.ExecuteSQL("INSERT INTO SYNCLog (SYNCLogGUID, CommunityGUID, State, Msg, CreateTime, IsLive) VALUES ('"
                    + Db.New() + "', '" + c + "', 3, N'同步', GETDATE(), 1)"));
                // State 3 & 2 gives 2, so Fail reads 2.
                DataTable dt = db.QuerySQL("SELECT TOP 1 Msg, State & 2 AS Fail FROM SYNCLog WHERE CommunityGUID='" + c + "'");
                Assert.Equal("同步", dt.Rows[0]["Msg"]);
                Assert.Equal(2, Convert.ToInt32(dt.Rows[0]["Fail"]));
                // Assert.Throws matches the type exactly, so this query must throw Exception
                // itself, not a subtype.
                Assert.Throws<Exception>(() => db.QuerySQL("SELECT * FROM sysobjects"));
                // ServerTime must agree with the local clock to within a minute either way.
                Assert.InRange((db.ServerTime - DateTime.Now).TotalMinutes, -1, 1);
            }
        }

        [Theory]
        [InlineData("commit", 1)]
        [InlineData("rollback", 0)]
        [InlineData("fail", 0)]
        public void NestedTransactions(string inner, int rows)
        {
            string c = Db.New();
            using (DbSession db = CentralDB.NewSession())
            {
                db.TransactionBegin();
                insert(db, c, 1, "outer");
                db.TransactionBegin();
                // The failing statement runs at the inner level, which is then committed anyway.
                if (inner == "fail")
                    Assert.ThrowsAny<Exception>(() => db.ExecuteSQL("UPDATE NoSuchTable SET A = 1"));
                if (inner == "rollback")
                    db.TransactionRollback();
                else
                    db.TransactionCommit();
                // In all three cases the row is still counted inside the session before the outer
                // commit.
                Assert.Equal(1, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }));
                db.TransactionCommit();
            }
            // A fresh session sees only what was committed: the inner commit keeps the row, while
            // an inner rollback, or an inner commit after a failed statement, leaves the outer
            // commit writing nothing.
            using (DbSession db = CentralDB.NewSession())
                Assert.Equal(rows, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }));
        }

        [Fact]
        public void TransactionBeginOnUnreachableServerThrowsItsError()
        {
            // The catch rolls back after the failed begin and rethrows; the recorded exception
            // must still be the SqlException from connecting, not one from the rollback.
            using (DbSession db = new DbSessionMSSQL(DOWN))
                Assert.IsType<SqlException>(Record.Exception(() => { try { db.TransactionBegin(); } catch { db.TransactionRollback(); throw; } }));
        }

        [Fact]
        public void FailedCommandLeavesSessionUsableAndCopyable()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                // After the failed command the same session still answers, and Copy gives a
                // session on the same connection string that works on its own.
                Assert.ThrowsAny<Exception>(() => db.QueryScaleData("NoSuchTable", new[] { "A" }, new object[] { 1 }));
                Assert.Equal(0, db.QueryScaleData("SYNCLog", new[] { "CommunityGUID" }, new object[] { Db.New() }));
                using (DbSession copy = db.Copy())
                {
                    Assert.Equal(db.ConnectionString, copy.ConnectionString);
                    Assert.Equal(0, copy.QueryScaleData("SYNCLog", new[] { "CommunityGUID" }, new object[] { Db.New() }));
                }
            }
        }

        [Fact]
        public void CheckConnectable()
        {
            Assert.True(CentralDB.CheckConnectable());
            Assert.True(MessageDB.CheckConnectable());
            Assert.True(ArchiveImageDB.CheckConnectable());
            Assert.True(CALLANO.DBStructure.DBUtil.CheckSQLConn(Db.COMMUNITY));
            Assert.True(CALLANO.DBStructure.DBUtil.CheckConnectionHost("archivedb.example,85"));
        }
    }
}
