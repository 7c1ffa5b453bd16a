/*
 * Queues schema changes (MSSQLSchema rows in Central) for a target id, runs CheckMSSQLSchema
 * against a server and a local database, then inspects both with raw SQL. Queue stamps CreateTime
 * minutesAgo in the past, which sets the order in which pending changes are listed and applied.
 * Tracked and ScopeExists probe what an applied change leaves behind: change-tracking triggers on
 * Commissar and a sync scope named Commissar. After a run, each change's IsFail and ExecutionTime
 * record its outcome.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.Synchronization.Data.SqlServer;
using MSSQLSchemaCore;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 006 MSSQLSchema: queued schema changes in Central, applied to a local database beside a server one (both
    // community databases on the stand-in), with the [<table>_Change] triggers and the Sync Framework stand-in's scopes.
    public class MSSQLSchemaTests
    {
        const string ADD_NOTE = "ALTER TABLE [dbo].[Commissar] ADD [Note] nvarchar(50) NULL";

        /// <summary>
        /// Every helper connects through this string, varying only the database name.
        /// </summary>
        static string Conn(string database) { return "server=centraldb.example,7366;uid=sa;pwd=YOUR_PASSWORD;database=" + database; }

        static MSSQLSchema Queue(string target, string grammar, DateTime executionTime, bool active = true, int minutesAgo = 0, string table = "Commissar")
        {
            var change = new MSSQLSchema(CentralDB.NewDbExe())
            {
                TargetID = target, TargetTableName = table, Grammar = grammar, ExecutionTime = executionTime, IsActive = active,
                CreateTime = DateTime.Now.AddMinutes(-minutesAgo)
            };
            change.AddToDB();
            return change;
        }

        /// <summary>
        /// Each call opens and closes its own connection, so statements share no transaction; a
        /// missing column or table surfaces here as a SqlException.
        /// </summary>
        static object Scalar(string database, string sql)
        {
            using (var conn = new SqlConnection(Conn(database)))
            {
                conn.Open();
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>A row written to Commissar, then how many rows of TableChange_tracking name Commissar.</summary>
        static int Tracked(string database)
        {
            Scalar(database, "INSERT INTO Commissar (CommissarTermGUID, ApartmentGUID, CreateTime) VALUES ('" + Db.New() + "', 'a', GETDATE())");
            Scalar(database, "UPDATE Commissar SET ApartmentGUID = 'b'");
            // A count of 1 after both an insert and an update shows the tracking table keeps one
            // row per table, not one per change; 0 means no trigger fired.
            return Convert.ToInt32(Scalar(database, "SELECT COUNT(*) FROM TableChange_tracking WHERE TableName = 'Commissar'"));
        }

        static bool ScopeExists(string database)
        {
            using (var conn = new SqlConnection(Conn(database)))
            {
                conn.Open();
                return new SqlSyncScopeProvisioning(conn).ScopeExists("Commissar");
            }
        }

        [Fact]
        public void PendingChangesAreLiveActiveAndAheadOldestFirst()
        {
            string target = Db.New();
            // first was created earlier (5 minutes ago) than later (1 minute ago) and is listed
            // first although its ExecutionTime is DateTime.MaxValue, so the order follows
            // CreateTime.
            var later = Queue(target, ADD_NOTE, DateTime.Now.AddDays(1), minutesAgo: 1);
            var first = Queue(target, ADD_NOTE, DateTime.MaxValue, minutesAgo: 5);
            // The following three are left out: an ExecutionTime already past, an inactive row,
            // and a row for another target.
            Queue(target, ADD_NOTE, DateTime.Now.AddDays(-1));
            Queue(target, ADD_NOTE, DateTime.Now.AddDays(1), active: false);
            Queue(Db.New(), ADD_NOTE, DateTime.Now.AddDays(1));

            var pending = MSSQLSchema.GetActiveMSSQLSchemas(CentralDB.NewDbExe(), target);
            Assert.Equal(new[] { first.MSSQLSchemaGUID, later.MSSQLSchemaGUID }, pending.Select(p => p.MSSQLSchemaGUID));
            Assert.Equal(ADD_NOTE, pending[0].Grammar);
        }

        [Fact]
        public void ChangeAppliedWithTriggersAndScopes()
        {
            string target = Db.New(), server = "SchemaServer" + target, local = "SchemaLocal" + target;
            Queue(target, ADD_NOTE, DateTime.Now.AddDays(1), minutesAgo: 1);
            // GO separates batches and isn't T-SQL, so the grammar must be split on it before the
            // update can see the new Done column.
            Queue(target, "ALTER TABLE [dbo].[Commissar] ADD [Done] bit NULL\r\nGO\r\nUPDATE [dbo].[Commissar] SET [Done] = 0", DateTime.Now.AddDays(1));

            MSSQLSchema.CheckMSSQLSchema(Conn(server), Conn(local), target, CentralDB.NewDbExe());

            // This select throws unless both columns now exist locally.
            Scalar(local, "SELECT COUNT(Note) + COUNT(Done) FROM Commissar");
            Assert.Equal(1, Tracked(local));
            Assert.Equal(1, Tracked(server));
            Assert.True(ScopeExists(server));
            Assert.True(ScopeExists(local));
            var done = MSSQLSchema.GetAll<MSSQLSchema>(CentralDB.NewDbExe(), "TargetID", target);
            Assert.Equal(2, done.Length);
            Assert.All(done, d => Assert.False(d.IsFail));
            // Applying a change rewrites ExecutionTime to the run's time, which is why no change
            // stays pending afterwards.
            Assert.All(done, d => Assert.InRange(d.ExecutionTime, DateTime.Now.AddMinutes(-2), DateTime.Now));
            Assert.Empty(MSSQLSchema.GetActiveMSSQLSchemas(CentralDB.NewDbExe(), target));
        }

        [Fact]
        public void FailingGrammarIsRolledBackAndMarkedFailed()
        {
            string target = Db.New(), server = "SchemaServer" + target, local = "SchemaLocal" + target;
            Queue(target, ADD_NOTE + "\r\nGO\r\nALTER TABLE [dbo].[NoSuchTable] ADD [X] int NULL", DateTime.Now.AddDays(1));

            MSSQLSchema.CheckMSSQLSchema(Conn(server), Conn(local), target, CentralDB.NewDbExe());

            // Note is absent, so the first batch was undone together with the failing second one.
            Assert.Throws<SqlException>(() => Scalar(local, "SELECT Note FROM Commissar"));
            // No tracking row means no trigger was installed locally for the failed change.
            Assert.Equal(0, Tracked(local));
            var failed = MSSQLSchema.GetAll<MSSQLSchema>(CentralDB.NewDbExe(), "TargetID", target).Single();
            Assert.True(failed.IsFail);
            Assert.InRange(failed.ExecutionTime, DateTime.Now.AddMinutes(-2), DateTime.Now);
        }

        [Fact]
        public void TriggerFailureAfterCommitLeavesTheNextChangesRunning()
        {
            // the table is on the server only: its local trigger fails after the Grammar is committed
            string target = Db.New(), server = "SchemaServer" + target, local = "SchemaLocal" + target;
            Scalar(server, "CREATE TABLE [dbo].[Extra] ([ExtraGUID] varchar(40) NOT NULL, [Amount] decimal(18,2) NULL)");
            // minutesAgo orders the three as missing, extra, note; the later ones still run after
            // the first two fail.
            var missing = Queue(target, "ALTER TABLE [dbo].[NoSuchTable] ADD [X] int NULL", DateTime.Now.AddDays(1), minutesAgo: 2, table: "NoSuchTable");
            var extra = Queue(target, "UPDATE [dbo].[Commissar] SET [ApartmentGUID] = [ApartmentGUID]", DateTime.Now.AddDays(1), minutesAgo: 1, table: "Extra");
            var note = Queue(target, ADD_NOTE, DateTime.Now.AddDays(1));

            MSSQLSchema.CheckMSSQLSchema(Conn(server), Conn(local), target, CentralDB.NewDbExe());

            var done = MSSQLSchema.GetAll<MSSQLSchema>(CentralDB.NewDbExe(), "TargetID", target);
            Assert.True(done.Single(d => d.MSSQLSchemaGUID == missing.MSSQLSchemaGUID).IsFail);
            // The Extra grammar itself succeeds; it is marked failed because the local trigger for
            // Extra fails after the commit.
            Assert.True(done.Single(d => d.MSSQLSchemaGUID == extra.MSSQLSchemaGUID).IsFail);
            Assert.False(done.Single(d => d.MSSQLSchemaGUID == note.MSSQLSchemaGUID).IsFail);
            // This succeeds only if Note was added, so processing continued past both failures.
            Scalar(local, "SELECT COUNT(Note) FROM Commissar");
            // the local scope made the missing table from the server's description
            Assert.Equal(0, Scalar(local, "SELECT COUNT(Amount) FROM Extra"));
        }
    }
}
