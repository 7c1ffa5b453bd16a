/*
 * Checks that a parking area finds the cleaning fee in force at a given moment and that
 * receivables built on that fee can be found by the day they begin. Two settings of the same fee
 * are made for one feature key, alongside decoys under another key and another category, and only
 * one of the two areas is linked to that key. The second half builds receivables from the fee
 * found and queries them by their begin day and due day.
 */
using System;
using System.Linq;
using CALLANO.Data.FinanceCore;
using CALLANO.Data.ImmovableCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Fee schedules and receivables of the community database (FinanceCore through ParkingArea).
    public class FinanceTests
    {
        [Fact]
        public void ParkingAreaChargesInForce()
        {
            IDBExe exe = Db.Community();
            // Only area is linked to the feature key below, so unset serves as the area whose
            // lookup must come back empty.
            ParkingArea area = new ParkingArea(exe) { Number = "B2-07" }, unset = new ParkingArea(exe) { Number = "B2-08" };
            area.AddToDB();
            unset.AddToDB();
            string feature = Db.New();
            using (DbSession db = exe.ToSession())
            {
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_CLEANING, feature, PriceType.SET, 1200, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                // The lookup at this moment is expected to give the earlier 1200 setting, while a
                // moment a minute ahead gives the 1500 one that replaced it.
                DateTime before = DateTime.Now.AddMinutes(-1);
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_CLEANING, feature, PriceType.SET, 1500, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                // A fee under a different feature key and one under another category follow; the
                // Single() lookups below would throw if either reached the area's result.
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_CLEANING, Db.New(), PriceType.SET, 900, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MANAGEMENT, feature, PriceType.SET, 700, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.PARKINGAREA, area.ParkingAreaGUID, feature, "", null);

                ChargeConfig config = area.GetChargeConfig(db, DateTime.Now.AddMinutes(1)).Single();
                Assert.Equal(1500, area.Charge(config));
                Assert.Equal(1200, area.Charge(area.GetChargeConfig(db, before).Single()));
                Assert.Empty(unset.GetChargeConfig(db, DateTime.Now));

                // receivables of the fee in force, found by the day they begin (and the day they are due)
                DateTime day = new DateTime(2031, 3, 5);
                IncomeLiability due = IncomeLiability.MakeIncomeLiability(db, "", area, config, day, day.AddMonths(1), false);
                due.AddToDB(db);
                IncomeLiability.MakeIncomeLiability(db, "", unset, config, day, day.AddMonths(2), false).AddToDB(db);
                IncomeLiability.MakeIncomeLiability(db, "", area, config, day.AddDays(1), day.AddMonths(1), false).AddToDB(db);
                // Ten hours into 5 March still matches both receivables that begin that day,
                // area's and unset's, but not the one beginning on the 6th.
                Assert.Equal(2, IncomeLiability.QueryLiabilityByDateBegin(db, day.AddHours(10)).Length);
                // Adding the due day narrows the result to due alone: unset's receivable is due
                // two months later, and its charge is the 1500 of the fee in force.
                Assert.Equal(new[] { due.LiabilityGUID, "1500" }, IncomeLiability.QueryLiabilityByDateBegin(db, day, day.AddMonths(1))
                    .Select(l => new[] { l.LiabilityGUID, l.Charge.ToString() }).Single());
            }
        }
    }
}
