/*
 * Tests the licence rules for serial numbers through a central session: issuing, accepting on a
 * machine named by processor and disk IDs, seat counting, expiry, trials and administrative edits.
 * Issue creates a serial for a community with a seat count, a life in days and the Monitor and
 * Agent applications, plus an order code that is unique unless one is given. Rows are keyed by
 * Number and Tag. AcceptCommunity binds a machine to one of them and returns the community's code,
 * or null when no seat is free or the serial is unknown.
 */
using System;
using System.Linq;
using CALLANO.Data.LicenseCore;
using Sytetro.Data.CommunityCore;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Xunit;
using AppType = CALLANO.Data.LicenseCore.SerialNumber.ApplicationType;

namespace CALLANO.Tests.Data
{
    // 016 SerialNumber, the Center server's licence table, through a central DbSession.
    public class SerialNumberTests
    {
        static Community NewCommunity()
        {
            return CommunityTests.NewCommunity(CentralDB.NewDbExe(), "LIC", "100", new Random().Next(1000));
        }

        static SerialNumber Issue(DbSession db, string community, int seats, int lifeDays, bool trial = false, string order = null)
        {
            // Only Administration passes an order, so that two serials share it.
            return new SerialNumber(db, community, 0, order ?? Db.New(), "警衛室", seats, lifeDays, AppType.Monitor | AppType.Agent, "stable", trial);
        }

        [Fact]
        public void IssueAcceptAndCheckAMachine()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                Community c = NewCommunity();
                string cpu = "CPU-" + Db.New();
                SerialNumber issued = Issue(db, c.CommunityGUID, 2, 365);
                Assert.Matches("^[2-9A-HJ-NP-Z]{22}$", issued.Number);
                // Before acceptance, loading with blank machine IDs gives an invalid serial, and
                // loading by tag 2 throws; the row bound below reports Tag 2.
                Assert.False(new SerialNumber(db, issued.Number, "", "").IsValid);
                Assert.Throws<Exception>(() => new SerialNumber(db, issued.Number, 2));

                // The code is the community code with its serial number padded to three digits:
                // SerialNum 7 gives LIC-100-007.
                string code = string.Format("LIC-100-{0:D3}", c.SerialNum);
                Assert.Equal(code, SerialNumber.AcceptCommunity(db, issued.Number, cpu, "DISK-1"));

                SerialNumber bound = new SerialNumber(db, issued.Number, cpu, "DISK-1");
                Assert.Equal(new object[] { true, false, c.CommunityGUID, 2, AppType.Monitor | AppType.Agent },
                    new object[] { bound.IsValid, bound.IsTrial, bound.CommunityGuid, bound.Tag, bound.Applications });
                // InvalidTime is ActiveTime plus the 365 life days, and the by-machine lookup
                // returns the same date.
                Assert.Equal(bound.ActiveTime.AddDays(365), bound.InvalidTime);
                Assert.Equal(bound.InvalidTime, SerialNumber.GetInvalidDateByMachine(db, cpu, "DISK-1", c.CommunityGUID));

                // The lookup also records the caller's version text: "center:1.2.3" is stored in
                // the bound row's Versions column as "center":"1.2.3".
                SerialNumber latest = SerialNumber.GetLastestSerialByMachine(db, cpu, "DISK-1", c.CommunityGUID, "center:1.2.3", true).Single();
                Assert.Equal(issued.Number, latest.Number);
                Assert.Contains("\"center\":\"1.2.3\"", db.QuerySingleDataRow(SerialNumber.TABLE_NAME, new[] { "Number", "Tag" }, new object[] { issued.Number, 2 })["Versions"].ToString());
                Assert.Equal(new[] { c.CommunityGUID }, SerialNumber.GetAllCommunityByMachine(db, cpu, "DISK-1", true));
                // Once deleted, the serial leaves the machine with no community.
                Assert.True(SerialNumber.Delete(db, issued.Number));
                Assert.Empty(SerialNumber.GetAllCommunityByMachine(db, cpu, "DISK-1", true));
            }
        }

        // Seats: each machine binds the unbound row with the lowest Tag, and a fresh row holds the seats left.
        [Fact]
        public void SeatsAreCountedDown()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                Community c = NewCommunity();
                SerialNumber issued = Issue(db, c.CommunityGUID, 2, 30);
                // The second accept on the same machine binds nothing new: one row holds
                // CPU-1-DISK-1 and a row with machine ID "-" keeps the remaining seat.
                Assert.NotNull(SerialNumber.AcceptCommunity(db, issued.Number, "CPU-1", "DISK-1"));
                Assert.NotNull(SerialNumber.AcceptCommunity(db, issued.Number, "CPU-1", "DISK-1"));
                Assert.Equal(new[] { "-", "CPU-1-DISK-1" }, SerialNumber.GetAllMachineIdBySerialNumber(db, issued.Number).OrderBy(m => m, StringComparer.Ordinal));
                Assert.NotNull(SerialNumber.AcceptCommunity(db, issued.Number, "CPU-2", "DISK-2"));
                Assert.Null(SerialNumber.AcceptCommunity(db, issued.Number, "CPU-3", "DISK-3"));
                Assert.Equal(new[] { "CPU-1-DISK-1", "CPU-2-DISK-2" }, SerialNumber.GetAllMachineIdBySerialNumber(db, issued.Number).OrderBy(m => m));
                // CPU-2 took that remaining seat and holds Tag 1, so CPU-3 finds none left.
                Assert.Equal(1, new SerialNumber(db, issued.Number, "CPU-2", "DISK-2").Tag);
                // An unknown serial also gives null.
                Assert.Null(SerialNumber.AcceptCommunity(db, "NOSUCHSERIAL", "CPU-1", "DISK-1"));
            }
        }

        // A licence runs out at ActiveTime + LifeDay; a serial never accepted stays invalid; an expired trial counts for nothing.
        [Fact]
        public void ExpiryAndTrials()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                Community c = NewCommunity();
                string cpu = "CPU-" + Db.New();
                // The paid and trial serials are accepted; the third serial never is, so it does
                // not count for the machine.
                SerialNumber paid = Issue(db, c.CommunityGUID, 1, 365), trial = Issue(db, c.CommunityGUID, 1, 30, true);
                Issue(db, c.CommunityGUID, 1, 36500);
                SerialNumber.AcceptCommunity(db, paid.Number, cpu, "DISK-1");
                SerialNumber.AcceptCommunity(db, trial.Number, cpu, "DISK-1");
                Assert.Equal(2, SerialNumber.GetLastestSerialByMachine(db, cpu, "DISK-1", c.CommunityGUID, null, false).Count);

                DateTime past = DateTime.Today.AddDays(-3);
                foreach (SerialNumber s in new[] { paid, trial })
                    new SerialNumber(db, s.Number, cpu, "DISK-1").SetDeadline(past);
                SerialNumber expired = new SerialNumber(db, paid.Number, cpu, "DISK-1");
                Assert.False(expired.IsValid);
                Assert.True(expired.InvalidTime < DateTime.Now);
                Assert.True(new SerialNumber(db, trial.Number, cpu, "DISK-1").IsTrial);

                // With both expired, the latest-serial lookup returns nothing, while the invalid
                // date still reports the past deadline.
                Assert.Empty(SerialNumber.GetLastestSerialByMachine(db, cpu, "DISK-1", c.CommunityGUID, "center:1.2.4", false));
                Assert.Equal(expired.InvalidTime, SerialNumber.GetInvalidDateByMachine(db, cpu, "DISK-1", c.CommunityGUID));
                // With true the expired serials are left out; with false the paid one still ties
                // the machine to this community.
                Assert.Empty(SerialNumber.GetAllCommunityByMachine(db, cpu, "DISK-1", true));
                Assert.Equal(new[] { c.CommunityGUID }, SerialNumber.GetAllCommunityByMachine(db, cpu, "DISK-1", false));

                // Clearing the paid serial gives EMPTY_DATE and no community even with false, so
                // the expired trial still bound to the machine counts for nothing.
                SerialNumber.ClearSerialNumber(db, paid.Number);
                Assert.Equal(SerialNumber.EMPTY_DATE, SerialNumber.GetInvalidDateByMachine(db, cpu, "DISK-1", c.CommunityGUID));
                Assert.Empty(SerialNumber.GetAllCommunityByMachine(db, cpu, "DISK-1", false));
            }
        }

        // A new disk in the same machine takes over the rows bound to the processor alone.
        [Fact]
        public void DiskOfAMachineRebound()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                Community c = NewCommunity();
                SerialNumber issued = Issue(db, c.CommunityGUID, 1, 30);
                // Accepted with an empty disk ID, the row is bound to the processor alone; a
                // lookup with the same processor and a new disk finds it and rebinds it as
                // CPU-1-DISK-9.
                SerialNumber.AcceptCommunity(db, issued.Number, "CPU-1", "");
                Assert.Equal(issued.Number, SerialNumber.GetLastestSerialByMachine(db, "CPU-1", "DISK-9", c.CommunityGUID, "center:2.0", false).Single().Number);
                Assert.Equal(new[] { "CPU-1-DISK-9" }, SerialNumber.GetAllMachineIdBySerialNumber(db, issued.Number));
            }
        }

        [Fact]
        public void Administration()
        {
            using (DbSession db = CentralDB.NewSession())
            {
                Community c = NewCommunity(), other = NewCommunity();
                string order = Db.New();
                // Both serials share one order code, so the order lookup returns both; the numbers
                // are sorted because the returned order is not asserted.
                SerialNumber a = Issue(db, c.CommunityGUID, 1, 30, order: order), b = Issue(db, c.CommunityGUID, 1, 30, order: order);
                Assert.Equal(c.CommunityGUID, SerialNumber.GetCommunityGuidBySerialNumber(db, a.Number));
                Assert.Null(SerialNumber.GetCommunityGuidBySerialNumber(db, "NOSUCHSERIAL"));
                Assert.Equal(new[] { a.Number, b.Number }.OrderBy(n => n), SerialNumber.GetSerialNumberByOrderCode(db, order).Select(s => s.Number).OrderBy(n => n));

                Assert.True(SerialNumber.UpdateDesc(db, a.Number, "大廳"));
                // Given a community, UpdateApplicationType also moves b to other, where it reports
                // Monitor but not Agent; without one, a stays with c.
                Assert.True(SerialNumber.UpdateApplicationType(db, b.Number, (int)(AppType.Monitor | AppType.NoGas), other.CommunityGUID));
                Assert.True(SerialNumber.UpdateApplicationType(db, a.Number, (int)AppType.LocalDB));
                Assert.Equal("大廳", SerialNumber.GetCommunitySerialNumbers(db, c.CommunityGUID).Single().Description);
                SerialNumber moved = SerialNumber.GetCommunitySerialNumbers(db, other.CommunityGUID).Single();
                Assert.Equal(new object[] { b.Number, true, false }, new object[] { moved.Number, moved.IsMonitor, moved.IsAgent });
                // Filtering by a flag returns only serials that hold it: b has NoGas and a (now
                // LocalDB only) does not; the unfiltered list has a.
                Assert.Contains(b.Number, SerialNumber.GetAllSerialNumbers(db, AppType.NoGas).Select(s => s.Number));
                Assert.DoesNotContain(a.Number, SerialNumber.GetAllSerialNumbers(db, AppType.NoGas).Select(s => s.Number));
                Assert.Contains(a.Number, SerialNumber.GetAllSerialNumbers(db).Select(s => s.Number));

                // After deletion c has no serials and a is gone from the full list.
                Assert.True(SerialNumber.Delete(db, a.Number));
                Assert.Empty(SerialNumber.GetCommunitySerialNumbers(db, c.CommunityGUID));
                Assert.DoesNotContain(a.Number, SerialNumber.GetAllSerialNumbers(db).Select(s => s.Number));
            }
        }
    }
}
