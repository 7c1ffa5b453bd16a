/*
 * Runs DbSessionMySQL against a live database named by the CALLANO_MYSQL variable, using one Item
 * table. Each test opens its own session in a using block, inserts rows under a fresh GuidString,
 * and reads them back through the same session or a second one. Rows are never removed afterward,
 * so every assert filters by a GUID or name made in that test. The tests cover insert, update,
 * delete, where-operator arrays and IN lists, raw SQL, nested transactions, recovery after a
 * failed command, Copy, and server time.
 */
using System;
using System.Data;
using System.Linq;
using Sytetro.Database;
using Sytetro.GuidUtility;
using Xunit;

namespace CALLANO.Tests
{
    /// <summary>
    /// DbSessionMySQL against the MariaDB that test.sh starts (CALLANO_MYSQL; tables from tests/mysql/TestTables.sql).
    /// </summary>
    public class DbSessionMySQLTests
    {
        /// <summary>
        /// Read once when the class loads; every session in the class shares this connection
        /// string.
        /// </summary>
        private static readonly string _connectionString = Environment.GetEnvironmentVariable("CALLANO_MYSQL");

        private static DbSession newSession()
        {
            return new DbSessionMySQL(_connectionString);
        }

        // Inserts one Item and returns its GUID.
        private static string insertItem(DbSession session, string name, int qty)
        {
            string guid = GuidString.New();
            session.Insert("Item", new[] { "ItemGUID", "Name", "Qty" }, new object[] { guid, name, qty });
            return guid;
        }

        private static int countItem(DbSession session, string guid)
        {
            // Used as a row count: the query tests expect 2 for two matching rows and 0 for none.
            return session.QueryScaleData("Item", new[] { "ItemGUID" }, new object[] { guid });
        }

        [Fact]
        public void InsertAndQuerySingleDataRow()
        {
            using (DbSession session = newSession())
            {
                string guid = insertItem(session, "lamp", 3);

                DataRow row = session.QuerySingleDataRow("Item", new[] { "ItemGUID" }, new object[] { guid });
                Assert.Equal("lamp", row["Name"]);
                Assert.Equal(3, row["Qty"]);
                // A lookup that matches nothing returns null instead of throwing.
                Assert.Null(session.QuerySingleDataRow("Item", new[] { "ItemGUID" }, new object[] { GuidString.New() }));
            }
        }

        [Fact]
        public void Update()
        {
            using (DbSession session = newSession())
            {
                string guid = insertItem(session, "desk", 1);

                // Update returns the affected row count; a null value is written as a database
                // NULL and reads back as DBNull.Value.
                Assert.Equal(1, session.Update("Item", new[] { "Name", "Qty" }, new object[] { null, 5 }, new[] { "ItemGUID" }, new object[] { guid }));
                DataRow row = session.QuerySingleDataRow("Item", new[] { "ItemGUID" }, new object[] { guid });
                Assert.Equal(DBNull.Value, row["Name"]);
                Assert.Equal(5, row["Qty"]);
            }
        }

        [Fact]
        public void QueryWithWhereOpsAndInLists()
        {
            using (DbSession session = newSession())
            {
                string name = GuidString.New();
                string a = insertItem(session, name, 1), b = insertItem(session, name, 2), c = insertItem(session, name, 3);

                // A string[] value becomes an IN list. Ordering by Qty gives a (1) before c (3),
                // whatever the order in the list.
                DataTable table = session.QueryDataTable("Item", new[] { "Name", "ItemGUID" }, new object[] { name, new[] { c, a } }, new[] { "Qty" });
                Assert.Equal(new[] { a, c }, table.Rows.Cast<DataRow>().Select(r => (string)r["ItemGUID"]));

                // One WhereOp per column: Name = name, Qty >= 2, ItemGUID NOT IN {c}. Of Qty 1, 2
                // and 3 only b (2) passes.
                table = session.QueryDataTable("Item", new[] { "Name", "Qty", "ItemGUID" }, new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.GE, DbSession.WhereOp.NOTIN }, new object[] { name, 2, new[] { c } });
                Assert.Equal(b, Assert.Single(table.Rows.Cast<DataRow>())["ItemGUID"]);

                // The order entry may carry a direction; "Qty DESC" puts c (Qty 3) first.
                Assert.Equal(c, session.QuerySingleDataRow("Item", new[] { "Name" }, new object[] { name }, new[] { "Qty DESC" })["ItemGUID"]);
                // An empty IN list matches no row and gives 0 rather than an SQL error.
                Assert.Equal(0, session.QueryScaleData("Item", new[] { "Name", "ItemGUID" }, new object[] { name, new string[0] }));
                // Qty < 3 keeps a and b, so the count is 2.
                Assert.Equal(2, session.QueryScaleData("Item", new[] { "Name", "Qty" }, new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LT }, new object[] { name, 3 }));
            }
        }

        [Fact]
        public void Delete()
        {
            using (DbSession session = newSession())
            {
                string guid = insertItem(session, "chair", 1);

                Assert.Equal(1, session.Delete("Item", new[] { "ItemGUID" }, new object[] { guid }));
                Assert.Equal(0, countItem(session, guid));
            }
        }

        [Fact]
        public void ExecuteSQLAndQuerySQL()
        {
            using (DbSession session = newSession())
            {
                string guid = GuidString.New();

                // ExecuteSQL returns the affected row count, here 1 for a single INSERT.
                Assert.Equal(1, session.ExecuteSQL("INSERT INTO Item (ItemGUID, Name, Qty) VALUES ('" + guid + "', 'raw', 7)"));
                Assert.Equal(7, session.QuerySQL("SELECT Qty FROM Item WHERE ItemGUID='" + guid + "'").Rows[0]["Qty"]);
                // QuerySQL refuses a statement naming sysobjects with a plain Exception whose
                // message is "Injection".
                Assert.Equal("Injection", Assert.Throws<Exception>(() => session.QuerySQL("SELECT * FROM sysobjects")).Message);
            }
        }

        [Fact]
        public void NestedTransactionCommitsAtTheOutermostCommit()
        {
            using (DbSession session = newSession(), other = newSession())
            {
                // Two begins nest to depth 2. The inner commit below must not commit, which the
                // second session confirms by still seeing 0 rows.
                session.TransactionBegin();
                session.TransactionBegin();
                string guid = insertItem(session, "tx", 1);
                session.TransactionCommit();
                Assert.Equal(0, countItem(other, guid));

                // Only the outermost commit makes the row visible to the other session.
                session.TransactionCommit();
                Assert.Equal(1, countItem(other, guid));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InnerRollbackOrFailedCommandRollsTheTransactionBack(bool failCommand)
        {
            using (DbSession session = newSession())
            {
                // Both paths leave the transaction marked for rollback: an inner rollback, or a
                // command that fails inside the transaction. So the outer commit still discards
                // the insert and the count is 0.
                session.TransactionBegin();
                string guid = insertItem(session, "tx", 1);
                if (failCommand)
                {
                    Assert.ThrowsAny<Exception>(() => session.ExecuteSQL("DELETE FROM NoSuchTable"));
                }
                else
                {
                    session.TransactionBegin();
                    session.TransactionRollback();
                }
                session.TransactionCommit();

                Assert.Equal(0, countItem(session, guid));
            }
        }

        [Fact]
        public void SessionWorksAfterAFailedCommand()
        {
            using (DbSession session = newSession())
            {
                // After a failed command outside a transaction, the same session still answers
                // queries.
                Assert.ThrowsAny<Exception>(() => session.ExecuteSQL("DELETE FROM NoSuchTable"));

                Assert.Equal(0, countItem(session, GuidString.New()));
            }
        }

        [Fact]
        public void CopyAfterACommand()
        {
            using (DbSession session = newSession())
            {
                string guid = insertItem(session, "copy", 1);

                // A copy made after the session has run a command still works and sees the row
                // inserted outside any transaction.
                using (DbSession copy = session.Copy())
                {
                    Assert.Equal(1, countItem(copy, guid));
                }
            }
        }

        [Fact]
        public void ServerNowAndServerTime()
        {
            using (DbSession session = newSession())
            {
                DateTime now = session.ServerTime;
                // Holds only while the server and test clocks agree to within a minute.
                Assert.InRange(now, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

                string guid = GuidString.New();
                // DbDateTime.SERVER_NOW as an insert value stores the server's current time.
                session.Insert("Item", new[] { "ItemGUID", "Qty", "CreateTime" }, new object[] { guid, 1, DbDateTime.SERVER_NOW });
                // As a where value with LE, SERVER_NOW makes CreateTime <= now true for the row
                // just inserted, so Update returns 1.
                Assert.Equal(1, session.Update("Item", new[] { "Qty" }, new object[] { 2 }, new[] { "ItemGUID", "CreateTime" }, new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE }, new object[] { guid, DbDateTime.SERVER_NOW }));
                // The lower bound is one second before the earlier ServerTime reading, so a stored
                // time up to a second below it still passes.
                Assert.InRange((DateTime)session.QuerySingleDataRow("Item", new[] { "ItemGUID" }, new object[] { guid })["CreateTime"], now.AddSeconds(-1), now.AddMinutes(1));
            }
        }
    }
}
