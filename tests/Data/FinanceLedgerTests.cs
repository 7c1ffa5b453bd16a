using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALLANO.Data.FinanceCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Expenses, cheques, deposits in transit, transfers, the chart of accounts, the ledger, period close and draft bills
    // of the community database (FinanceCore).
    public class FinanceLedgerTests
    {
        static ExpenseLiability Expense(DbSession db, LiabilityCategory category, string title, int charge, DateTime day, string extInfo = "", string itemCategory = "")
        {
            ExpenseLiability liability = new ExpenseLiability(Db.New(), category, title, "", new ExpenseLiabilityItem { Category = itemCategory, Number = "", Title = "" },
                "*廠商", charge, day, day, extInfo);
            liability.AddToDB(db);
            return liability;
        }

        static DataTable Flows(DbSession db, string receiptNumber)
        {
            return db.QueryDataTable(AssetFlow.TABLE_NAME, new[] { AssetFlow.COL_5_RECEIPTNUMBER, AssetFlow.COL_E_ISLIVE }, new object[] { receiptNumber, true });
        }

        [Fact]
        public void ExpenseBillPaidFromPettyCash()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DateTime day = DateTime.Today;
                ExpenseLiability repair = Expense(db, LiabilityCategory.EXPENSE_REPAIR, "電梯修繕", -3000, day);
                ExpenseLiability postage = Expense(db, LiabilityCategory.EXPENSE_POSTAGE, "郵資", -120, day);
                Assert.False(new ExpenseLiability(Db.New(), LiabilityCategory.EXPENSE_REPAIR, "電梯修繕", "", repair.Item, "*廠商", -3000, day, day, "").TryAddToDB(db));

                ExpenseBill bill = new ExpenseBill(db, Db.New(), day, day, new List<ExpenseLiability> { repair, postage }, Subject.PETTYCASH_GUID, 'E', true);
                Assert.StartsWith("2E", bill.WriteOffCode);
                Assert.True(bill.PayBill(db, Db.New(), new Dictionary<string, int> { { repair.LiabilityGUID, 30 } }, DateTime.Now, out string message), message);
                Assert.StartsWith(AssetFlow.RECEIPTNUMBER_EXPENSE_PETTYCASH + day.ToString("yyyyMMdd-"), bill.PaidNumber);

                ExpenseBill paid = new ExpenseBill(db, bill.BillGuid);
                Assert.True(paid.IsPaid);
                Assert.Equal(-3150, paid.PaidAmount);
                Assert.All(paid.Liabilities(db), l => Assert.Equal(bill.BillGuid, l.PaidGUID));
                Assert.Equal(30, paid.GetOperatorFees(db).Single().Charge);
                // the two items and the fee leave petty cash (expenses are negative charges)
                Dictionary<string, double> flows = Flows(db, bill.PaidNumber).Rows.Cast<DataRow>()
                    .ToDictionary(r => r[AssetFlow.COL_1_FROM_SUBJECT_GUID] + ">" + r[AssetFlow.COL_2_TO_SUBJECT_GUID] + ":" + r[AssetFlow.COL_7_TITLE], r => Convert.ToDouble(r[AssetFlow.COL_4_AMOUNT]));
                Assert.Equal(new Dictionary<string, double> {
                    { "COMMSUB-002>LIABSUB-103:電梯修繕", 3000 }, { "COMMSUB-002>LIABSUB-111:郵資", 120 }, { "COMMSUB-002>LIABSUB-190:付款手續費", 30 } }, flows);

                Assert.False(new ExpenseBill(db, Db.New(), day, day.AddDays(1), new List<ExpenseLiability> { postage }, Subject.PETTYCASH_GUID, 'E', true)
                    .PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out message));
                Assert.Contains("重複銷帳", message);
            }
        }

        [Fact]
        public void ExpenseRefundOfAnOverchargeSettlesItOnce()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DateTime day = DateTime.Today;
                IncomeLiability over = new IncomeLiability(Db.New(), LiabilityCategory.INCOME_OVERCHARGE, "溢收", Db.New(), Db.New(),
                    new IncomeLiabilityItem { Guid = "", Title = "", ChargeMethod = "", TokenMethod = "", TokenDeadline = "", Spec = "" }, 500, 0, day, day);
                over.AddToDB(db);
                ExpenseLiability refund = Expense(db, LiabilityCategory.EXPENSE_BACK, "退款", -500, day, over.LiabilityGUID, "99");
                ExpenseBill bill = new ExpenseBill(db, Db.New(), day, day, new List<ExpenseLiability> { refund }, Subject.PETTYCASH_GUID, 'E', true);
                Assert.True(bill.PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out string message), message);
                Assert.Equal("*" + bill.BillGuid, new IncomeLiability(db, over.LiabilityGUID).ReceiptGUID);
                Assert.Equal("COMMSUB-002>LIABSUB-099", Flows(db, bill.PaidNumber).Rows.Cast<DataRow>()
                    .Select(r => r[AssetFlow.COL_1_FROM_SUBJECT_GUID] + ">" + r[AssetFlow.COL_2_TO_SUBJECT_GUID]).Single());

                ExpenseLiability again = Expense(db, LiabilityCategory.EXPENSE_BACK, "退款", -500, day.AddDays(-1), over.LiabilityGUID, "99");
                Assert.False(new ExpenseBill(db, Db.New(), day, day, new List<ExpenseLiability> { again }, Subject.PETTYCASH_GUID, 'E', true)
                    .PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out message));
                Assert.Equal("重複退款錯誤", message);
            }
        }
    }
}
