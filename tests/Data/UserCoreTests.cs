/*
 * Checks how users' roles, parking-area ownership and apartment residency are read back from a
 * community database handle made by Db.Community(). Each test opens its own handle, creates users
 * through NewUser, adds role, owner or resident rows, and then asserts what the read-side members
 * return. Every key is a fresh value from Db.New(), so each query sees only rows made in that
 * test.
 */
using System;
using System.Linq;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Guard, ParkingAreaOwner and Resident through their callers in the community database.
    public class UserCoreTests
    {
        static User NewUser(IDBExe exe)
        {
            // UserID gets a fresh suffix, so repeated calls never collide on it; the tests then
            // use the UserGUID of the saved user to link other rows.
            User user = new User(exe) { UserID = "u" + Db.New(), FirstName = "A" };
            user.AddToDB();
            return user;
        }

        [Fact]
        public void WorkTitle()
        {
            IDBExe exe = Db.Community();
            User guard = NewUser(exe), manager = NewUser(exe), resident = NewUser(exe);
            // The resident gets a Developer row whose Position is "建商", but the expected title at
            // the assert is "住戶". So a Developer record must not change GetWorkTitle's result,
            // while a Guard's Position is used as it is.
            new Guard(exe) { UserGUID = guard.UserGUID, Position = "夜班警衛", UserStatusType = typeof(Guard).ToString() }.AddToDB();
            new Developer(exe) { UserGUID = resident.UserGUID, Position = "建商", UserStatusType = typeof(Developer).ToString() }.AddToDB();
            // The manager's expected title comes from LicenseNumber, not from a Position field.
            new PropertyManager(exe) { UserGUID = manager.UserGUID, LicenseNumber = "總幹事", WorkBeginDate = DateTime.Today }.AddToDB();

            // Titles are compared in array order: guard, manager, resident.
            Assert.Equal(new[] { "夜班警衛", "總幹事", "住戶" }, new[] { guard, manager, resident }.Select(u => u.GetWorkTitle(null)));
        }

        [Fact]
        public void ParkingAreaOwnerNow()
        {
            IDBExe exe = Db.Community();
            ParkingArea area = new ParkingArea(exe) { Number = "B1-01" };
            area.AddToDB();
            // A freshly saved area has no owner rows, so AreaOwners is empty rather than null.
            Assert.Empty(new ParkingArea(area.ParkingAreaGUID, exe).AreaOwners);

            User before = NewUser(exe), a = NewUser(exe), b = NewUser(exe);
            string[] cols = { "ParkingAreaOwnerGUID", "ParkingAreaGUID", "AreaOwnerGUIDs", "StartTime", "EndTime" };
            // This row ends today, starting at EMPTY_TIME, so it is a past ownership and its user
            // must not be returned.
            exe.Insert(ParkingAreaOwner.TABLE_NAME, cols, new object[] { Db.New(), area.ParkingAreaGUID, before.UserGUID, DbDateTime.EMPTY_TIME, DateTime.Today });
            // The open-ended row holds two user GUIDs joined by ';' in one column; AreaOwners has
            // to split it into two users.
            exe.Insert(ParkingAreaOwner.TABLE_NAME, cols, new object[] { Db.New(), area.ParkingAreaGUID, a.UserGUID + ";" + b.UserGUID, DateTime.Today, DbDateTime.INFINITE_TIME });

            // Both sides are sorted because the assert does not fix the order of AreaOwners.
            Assert.Equal(new[] { a.UserGUID, b.UserGUID }.OrderBy(g => g),
                new ParkingArea(area.ParkingAreaGUID, exe).AreaOwners.Select(u => u.UserGUID).OrderBy(g => g));
        }

        [Fact]
        public void ApartmentResidentsByStatus()
        {
            IDBExe exe = Db.Community();
            string apartment = Db.New();
            // Status is a flags value; the owner carries two bits at once.
            Resident owner = new Resident(exe) { UserGUID = NewUser(exe).UserGUID, ApartmentGUID = apartment,
                Status = Resident.ResidentStatus.Householder | Resident.ResidentStatus.ActualHousehold };
            owner.AddToDB();
            new Resident(exe) { UserGUID = NewUser(exe).UserGUID, ApartmentGUID = apartment, Status = Resident.ResidentStatus.Tenant }.AddToDB();
            Resident gone = new Resident(exe) { UserGUID = NewUser(exe).UserGUID, ApartmentGUID = apartment, Status = Resident.ResidentStatus.Tenant };
            gone.AddToDB();
            // The tenant added and then deleted must not be counted by any query below.
            gone.DeleteToDB();

            // Filtering by Householder alone still finds the owner whose Status also has
            // ActualHousehold, so matching is by a shared bit, not equality.
            Assert.Equal(owner.ResidentGUID, Resident.GetApartmentResidents(exe, apartment, Resident.ResidentStatus.Householder).Single().ResidentGUID);
            // Householder|Tenant matches the owner and the one remaining tenant: 2, with the
            // deleted tenant left out.
            Assert.Equal(2, Resident.GetApartmentResidents(exe, apartment, Resident.ResidentStatus.Householder | Resident.ResidentStatus.Tenant).Length);
            Assert.Empty(Resident.GetApartmentResidents(exe, apartment, Resident.ResidentStatus.Temp));
        }
    }
}
