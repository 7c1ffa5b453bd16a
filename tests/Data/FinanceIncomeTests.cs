using System;
using System.Linq;
using CALLANO.Data.FinanceCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Finance, income side (011 with 015, 012 and 021): fee schedules to paid bills, against the community database.
    public class FinanceIncomeTests
    {
        [Fact]
        public void FeeSchedulesAreVersionedAndCycled()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string name = Db.New();
                ChargeConfig first = ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, PriceType.SET, 300, 1, PriceType.NOTSET, 0, 1, 0, "147A,-1", new[] { "d1" }, new[] { "t1" });
                DateTime between = DateTime.Now;
                ChargeConfig second = ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, PriceType.SET, 350, 1, PriceType.NOTSET, 0, 1, 0, "147A,-1", new[] { "d1" }, new[] { "t1" });
                Assert.Equal(new[] { second.ConfigGuid }, ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name).Select(c => c.ConfigGuid));
                ChargeConfig old = ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, between.AddSeconds(-2)).Single();
                Assert.Equal(new object[] { first.ConfigGuid, 300m, "d1", "t1" }, new object[] { old.ConfigGuid, old.Price, old.DiscountGuids.Single(), old.TaxGuids.Single() });
                Assert.Contains(ChargeConfig.GetAll(db, LiabilityCategory.INCOME_MAINTAIN), c => c.ConfigGuid == second.ConfigGuid);
                Assert.Contains(ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, DateTime.Now), c => c.ConfigGuid == second.ConfigGuid);
                Assert.Equal("147A,-1", ChargeConfig.GetNearestConfigCycle(db, LiabilityCategory.INCOME_MAINTAIN));
                Assert.Equal("147A,-1", ChargeConfig.FakeConfig(db, LiabilityCategory.INCOME_MAINTAIN, name).Cycle);

                ChargeConfig.RemoveConfig(db, LiabilityCategory.INCOME_MAINTAIN, name);
                Assert.Empty(ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name));
                Assert.Null(ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, PriceType.NOTSET, 0, 1, PriceType.NOTSET, 0, 1, 0, "", null, null));

                // the cycle "147A": a quarter begins in months 1, 4, 7 and 10; ",-1" shifts the printed period a month back
                Assert.True(ChargeConfig.CheckConfigCycle(second, new DateTime(2031, 4, 1)));
                Assert.False(ChargeConfig.CheckConfigCycle(second, new DateTime(2031, 5, 1)));
                Assert.Equal(new DateTime(2032, 1, 1), ChargeConfig.GetNextBegin("147A", new DateTime(2031, 10, 1)));
                Assert.Equal(new DateTime(2031, 6, 1), ChargeConfig.GetNextBegin("", new DateTime(2031, 5, 9)));
                Assert.Equal(-1, ChargeConfig.GetOffset("147A,-1"));
                Assert.Equal(2, ChargeConfig.GetOffset("147A,+2"));
                Assert.Equal("2031年3-5月", Liability.CycleString(second, new DateTime(2031, 4, 1)));
            }
        }

        [Fact]
        public void AnnualCycleEndsAYearLater()
        {
            Assert.Equal(new DateTime(2032, 1, 1), ChargeConfig.GetNextBegin("1", new DateTime(2031, 1, 1)));
        }
    }
}
