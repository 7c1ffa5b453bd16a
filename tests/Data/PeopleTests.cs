/*
 * Tests the people records of a community database: User lookups and password checks, request keys
 * with deadlines, Resident rows for living and moved-out occupants, ApartmentOwner periods, and
 * staff roles. NewUser gives each test its own saved users, so tests do not rely on one another's
 * rows. StaffRoles also writes CommunityUserStatus rows through a central executor, and the
 * property-manager query is given both executors. It returns only the user who has a status row,
 * the notify-receiver state and a current work period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Sytetro.GuidUtility;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 018: users, request keys, residents, ownership history and staff roles in the community database (Central for
    // the community's user roles).
    public class PeopleTests
    {
        /// <summary>
        /// The UserID is unique per call; callers rely on the UserGUID the saved user holds.
        /// </summary>
        static User NewUser(IDBExe exe, string last = "王", string first = "小明")
        {
            User user = new User(exe) { UserID = "U" + Db.New(), LastName = last, FirstName = first };
            user.AddToDB();
            return user;
        }

        [Fact]
        public void UserLoadersAndChecks()
        {
            IDBExe exe = Db.Community();
            string mail = Db.New() + "@example.com";
            User user = new User(exe) { UserID = "Mix" + Db.New(), LastName = "林", FirstName = "明" + Db.New(), EMail = mail, CellNum = "0912345678", OfficePhone = "02-2345678" };
            // The stored password matches the MD5 of "secret" that the challenge check below
            // rebuilds.
            user.Password = "secret";
            user.SocialNetworkInfoDict = new Dictionary<string, string> { { "line", "lin01" } };
            user.AddToDB();

            // The UserID lookup ignores case, since the upper-cased ID still matches; a wrong
            // password gives null rather than an exception.
            User loaded = User.GetUserByUserID(user.UserID.ToUpper(), "secret", exe);
            Assert.Equal(user.UserGUID, loaded.UserGUID);
            Assert.Null(User.GetUserByUserID(user.UserID, "wrong", exe));
            Assert.Equal(new[] { "0912345678", "02-2345678" }, new[] { loaded.CellNum, loaded.OfficePhone });
            // The email lookup ignores case as well.
            Assert.Equal(user.UserGUID, User.GetUserByEmail(mail.ToUpper(), exe).UserGUID);
            Assert.Equal(user.UserGUID, User.GetUsersByFullName("林" + user.FirstName, exe).Single().UserGUID);
            // The user is found although the UserID value "none" matches nobody, so not every
            // column/value pair has to match.
            Assert.Equal(user.UserGUID, User.GetUsers(new[] { "EMail", "UserID" }, new[] { mail, "none" }, exe).Single().UserGUID);
            Assert.Equal("林" + user.FirstName, User.GetUserFullNameByUserGUID(user.UserGUID, exe));
            // The hidden name keeps the surname and replaces the first character of the given name
            // with ○: surname 林, given name 明abc becomes 林○abc.
            Assert.Equal("林○" + user.FirstName.Substring(1), User.GetUserHiddenNameByUserGUID(user.UserGUID, exe));
            Assert.True(User.IsEmailExist(mail, exe) && User.IsUserExist(user.UserGUID, exe) && User.IsIDExist(user.UserID, exe));
            Assert.False(User.IsEmailExist("x" + mail, exe));

            // A challenge login: MD5(reduce + stored hash).
            string stored = HashString.ToMD5String("secret", false);
            // VerifyPassword takes the MD5 of the reduce text followed by the stored hash, plus
            // the reduce text; a digest built with r2 fails when checked against r1.
            Assert.True(loaded.VerifyPassword(HashString.ToMD5String("r1" + stored, false), "r1"));
            Assert.False(loaded.VerifyPassword(HashString.ToMD5String("r2" + stored, false), "r1"));

            // Saving a loaded user keeps what it holds.
            loaded.NickName = "阿明";
            // Saving the loaded user after a nickname change keeps its social network entry.
            loaded.UpdateToDB();
            Assert.Equal("lin01", new User(user.UserGUID, exe).SocialNetworkInfoDict["line"]);
        }

        [Fact]
        public void RequestKeys()
        {
            IDBExe exe = Db.Community();
            string user = Db.New();
            // A new key is 12 characters and maps back to its user, its type and its value.
            string key = User.AddUserRequestKey(user, KeyParam.Email, "a@example.com", exe);
            Assert.Equal(12, key.Length);
            Assert.Equal(user, User.QueryRequestKeyUserGUID(exe, key));
            Assert.Equal(key, User.QueryReqeustKeyByUserGUID(exe, user, KeyParam.Email));
            User.UpdateUserRequestKey(exe, key, "b@example.com");
            Assert.Equal("b@example.com", User.QueryRequestKeyValue(exe, key));

            // After deletion the normal lookups find nothing, but the _IgnoreDeadLine variants
            // still return the value and the row.
            User.DeleteUserRequestKey(exe, key);
            Thread.Sleep(20); // the deadline is set to now, rounded as SQL Server's datetime rounds (up to 2 ms later)
            Assert.Null(User.QueryRequestKeyValue(exe, key));
            Assert.Null(User.QueryReqeustKeyByUserGUID(exe, user, KeyParam.Email));
            Assert.Equal("b@example.com", User.QueryRequestKeyValue_IgnoreDeadLine(exe, user, KeyParam.Email));
            Assert.NotNull(User.QueryRequestKeyRow_IgnoreDeadLine(exe, key));

            // Deleting by user and key type ends a key too, here one whose deadline was a day
            // away.
            string other = User.AddUserRequestKey(user, KeyParam.Password, "p", exe, DateTime.Now.AddDays(1));
            User.DeleteUserRequestKey(exe, user, KeyParam.Password);
            Thread.Sleep(20);
            Assert.Null(User.QueryRequestKeyRow(exe, other));
        }

        [Fact]
        public void LivingAndMovedOutResidents()
        {
            IDBExe exe = Db.Community();
            string apartment = Db.New();
            // Three users share one apartment: a living householder, a tenant marked moved out,
            // and a tenant whose resident row is deleted; only the first counts as living.
            User living = NewUser(exe), moved = NewUser(exe), deleted = NewUser(exe);
            new Resident(exe) { UserGUID = living.UserGUID, ApartmentGUID = apartment, Status = Resident.ResidentStatus.Householder }.AddToDB();
            new Resident(exe) { UserGUID = moved.UserGUID, ApartmentGUID = apartment, Status = Resident.ResidentStatus.Tenant, IsMoveOut = true }.AddToDB();
            Resident gone = new Resident(exe) { UserGUID = deleted.UserGUID, ApartmentGUID = apartment, Status = Resident.ResidentStatus.Tenant };
            gone.AddToDB();
            gone.DeleteToDB();

            Assert.Equal(living.UserGUID, Resident.getApartmentLivingResidents(exe, apartment).Single().UserGUID);
            Assert.Equal(living.UserGUID, Resident.getApartmentAllLivingResidents(exe, apartment).Single().UserGUID);
            Assert.Equal(apartment, Resident.getLivingResidents(exe, living.UserGUID).Single().ApartmentGUID);
            // Of the three user GUIDs, only the living one yields a row.
            Assert.Single(Resident.getLivingResidents(exe, new[] { living.UserGUID, moved.UserGUID, deleted.UserGUID }));
            Assert.True(Resident.CheckApartmentResident(exe, living.UserGUID, apartment));
            Assert.False(Resident.CheckApartmentResident(exe, moved.UserGUID, apartment));
            Assert.False(Resident.CheckApartmentResident(exe, deleted.UserGUID, apartment));
            // Moved-out residents can be listed per user or across the database; the living
            // householder is never among them.
            Assert.Equal(moved.UserGUID, Resident.getMoveOutResidents(moved.UserGUID, exe).Single().UserGUID);
            Assert.Contains(moved.UserGUID, Resident.getMoveOutResidents(exe).Select(r => r.UserGUID));
            Assert.DoesNotContain(living.UserGUID, Resident.getMoveOutResidents(exe).Select(r => r.UserGUID));
            Assert.True(Resident.getLivingResidents(exe, living.UserGUID).Single().IsHouseholder);
        }

        [Fact]
        public void OwnershipPeriods()
        {
            IDBExe exe = Db.Community();
            string apartment = Db.New();
            User first = NewUser(exe), second = NewUser(exe), deputy = NewUser(exe);
            // An end of INFINITE_TIME makes an open period; SaveToDB reports success as true.
            Assert.True(new ApartmentOwner(exe, apartment, new[] { first.UserGUID }, DateTime.Now, DbDateTime.INFINITE_TIME).SaveToDB(exe));
            Assert.True(ApartmentOwner.CheckApartmentOwner(exe.ToSession(), apartment, first.UserGUID));
            System.Threading.Thread.Sleep(1100);

            // A new owner closes the current period and opens the next.
            ApartmentOwner next = new ApartmentOwner(exe, apartment, new[] { second.UserGUID }, DateTime.Now, DbDateTime.INFINITE_TIME);
            // Saving the next owner closes the first period, so first becomes a leave owner,
            // second is the current owner, and the apartment's history holds both periods.
            Assert.True(next.SaveToDB(exe));
            // The deputy goes with the current period and comes back through GetNowApartmentOwner.
            Assert.True(next.SetDeputy(deputy.UserGUID));
            ApartmentOwner now = ApartmentOwner.GetNowApartmentOwner(exe, apartment);
            Assert.Equal(new[] { second.UserGUID }, now.AreaOwnerGUIDs);
            Assert.Equal(deputy.UserGUID, now.Deputy.UserGUID);
            Assert.Equal(now.ApartmentOwnerGUID, ApartmentOwner.GetNowApartmentOwners(exe, new[] { apartment }).Single().ApartmentOwnerGUID);
            Assert.Equal(apartment, ApartmentOwner.GetNowApartmentOwnersByOwner(null, exe, second.UserGUID).Single().ApartmentGUID);
            // The per-owner map still has a key for first, holding an empty list, instead of
            // lacking the key.
            Assert.Empty(ApartmentOwner.GetNowApartmentOwnersByOwners(null, exe, new[] { first.UserGUID })[first.UserGUID]);
            Assert.False(ApartmentOwner.CheckApartmentOwner(exe.ToSession(), apartment, first.UserGUID));
            Assert.Equal(first.UserGUID, ApartmentOwner.GetApartmentLeaveOwners(exe, apartment).Single().AreaOwnerGUIDs.Single());
            Assert.Equal(2, ApartmentOwner.GetApartmentOwners(exe, apartment).Length);
            Assert.Equal(2, ApartmentOwner.GetApartmentsOwners(exe, new[] { apartment })[apartment].Count);
            Assert.Contains(first.UserGUID, ApartmentOwner.GetLeaveOwner(exe));
            Assert.DoesNotContain(second.UserGUID, ApartmentOwner.GetLeaveOwner(exe));
            // Given a time a year back, GetAll returns one row for this apartment, and it is
            // first's period.
            Assert.Equal(first.UserGUID, ApartmentOwner.GetAll(exe, DateTime.Now.AddYears(-1)).Single(o => o.ApartmentGUID == apartment).AreaOwnerGUIDs.Single());
        }

        [Fact]
        public void ResettingTheStartOfNoOwnershipFails()
        {
            IDBExe exe = Db.Community();
            // No period was ever saved for this apartment, so there is no current start to reset
            // and the call returns false.
            Assert.False(new ApartmentOwner(exe, Db.New(), new[] { Db.New() }, DateTime.Now, DbDateTime.INFINITE_TIME).ResetNowStartTime(exe, DateTime.Now));
        }

        [Fact]
        public void StaffRoles()
        {
            IDBExe exe = Db.Community(), central = CentralDB.NewDbExe();
            string community = Db.New();
            User active = NewUser(exe), ended = NewUser(exe), silent = NewUser(exe);
            foreach (User u in new[] { active, ended })
            {
                // active and ended get NotifyReceiver; silent keeps its default state and is left
                // out of the manager list despite its current period and status row.
                u.State = ExtensionState.NotifyReceiver;
                u.UpdateToDB();
            }
            // Work periods: active began yesterday with no end, ended stopped yesterday, silent
            // began yesterday.
            new PropertyManager(exe) { UserGUID = active.UserGUID, WorkBeginDate = DateTime.Today.AddDays(-1) }.AddToDB();
            new PropertyManager(exe) { UserGUID = ended.UserGUID, WorkBeginDate = DateTime.Today.AddYears(-1), WorkEndDate = DateTime.Today.AddDays(-1) }.AddToDB();
            new PropertyManager(exe) { UserGUID = silent.UserGUID, WorkBeginDate = DateTime.Today.AddDays(-1) }.AddToDB();
            foreach (User u in new[] { active, ended, silent })
                central.Insert("CommunityUserStatus", new[] { "CommunityGUID", "UserGUID", "ElementType" }, new object[] { community, u.UserGUID, typeof(PropertyManager).ToString() });

            Assert.Equal(new[] { active.UserGUID }, PropertyManager.getAllPropertyManagerUserGuidsByCommunityUserStatus(central, community, exe));
            Assert.True(PropertyManager.IsPropertyManager(active.UserGUID, exe.ToSession()));
            Assert.False(PropertyManager.IsPropertyManager(ended.UserGUID, exe.ToSession()));
            // The loaded manager reports the position 管理人員, although none was set.
            Assert.Equal("管理人員", PropertyManager.GetPropertyManagerByUser(active.UserGUID, exe).Position);

            Tester tester = new Tester(exe) { UserGUID = active.UserGUID, Position = "測試", UserStatusType = typeof(Tester).ToString() };
            tester.AddToDB();
            // Reloaded by TesterGUID, the saved fields come back, and IsWorkEnd is false with no
            // end date.
            Tester t = new Tester(tester.TesterGUID, exe);
            Assert.Equal(new object[] { active.UserGUID, "測試", typeof(Tester).ToString(), false }, new object[] { t.UserGUID, t.Position, t.UserStatusType, t.IsWorkEnd });
            Salesman salesman = new Salesman(exe) { UserGUID = silent.UserGUID };
            salesman.AddToDB();
            // A salesman is reloaded by ResidentGUID and exposes the linked User, which is silent.
            Assert.Equal(silent.FullName, new Salesman(salesman.ResidentGUID, exe).User.FullName);
        }
    }
}
