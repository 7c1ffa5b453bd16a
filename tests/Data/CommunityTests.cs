using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALLANO.Data.GuestCore;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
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

        static Community Reload(Community c, IDBExe central)
        {
            return Community.GetCommunityByCode(c.Code, central);
        }

        /// <summary>The values of an enumeration in the EnumType table (what the shipped strings.xml names).</summary>
        static void EnumValues(IDBExe exe, Type type, params int[] values)
        {
            exe.ExeSql("delete from EnumType where Type='" + type + "'");
            foreach (int v in values)
                exe.Insert("EnumType", new[] { "KeyName", "Value", "Type" }, new object[] { "V" + v, v, type.ToString() });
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
            Assert.Equal(c.CommunityGUID, Community.GetCommunityByApartmentCode(area + "000007050101", central)?.CommunityGUID);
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
    
        [Fact]
        public void Settings()
        {
            IDBExe central = CentralDB.NewDbExe();
            Community c = NewCommunity(central, NewArea(), "100", 1);
            Assert.Equal(new object[] { "管理中心", DateTime.MaxValue, "", 15, true, "" },
                new object[] { c.ServiceCenterTitle, c.Deadline, c.FBLink, c.BillDeadlineDays, c.NeedGuestName, c.BillBankFTP });
            Assert.Equal(new[] { 0 }, c.BillBarcodeType);
            Assert.Equal("主任_委員", c.SignNames[0]);

            c.ServiceCenterTitle = "服務台";
            c.Deadline = new DateTime(2030, 1, 31);
            c.NeedGuestName = false;
            c.UpdateCenterSetting();
            c.FBLink = "https://fb.example/綠園";
            c.UpdateSocialLinkCategorys();
            c.SuspensionNotice_Post = "停水公告";
            c.BillDeadlineDays = 20;
            c.BillBankFTP = "ftp://user:pass@bank.example";
            c.BillBarcodeType = new[] { 0, 1 };
            c.SignApplicationList = new[] { 1, 6 };
            c.UpdateExtendedData();

            Community read = Reload(c, central);
            Assert.Equal(new object[] { "服務台", new DateTime(2030, 1, 31), "https://fb.example/綠園", "停水公告", 20, false, "ftp://user:pass@bank.example" },
                new object[] { read.ServiceCenterTitle, read.Deadline, read.FBLink, read.SuspensionNotice_Post, read.BillDeadlineDays, read.NeedGuestName, read.BillBankFTP });
            Assert.Equal(new[] { 0, 1 }, read.BillBarcodeType);
            Assert.Equal(new[] { 1, 6 }, read.SignApplicationList);
            Assert.Empty(central.GetDataTable("select * from ExtentedData where Value like '%bank.example%'").Rows);
        }

        [Fact]
        public void DefaultListsAreSavedAndReplaced()
        {
            IDBExe central = CentralDB.NewDbExe();
            Community c = NewCommunity(central, NewArea(), "100", 1);
            Assert.Equal("主任委員", c.CommissarPositions[0]);
            Assert.Equal(new[] { "汽車", "機車", "腳踏車" }, c.ParkingAreaCategorys);
            Assert.Equal(new[] { "平面車位", "機械車位" }, c.ParkingAreaFeatures);
            Assert.Equal("公告", c.DocumentManagerCategory["Topic"]);
            Assert.Equal(11, c.CopartnerCategorys.Length);

            Community read = Reload(c, central);
            Assert.Equal(c.CommissarPositions, read.CommissarPositions);
            Assert.Equal("公告", read.DocumentManagerCategory["Topic"]);
            read.ParkingAreaCategorys = new[] { "汽車", "重機" };
            read.CopartnerCategorys = new[] { "郵局" };

            read = Reload(c, central);
            Assert.Equal(new[] { "汽車", "重機" }, read.ParkingAreaCategorys);
            Assert.Equal(new[] { "平面車位", "機械車位" }, read.ParkingAreaFeatures);
            Assert.Equal(new[] { "郵局" }, read.CopartnerCategorys);
        }

        // ID, guest, mail and package types: the enumeration's values named by _resources/strings.xml, saved with the community.
        [Fact]
        public void TypesNamedByStrings()
        {
            IDBExe central = CentralDB.NewDbExe();
            EnumValues(central, typeof(IDTypeEnumer), 0, 3);
            EnumValues(central, typeof(GuestTypeEnumer), 0, 1, 2);
            EnumValues(central, typeof(Sytetro.Data.TodoCore.PackageType), 0, 2);
            Community c = NewCommunity(central, NewArea(), "100", 1);

            Assert.Equal(new[] { "身分證", "護照" }, c.IDType2.OrderBy(p => p.Key).Select(p => p.Value));
            Assert.Equal(new[] { "訪客", "廠商", "送貨" }, c.GuestType2.OrderBy(p => p.Key).Select(p => p.Value));
            Assert.Equal(new[] { "掛號" }, c.MailType2.Values);
            Assert.Equal(new[] { "包裹", "冷藏" }, c.PackageType2.OrderBy(p => p.Key).Select(p => p.Value));

            Community read = Reload(c, central);
            Assert.Equal(new[] { "0", "1", "2" }, read.GuestType2.Keys);
            Assert.Equal(new[] { true, true, true }, read.CenterGuestTypeCheck);
            Assert.Equal(new[] { "0" }, read.MailType2.Keys);
            Assert.Equal(new[] { "0", "2" }, read.PackageType2.Keys);
            Assert.Equal(new[] { true, true }, read.CenterPackageTypeCheck);
        }

        [Fact]
        public void PackageCheckBeforeItsTypes()
        {
            IDBExe central = CentralDB.NewDbExe();
            EnumValues(central, typeof(Sytetro.Data.TodoCore.PackageType), 0, 2);
            Community c = NewCommunity(central, NewArea(), "100", 1);
            Assert.Equal(new[] { true, true }, c.CenterPackageTypeCheck);
            Assert.Equal(2, c.PackageType2.Count);
            Assert.Equal(new[] { true, true }, Reload(c, central).CenterPackageTypeCheck);
        }

        [Fact]
        public void WithdrawnCommunitySavedUnderItsOwnName()
        {
            IDBExe central = CentralDB.NewDbExe();
            Community c = NewCommunity(central, NewArea(), "100", 1);
            c.DeleteToDB();
            string select = "select * from Community where CommunityGUID='" + c.CommunityGUID + "'";
            Community gone = new Community(central.GetDataTable(select).Rows[0], central);
            Assert.Equal("綠園1(撤場)", gone.Name);
            gone.UpdateToDB();
            gone = new Community(central.GetDataTable(select).Rows[0], central);
            Assert.Equal("綠園1(撤場)", gone.Name);
            Assert.Null(Reload(c, central));
        }

        [Fact]
        public void PlusUsersRequestKeysAndProfile()
        {
            IDBExe central = CentralDB.NewDbExe();
            Community c = NewCommunity(central, NewArea(), "100", 1);
            User plus = new User(central) { UserID = "u" + Db.New() }, unnamed = new User(central) { UserID = "" };
            plus.AddToDB();
            unnamed.AddToDB();
            foreach (User u in new[] { plus, unnamed })
                central.Insert("UserMap", new[] { "UserGUID", "Type", "CommunityGUIDs" }, new object[] { u.UserGUID, 20, "x;" + c.CommunityGUID + ";y" });
            central.Insert("UserMap", new[] { "UserGUID", "Type", "CommunityGUIDs" }, new object[] { plus.UserGUID, 10, c.CommunityGUID });
            Assert.Equal(new[] { plus.UserGUID }, c.PlusUserGUIDs);

            string expired = Community.AddCommunityRequestKey(central, c.CommunityGUID, DateTime.Today.AddDays(-1));
            string key = Community.GetRequestKey(central, c.CommunityGUID);
            Assert.Matches("^[0-9]{12}$", key);
            Assert.NotEqual(expired, key);
            Assert.Equal(key, Community.GetRequestKey(central, c.CommunityGUID));

            Community read = Reload(c, central);
            Assert.Equal(new[] { "社區", "住戶" }, new[] { read.GetProfile(Community.PROFILE_ORG), read.GetProfile(Community.PROFILE_RESIDENT) });
            Assert.Equal("x", read.GetProfile("none", "x"));
            Community office = NewCommunity(central, NewArea(), "100", 1);
            central.ExeSql("update Community set CommunityGUID='FF3yJoVVY0OHyUma0dSdsQ' where CommunityGUID='" + office.CommunityGUID + "'");
            office = Reload(office, central);
            Assert.Equal(new object[] { Community.MODE_BUSINESS, "商辦", "成員" },
                new object[] { office.Mode, office.GetProfile(Community.PROFILE_ORG), office.GetProfile(Community.PROFILE_RESIDENT) });
        }
    
        [Fact]
        public void UserLinks()
        {
            IDBExe central = CentralDB.NewDbExe();
            string a = Db.New(), b = Db.New(), user = Db.New(), partner = Db.New();
            new CommunityUserStatus(a, user, "CALLANO.Data.UserCore.Guard", Authorities.Admin | Authorities.FinanceDisable, partner, central).AddToDB();
            new CommunityUserStatus(a, user, "CALLANO.Data.UserCore.PropertyManager", Authorities.Editor, partner, central).AddToDB();
            new CommunityUserStatus(b, user, "CALLANO.Data.UserCore.Guard", Authorities.Setter, partner, central).AddToDB();

            CommunityUserStatus status = CommunityUserStatus.GetCommunityUserStatus(user, a, "CALLANO.Data.UserCore.Guard", central).Single();
            Assert.Equal(new object[] { a, user, Authorities.Admin | Authorities.FinanceDisable, partner },
                new object[] { status.CommunityGUID, status.UserGUID, status.Authority, status.CopartnerGUID });
            Assert.Equal(3, CommunityUserStatus.GetCommunityUserStatus(user, central).Length);
            Assert.Equal(2, CommunityUserStatus.GetCommunityUserStatus(user, a, central).Length);
            Assert.Equal(new[] { "CALLANO.Data.UserCore.Guard", "CALLANO.Data.UserCore.Guard", "CALLANO.Data.UserCore.PropertyManager" },
                CommunityUserStatus.GetCommunityUserStatusByUserGUID(user, central).Select(s => s.ElementType));
            Assert.Equal(user, CommunityUserStatus.GetByCommunity(b, "CALLANO.Data.UserCore.Guard", central).Single().UserGUID);
            Assert.Equal(2, CommunityUserStatus.GetStatusByCommunityGUIDsAndCopartnerGUIDAndElementType(new[] { a, b }, partner, "CALLANO.Data.UserCore.Guard", central).Length);

            status.DeleteToDB();
            Assert.True(status.DeleteStatusByCommunityGUIDAndUserGUIDAndCopartnerGUIDAndElementType(b, user, partner, "CALLANO.Data.UserCore.Guard", central));
            Assert.False(status.DeleteStatusByCommunityGUIDAndUserGUIDAndCopartnerGUIDAndElementType(b, user, partner, "CALLANO.Data.UserCore.Guard", central));
            Assert.Equal("CALLANO.Data.UserCore.PropertyManager", CommunityUserStatus.GetCommunityUserStatus(user, central).Single().ElementType);
        }

        [Fact]
        public void Machine()
        {
            IDBExe central = CentralDB.NewDbExe();
            DateTime active = new DateTime(2026, 3, 1, 8, 30, 0);
            CommunityMachine m = new CommunityMachine(central) { CommunityGUID = Db.New(), CPUID = "BFEBFBFF000906EA", Version = "Center:1.2.3",
                SN = "SN-1", Description = "警衛室", ActiveTime = active, LiveDay = 365, UpdateTime = active };
            m.AddToDB();

            DataRow row = central.GetDataTable("select * from " + m.TableName + " where CommunityMachineGUID='" + m.CommunityMachineGUID + "'").Rows[0];
            CommunityMachine read = new CommunityMachine(row, central);
            Assert.Equal(new object[] { m.CommunityGUID, "BFEBFBFF000906EA", "Center:1.2.3", "SN-1", "警衛室", active, 365 },
                new object[] { read.CommunityGUID, read.CPUID, read.Version, read.SN, read.Description, read.ActiveTime, read.LiveDay });
            Assert.Equal(m.CommunityGUID + "_BFEBFBFF000906EA", new CommunityMachine(m.CommunityMachineGUID, central).ElementTitle);
        }
    }
}
