using System;
using System.Data;
using CALLANO.DBStructure;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // DBExeMSSQL (each command on its own connection) against the stand-in, on table SYNCLog of database Central.
    public class DBExeTests
    {
        static readonly string[] COLS = { "SYNCLogGUID", "CommunityGUID", "IP", "State", "Msg", "CreateTime", "IsLive" };

        [Fact]
        public void InsertUpdateQueryDelete()
        {
            IDBExe exe = CentralDB.NewDbExe();
            string c = Db.New(), a = Db.New(), b = Db.New();
            exe.Insert("SYNCLog", COLS, new object[] { a, c, "10.0.0.1", 1, "a", DateTime.Now.AddDays(-1), true });
            exe.Insert("SYNCLog", COLS, new object[] { b, c, "10.0.0.2", 2, null, DbDateTime.SERVER_NOW, true });

            exe.Update("SYNCLog", new[] { "Msg", "IsLive" }, new object[] { "b", false }, new[] { "SYNCLogGUID" }, new object[] { b });
            Assert.Equal(1, exe.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "IsLive" }, new object[] { c, false }));
            Assert.Equal(1, exe.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "IP" },
                new[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.LIKE }, new object[] { c, "%.2" }));
            Assert.Equal(1, exe.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "Msg" },
                new[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.EQ }, new object[] { c, new DbFunction("LOWER", "B") }));
            Assert.Equal(1, exe.QueryScaleData("SYNCLog", new[] { "CommunityGUID", "CreateTime" },
                new[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.LT }, new object[] { c, DateTime.Today }));
            Assert.Equal(2, exe.QueryScaleData("SYNCLog", new[] { "SYNCLogGUID" }, new object[] { new[] { a, b } }));

            DataTable dt = exe.GetDataTable("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }, new[] { "State DESC" });
            Assert.Equal(new object[] { b, a }, new[] { dt.Rows[0]["SYNCLogGUID"], dt.Rows[1]["SYNCLogGUID"] });
            dt = exe.GetDataTable(new[] { "IP" }, "SYNCLog", new[] { "SYNCLogGUID" }, new object[] { a });
            Assert.Equal(1, dt.Columns.Count);
            Assert.Equal("10.0.0.1", dt.Rows[0][0]);
            Assert.Equal("b", exe.QuerySingleDataRow("SYNCLog", new[] { "Msg" }, new[] { "SYNCLogGUID" }, new object[] { b })[0]);
            Assert.Equal(2, exe.GetDataTable("SELECT * FROM SYNCLog WHERE CommunityGUID='" + c + "'").Rows.Count);

            Assert.Equal(2, exe.Delete("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }));
            Assert.Null(exe.QuerySingleDataRow("SYNCLog", new[] { "CommunityGUID" }, new object[] { c }));
        }

        [Fact]
        public void RawSqlAndToSession()
        {
            IDBExe exe = DBConnCreator.GetIDBExe(DBType.MSSQL, Db.COMMUNITY);
            string g = Db.New();
            Assert.Equal(1, exe.ExecuteSQL("INSERT INTO EnumType (KeyName, Value, Type) VALUES (N'" + g + "', 7, 'T')"));
            Assert.Equal(1, exe.ExeSql("UPDATE EnumType SET Value = Value + 1 WHERE KeyName = '" + g + "'"));
            using (DbSession db = exe.ToSession())
                Assert.Equal(8, db.QuerySingleDataRow("EnumType", new[] { "KeyName" }, new object[] { g })["Value"]);
            Assert.Equal(1, exe.Clone().QuerySQL("SELECT * FROM EnumType WHERE KeyName = '" + g + "'").Rows.Count);
        }
    }
}
