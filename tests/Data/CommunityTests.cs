using System;
using System.Data;
using System.Linq;
using CALLANO.Data.ImmovableCore;
using CALLANO.DBStructure;
using Sytetro.Data.CommunityCore;
using Sytetro.Database.DbProvider;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 023 Community in the central database, with its own community database reached through ConnString.
    public class CommunityTests
    {
        static readonly Random random = new Random();

        /// <summary>An area code of its own (letters), so each test sees only its communities.</summary>
        static string NewArea()
        {
            return new string(Enumerable.Range(0, 6).Select(i => (char)('A' + random.Next(26))).ToArray());
        }

        /// <summary>A community database of its own (the stand-in makes it from schema/Community.sql).</summary>
        static string NewConnString()
        {
            return "server=centraldb.example,7366;uid=sa;pwd=YOUR_PASSWORD;database=Community" + NewArea();
        }

        internal static Community NewCommunity(IDBExe central, string area, string zip, int serial)
        {
            Community c = new Community(central) { Name = "綠園" + serial, Area = area, ZipCode = zip, SerialNum = serial, UpdateTime = DateTime.Now };
            c.ConnString = NewConnString();
            c.AddToDB();
            return c;
        }

        [Fact]
        public void LoadAndQuery()
        {
            IDBExe central = CentralDB.NewDbExe();
            string area = NewArea(), zip = random.Next(100, 1000).ToString();
            Assert.Equal(0, Community.GetNextSerialNum(zip, central));
            Community first = NewCommunity(central, area, zip, 0);
            NewCommunity(central, NewArea(), zip, 3);
            Assert.Equal(4, Community.GetNextSerialNum(first, central));
            Community c = NewCommunity(central, area, "000", 7);

            Community byCode = Community.GetCommunityByCode(area + "000007", central);
            Assert.Equal(new object[] { c.CommunityGUID, "綠園7", area + "000007", c.ConnString },
                new object[] { byCode.CommunityGUID, byCode.Name, byCode.Code, byCode.ConnString });
            Assert.Equal(c.CommunityGUID, Community.GetCommunityByApartmentCode(area + "000007-0501", central).CommunityGUID);
            Assert.Null(Community.GetCommunityByCode(area + "000008", central));
            Assert.Equal(new[] { "000", zip }, Community.QueryCommunitys(area, null, central).Select(x => x.ZipCode));
            Assert.Equal(c.CommunityGUID, Community.QueryCommunitys(area, "000", central).Single().CommunityGUID);

            // the central row holds the connection string encrypted with the community's own GUID
            string stored = central.GetDataTable("select ConnString from Community where CommunityGUID='" + c.CommunityGUID + "'").Rows[0][0].ToString();
            Assert.NotEqual(c.ConnString, stored);
            Assert.Equal(c.ConnString, Community.DecodeConnString(c.CommunityGUID, stored));
            Assert.Equal(stored, Community.EecodeConnString(c.CommunityGUID, c.ConnString));

            // its buildings, floors and apartments come from its own database
            IDBExe own = DBConnCreator.GetIDBExe(DBType.MSSQL, c.ConnString);
            Building building = new Building(own) { BuildingName = "A棟" };
            building.AddToDB();
            Floor floor = new Floor(own) { FloorIndex = 5, BuildingGUID = building.BuildningGUID };
            floor.AddToDB();
            Apartment apartment = new Apartment(own) { Num = "501", FloorGUID = floor.FloorGUID };
            apartment.AddToDB();
            own.Insert("EnumType", new[] { "KeyName", "Value", "Type" }, new object[] { "Parcel", 3, typeof(CALLANO.Data.MailCore.MailType).ToString() });

            Assert.Equal("A棟", byCode.Buildings.Single().BuildingName);
            Assert.Equal(building.BuildningGUID, byCode.Floors.Single().BuildingNow.BuildningGUID);
            Assert.Equal("05F", byCode.Apartments.Single().FloorNow.FloorIndexName);
            Assert.Equal("501", byCode.CacheApartment(apartment.ApartmentGUID).Num);
            Assert.Equal(new[] { 0, 3 }, byCode.MailType.Values.OrderBy(v => v));
        }
    }
}
