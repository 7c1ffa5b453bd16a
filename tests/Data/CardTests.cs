using CALLANO.Data.CardCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Card in a community database of its own (MakeCopies copies every card of the database).
    public class CardTests
    {
        [Fact]
        public void FindSetUserMakeCopies()
        {
            IDBExe exe = new DBExeMSSQL(Db.COMMUNITY.Replace("CommunityTests", "CardTests"));
            Card tag = new Card(exe) { CardCode = "0A1B2C3D", CardName = "tag", CardType = "M" };
            tag.AddToDB();
            Card other = new Card(exe) { CardCode = "12345", CardType = "M" };
            other.AddToDB();
            User user = new User(exe) { UserID = "u" + Db.New(), FirstName = "A" };
            user.AddToDB();

            Assert.Equal("TAG", Card.GetCard("0A1B2C3D", exe).CardName);
            Assert.Equal(other.CardGUID, Card.GetCard("99999999", "12345", exe).CardGUID);
            Assert.Equal(other.CardGUID, Card.GetCard("99999999", exe).CardGUID);

            tag.SetCardUser(user);
            Assert.Equal(user.ElementGUID, Card.GetCard("0A1B2C3D", exe).CardUser.ElementGUID);
            using (DbSession db = exe.ToSession())
            {
                Assert.Equal(2, Card.MakeCopies(db));
                Assert.Equal(0, Card.MakeCopies(db));
            }
            Assert.Equal("*" + tag.CardGUID, Card.GetCard("3D2C1B0A", exe).CardGUID);
            Assert.Equal(2, Card.GetCardsByUser(user).Length);

            User next = new User(exe) { UserID = "u" + Db.New(), FirstName = "B" };
            next.AddToDB();
            tag.SetCardUser(next);
            Assert.Equal(next.ElementGUID, tag.CardUser.ElementGUID);
        }
    }
}
