/*
 * Drives the income side of finance against the community database. Fee schedules (ChargeConfig)
 * and payer relations (ChargeRelation2) produce receivables (IncomeLiability); receivables are
 * gathered into bills (IncomeBill) with pay codes, then paid in cash, through a cashier centre, by
 * cheque, by store collection, in points or from prepaid balances, with discounts and taxes
 * counted into the totals. Most tests work in one DbSession under fresh GUIDs, using Due, NewBill
 * and Parked to build this month's receivables and bills. Some reopen a session after the first is
 * disposed to check what was committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CALLANO.Data.FinanceCore;
using CALLANO.Data.GoodsCore;
using CALLANO.Data.ImmovableCore;
using CALLANO.DBStructure;
using Sytetro.BankUtility;
using Sytetro.Database;
using Sytetro.welneTiaCore.PeriodCycleUtility;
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
                // A fresh name, so the versions below are the only ones under it.
                string name = Db.New();
                // Each SetConfig of the same category and name adds a version; between is taken
                // between the two, so the first can be asked for by time.
                ChargeConfig first = ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, PriceType.SET, 300, 1, PriceType.NOTSET, 0, 1, 0, "147A,-1", new[] { "d1" }, new[] { "t1" });
                DateTime between = DateTime.Now;
                ChargeConfig second = ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, PriceType.SET, 350, 1, PriceType.NOTSET, 0, 1, 0, "147A,-1", new[] { "d1" }, new[] { "t1" });
                // Without a time, GetConfig returns only the newest version.
                Assert.Equal(new[] { second.ConfigGuid }, ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name).Select(c => c.ConfigGuid));
                // A moment before the second version gives the first, with its price as a decimal
                // and its single discount and tax GUIDs.
                ChargeConfig old = ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, between.AddSeconds(-2)).Single();
                Assert.Equal(new object[] { first.ConfigGuid, 300m, "d1", "t1" }, new object[] { old.ConfigGuid, old.Price, old.DiscountGuids.Single(), old.TaxGuids.Single() });
                Assert.Contains(ChargeConfig.GetAll(db, LiabilityCategory.INCOME_MAINTAIN), c => c.ConfigGuid == second.ConfigGuid);
                // Asked by time alone, GetConfig lists the category's configs in force then, the
                // newest version among them.
                Assert.Contains(ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, DateTime.Now), c => c.ConfigGuid == second.ConfigGuid);
                // Both return the cycle string as it was set, offset included.
                Assert.Equal("147A,-1", ChargeConfig.GetNearestConfigCycle(db, LiabilityCategory.INCOME_MAINTAIN));
                Assert.Equal("147A,-1", ChargeConfig.FakeConfig(db, LiabilityCategory.INCOME_MAINTAIN, name).Cycle);

                // After RemoveConfig nothing of the name is returned, and SetConfig with a NOTSET
                // price returns null.
                ChargeConfig.RemoveConfig(db, LiabilityCategory.INCOME_MAINTAIN, name);
                Assert.Empty(ChargeConfig.GetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name));
                Assert.Null(ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MAINTAIN, name, PriceType.NOTSET, 0, 1, PriceType.NOTSET, 0, 1, 0, "", null, null));

                // the cycle "147A": a quarter begins in months 1, 4, 7 and 10; ",-1" shifts the printed period a month back
                Assert.True(ChargeConfig.CheckConfigCycle(second, new DateTime(2031, 4, 1)));
                // May starts no quarter under 147A; April does.
                Assert.False(ChargeConfig.CheckConfigCycle(second, new DateTime(2031, 5, 1)));
                // From an October quarter start, the next begin is the following January.
                Assert.Equal(new DateTime(2032, 1, 1), ChargeConfig.GetNextBegin("147A", new DateTime(2031, 10, 1)));
                // An empty cycle counts as monthly: from the 9th of May the next begin is the 1st
                // of June.
                Assert.Equal(new DateTime(2031, 6, 1), ChargeConfig.GetNextBegin("", new DateTime(2031, 5, 9)));
                // The offset is the signed number after the comma, -1 or +2 here.
                Assert.Equal(-1, ChargeConfig.GetOffset("147A,-1"));
                Assert.Equal(2, ChargeConfig.GetOffset("147A,+2"));
                // The April quarter runs April to June; shifted a month back by -1 it prints as
                // March to May of the same year.
                Assert.Equal("2031年3-5月", Liability.CycleString(second, new DateTime(2031, 4, 1)));
            }
        }

        [Fact]
        public void AnnualCycleEndsAYearLater()
        {
            // Cycle 1 has January as its only start, so from January the next begin is a year on.
            Assert.Equal(new DateTime(2032, 1, 1), ChargeConfig.GetNextBegin("1", new DateTime(2031, 1, 1)));
        }

        [Fact]
        public void ChargeRelationsSplitAtTheMonth()
        {
            // The note GUID and now live outside the session so the later session can look for the
            // same note.
            string note = Db.New();
            DateTime now = DateTime.Now;
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), park = Db.New(), lone = Db.New(), owner = Db.New(), heir = Db.New(), buyer = Db.New(), tenant = Db.New();
                // The current month's first, where a relation set now starts.
                DateTime month = new DateTime(now.Year, now.Month, 1);
                ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.APARTMENT, apt, "A", apt, owner);
                ChargeRelation2.SetChargeRelation(db, ChargeRelation2.SourceType.APARTMENT, apt, "A", apt, heir);
                // Two SetChargeRelation calls in one month: the buyer's replaces the heir's and
                // starts at the month's first, so the apartment has two relations, the initial
                // owner's before the month and the buyer's from it.
                ChargeRelation2 set = ChargeRelation2.SetChargeRelation(db, ChargeRelation2.SourceType.APARTMENT, apt, "A", apt, buyer);
                Assert.Equal(month, set.StartTime);
                // One second before the month still gives the initial owner; the month's first
                // gives the buyer.
                Assert.Equal(owner, ChargeRelation2.QueryChargeRelation(db, apt, month.AddSeconds(-1)).ChargeOwnerGUID);
                Assert.Equal(buyer, ChargeRelation2.QueryChargeRelation(db, apt, month).ChargeOwnerGUID);
                Assert.Equal(2, ChargeRelation2.GetChargesBySourceGUID(db, apt, ChargeRelation2.SourceType.APARTMENT).Count);

                // Setting the same feature twice leaves feature B, with buyer still paying.
                ChargeRelation2.UpdateChargeFeature(db, apt, "B");
                ChargeRelation2.UpdateChargeFeature(db, apt, "B");
                Assert.Equal(new[] { "B", buyer }, new[] { ChargeRelation2.QueryChargeRelation(db, apt).ChargeFeature, ChargeRelation2.QueryChargeRelation(db, apt).ChargeOwnerGUID });

                // park is tied to apt and paid by buyer; lone has no apartment and is paid by
                // tenant.
                ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.PARKINGAREA, park, "P", apt, buyer);
                ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.PARKINGAREA, lone, "P", "", tenant);
                // By apartment, and by apartment with owner, the apartment's own relation comes
                // first, then the parking space tied to it; lone is found only through its owner.
                Assert.Equal(new[] { apt, park }, ChargeRelation2.QueryChargesByApartment(db, apt, now).Select(r => r.SourceGUID));
                Assert.Equal(new[] { apt, park }, ChargeRelation2.QueryCharges(db, apt, buyer, now).Select(r => r.SourceGUID));
                Assert.Equal(lone, ChargeRelation2.QueryNoApartmentChargesByOwner(db, tenant, now).Single().SourceGUID);
                // Only buyer pays for apt now; the initial owner's relation ended at the month's
                // first.
                Assert.Equal(new[] { buyer }, ChargeRelation2.QueryChargeOwnerGuids(db, apt, now));
                Assert.Contains(ChargeRelation2.QueryChargeRelations(db, now, ChargeRelation2.SourceType.PARKINGAREA), r => r.SourceGUID == park);
                Assert.Contains(ChargeRelation2.QueryChargeRelations(db, now), r => r.SourceGUID == apt);

                // committee members' apartments, for the term in force
                string term = Db.New();
                // Membership needs a term covering now and a Commissar row for the apartment; park
                // has no such row.
                db.Insert("CommissarTerm", new[] { "CommissarTermGUID", "StartDate", "FinishDate" }, new object[] { term, now.AddYears(-1), now.AddYears(1) });
                db.Insert("Commissar", new[] { "CommissarTermGUID", "ApartmentGUID", "CreateTime" }, new object[] { term, apt, now.AddDays(-1) });
                Assert.True(ChargeRelation2.IsApartmentInCommissar(db, apt, now));
                Assert.False(ChargeRelation2.IsApartmentInCommissar(db, park, now));

                // a note held over a time range
                ChargeNote.AddByNote(db, note, apt, buyer, now.AddDays(-10));
                // The note held apt from ten days back to five days back, and park from three days
                // back on.
                ChargeNote.RemoveByNote(db, note, apt, buyer, now.AddDays(-5));
                ChargeNote.AddByNote(db, note, park, buyer, now.AddDays(-3));
                // Seven days back falls in apt's span; now falls only in park's.
                Assert.Equal(apt, ChargeNote.QueryByNote(db, note, now.AddDays(-7)).Single().ChargeApart);
                Assert.Equal(park, ChargeNote.QueryByNote(db, note, now).Single().ChargeApart);
                // a note added before another apartment's later, bounded one still holds on
                ChargeNote.AddByNote(db, note, lone, buyer, now.AddDays(10));
                // lone is held from day 10 to day 20 ahead; apt is added again from day 1 ahead
                // with no end.
                ChargeNote.RemoveByNote(db, note, lone, buyer, now.AddDays(20));
                ChargeNote.AddByNote(db, note, apt, buyer, now.AddDays(1));
                // At day 30 lone's span has closed, leaving apt and park; the OrderBy puts apt
                // first because the sequence comparison is order-sensitive.
                Assert.Equal(new[] { apt, park }, ChargeNote.QueryByNote(db, note, now.AddDays(30)).Select(n => n.ChargeApart).OrderBy(a => a == apt ? 0 : 1));
            }
            // the feature left as it was (an early return) still commits what follows
            using (DbSession other = Db.Community().ToSession())
            {
                // The first session is disposed, so finding the note here shows its writes were
                // committed.
                Assert.NotEmpty(ChargeNote.QueryByNote(other, note, now));
            }
        }

        /// <summary>An item as the program writes one (every field set).</summary>
        static IncomeLiabilityItem Item(string guid, string title)
        {
            // Empty strings rather than nulls in every string field; callers change ChargeMethod
            // where a test needs it.
            return new IncomeLiabilityItem { Guid = guid, Title = title, ChargeMethod = "", Spec = "", TokenMethod = "", TokenDeadline = "" };
        }

        [Fact]
        public void ReceivablesOfAPeriod()
        {
            IDBExe exe = Db.Community();
            // 100 square metres show as 30.25 坪 in the item's Spec (100 × 0.3025).
            Apartment apt = new Apartment(exe) { Num = "5F-2", ChargeSquareMeter = 100 };
            apt.AddToDB();
            ParkingArea area = new ParkingArea(exe) { Number = "B1-21" };
            area.AddToDB();
            // feature names the apartment's fee; garage and garage2 name two parking fees used
            // further down.
            string feature = Db.New(), owner = Db.New(), garage = Db.New(), garage2 = Db.New();
            DateTime begin = new DateTime(2031, 4, 1), deadline = new DateTime(2031, 4, 21);
            using (DbSession db = exe.ToSession())
            {
                // 30.25 坪 at 55.5 a 坪 every month with 10 points back; a fixed 200 every quarter under a title of its own
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MANAGEMENT, feature, PriceType.PERCOUNT, 55.5, 1, PriceType.SET, 10, 1, 12, "123456789ABC", null, null);
                // A config named feature@title yields a receivable titled by the part after @,
                // here on the quarterly cycle 147A.
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MANAGEMENT, feature + "@公設電費", PriceType.SET, 200, 1, PriceType.NOTSET, 0, 1, 0, "147A", null, null);
                // The apartment is charged under feature and paid by owner.
                ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.APARTMENT, apt.ApartmentGUID, feature, apt.ApartmentGUID, owner);
                // a repair fund repeated every quarter from its template (Creator '*' + its cycle)
                new IncomeLiability("**147A", LiabilityCategory.INCOME_MAINTAIN, "2031年1-3月維修基金", apt.ApartmentGUID, owner, Item(apt.ApartmentGUID, ""), 900, 0, new DateTime(2031, 1, 1), new DateTime(2031, 1, 21)).AddToDB(db);

                // From April: the monthly fee is 30.25 × 55.5 = 1,678.875, charged as 1679 with 10
                // points back; April starts a quarter, so the fixed 200 and the repair fund
                // repeated at 900 from its January template are due as well, both titled 4-6月.
                IncomeLiability[] due = IncomeLiability.CreateChargeableLiability(db, "", apt, begin, deadline, false);
                Assert.Equal(new[] { "2031年4月" + feature + "管理費:1679:10", "2031年4-6月公設電費:200:0", "2031年4-6月維修基金:900:0" },
                    due.Select(l => l.Title + ":" + l.Charge + ":" + l.CashToken));
                // Each is a preview, on this apartment, paid by owner and ending at the given
                // deadline; the monthly fee's points carry 203205 as their TokenDeadline.
                Assert.True(due.All(l => l.IsPreview && l.OwnerGUID == owner && l.ApartmentGUID == apt.ApartmentGUID && l.DateEnd == deadline));
                Assert.Equal(new[] { "30.25 坪", "203205" }, new[] { due[0].Item.Spec, due[0].Item.TokenDeadline });
                // Once written, these count as existing for the later calls.
                foreach (IncomeLiability l in due)
                {
                    l.AddToDB(db);
                }
                // With the receivables written, false yields nothing new, while true returns the
                // written ones.
                Assert.Empty(IncomeLiability.CreateChargeableLiability(db, "", apt, begin, deadline, false));
                Assert.Equal(due.Select(l => l.LiabilityGUID).OrderBy(g => g), IncomeLiability.CreateChargeableLiability(db, "", apt, begin, deadline, true).Select(l => l.LiabilityGUID).OrderBy(g => g));
                // May starts no quarter, so only the monthly fee is due.
                Assert.Equal(new[] { "2031年5月" + feature + "管理費" }, IncomeLiability.CreateChargeableLiability(db, "", apt, begin.AddMonths(1), deadline.AddMonths(1), false).Select(l => l.Title));

                // a parking space's fee follows the feature in force from the 1st of this month
                DateTime month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                // Two monthly parking fees: 800 under garage and 1,100 under garage2.
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_CLEANING, garage, PriceType.SET, 800, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_CLEANING, garage2, PriceType.SET, 1100, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.PARKINGAREA, area.ParkingAreaGUID, garage, apt.ApartmentGUID, owner);
                // Switching the space's feature takes effect from this month's first: last month's
                // period still charges 800, this month's 1,100.
                ChargeRelation2.UpdateChargeFeature(db, area.ParkingAreaGUID, garage2);
                Assert.Equal(800, IncomeLiability.CreateChargeableLiability(db, "", area, month.AddMonths(-1), month, false).Single().Charge);
                IncomeLiability fee = IncomeLiability.CreateChargeableLiability(db, "", area, month, month.AddDays(20), false).Single();
                // The category comes from garage2's config, and the title joins the month, the
                // feature and the category's name.
                Assert.Equal(new object[] { LiabilityCategory.INCOME_CLEANING, 1100, month.ToString("yyyy年M月") + garage2 + "清潔費" }, new object[] { fee.Category, fee.Charge, fee.Title });
            }
        }

        /// <summary>
        /// Computed once when the class loads; the receivables and bills built through Due and
        /// NewBill are all for this month.
        /// </summary>
        static readonly DateTime Month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

        /// <summary>This month's receivables of an apartment (due on the 21st), written as `IncomeLiability.CreateChargeableLiability` leaves them.</summary>
        static List<IncomeLiability> Due(DbSession db, string apt, string owner, params int[] charges)
        {
            List<IncomeLiability> due = new List<IncomeLiability>();
            foreach (int charge in charges)
            {
                // The title carries the month and this receivable's index in the call, so
                // receivables of one call differ; each begins on the month's first and ends on the
                // 21st.
                IncomeLiability l = new IncomeLiability("", LiabilityCategory.INCOME_MANAGEMENT, Month.ToString("yyyy年M月") + "管理費" + due.Count, apt, owner, Item(apt, "5F-2"), charge, 0, Month, Month.AddDays(20));
                // Each is stored before the caller builds a bill over it.
                l.AddToDB(db);
                due.Add(l);
            }
            return due;
        }

        [Fact]
        public void IssueABill()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), owner = Db.New();
                List<IncomeLiability> due = Due(db, apt, owner, 1500, 300);
                // The ninth argument true issues the bill, false builds a preview, as further
                // down; a regular bill's write-off code starts with 1N.
                IncomeBill bill = new IncomeBill(db, "", Month, Month.AddDays(20), due, false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                Assert.StartsWith("1N", bill.WriteOffCode);
                // 1500 + 300 = 1800, all of it current and none past.
                Assert.Equal(new[] { 1800, 1800, 0 }, new[] { bill.TotalCharge(db), bill.CurrentCharge(db), bill.PastCharge(db) });
                // Building a bill again over the same receivables gives back the same bill GUID.
                Assert.Equal(bill.BillGuid, new IncomeBill(db, "", Month, Month.AddDays(20), due, false, null, null, true, IncomeBill.WRITEOFF_REGULAR).BillGuid);

                // Each issued bill gets a five-digit pay code, which BillCode and QueryIncomeBills
                // map back to it.
                int code = BillCode.QueryCode(db, bill.BillGuid);
                Assert.InRange(code, 10000, 99999);
                Assert.Equal(bill.BillGuid, BillCode.QueryBill(db, new[] { code })[code]);
                Assert.Equal(bill.BillGuid, IncomeBill.QueryIncomeBills(db, new[] { code })[code].BillGuid);
                // Read by GUID, the bill yields its total, apartment, single owner and both
                // receivables.
                IncomeBill read = IncomeBill.QueryIncomeBills(db, new[] { bill.BillGuid }).Single();
                Assert.Equal(new object[] { 1800, apt, owner, 2 }, new object[] { read.TotalCharge(db), read.ApartmentGuid(db), read.OwnerGuids(db).Single(), read.Liabilities(db).Count });
                MonthCycle cycle = MonthCycle.MonthlyCycle();
                // A regular monthly bill's title is the month followed by 定期管理費.
                Assert.Equal(Month.ToString("yyyy年M月") + "定期管理費", read.GetBillTitle(db, cycle));

                // the printed notice's barcodes carry the bill's code and its charge
                BarcodeInfo codes = BankBarcode.GenerateCollectBarcode("812", "", "6V1", "1234567", code, read.TotalCharge(db), read.StartTime, read.Deadline);
                // CodeB ends with the pay code padded to five digits and CodeA3 with the total
                // padded to nine, 1800 as 000001800.
                Assert.EndsWith(code.ToString("D05"), codes.CodeB);
                Assert.EndsWith("000001800", codes.CodeA3);

                // at the counter: a code of its own; a preview is not written
                IncomeBill counter = new IncomeBill(db, "", Month, Month.AddDays(20), Due(db, apt, owner, 700), false, null, null, true, IncomeBill.WRITEOFF_RECURRING);
                // A counter bill (WRITEOFF_RECURRING) gets a code starting 1A, a title without the
                // month, and a pay code different from the regular bill's.
                Assert.Equal(new object[] { "1A", "臨櫃管理費" }, new object[] { counter.WriteOffCode.Substring(0, 2), counter.GetBillTitle(db, cycle) });
                Assert.NotEqual(code, BillCode.QueryCode(db, counter.BillGuid));
                // With the ninth argument false the bill is a preview titled (未出帳) and is not
                // stored, so no bill is found by its GUID.
                IncomeBill preview = new IncomeBill(db, "", Month, Month.AddDays(20), Due(db, apt, owner, 500), false, null, null, false, IncomeBill.WRITEOFF_REGULAR);
                Assert.Equal(new object[] { true, "(未出帳)" }, new object[] { preview.IsPreview, preview.GetBillTitle(db, cycle) });
                Assert.Empty(IncomeBill.QueryIncomeBills(db, new[] { preview.BillGuid }));
            }
        }

        /// <summary>
        /// One monthly cycle passed to the payment calls of the later tests.
        /// </summary>
        static readonly MonthCycle Monthly = MonthCycle.MonthlyCycle();

        /// <summary>This month's regular bill over new receivables of an apartment.</summary>
        static IncomeBill NewBill(DbSession db, string apt, string owner, char prefix, params int[] charges)
        {
            // prefix picks the kind of bill; the charges become new receivables through Due.
            return new IncomeBill(db, "", Month, Month.AddDays(20), Due(db, apt, owner, charges), false, null, null, true, prefix);
        }

        static string[] Flows(DbSession db, IEnumerable<IncomeLiability> liabilities)
        {
            // The receivables' flows, looked up under 1 followed by each GUID, written as
            // from>to:amount:receipt and sorted so comparisons ignore order.
            return AssetFlow.GetLiabilityFlows(db, liabilities.Select(l => "1" + l.LiabilityGUID).ToArray())
                .Select(f => f.FromSubjectGUID + ">" + f.ToSubjectGUID + ":" + f.Amount + ":" + f.ReceiptNumber).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void RecordAPayment()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), owner = Db.New(), receipter = Db.New(), message;
                DateTime now = DateTime.Now;
                IncomeBill bill = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 1500, 300);
                // Cash for the full 1800; the message is shown if the call fails.
                Assert.True(bill.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 1800, now, Monthly, out message), message);
                string number = bill.ReceiptNumber;
                // A cash receipt number is 收A, the payment day as yyyyMMdd-, then a serial.
                Assert.StartsWith("收A" + now.ToString("yyyyMMdd-"), number);
                IncomeBill paid = IncomeBill.QueryBillByReceiptNumber(db, number);
                Assert.Equal(new object[] { bill.BillGuid, 1800, receipter, true }, new object[] { paid.BillGuid, paid.ReceiptAmount, paid.ReceipterGuid, paid.IsReceipt });
                // Each receivable on the paid bill points back to it through ReceiptGUID.
                Assert.All(paid.Liabilities(db), l => Assert.Equal(bill.BillGuid, l.ReceiptGUID));
                // Each receivable books one flow from LIABSUB-000 to COMMSUB-001 for its amount
                // under the receipt number.
                Assert.Equal(new[] { "LIABSUB-000>COMMSUB-001:1500:" + number, "LIABSUB-000>COMMSUB-001:300:" + number }, Flows(db, paid.Liabilities(db)));
                // Paying the same bill again throws exactly Exception.
                Assert.Throws<Exception>(() => bill.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 1800, now, Monthly, out message));

                // paid over the bill: the rest stands as a credit that the next bill takes off
                IncomeBill over = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 1000);
                // 1200 paid on a 1000 bill.
                Assert.True(over.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 1200, now, Monthly, out message), message);
                // The next receipt of the day adds one to the last five digits: a number ending
                // 00001 is followed by one ending 00002.
                Assert.Equal(number.Substring(0, number.Length - 5) + (int.Parse(number.Substring(number.Length - 5)) + 1).ToString("D5"), over.ReceiptNumber);
                // The overpayment is stored as an INCOME_OVERCHARGE receivable on the apartment:
                // 1000 − 1200 = −200, unpaid.
                IncomeLiability credit = new IncomeLiability(db.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_6_APARTMENT, Liability.COL_1_CATEGORY }, new object[] { apt, (int)LiabilityCategory.INCOME_OVERCHARGE }));
                Assert.Equal(new object[] { -200, false }, new object[] { credit.Charge, credit.IsReceipt });
                List<IncomeLiability> next = Due(db, apt, owner, 1000);
                next.Add(credit);
                // A bill over a new 1000 receivable and the credit totals 1000 − 200 = 800; as a
                // preview it writes nothing.
                Assert.Equal(800, new IncomeBill(db, "", Month, Month.AddDays(20), next, false, null, null, false, IncomeBill.WRITEOFF_REGULAR).TotalCharge(db));

                // through the cashier centre, by cheque, by a store's collection
                string serial = Db.New();
                // A cashier-centre subject named CNT- plus serial, with account M;
                // ReceiptBillByCenter takes only the serial.
                db.Insert(Subject.TABLE_NAME, new[] { Subject.COL_0_GUID, Subject.COL_1_ACCOUNT, Subject.COL_2_NAME, Subject.COL_3_CATEGORY, Subject.COL_7_ISLIVE }, new object[] { "CNT-" + serial, "M", "收銀中心", (int)SubjectCategory.AssetCenter, true });
                IncomeBill center = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 600);
                Assert.True(center.ReceiptBillByCenter(db, "c", "社區", "5F-2", serial, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 600, now, Monthly, out message, null), message);
                // Here the centre's subject has account M and the receipt starts with 收M; its flow
                // ends at the centre's subject instead of COMMSUB-001.
                Assert.StartsWith("收M", center.ReceiptNumber);
                Assert.Equal(new[] { "LIABSUB-000>CNT-" + serial + ":600:" + center.ReceiptNumber }, Flows(db, center.Liabilities(db)));

                IncomeBill cheque = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 900);
                Assert.True(cheque.ReceiptBillByCheck(db, "c", "社區", "5F-2", Monthly, Monthly, "陳大明", "123-456", now.AddDays(10), "AB0001", "812 台新", "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 900, now, out message), message);
                // A cheque payment gets a 收B number and a CheckLiability holding the amount and
                // the cheque number.
                Assert.StartsWith("收B", cheque.ReceiptNumber);
                CheckLiability check = CheckLiability.QueryCheckByIncomeBill(db, cheque.BillGuid);
                Assert.Equal(new object[] { 900, "AB0001" }, new object[] { check.Charge, check.Item.Number });
                IncomeBill late = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 500);
                // With a receipt date of tomorrow, the cheque call returns null and stores no
                // cheque.
                Assert.Null(IncomeLiability.ReceiptBillByCheck(db, receipter, "c", "社區", "5F-2", "陳大明", "123-456", now.AddDays(10), "AB0002", "812 台新", "王先生", late, Monthly, Monthly, IncomeBill.ForceReceiptType.Deny, 500, now.AddDays(1), out message));
                Assert.Null(CheckLiability.QueryCheckByIncomeBill(db, late.BillGuid));

                IncomeBill store = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 400);
                // Per bill GUID: the amount collected, the collecting store, the time, the payer
                // and one further number, as the call takes them.
                Dictionary<string, object[]> collected = new Dictionary<string, object[]> { { store.BillGuid, new object[] { 400, "7-11", now, "王先生", 10 } } };
                // Returns the in-transit liability, or null with the reason in message.
                DepositInTransitLiability transit = IncomeBill.ReceiptBillsByDepositInTransit(db, collected, "c", "社區", now, receipter, IncomeBill.ForceReceiptType.Deny, "超商代收", "台新", Monthly, Monthly, out message);
                Assert.True(transit != null, message);
                // Reloaded, because the static call wrote the receipt number to the stored bill.
                store = new IncomeBill(db, store.BillGuid);
                Assert.Equal(new object[] { 400, store.ReceiptNumber }, new object[] { transit.Charge, transit.OwnerGUIDs });
                // The transit liability carries the collected 400, and the bill's receipt starts
                // with 收DT.
                Assert.StartsWith("收DT", store.ReceiptNumber);
            }
        }

        [Fact]
        public void PaymentRules()
        {
            string apt = Db.New(), owner = Db.New(), receipter = Db.New(), message;
            DateTime now = DateTime.Now;
            IncomeLiability after;
            using (DbSession db = Db.Community().ToSession())
            {
                // Deny refuses what another bill has paid already; Force pays the rest
                List<IncomeLiability> due = Due(db, apt, owner, 1500, 300);
                // first covers the 1500 receivable only; both covers it and the 300.
                IncomeBill first = new IncomeBill(db, "", Month, Month.AddDays(20), due.Take(1).ToList(), false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                IncomeBill both = new IncomeBill(db, "", Month, Month.AddDays(20), due, false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                Assert.True(first.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 1500, now, Monthly, out message), message);
                // Under Deny, both is refused because its 1500 receivable is already paid by
                // first; the message ends with 重複銷帳.
                Assert.False(both.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 300, now, Monthly, out message));
                Assert.EndsWith("重複銷帳", message);
                // A receipt date after today is refused, and the date's message comes first.
                Assert.False(both.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 300, now.AddDays(1), Monthly, out message));
                Assert.StartsWith("收入日期不得大於今天", message);
                // Force pays what is still open, the 300, so the two receivables end with
                // different ReceiptGUIDs.
                Assert.True(both.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Force, 300, now, Monthly, out message), message);
                Assert.Equal(new[] { first.BillGuid, both.BillGuid }, due.Select(l => new IncomeLiability(db, l.LiabilityGUID).ReceiptGUID));

                // Delay carries the whole bill to the next period (nothing may be paid now)
                IncomeBill delayed = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 700, 200);
                // Delay needs a paid amount of 0, so 100 is refused with this message.
                Assert.False(delayed.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Delay, 100, now, Monthly, out message));
                Assert.Equal("指定併入下期管理費，但實收金額卻不等於 0", message);
                Assert.True(delayed.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Delay, 0, now, Monthly, out message), message);
                // The delayed bill gets a 收Z number, and its 700 and 200 are carried as new unpaid
                // receivables, found by the bill's GUID as item GUID, ending at INFINITE_TIME.
                Assert.StartsWith("收Z", delayed.ReceiptNumber);
                IncomeLiability[] carried = IncomeLiability.QueryLiabilitiesByItemGUID(db, delayed.BillGuid);
                Assert.Equal(new[] { 200, 700 }, carried.Select(l => l.Charge).OrderBy(c => c));
                Assert.True(carried.All(l => !l.IsReceipt && l.DateEnd == DbDateTime.INFINITE_TIME));

                // short on a regular bill: the paid part is split off and the bill is issued again at the counter
                IncomeBill shortBill = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 1500, 300);
                List<IncomeLiability> owed = shortBill.Liabilities(db);
                string original = shortBill.BillGuid;
                // 1000 on 1500 + 300: the first receivable splits into a paid 1000 and an open
                // 500, the 300 stays open, and the paid part moves to a new counter bill (1A)
                // while the original stays unpaid.
                Assert.True(shortBill.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 1000, now, Monthly, out message), message);
                Assert.NotEqual(original, shortBill.BillGuid);
                Assert.StartsWith("1A", shortBill.WriteOffCode);
                Assert.False(new IncomeBill(db, original).IsReceipt);
                // Reloaded in order, the original receivables are 500 and 300, both unpaid.
                Assert.Equal(new[] { "500:False", "300:False" }, owed.Select(l => new IncomeLiability(db, l.LiabilityGUID)).Select(l => l.Charge + ":" + l.IsReceipt));
                IncomeLiability part = shortBill.Liabilities(db).Single(l => l.IsReceipt);
                // The paid part keeps the first receivable's title.
                Assert.Equal(new object[] { 1000, owed[0].Title }, new object[] { part.Charge, part.Title });

                // other bills must be paid in full; the refusal leaves the session's transaction closed
                IncomeBill goods = NewBill(db, apt, owner, IncomeBill.WRITEOFF_ITEMGOODS, 400);
                // A goods bill short by 100 is refused with 金額不足.
                Assert.False(goods.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 300, now, Monthly, out message));
                Assert.Equal("金額不足", message);
                // Written after the refusal and checked from another session once this one is
                // disposed.
                after = Due(db, apt, owner, 50).Single();

                // nothing is written before a closed period
                FinanceClosed.Close(db, new DateTime(2000, 1, 1), new DateTime(2001, 1, 1), receipter, "2000", "{}");
                // Inside the closed span, AddToDB throws with 無法寫入關帳日 and stores nothing, so
                // loading the GUID gives a null LiabilityGUID.
                IncomeLiability old = new IncomeLiability("", LiabilityCategory.INCOME_MANAGEMENT, "2000年6月管理費", apt, owner, Item(apt, "5F-2"), 100, 0, new DateTime(2000, 6, 1), new DateTime(2000, 6, 21));
                Assert.StartsWith("無法寫入關帳日", Assert.Throws<Exception>(() => old.AddToDB(db)).Message);
                Assert.Null(new IncomeLiability(db, old.LiabilityGUID).LiabilityGUID);
            }
            using (DbSession other = Db.Community().ToSession())
            {
                // Finding 50 from another session shows the write after the refused payment was
                // committed.
                Assert.Equal(50, new IncomeLiability(other, after.LiabilityGUID).Charge);
            }
        }

        [Fact]
        public void PaidInPoints()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), owner = Db.New(), message;
                DateTime now = DateTime.Now;
                // A 50-point free grant five minutes back, with no deadline, under a receipt
                // number of today's form.
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_FREE, apt, "回饋", "收A" + now.ToString("yyyyMMdd-") + "80001", 50, "", now.AddMinutes(-5));
                IncomeLiabilityItem item = Item(apt, "洗衣");
                item.ChargeMethod = "回饋點數";
                // 0 in cash and −30 in points, paid by 回饋點數.
                IncomeLiability laundry = new IncomeLiability("", LiabilityCategory.INCOME_USAGE, "洗衣", apt, owner, item, 0, -30, Month, Month.AddDays(20));
                laundry.AddToDB(db);
                IncomeBill bill = new IncomeBill(db, "", Month, Month.AddDays(20), new List<IncomeLiability> { laundry }, false, null, null, true, IncomeBill.WRITEOFF_TOKENGOODS);
                // A point-goods bill paid with 0 cash gets a 收K number.
                Assert.True(bill.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", Db.New(), IncomeBill.ForceReceiptType.Deny, 0, now, Monthly, out message), message);
                Assert.StartsWith("收K", bill.ReceiptNumber);
                // 50 − 30 leaves 20 points, and the receipt method reads 點數交易.
                Assert.Equal(20, TokenFlow.QueryApartmentTokenSum(db, apt, now.AddSeconds(1)));
                Assert.Equal("點數交易", new IncomeBill(db, bill.BillGuid).QueryReceiptMethod(db));
            }
        }

        [Fact]
        public void VoidAnUnpaidBill()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), owner = Db.New(), receipter = Db.New(), message;
                IncomeBill bill = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 1500, 300);
                List<IncomeLiability> due = bill.Liabilities(db);
                // Voiding an unpaid bill marks it paid with 0 received and a 收Z number, and adds a
                // reversing receivable for each original.
                Assert.True(bill.DisposeBill(db, "c", "社區", "5F-2", "王先生", receipter, DateTime.Now, Monthly, out message), message);
                IncomeBill voided = new IncomeBill(db, bill.BillGuid);
                Assert.Equal(new object[] { true, 0, 0 }, new object[] { voided.IsReceipt, voided.ReceiptAmount, voided.TotalCharge(db) });
                Assert.StartsWith("收Z", voided.ReceiptNumber);
                // Each reversal is titled 塗銷 plus the original's title with the charge negated, so
                // 1500 + 300 − 1500 − 300 leaves the total 0; ordinal sorting puts titles that
                // start with the year's digits before those starting with 塗銷.
                Assert.Equal(new[] { due[0].Title + ":1500", due[1].Title + ":300", "塗銷" + due[0].Title + ":-1500", "塗銷" + due[1].Title + ":-300" },
                    voided.Liabilities(db).Select(l => l.Title + ":" + l.Charge).OrderBy(t => t, StringComparer.Ordinal));
                Assert.True(voided.Liabilities(db).All(l => l.ReceiptGUID == bill.BillGuid));
                // A reversal's GUID is @ followed by the original's GUID.
                Assert.Equal(new[] { "@" + due[0].LiabilityGUID, "@" + due[1].LiabilityGUID }.OrderBy(g => g), voided.Liabilities(db).Where(l => l.Charge < 0).Select(l => l.LiabilityGUID).OrderBy(g => g));
            }
        }

        [Fact]
        public void PrepaidBalances()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), owner = Db.New(), receipter = Db.New(), message;
                // bought, first and later are a minute apart before now; balances are read 30
                // seconds after each step.
                DateTime now = DateTime.Now, bought = now.AddMinutes(-3), first = now.AddMinutes(-2), later = now.AddMinutes(-1);
                // the counter sells prepaid amounts as the goods of category 220 (012's menus)
                Goods2.UpdateMenus(db, (int)LiabilityCategory.OTHER_PREPAY, new List<GoodsMenu2> { new GoodsMenu2 { Name = "儲值", Items = new List<GoodsItem2> {
                    new GoodsItem2 { Name = "通用儲值", Charge = 500 }, new GoodsItem2 { Name = "管理費儲值", Charge = 1000 } } } });
                Assert.True(Goods2.HasMenus(db, (int)LiabilityCategory.OTHER_PREPAY));
                // The menu reads back with the names and charges as set.
                List<GoodsItem2> items = Goods2.QueryMenus(db, (int)LiabilityCategory.OTHER_PREPAY).Single().Items;
                Assert.Equal(new[] { "通用儲值:500", "管理費儲值:1000" }, items.Select(i => i.Name + ":" + i.Charge));
                // Index 0 of the four flags follows the general item and index 1 the
                // management-fee item; the balance arrays below use the same order.
                Assert.Equal(new[] { true, true, false, false }, PrepaidUtility.isPrepaidsEnabled(db));
                items[1].Charge = 2000;
                // UpdateMenus replaces the whole list: with only the management item left, at
                // 2000, the general flag turns false.
                Goods2.UpdateMenus(db, (int)LiabilityCategory.OTHER_PREPAY, new List<GoodsMenu2> { new GoodsMenu2 { Name = "儲值", Items = new List<GoodsItem2> { items[1] } } });
                Assert.Equal("管理費儲值:2000", Goods2.QueryUpdatedMenus(db, (int)LiabilityCategory.OTHER_PREPAY, now.AddMinutes(-1)).Single().Items.Select(i => i.Name + ":" + i.Charge).Single());
                Assert.Equal(new[] { false, true, false, false }, PrepaidUtility.isPrepaidsEnabled(db));

                // a resident buys 500 general and 1,000 management-fee balance
                List<IncomeLiability> goods = new List<IncomeLiability> {
                    new IncomeLiability("", LiabilityCategory.OTHER_PREPAY, "通用儲值", apt, owner, Item(items[0].Guid, ""), 500, 0, bought, DbDateTime.INFINITE_TIME, true),
                    new IncomeLiability("", LiabilityCategory.OTHER_PREPAY, "管理費儲值", apt, owner, Item(items[1].Guid, ""), 1000, 0, bought, DbDateTime.INFINITE_TIME, true) };
                // The general purchase still uses items[0]'s GUID after it left the menu, and it
                // still counts as general balance.
                goods.ForEach(l => l.AddToDB(db));
                IncomeBill buy = new IncomeBill(db, "", Month, Month.AddDays(20), goods, false, null, null, true, IncomeBill.WRITEOFF_PREPAIDGOODS);
                // Paying the 1500 prepaid-goods bill at bought sets up the balances.
                Assert.True(buy.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", receipter, IncomeBill.ForceReceiptType.Deny, 1500, bought, Monthly, out message), message);
                Assert.Equal(new[] { 500, 1000, 0, 0 }, PrepaidUtility.QueryPrepaidAmount(db, apt, bought.AddSeconds(30)));
                // For a goods bill (WRITEOFF_ITEMGOODS) only the general balance counts.
                Assert.Equal(new[] { 500, 0, 0, 0 }, PrepaidUtility.QueryPrepaidAmount(db, apt, bought.AddSeconds(30), IncomeBill.WRITEOFF_ITEMGOODS));
                // The texts name each non-zero pool, with a thousands separator.
                Assert.Equal(new[] { "通用儲值 500 元", "管理費儲值 1,000 元" }, PrepaidUtility.QueryPrepaidAmountTexts(db, apt, bought.AddSeconds(30)));

                // a 1,200 fee takes the management-fee pool first, then the general one
                IncomeBill fee = NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 1200);
                int usePref, useGen;
                // 1200 takes all 1000 of the management pool, then 200 of the general one:
                // balances become 500 − 200 = 300 and 0.
                Assert.True(fee.ReceiptFromPrepaidEx(db, first, receipter, "王先生", PrepaidUtility.TYPE_MANAGEMENT, "", "", "", out usePref, out useGen, out message), message);
                Assert.Equal(new[] { 1000, 200 }, new[] { usePref, useGen });
                Assert.Equal(new object[] { true, 0 }, new object[] { fee.IsReceipt, fee.TotalCharge(db) });
                Assert.Equal(new[] { 300, 0, 0, 0 }, PrepaidUtility.QueryPrepaidAmount(db, apt, first.AddSeconds(30)));
                // A 400 bill against 300 left is refused with 儲值額度不足.
                Assert.False(NewBill(db, apt, owner, IncomeBill.WRITEOFF_REGULAR, 400).ReceiptFromPrepaidEx(db, later, receipter, "王先生", PrepaidUtility.TYPE_MANAGEMENT, "", "", "", out usePref, out useGen, out message));
                Assert.Equal("儲值額度不足", message);

                // a bill that carries its own use of the balance
                List<IncomeLiability> use = Due(db, apt, owner, 250);
                // ComputePrepaid splits 250 over the current balances and BuildPrepaidLiabilities
                // turns the split into receivables; billed with the 250 due and settled by
                // ReceiptFromPrepaid, they leave 300 − 250 = 50.
                List<IncomeLiability> spent = PrepaidUtility.BuildPrepaidLiabilities(PrepaidUtility.ComputePrepaid(250, PrepaidUtility.QueryPrepaidAmount(db, apt, later)), receipter, apt, owner, later);
                spent.ForEach(l => l.AddToDB(db));
                IncomeBill covered = new IncomeBill(db, "", Month, Month.AddDays(20), use.Concat(spent).ToList(), false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                Assert.True(covered.ReceiptFromPrepaid(db, later, receipter, "王先生", out message), message);
                Assert.Equal(new[] { 50, 0, 0, 0 }, PrepaidUtility.QueryPrepaidAmount(db, apt, now));
                // The community-wide map is keyed by apartment.
                Assert.Equal(new[] { 50, 0, 0, 0 }, PrepaidUtility.QueryOwnerPrepaidAmount(db)[apt]);

                // the statements: the flows after a day, and the sums before it
                Assert.Equal(new[] { "管理費儲值:1000", "通用儲值:500" }, PrepaidUtility.QueryApartmentPrepaidFlowsSummary(db, apt, first.AddSeconds(-30)).Select(p => p.title + ":" + p.charge).OrderBy(t => t));
                // Per bill since before the purchase: 1500, −1200, −250, then 0; per receivable:
                // 500 and 1000 bought, −1000 and −200 for the fee, −250, then 0; both sum to 50.
                Assert.Equal(new[] { 1500, -1200, -250, 0 }, PrepaidUtility.QueryApartmentPrepaidFlows(db, apt, bought.AddMinutes(-1)).Select(b => b.amount));
                Assert.Equal(new[] { 500, 1000, -1000, -200, -250, 0 }, PrepaidUtility.QueryApartmentPrepaidFlows2(db, apt, bought.AddMinutes(-1)).Select(l => l.amount));
                // The community summary for the apartment sums to the same 50.
                Assert.Equal(50, PrepaidUtility.QueryCommunityPrepaidFlowsSummary(db, now.AddMinutes(1))[apt].Sum(p => p.charge));
            }
        }

        /// <summary>A parking space charged 1,000 a month under a fee that allows the given discounts and taxes, and its receivables for this month and the next.</summary>
        static List<IncomeLiability> Parked(DbSession db, string apt, string[] discounts, string[] taxes)
        {
            // The space is written through its own IDBExe, outside the session; its number takes
            // four characters of a fresh GUID.
            ParkingArea area = new ParkingArea(Db.Community()) { Number = "B3-" + Db.New().Substring(0, 4) };
            area.AddToDB();
            string garage = Db.New();
            // A monthly 1000 fee; discounts and taxes list the GUIDs it allows.
            ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_CLEANING, garage, PriceType.SET, 1000, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", discounts, taxes);
            // Paid by a fresh owner and tied to apt.
            ChargeRelation2.InitialChargeRelation(db, ChargeRelation2.SourceType.PARKINGAREA, area.ParkingAreaGUID, garage, apt, Db.New());
            List<IncomeLiability> due = new List<IncomeLiability>();
            for (int i = 0; i < 2; i++)
            {
                // One receivable for this month and one for the next, each due on the 21st and
                // written before the next is computed.
                IncomeLiability l = IncomeLiability.CreateChargeableLiability(db, "", area, Month.AddMonths(i), Month.AddMonths(i).AddDays(20), false).Single();
                l.AddToDB(db);
                due.Add(l);
            }
            return due;
        }

        [Fact]
        public void PrepaidRefundsNotPaidOutCanBeDropped()
        {
            string apt = Db.New(), receipter = Db.New();
            DateTime now = DateTime.Now;
            ExpenseBill refund;
            using (DbSession db = Db.Community().ToSession())
            {
                // A 300 refund receivable with item category 220 on a WRITEOFF_PREPAIDBACK bill;
                // other is a service fee on a bill with prefix X.
                ExpenseLiability back = new ExpenseLiability(receipter, LiabilityCategory.EXPENSE_BACK, "退管理費儲值", "", new ExpenseLiabilityItem { Category = "220", Title = "", Number = "" }, apt, 300, now, DbDateTime.INFINITE_TIME, "");
                back.AddToDB(db);
                refund = new ExpenseBill(db, receipter, now, now.AddDays(7), new List<ExpenseLiability> { back }, Subject.CASH_GUID, ExpenseBill.WRITEOFF_PREPAIDBACK, true);
                ExpenseLiability fee = new ExpenseLiability(receipter, LiabilityCategory.EXPENSE_SERVICE, "清潔", "", new ExpenseLiabilityItem { Category = "", Title = "", Number = "" }, apt, 900, now, DbDateTime.INFINITE_TIME, "");
                fee.AddToDB(db);
                ExpenseBill other = new ExpenseBill(db, receipter, now, now.AddDays(7), new List<ExpenseLiability> { fee }, Subject.CASH_GUID, 'X', true);
                // Only the refund bill is listed as not paid back.
                Assert.Contains(PrepaidUtility.QueryNotBackBills(db), b => b.BillGuid == refund.BillGuid);
                Assert.DoesNotContain(PrepaidUtility.QueryNotBackBills(db), b => b.BillGuid == other.BillGuid);

                // only a refund bill is dropped, with its liabilities
                PrepaidUtility.DeleteNotBackedBill(db, other.BillGuid);
                // DeleteNotBackedBill leaves other's bill in place.
                Assert.NotNull(db.QuerySingleDataRow(Bill.TABLE_NAME, new[] { Bill.COL_0_GUID }, new object[] { other.BillGuid }));
                PrepaidUtility.DeleteNotBackedBill(db, refund.BillGuid);
            }
            using (DbSession db = Db.Community().ToSession())
            {
                // From a new session, the refund bill is no longer listed and its EXPENSE_BACK
                // receivable is gone.
                Assert.DoesNotContain(PrepaidUtility.QueryNotBackBills(db), b => b.BillGuid == refund.BillGuid);
                Assert.Null(db.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_6_APARTMENT, Liability.COL_1_CATEGORY }, new object[] { apt, (int)LiabilityCategory.EXPENSE_BACK }));
            }
        }

        [Fact]
        public void Discounts()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), name = Db.New();
                DateTime deadline = Month.AddDays(20);
                // After the name: price type and price, point type and points, a further number,
                // user limit, count limit, group, then two flags; asked has the first flag false.
                Discount tenth = Discount.SetDiscount(db, name + "九折", PriceType.PERCOUNT, 9, PriceType.NOTSET, 0, 0, 0, 1, "", true, true);
                Discount yearly = Discount.SetDiscount(db, name + "兩期", PriceType.SET, 100, PriceType.SET, 5, 12, 0, 2, "預繳", true, true);
                Discount larger = Discount.SetDiscount(db, name + "兩期大", PriceType.SET, 300, PriceType.NOTSET, 0, 0, 0, 2, "預繳", true, true);
                Discount board = Discount.SetDiscount(db, name + "委員", PriceType.SET, 50, PriceType.NOTSET, 0, 0, 2, 2, "", true, true);
                Discount asked = Discount.SetDiscount(db, name + "核准", PriceType.PERCOUNT, 0, PriceType.NOTSET, 0, 0, 0, 2, "", false, true);
                Assert.Equal(tenth.DiscountGuid, Discount.GetDiscount(db, name + "九折").DiscountGuid);
                // Reading back gives the user limit, group and count limit as set.
                Assert.Equal(new object[] { 2, "預繳", 2 }, new object[] { Discount.GetDiscount(db, name + "委員").UserLimit, Discount.GetDiscount(db, name + "兩期").GroupName, Discount.GetDiscount(db, name + "兩期").CountLimit });
                // GetAll holds all five under this run's name prefix.
                Assert.Equal(5, Discount.GetAll(db).Count(d => d.Name.StartsWith(name)));

                // Two 1000 receivables, this month's and next month's, allowing all five
                // discounts.
                List<IncomeLiability> due = Parked(db, apt, new[] { tenth.DiscountGuid, yearly.DiscountGuid, larger.DiscountGuid, board.DiscountGuid, asked.DiscountGuid }, null);
                Dictionary<string, List<IncomeLiability>> map = Discount.ComputeAvailableDiscounts(due);
                // Five discounts over two receivables give ten entries.
                Assert.Equal(10, map.Count);
                // of one group the larger discount stays; a committee-only one needs a committee member; one not accepted by the working meeting waits for a hand
                Assert.Equal(new[] { name + "九折優惠：:-200:0", name + "兩期大優惠：:-300:0" }, Discount.ComputeDiscountResults(db, apt, deadline, map, false).Select(r => r.ChargeName.Substring(0, r.ChargeName.IndexOf('：') + 1) + ":" + r.Charge + ":" + r.Token));
                // tenth takes a tenth off 2000, −200; of group 預繳 larger's −300 beats yearly's
                // −100; the string keeps each name up to its full-width colon. With the flag true,
                // asked joins too: price 0 as PERCOUNT takes the whole 2000 off.
                Assert.Equal(new[] { -200, -300, -2000 }, Discount.ComputeDiscountResults(db, apt, deadline, map, true).Select(r => r.Charge));
                string term = Db.New();
                db.Insert("CommissarTerm", new[] { "CommissarTermGUID", "StartDate", "FinishDate" }, new object[] { term, Month.AddYears(-1), Month.AddYears(1) });
                db.Insert("Commissar", new[] { "CommissarTermGUID", "ApartmentGUID", "CreateTime" }, new object[] { term, apt, Month.AddYears(-1) });
                // With apt in a committee term, board adds −50.
                Assert.Equal(new[] { -200, -300, -50 }, Discount.ComputeDiscountResults(db, apt, deadline, map, false).Select(r => r.Charge));
                // only the discounts asked for; a two-period one not on one period
                DiscountResult tenthOff = Discount.ComputeDiscountResults(db, apt, deadline, map, true, new List<string> { tenth.DiscountGuid + ":" }).Single();
                // Restricted to tenth's key, only its −200 comes back, and the key is its GUID
                // followed by a colon.
                Assert.Equal(new object[] { -200, tenth.DiscountGuid + ":" }, new object[] { tenthOff.Charge, tenthOff.Key });
                // On one receivable only tenth applies, a tenth of 1000 being −100; the group and
                // board both need two periods.
                Assert.Equal(new[] { -100 }, Discount.ComputeDiscountResults(db, apt, deadline, Discount.ComputeAvailableDiscounts(due.Take(1).ToList()), false).Select(r => r.Charge));
                // yearly's first period gives −100 in money and 5 points.
                Assert.Equal(new[] { -100, 5 }, new[] { yearly.DiscountCharge(0), yearly.DiscountToken(0) });

                // the bill takes the discount off; paying it books the discount
                IncomeBill bill = new IncomeBill(db, "", Month, deadline, due, false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                // 2000 − 200 − 300 − 50 = 1450, with −550 as the bill's discount.
                Assert.Equal(new[] { 1450, -550 }, new[] { bill.TotalCharge(db), bill.TotalDiscount(db) });
                string message;
                Assert.True(bill.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", Db.New(), IncomeBill.ForceReceiptType.Deny, 1450, DateTime.Now, Monthly, out message), message);
                DataTable booked = db.QueryDataTable(AssetFlow.TABLE_NAME, new[] { AssetFlow.COL_2_TO_SUBJECT_GUID, AssetFlow.COL_5_RECEIPTNUMBER }, new object[] { "LIABSUB-253", bill.ReceiptNumber });
                // Paying books each discount as a flow to LIABSUB-253 under the receipt number:
                // 50, 200 and 300.
                Assert.Equal(new[] { 50, 200, 300 }, booked.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[AssetFlow.COL_4_AMOUNT])).OrderBy(a => a));

                Discount.RemoveDiscount(db, tenth.DiscountGuid);
                Assert.Null(Discount.GetDiscount(db, name + "九折"));
                // SetDiscount with NOTSET returns null and removes the existing discount of that
                // name.
                Assert.Null(Discount.SetDiscount(db, name + "兩期", PriceType.NOTSET, 0, PriceType.NOTSET, 0, 0, 0, 0, "", true, true));
                Assert.Null(Discount.GetDiscount(db, name + "兩期"));
                // Discounts are stored in ChargeConfig's table under the discount GUID; in this
                // string the first field is the group, the fourth the user limit and the fifth the
                // token offset.
                db.Update(ChargeConfig.TABLE_NAME, new[] { ChargeConfig.COL_B_DISCOUNTS }, new object[] { "預繳;1;1;2;3" }, new[] { ChargeConfig.COL_0_CONFIGGUID }, new object[] { larger.DiscountGuid });
                Discount five = Discount.GetDiscount(db, name + "兩期大");
                Assert.Equal(new object[] { "預繳", 2, 3 }, new object[] { five.GroupName, five.UserLimit, five.TokenOffset });
            }
        }

        [Fact]
        public void Taxes()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), name = Db.New(), message;
                // After the name: price type, price, two further numbers, group and two flags;
                // both stamps share group 印花.
                Tax vat = Tax.SetTax(db, name + "營業稅", PriceType.PERCOUNT, 5, 0, 1, "", true, true);
                Tax stamp = Tax.SetTax(db, name + "印花", PriceType.SET, 10, 0, 2, "印花", true, true);
                Tax stamp2 = Tax.SetTax(db, name + "印花二", PriceType.SET, 30, 0, 2, "印花", true, true);
                Assert.Equal(vat.TaxGuid, Tax.GetTax(db, name + "營業稅").TaxGuid);
                Assert.Equal(3, Tax.GetAll(db).Count(t => t.Name.StartsWith(name)));
                // 5% of 1010 is 50.5: PERCOUNT_AC rounds it up to 51, PERCOUNT_DEC down to 50.
                Assert.Equal(new[] { 51, 50 }, new[] { new Tax("", PriceType.PERCOUNT_AC, 5, 0, 1, "", true, true, Month, Month).TaxCharge(1010), new Tax("", PriceType.PERCOUNT_DEC, 5, 0, 1, "", true, true, Month, Month).TaxCharge(1010) });

                List<IncomeLiability> due = Parked(db, apt, null, new[] { vat.TaxGuid, stamp.TaxGuid, stamp2.TaxGuid });
                Dictionary<string, List<IncomeLiability>> map = Tax.ComputeAvailableTaxs(due);
                // Three taxes over two receivables give three entries.
                Assert.Equal(3, map.Count);
                // 5% of 2,000; of one group the higher tax stays (30 for each of two periods)
                Assert.Equal(new[] { 100, 60 }, Tax.ComputeTaxResults(db, apt, map, false).Select(r => r.Charge));
                // Restricted to vat's keys, only its 100 remains.
                Assert.Equal(new[] { 100 }, Tax.ComputeTaxResults(db, apt, map, false, map.Keys.Where(k => k.StartsWith(vat.TaxGuid)).ToList()).Select(r => r.Charge));
                // On one receivable no grouped tax applies.
                Assert.Empty(Tax.ComputeTaxResults(db, apt, Tax.ComputeAvailableTaxs(due.Take(1).ToList()), false).Where(r => r.Group != ""));

                IncomeBill bill = new IncomeBill(db, "", Month, Month.AddDays(20), due, false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                // 2000 + 100 + 60 = 2160, with 160 as the bill's tax.
                Assert.Equal(new[] { 2160, 160 }, new[] { bill.TotalCharge(db), bill.TotalTax(db) });
                Assert.True(bill.ReceiptBill(db, "c", "社區", "5F-2", Subject.CASH_GUID, "王先生", Db.New(), IncomeBill.ForceReceiptType.Deny, 2160, DateTime.Now, Monthly, out message), message);
                DataTable booked = db.QueryDataTable(AssetFlow.TABLE_NAME, new[] { AssetFlow.COL_1_FROM_SUBJECT_GUID, AssetFlow.COL_5_RECEIPTNUMBER }, new object[] { "LIABSUB-250", bill.ReceiptNumber });
                // Taxes are booked from LIABSUB-250 under the receipt number: 60 and 100.
                Assert.Equal(new[] { 60, 100 }, booked.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[AssetFlow.COL_4_AMOUNT])).OrderBy(a => a));

                Tax.RemoveTax(db, vat.TaxGuid);
                Assert.Null(Tax.GetTax(db, name + "營業稅"));
                // SetTax with NOTSET returns null and removes the tax of that name.
                Assert.Null(Tax.SetTax(db, name + "印花", PriceType.NOTSET, 0, 0, 0, "", true, true));
                Assert.Null(Tax.GetTax(db, name + "印花"));
            }
        }

        [Fact]
        public void ServicePoints()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string apt = Db.New(), other = Db.New(), day = DateTime.Now.ToString("yyyyMMdd-"), granted = "收A" + day + "70001", reservation = Db.New(), reservation2 = Db.New();
                DateTime now = DateTime.Now, before = now.AddMinutes(-5), first = now.AddMinutes(-4), second = now.AddMinutes(-3);
                // Free grants of 100 ending next month and 50 ending the month after, plus 30 paid
                // points with no deadline.
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_FREE, apt, "回饋一", granted, 100, Month.AddMonths(1).ToString("yyyyMM"), before);
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_FREE, apt, "回饋二", "收A" + day + "70002", 50, Month.AddMonths(2).ToString("yyyyMM"), before);
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_PAID, apt, "加購", "收K" + day + "70003", 30, "", before);
                // By kind, 150 free and 30 paid; each of the three totals below gives 180.
                Assert.Equal(new[] { "TOKEN_TYPE_FREE:150", "TOKEN_TYPE_PAID:30" }, TokenFlow.QueryApartmentTokenMap(db, apt, now).Select(p => p.Key + ":" + p.Value).OrderBy(t => t));
                Assert.Equal("150;2", TokenFlow.QueryApartmentTokenMap2(db, apt, now)[TokenFlow.TokenType.TOKEN_TYPE_FREE]);
                Assert.Equal(new[] { 180, 180, 180 }, new[] { TokenFlow.QueryApartmentTokenSum(db, apt, now), TokenFlow.QueryApartmentTokenSum(db, apt), TokenFlow.QueryApartmentsTokenSum(db, now)[apt] });

                // a charge takes the points of the earliest deadline first
                Dictionary<TokenFlow.TokenType, int> left = TokenFlow.ChargeToken(db, apt, first, TokenFlow.TokenType.TOKEN_TYPE_BOTH, 120, "洗衣", "*" + reservation);
                // 120 takes the 100 ending next month, then 20 of the 50, leaving 30 free and the
                // 30 paid untouched; the reservation shows −120 as two flows, −100 and −20.
                Assert.Equal(new[] { 30, 30 }, new[] { left[TokenFlow.TokenType.TOKEN_TYPE_FREE], left[TokenFlow.TokenType.TOKEN_TYPE_PAID] });
                Assert.Equal(-120, TokenFlow.GetReservationAmount(db, reservation));
                Assert.Equal(new[] { -100, -20 }, TokenFlow.GetReservationApartmentToken(db, reservation).Select(f => f.amount).OrderBy(a => a));
                Assert.Equal(2, TokenFlow.QueryApartmentTokenFlows(db, apt, true).Count(f => f.number == "*" + reservation));
                Assert.Equal(new[] { -100, -20 }, TokenFlow.QueryApartmentTokenFlows(db, apt, before).Where(f => f.number == "*" + reservation).Select(f => f.amount).OrderBy(a => a));

                // short: refused, or forced into a debt of the rest
                Assert.Equal("點數不足", Assert.Throws<Exception>(() => TokenFlow.ChargeToken(db, apt, second, TokenFlow.TokenType.TOKEN_TYPE_BOTH, 100, "洗衣", "*" + reservation2)).Message);
                // 60 left against 100 is refused with 點數不足; forced, the missing 40 becomes a debt:
                // 60 − 100 = −40.
                TokenFlow.ChargeToken(db, apt, second, TokenFlow.TokenType.TOKEN_TYPE_BOTH, 100, "洗衣", "*" + reservation2, true);
                Assert.Equal(-40, TokenFlow.QueryApartmentTokenSum(db, apt, now));
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_FREE, other, "回饋", "收A" + day + "70004", 50, Month.AddMonths(1).ToString("yyyyMM"), before);
                // other has 50 free against 80: refused, then forced to −30.
                Assert.Equal("點數不足", Assert.Throws<Exception>(() => TokenFlow.ChargeToken(db, other, first, TokenFlow.TokenType.TOKEN_TYPE_FREE, 80, "洗衣", "*" + Db.New())).Message);
                TokenFlow.ChargeToken(db, other, first, TokenFlow.TokenType.TOKEN_TYPE_FREE, 80, "洗衣", "*" + Db.New(), true);
                Assert.Equal(-30, TokenFlow.QueryApartmentTokenSum(db, other, now));

                // voiding a grant: what was charged on it becomes a debt that outlives its deadline; each row keeps its own description
                TokenFlow.DisposeTokenFlow(db, granted);
                // After voiding the 100 grant, the −100 charged on it stays as a debt: −40 − 100 =
                // −140, still counted after that grant's deadline.
                Assert.Equal(-140, TokenFlow.QueryApartmentTokenSum(db, apt, Month.AddMonths(1).AddDays(1)));
                string both = "收A" + day + "70005";
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_FREE, other, "甲", both, 200, "", before);
                TokenFlow.CreateTokenFlow(db, TokenFlow.TokenType.TOKEN_TYPE_FREE, other, "乙", both, 5, Month.AddMonths(3).ToString("yyyyMM"), before);
                TokenFlow.DisposeTokenFlow(db, both);
                // Both grants under one receipt number are voided, each description prefixed 已作廢
                // /.
                Assert.Equal(new[] { "已作廢 / 乙", "已作廢 / 甲" }, TokenFlow.QueryApartmentTokenFlows(db, other, true).Where(f => f.number == both).Select(f => f.description).OrderBy(d => d));
            }
        }

        [Fact]
        public void AnExpiredCodeIsDispatchedAgain()
        {
            // The same server, with database FinanceCodeTests in place of CommunityTests.
            using (DbSession db = new DBExeMSSQL(Db.COMMUNITY.Replace("CommunityTests", "FinanceCodeTests")).ToSession())
            {
                // every pay code is taken, by bills due long ago
                string digit = "(SELECT 0 AS d" + string.Concat(Enumerable.Range(1, 9).Select(i => " UNION ALL SELECT " + i)) + ")";
                // digit is a derived table of 0 to 9; five copies give 10000 + a·10000 + b·1000 +
                // c·100 + e·10 + f, and a < 9 caps it at 99999 (a = 8, the rest 9), so 9 × 10^4 =
                // 90000 codes, all long past their deadline.
                db.ExecuteSQL("INSERT INTO BillCode (code, bill, deadline) SELECT 10000 + a.d * 10000 + b.d * 1000 + c.d * 100 + e.d * 10 + f.d, 'old', '2001-01-01' FROM " +
                    digit + " a, " + digit + " b, " + digit + " c, " + digit + " e, " + digit + " f WHERE a.d < 9");
                // The new bill still gets a code mapped to it.
                IncomeBill bill = NewBill(db, Db.New(), Db.New(), IncomeBill.WRITEOFF_REGULAR, 900);
                int code = BillCode.QueryCode(db, bill.BillGuid);
                Assert.Equal(bill.BillGuid, BillCode.QueryBill(db, new[] { code })[code]);
                Assert.Equal(bill.BillGuid, IncomeBill.QueryIncomeBills(db, new[] { code })[code].BillGuid);
                // The row count stays 90000: the code is taken over from an expired row, not
                // added.
                Assert.Equal(90000, db.QueryScaleData(BillCode.TABLE_NAME, new[] { "1" }, new object[] { 1 }));
            }
        }

        [Fact]
        public void ReadmeExample()
        {
            // what a caller has: the community's database (Community.ConnString), an apartment, its owner, the user at the desk
            IDBExe setup = Db.Community();
            // Written before the README part, which starts from the apartment's GUID.
            Apartment flat = new Apartment(setup) { Num = "7F-1", ChargeSquareMeter = 100 };
            flat.AddToDB();
            // connString is the community database's connection string.
            string connString = Db.COMMUNITY, apartmentGuid = flat.ApartmentGUID, ownerGuid = Db.New(), userGuid = Db.New(), communityGuid = Db.New();
            // README: begin
            IDBExe exe = new DBExeMSSQL(connString);
            Apartment apt = new Apartment(apartmentGuid, exe);
            using (DbSession db = exe.ToSession())
            {
                // the apartment's fee: 55.5 a 坪 every month, paid by its owner
                ChargeConfig.SetConfig(db, LiabilityCategory.INCOME_MANAGEMENT, "住家", PriceType.PERCOUNT, 55.5, 1,
                    PriceType.NOTSET, 0, 1, 0, "123456789ABC", null, null);
                ChargeRelation2.SetChargeRelation(db, ChargeRelation2.SourceType.APARTMENT, apt.ApartmentGUID, "住家", apt.ApartmentGUID, ownerGuid);
                // this month's receivables, the bill, and its payment in cash
                DateTime begin = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), deadline = begin.AddDays(20);
                // This month's receivables from its first, due 20 days later.
                List<IncomeLiability> due = IncomeLiability.CreateChargeableLiability(db, userGuid, apt, begin, deadline, false).ToList();
                due.ForEach(l => l.AddToDB(db));
                IncomeBill bill = new IncomeBill(db, userGuid, begin, deadline, due, false, null, null, true, IncomeBill.WRITEOFF_REGULAR);
                string message;
                bool paid = bill.ReceiptBill(db, communityGuid, "社區", apt.ApartmentName, Subject.CASH_GUID, "王先生", userGuid,
                    IncomeBill.ForceReceiptType.Deny, bill.TotalCharge(db), DateTime.Now, MonthCycle.MonthlyCycle(), out message);
            }
            // README: end
            using (DbSession db = setup.ToSession())
            {
                // From a new session the apartment's bill is paid with 1679, that is 30.25 × 55.5
                // rounded, and its total is 1679.
                IncomeBill bill = new IncomeBill(db.QuerySingleDataRow(Bill.TABLE_NAME, new[] { IncomeBill.COL_0_APARTMENT }, new object[] { apartmentGuid }));
                Assert.Equal(new object[] { true, 1679, 1679 }, new object[] { bill.IsReceipt, bill.ReceiptAmount, bill.TotalCharge(db) });
            }

            // the README shows these very lines
            string[] source = File.ReadAllLines(SourceFile());
            // The lines strictly between the begin and end markers, trimmed.
            string[] tested = source.SkipWhile(l => !l.Contains("// README: begin")).Skip(1).TakeWhile(l => !l.Contains("// README: end")).Select(l => l.Trim()).ToArray();
            // README.md sits four directories above the test binaries' base directory.
            string[] readme = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../README.md"));
            // The first csharp block after the Finance heading, trimmed; it must equal the marked
            // code line for line.
            string[] shown = readme.SkipWhile(l => !l.StartsWith("## Finance")).SkipWhile(l => l != "```csharp").Skip(1).TakeWhile(l => l != "```").Select(l => l.Trim()).ToArray();
            Assert.Equal(tested, shown);
        }

        /// <summary>
        /// CallerFilePath fills in this file's path at compile time, so the test reads its own
        /// source from the tree that built it.
        /// </summary>
        static string SourceFile([CallerFilePath] string path = "")
        {
            return path;
        }
    }
}
