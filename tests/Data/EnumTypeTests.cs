/*
 * Round-trips a key through MailSource on the community database: static keys answer from any
 * instance, an added key reaches the table only through Save and is read back by a new instance,
 * and Save on a session that cannot connect returns false instead of throwing.
 */
using CALLANO.Data.MailCore;
using CALLANO.DBStructure;
using Sytetro.Data.EnumTypeCore;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // EnumType through MailSource (static keys Post, Other) and keys stored in table EnumType.
    public class EnumTypeTests
    {
        [Fact]
        public void StaticAndStoredKeys()
        {
            IDBExe exe = Db.Community();
            // A key no earlier run stored, with the dashes removed and a letter in front.
            string key = "K" + Db.New().Replace("-", "");
            MailSource ms = new MailSource(exe);
            Assert.Equal(99, ms["Other"]);
            Assert.True(ms.Add(key, 12345));
            using (DbSession down = new DbSessionMSSQL("server=127.0.0.1,1;uid=sa;pwd=x;database=CommunityTests;Connect Timeout=2"))
                Assert.False(ms.Save(down));
            using (DbSession db = exe.ToSession())
                Assert.True(ms.Save(db));

            // A new instance reads the stored keys, so the added key is found by its value 12345;
            // after Remove and Save it is gone.
            ms = new MailSource(exe);
            Assert.Equal(key, ms[12345]);
            Assert.Contains(typeof(MailSource).ToString(), EnumType.getAllType(exe, ms));
            Assert.True(ms.Remove(key));
            using (DbSession db = exe.ToSession())
                Assert.True(ms.Save(db));
            Assert.False(new MailSource(exe).ContainsKey(key));
            Assert.Equal(0, new MailSource(exe)["Post"]);
        }
    }
}
