/*
 * Xunit tests that drive the finance core through a live database session, then read the stored
 * rows back to check what each operation wrote. Static helpers create and store expense
 * liabilities, counter bills, cheques and restaurant draft bills, and read live flows by receipt
 * number. The tests build on the helpers in order: liabilities are stored before the bills made
 * from them, and a cheque's process state is saved before the static cheque calls that read it.
 * The cases cover expense payment and refunds, cheque collection, bounce, return and reset,
 * bank-collection deposits, transfers, petty-cash refills, the chart of accounts, ledger reports,
 * voucher numbers, period close, and draft-bill receipts and locks. Most tests share a session
 * from Db.Community(), while three open their own database from a changed connection text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALLANO.Data.FinanceCore;
using CALLANO.DBStructure;
using Sytetro.BankUtility;
using Sytetro.Database;
using Sytetro.welneTiaCore.PeriodCycleUtility;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Expenses, cheques, deposits in transit, transfers, the chart of accounts, the ledger, period close and draft bills
    // of the community database (FinanceCore).
    public class FinanceLedgerTests
    {
        /// <summary>
        /// Builds an expense liability with the placeholder vendor "*廠商" and one day as both dates,
        /// writes it with AddToDB and returns it, so a caller can put it straight on an
        /// ExpenseBill. Charges are passed negative, as the tests store expenses. extInfo ties a
        /// refund to the income liability it pays back, and itemCategory sets the item's category
        /// (the refund test passes "99").
        /// </summary>
        static ExpenseLiability Expense(DbSession db, LiabilityCategory category, string title, int charge, DateTime day, string extInfo = "", string itemCategory = "")
        {
            ExpenseLiability liability = new ExpenseLiability(Db.New(), category, title, "", new ExpenseLiabilityItem { Category = itemCategory, Number = "", Title = "" },
                "*廠商", charge, day, day, extInfo);
            liability.AddToDB(db);
            return liability;
        }

        /// <summary>
        /// Reads the flow rows whose receipt number matches and whose live flag is true, so flows
        /// voided by a restore drop out of the result (the draft test expects zero rows
        /// afterwards).
        /// </summary>
        static DataTable Flows(DbSession db, string receiptNumber)
        {
            return db.QueryDataTable(AssetFlow.TABLE_NAME, new[] { AssetFlow.COL_5_RECEIPTNUMBER, AssetFlow.COL_E_ISLIVE }, new object[] { receiptNumber, true });
        }

        /// <summary>
        /// One month cycle shared by the receipt calls that take a cycle; the cheque receipt passes
        /// it as both of its cycle arguments.
        /// </summary>
        static readonly MonthCycle Cycle = new MonthCycle(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, 0, 1);

        /// <summary>A counter bill ('A') of one management fee of a new apartment, written to the database.</summary>
        static IncomeBill CounterBill(DbSession db, int charge, char prefix = 'A')
        {
            DateTime day = DateTime.Today;
            // A management-fee income liability of the given charge, with a blank item and a term
            // of one month starting today.
            IncomeLiability fee = new IncomeLiability(Db.New(), LiabilityCategory.INCOME_MANAGEMENT, "管理費", Db.New(), Db.New(),
                new IncomeLiabilityItem { Guid = "", Title = "", ChargeMethod = "", TokenMethod = "", TokenDeadline = "", Spec = "" }, charge, 0, day, day.AddMonths(1));
            // The fee is stored first and the bill is then built over it.
            fee.AddToDB(db);
            // The prefix letter goes into the bill's write-off code, as the draft and expense
            // tests show for their own bills.
            return new IncomeBill(db, Db.New(), day, day.AddMonths(1), new List<IncomeLiability> { fee }, true, null, null, true, prefix);
        }

        /// <summary>A cheque taken for a new counter bill, found again by the bill.</summary>
        static CheckLiability Cheque(DbSession db, int charge, string number)
        {
            // Each cheque gets its own new counter bill, so no two cheques share a bill or an
            // apartment.
            IncomeBill bill = CounterBill(db, charge);
            // Receipts the whole charge by cheque, due ten days out, with bank text "822 中國信託";
            // the cheque test expects BankWithoutCode to keep only "中國信託". The out message is
            // passed to the assert so a refused receipt shows why.
            Assert.True(bill.ReceiptBillByCheck(db, Db.New(), "社區", "A1", Cycle, Cycle, "王大明", "0123456", DateTime.Today.AddDays(10), number, "822 中國信託",
                "王大明", Db.New(), IncomeBill.ForceReceiptType.Deny, charge, DateTime.Now, out string message), message);
            // The cheque liability is looked up again by the bill GUID, so the returned object is
            // what the receipt stored.
            return CheckLiability.QueryCheckByIncomeBill(db, bill.BillGuid);
        }

        /// <summary>What the caller does to hand a cheque to a bank for collection or to keep it.</summary>
        static void Process(DbSession db, CheckLiability check)
        {
            // Stores the cheque's process as text in the discounts column of its liability row,
            // keyed by the cheque GUID. Tests call this after SetCollect or SetKeep so that
            // reloaded cheques and the static CheckLiability calls see the new state.
            db.Update(Liability.TABLE_NAME, new[] { Liability.COL_C_DISCOUNTS }, new object[] { check.Process.SaveToText() },
                new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
        }

        /// <summary>A restaurant draft bill ('4B') of a new apartment's dishes, its table info in 9 fields.</summary>
        static DraftBill Draft(DbSession db, params int[] charges)
        {
            DateTime day = DateTime.Today;
            // All dishes share one apartment and one owner, so they belong to one table's bill.
            string apartment = Db.New(), owner = Db.New();
            // Makes one OTHER_BAR liability per charge, titled by its index and running from today
            // to tomorrow; receipting turns them into INCOME_BAR and restoring turns them back.
            List<IncomeLiability> dishes = charges.Select((c, i) => new IncomeLiability(Db.New(), LiabilityCategory.OTHER_BAR, "餐點" + i, apartment, owner,
                new IncomeLiabilityItem { Guid = "", Title = "", ChargeMethod = "", TokenMethod = "", TokenDeadline = "", Spec = "" }, c, 0, day, day.AddDays(1))).ToList();
            // The dishes are stored before the draft bill is built over them.
            dishes.ForEach(d => d.AddToDB(db));
            // The nine info fields hold "0/" plus the sum of the charges at index 1. The extras
            // test expects "0/132" there once a 12 fee joins a 120 dish. Index 6 and 7 start empty
            // and, per the lock test, later hold the not-on-table dish and the lock holder.
            return new DraftBill(db, Db.New(), day, day.AddDays(1), dishes, true,
                new List<string> { "001", "0/" + charges.Sum(), "T1", "2", "A1", "王大明", "", "", "0" }, null, true, 'B');
        }

        /// <summary>
        /// Pays two expenses from petty cash with a fee of 30 on the repair item. It then checks
        /// the paid bill and its flows, and checks that a second payment of an already paid item is
        /// refused.
        /// </summary>
        [Fact]
        public void ExpenseBillPaidFromPettyCash()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DateTime day = DateTime.Today;
                ExpenseLiability repair = Expense(db, LiabilityCategory.EXPENSE_REPAIR, "電梯修繕", -3000, day);
                ExpenseLiability postage = Expense(db, LiabilityCategory.EXPENSE_POSTAGE, "郵資", -120, day);
                // A second liability with the same category, title, item, vendor, charge and dates
                // is refused; TryAddToDB reports this by returning false rather than throwing.
                Assert.False(new ExpenseLiability(Db.New(), LiabilityCategory.EXPENSE_REPAIR, "電梯修繕", "", repair.Item, "*廠商", -3000, day, day, "").TryAddToDB(db));

                // The bill pays from petty cash; its letter 'E' shows up in the write-off code
                // "2E" asserted next.
                ExpenseBill bill = new ExpenseBill(db, Db.New(), day, day, new List<ExpenseLiability> { repair, postage }, Subject.PETTYCASH_GUID, 'E', true);
                Assert.StartsWith("2E", bill.WriteOffCode);
                // The dictionary maps a liability GUID to an operator fee: 30 is charged on the
                // repair and nothing on the postage.
                Assert.True(bill.PayBill(db, Db.New(), new Dictionary<string, int> { { repair.LiabilityGUID, 30 } }, DateTime.Now, out string message), message);
                // The paid number is the petty-cash expense prefix, the day as yyyyMMdd and a
                // dash, followed by a sequence.
                Assert.StartsWith(AssetFlow.RECEIPTNUMBER_EXPENSE_PETTYCASH + day.ToString("yyyyMMdd-"), bill.PaidNumber);

                ExpenseBill paid = new ExpenseBill(db, bill.BillGuid);
                Assert.True(paid.IsPaid);
                // PaidAmount adds the fee to the items: -3000 + -120 - 30 = -3150.
                Assert.Equal(-3150, paid.PaidAmount);
                // Every paid item points back to the bill through PaidGUID, and the fee is stored
                // as a liability of its own with a charge of 30.
                Assert.All(paid.Liabilities(db), l => Assert.Equal(bill.BillGuid, l.PaidGUID));
                Assert.Equal(30, paid.GetOperatorFees(db).Single().Charge);
                // the two items and the fee leave petty cash (expenses are negative charges)
                Dictionary<string, double> flows = Flows(db, bill.PaidNumber).Rows.Cast<DataRow>()
                    .ToDictionary(r => r[AssetFlow.COL_1_FROM_SUBJECT_GUID] + ">" + r[AssetFlow.COL_2_TO_SUBJECT_GUID] + ":" + r[AssetFlow.COL_7_TITLE], r => Convert.ToDouble(r[AssetFlow.COL_4_AMOUNT]));
                // Flows are keyed "from>to:title". Amounts are positive although the charges are
                // negative, and each item goes to its own liability subject while the fee goes to
                // a separate one.
                Assert.Equal(new Dictionary<string, double> {
                    { "COMMSUB-002>LIABSUB-103:電梯修繕", 3000 }, { "COMMSUB-002>LIABSUB-111:郵資", 120 }, { "COMMSUB-002>LIABSUB-190:付款手續費", 30 } }, flows);

                // A new bill holding the already paid postage fails to pay even with no fees, and
                // its message carries "重複銷帳".
                Assert.False(new ExpenseBill(db, Db.New(), day, day.AddDays(1), new List<ExpenseLiability> { postage }, Subject.PETTYCASH_GUID, 'E', true)
                    .PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out message));
                Assert.Contains("重複銷帳", message);
            }
        }

        /// <summary>
        /// A refund expense linked to an overcharge income settles it once; a second refund of the
        /// same overcharge is refused at payment.
        /// </summary>
        [Fact]
        public void ExpenseRefundOfAnOverchargeSettlesItOnce()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DateTime day = DateTime.Today;
                // An overcharge income of 500 that the refund below pays back.
                IncomeLiability over = new IncomeLiability(Db.New(), LiabilityCategory.INCOME_OVERCHARGE, "溢收", Db.New(), Db.New(),
                    new IncomeLiabilityItem { Guid = "", Title = "", ChargeMethod = "", TokenMethod = "", TokenDeadline = "", Spec = "" }, 500, 0, day, day);
                over.AddToDB(db);
                // The refund's extInfo is the overcharge's GUID and its item category is "99"; its
                // single flow then goes to "LIABSUB-099".
                ExpenseLiability refund = Expense(db, LiabilityCategory.EXPENSE_BACK, "退款", -500, day, over.LiabilityGUID, "99");
                ExpenseBill bill = new ExpenseBill(db, Db.New(), day, day, new List<ExpenseLiability> { refund }, Subject.PETTYCASH_GUID, 'E', true);
                Assert.True(bill.PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out string message), message);
                // Paying marks the overcharge: its ReceiptGUID becomes "*" plus the expense bill's
                // GUID.
                Assert.Equal("*" + bill.BillGuid, new IncomeLiability(db, over.LiabilityGUID).ReceiptGUID);
                Assert.Equal("COMMSUB-002>LIABSUB-099", Flows(db, bill.PaidNumber).Rows.Cast<DataRow>()
                    .Select(r => r[AssetFlow.COL_1_FROM_SUBJECT_GUID] + ">" + r[AssetFlow.COL_2_TO_SUBJECT_GUID]).Single());

                // A new refund for the same overcharge, dated a day earlier, is still stored as a
                // liability. The refusal with "重複退款錯誤" comes only at payment, after the overcharge
                // already carries the first bill's receipt.
                ExpenseLiability again = Expense(db, LiabilityCategory.EXPENSE_BACK, "退款", -500, day.AddDays(-1), over.LiabilityGUID, "99");
                Assert.False(new ExpenseBill(db, Db.New(), day, day, new List<ExpenseLiability> { again }, Subject.PETTYCASH_GUID, 'E', true)
                    .PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out message));
                Assert.Equal("重複退款錯誤", message);
            }
        }
        /// <summary>
        /// A cheque is put into collection and cashed; the bank subject gains the charge, and the
        /// cheque cannot be cashed twice.
        /// </summary>
        [Fact]
        public void ChequeCollectedAndCashed()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string bank = Db.New();
                CheckLiability check = Cheque(db, 2000, "AB0000001");
                // The drawer, account and bank fields are read back from what ReceiptBillByCheck
                // stored, and the bank field loses its code part.
                Assert.Equal(new[] { "2000", "AB0000001", "王大明", "0123456", "中國信託" },
                    new[] { check.Charge.ToString(), check.Item.Number, check.Item.DrawerName, check.Item.DrawerAccount, check.Item.BankWithoutCode });
                Assert.Equal(CheckProcessType.Unprocess, check.Process.Type);
                // An unprocessed cheque cannot be cashed: CashedCheck throws a plain Exception
                // with "非托收支票無法兌現".
                Assert.Equal("非托收支票無法兌現", Assert.Throws<Exception>(() => CheckLiability.CashedCheck(db, "", "社區", "A1", check, Db.New())).Message);

                // Puts the cheque in collection at a new bank subject, then saves that state.
                check.Process.SetCollect(Db.New(), bank, "中國信託");
                Process(db, check);
                // The cheque is read back before cashing so CashedCheck works on the stored
                // collection state; it returns an exchange citation dated today.
                string citation = CheckLiability.CashedCheck(db, "", "社區", "A1", CheckLiability.QueryCheckByIncomeBill(db, check.Item.Guid), Db.New(), DateTime.Today);
                Assert.StartsWith(AssetFlow.CITATIONNUMBER_EXCHANGE + DateTime.Today.ToString("yyyyMMdd-"), citation);
                CheckLiability cashed = new CheckLiability(db, check.LiabilityGUID);
                // The cheque's ReceiptGUID takes the cashed process prefix, and its process
                // records the second type and the exchange citation.
                Assert.StartsWith(AssetFlow.CHECK_PROCESS_CASHED, cashed.ReceiptGUID);
                Assert.Equal(CheckProcessType2.CollectionCashed, cashed.Process.Type2);
                Assert.Equal(citation, cashed.Process.CollectCashedExchange);
                // The ReceiptGUID also works as a process number that finds the cheque again.
                Assert.Equal(check.LiabilityGUID, CheckLiability.QueryCheckByProcessNumber(db, cashed.ReceiptGUID).LiabilityGUID);
                // Cashing adds the whole 2000 to the bank subject's balance.
                Assert.Equal(2000, Subject.QuerySubjectBalance(db, bank));
                // Cashing the already cashed cheque again throws "該支票已完成銷帳".
                Assert.Equal("該支票已完成銷帳", Assert.Throws<Exception>(() => CheckLiability.CashedCheck(db, "", "社區", "A1", cashed, Db.New())).Message);
            }
        }

        /// <summary>
        /// A collected cheque bounces and becomes an expense debt; paying that debt marks the
        /// cheque and issues the fee again as income.
        /// </summary>
        [Fact]
        public void ChequeBouncedThenItsDebtSettled()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                CheckLiability check = Cheque(db, 1500, "AB0000002");
                check.Process.SetCollect(Db.New(), Db.New(), "中國信託");
                Process(db, check);
                // UncashCheck returns the GUID of a new expense liability for the bounced amount.
                string debtGuid = CheckLiability.UncashCheck(db, check, Db.New());
                ExpenseLiability debt = new ExpenseLiability(db, debtGuid);
                // The debt is OTHER_NONE with a charge of -1500 (the cheque's 1500 as an expense)
                // and item category "退票欠款".
                Assert.Equal(new object[] { LiabilityCategory.OTHER_NONE, -1500, "退票欠款" }, new object[] { debt.Category, debt.Charge, debt.Item.Category });
                // Until the debt is paid, the cheque's ReceiptGUID is the check-process prefix
                // followed by the debt's GUID.
                Assert.Equal(AssetFlow.CHECK_PROCESS + debtGuid, new CheckLiability(db, check.LiabilityGUID).ReceiptGUID);

                // settling the debt issues the bill's items again and marks the cheque 票退
                ExpenseBill bill = new ExpenseBill(db, Db.New(), DateTime.Today, DateTime.Today, new List<ExpenseLiability> { debt }, "LIABSUB-251", 'Z', true);
                // Pays the debt from "LIABSUB-251" with letter 'Z' and no fees.
                Assert.True(bill.PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out string message), message);
                Assert.StartsWith(AssetFlow.RECEIPTNUMBER_EXPENSE_OTHER, bill.PaidNumber);
                // After payment the cheque's ReceiptGUID switches to the uncashed prefix, and the
                // debt points at the bill.
                Assert.StartsWith(AssetFlow.CHECK_PROCESS_UNCASHED, new CheckLiability(db, check.LiabilityGUID).ReceiptGUID);
                Assert.Equal(bill.BillGuid, new ExpenseLiability(db, debtGuid).PaidGUID);
                // The liabilities titled "管理費退票欠款" for the cheque's apartment add up to the 1500
                // of the bounced cheque.
                Assert.Equal(1500, db.QueryDataTable(Liability.TABLE_NAME, new[] { Liability.COL_2_TITLE }, new object[] { "管理費退票欠款" }).Rows.Cast<DataRow>()
                    .Where(r => r[Liability.COL_6_APARTMENT].ToString() == check.ApartmentGUID).Sum(r => Convert.ToInt32(r[Liability.COL_A_CHARGE])));
            }
        }

        /// <summary>
        /// A kept cheque can be given back and paid out as a temporary expense, or it can be moved
        /// into collection as a new cheque row.
        /// </summary>
        [Fact]
        public void KeptChequeGivenBackOrSentToCollection()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                CheckLiability back = Cheque(db, 800, "AB0000003");
                // BackCheck needs a kept cheque and throws "非保管支票無法歸還" on an unprocessed one.
                Assert.Equal("非保管支票無法歸還", Assert.Throws<Exception>(() => CheckLiability.BackCheck(db, back, DateTime.Today, Db.New())).Message);
                // SetKeep records the keeper, and Process saves it before the static calls below
                // read the cheque.
                back.Process.SetKeep(Db.New(), "總幹事");
                Process(db, back);
                // A kept cheque cannot bounce; UncashCheck throws "非托收支票無法跳票" on it.
                Assert.Equal("非托收支票無法跳票", Assert.Throws<Exception>(() => CheckLiability.UncashCheck(db, back, Db.New())).Message);
                // BackCheck returns the GUID of an OTHER_TEMPORARY expense of -800, which is then
                // paid from "LIABSUB-252" with letter 'B'.
                ExpenseLiability giveBack = new ExpenseLiability(db, CheckLiability.BackCheck(db, back, DateTime.Today, Db.New()));
                Assert.Equal(new object[] { LiabilityCategory.OTHER_TEMPORARY, -800 }, new object[] { giveBack.Category, giveBack.Charge });
                ExpenseBill bill = new ExpenseBill(db, Db.New(), DateTime.Today, DateTime.Today, new List<ExpenseLiability> { giveBack }, "LIABSUB-252", 'B', true);
                Assert.True(bill.PayBill(db, Db.New(), new Dictionary<string, int>(), DateTime.Now, out string message), message);
                // Paying it gives a cheque-expense paid number and marks the cheque with the back
                // prefix.
                Assert.StartsWith(AssetFlow.RECEIPTNUMBER_EXPENSE_CHECK, bill.PaidNumber);
                Assert.StartsWith(AssetFlow.CHECK_PROCESS_BACK, new CheckLiability(db, back.LiabilityGUID).ReceiptGUID);

                // a kept cheque handed to a bank: a new cheque row in collection, the old one closed by 票轉
                string bank = Db.New();
                CheckLiability kept = Cheque(db, 600, "AB0000004");
                kept.Process.SetKeep(Db.New(), "總幹事");
                Process(db, kept);
                // ResetCheck moves the kept cheque to a bank subject and returns a citation
                // number.
                string citation = CheckLiability.ResetCheck(db, kept, Db.New(), bank, "台灣銀行");
                CheckLiability reset = new CheckLiability(db, kept.LiabilityGUID);
                // The old row now has the collect prefix and records both the citation and the
                // GUID of the new cheque row.
                Assert.StartsWith(AssetFlow.CHECK_PROCESS_COLLECT, reset.ReceiptGUID);
                Assert.Equal(citation, reset.Process.KeepToCheckCitation);
                CheckLiability collected = new CheckLiability(db, reset.Process.KeepToCheckGuid);
                // The new row is in collection at the chosen bank, with the same 600 and an empty
                // ReceiptGUID, so it can be cashed like any collected cheque.
                Assert.Equal(new object[] { CheckProcessType.Collection, bank, 600, "" },
                    new object[] { collected.Process.Type, collected.Process.CollectBankGuid, collected.Charge, collected.ReceiptGUID });
                Assert.StartsWith(AssetFlow.CITATIONNUMBER_EXCHANGE, CheckLiability.CashedCheck(db, "", "社區", "A1", collected, Db.New(), DateTime.Today));
                // Cashing the new row puts 600 into the bank subject.
                Assert.Equal(600, Subject.QuerySubjectBalance(db, bank));
            }
        }
        /// <summary>
        /// Two counter bills are paid through one bank-collection deposit, which is then cashed
        /// into a bank less the collection fee.
        /// </summary>
        [Fact]
        public void DepositInTransitCashedIntoTheBank()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string bank = Db.New();
                // Counter bills of 1000 and 2500.
                IncomeBill first = CounterBill(db, 1000), second = CounterBill(db, 2500);
                // Each entry maps a bill GUID to its amount, channel text, day, payer and fee;
                // only the first entry carries a fee, 10. A null result means the receipt was
                // refused, with the reason in message.
                DepositInTransitLiability deposit = IncomeBill.ReceiptBillsByDepositInTransit(db, new Dictionary<string, object[]> {
                        { first.BillGuid, new object[] { 1000, "超商代收", DateTime.Today, "王大明", 10 } },
                        { second.BillGuid, new object[] { 2500, "ATM轉帳", DateTime.Today, "李小華", 0 } } },
                    "", "社區", DateTime.Today, Db.New(), IncomeBill.ForceReceiptType.Deny, "超商", "台新銀行", Cycle, Cycle, out string message);
                Assert.True(deposit != null, message);
                // The deposit's charge is the sum of the amounts before fees: 1000 + 2500 = 3500.
                Assert.Equal(3500, deposit.Charge);
                Assert.Contains(DepositInTransitLiability.QueryUncashedLiability(db), d => d.LiabilityGUID == deposit.LiabilityGUID);

                deposit.Process.SetCollect(Db.New(), bank, "台新銀行");
                // The collect process is saved into the discounts column, the same way the Process
                // helper does it for cheques.
                db.Update(Liability.TABLE_NAME, new[] { Liability.COL_C_DISCOUNTS }, new object[] { deposit.Process.SaveToText() },
                    new[] { Liability.COL_0_GUID }, new object[] { deposit.LiabilityGUID });
                // Cashing returns one citation per deposit GUID given, numbered with the first day
                // of the month (yyyyMM01) rather than today.
                string citation = DepositInTransitLiability.CashedDepositInTransits(db, new[] { deposit.LiabilityGUID }, Db.New()).Single();
                Assert.StartsWith(AssetFlow.CITATIONNUMBER_INCOME_CITATION_DEPOSIT_IN_TRANSIT + DateTime.Today.ToString("yyyyMM01-"), citation);

                // the bills' receipt numbers are renumbered 收D and listed on the deposit; the bank gets the amount less the fee
                DepositInTransitLiability cashed = new DepositInTransitLiability(db, deposit.LiabilityGUID);
                Assert.Equal(citation, cashed.ReceiptGUID);
                string[] numbers = { new IncomeBill(db, first.BillGuid).ReceiptNumber, new IncomeBill(db, second.BillGuid).ReceiptNumber };
                Assert.All(numbers, n => Assert.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT + DateTime.Today.ToString("yyyyMMdd-"), n));
                // OwnerGUIDs lists the renumbered receipt numbers joined by ';', compared here in
                // sorted order.
                Assert.Equal(numbers.OrderBy(n => n), cashed.OwnerGUIDs.Split(';').OrderBy(n => n));
                // The bank receives 3500 less the first bill's fee of 10, which is 3490.
                Assert.Equal(3490, Subject.QuerySubjectBalance(db, bank));
                // Every flow under the two receipt numbers must carry the citation in its citated
                // column. Distinct leaves one value, and with the citation appended the sequence
                // must equal {citation, citation}; a second value or a different one fails the
                // compare.
                Assert.Equal(new[] { citation, citation }, db.QueryDataTable(AssetFlow.TABLE_NAME, new[] { AssetFlow.COL_5_RECEIPTNUMBER }, new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                    new object[] { numbers }).Rows.Cast<DataRow>().Select(r => r[AssetFlow.COL_B_CITATED].ToString()).Distinct().Concat(new[] { citation }));
                // Once cashed, the deposit leaves the uncashed list, and cashing it again throws
                // "部分銀行代收已完成入帳".
                Assert.DoesNotContain(DepositInTransitLiability.QueryUncashedLiability(db), d => d.LiabilityGUID == deposit.LiabilityGUID);
                Assert.Equal("部分銀行代收已完成入帳", Assert.Throws<Exception>(() => DepositInTransitLiability.CashedDepositInTransits(db, new[] { deposit.LiabilityGUID }, Db.New())).Message);
            }
        }
        /// <summary>
        /// Transfers from cash open a deposit account, and moving the whole deposit into a time
        /// deposit closes the source account.
        /// </summary>
        [Fact]
        public void TransfersOpenAccountsAndCloseTheirSource()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DateTime now = DateTime.Now;
                // The target "-d" with its seven info fields makes Exchange create a new deposit
                // subject and account; the asserts below find it as the destination of the
                // exchange flow.
                ExchangeLiability open = new ExchangeLiability(Db.New(), "開戶", Subject.CASH_GUID, "-d", 5000,
                    new[] { "0", "中信活存", "822 中國信託", "123456789012", "社區管委會", "管委會帳戶", "2" }, now, DbDateTime.INFINITE_TIME);
                open.AddToDB(db);
                // Exchange returns an exchange citation dated by the given time and stores it on
                // the liability.
                string citation = open.Exchange(db, Db.New(), now);
                Assert.StartsWith(AssetFlow.CITATIONNUMBER_EXCHANGE + now.ToString("yyyyMMdd-"), citation);
                Assert.Equal(citation, new ExchangeLiability(db, open.LiabilityGUID).CitationNumber);
                Subject deposit = new Subject(db, Flows(db, citation).Rows[0][AssetFlow.COL_2_TO_SUBJECT_GUID].ToString());
                DepositAccount account = (DepositAccount)deposit.GetSubjectAccount(db);
                // The account takes the code "822" from the bank text, along with the account
                // number and name and purpose PublicFund, and holds the 5000 moved in.
                Assert.Equal(new object[] { SubjectCategory.AssetDeposit, "中信活存", "822", "123456789012", "社區管委會", AccountPurpose.PublicFund, 5000.0 },
                    new object[] { deposit.Category, deposit.Name, account.BankCode, account.BankAccountCode, account.BankAccountName, account.Purpose, account.AccountBalance(db) });

                // exchanging again gives the same number and leaves no transaction open behind it
                Assert.Equal(citation, open.Exchange(db, Db.New(), now));
                // A later, unrelated transfer is written after the repeated Exchange. A second
                // session counting its row as 1 shows that this write is committed and visible
                // outside db.
                ExchangeLiability later = new ExchangeLiability(Db.New(), "調撥", Subject.CASH_GUID, Subject.PETTYCASH_GUID, 1, new string[0], now, DbDateTime.INFINITE_TIME);
                later.AddToDB(db);
                using (DbSession other = Db.Community().ToSession())
                {
                    Assert.Equal(1, other.QueryScaleData(Liability.TABLE_NAME, new[] { Liability.COL_0_GUID }, new object[] { later.LiabilityGUID }));
                }

                // a time deposit opened from the whole deposit account, which is closed
                ExchangeLiability wrong = new ExchangeLiability(Db.New(), "轉定存", deposit.SubjectGUID, "-t", 4000,
                    new[] { "1", "中信定存", "822", "998877", "2026/01/01", "2027/01/01", "一年期" }, now, DbDateTime.INFINITE_TIME);
                // Moving 4000 of the 5000 deposit into a new time deposit ("-t") is refused with
                // "轉出科目金額與結清金額不同，無法完成調度", because the amount differs from the whole balance being
                // settled.
                wrong.AddToDB(db);
                Assert.Equal("轉出科目金額與結清金額不同，無法完成調度", Assert.Throws<Exception>(() => wrong.Exchange(db, Db.New(), now)).Message);
                ExchangeLiability term = new ExchangeLiability(Db.New(), "轉定存", deposit.SubjectGUID, "-t", 5000,
                    new[] { "1", "中信定存", "822", "998877", "2026/01/01", "2027/01/01", "一年期" }, now, DbDateTime.INFINITE_TIME);
                term.AddToDB(db);
                // The full 5000 is moved, and the new time-deposit subject is again the
                // destination of the exchange flow.
                string termCitation = term.Exchange(db, Db.New(), now);
                Subject time = new Subject(db, Flows(db, termCitation).Rows[0][AssetFlow.COL_2_TO_SUBJECT_GUID].ToString());
                TimeDepositAccount timeAccount = (TimeDepositAccount)time.GetSubjectAccount(db);
                // The time deposit keeps the comment and term days from its info, purpose
                // ManagerFund, and the 5000.
                Assert.Equal(new object[] { SubjectCategory.AssetTimeDeposit, "一年期", new DateTime(2026, 1, 1), new DateTime(2027, 1, 1), AccountPurpose.ManagerFund, 5000.0 },
                    new object[] { time.Category, timeAccount.AccountComment, timeAccount.TimeBegin, timeAccount.TimeEnd, timeAccount.Purpose, timeAccount.AccountBalance(db) });
                // The closed source gets "-已結清" appended to its name, its account stops being
                // live, and its balance drops to 0.
                Assert.Equal("中信活存-已結清", new Subject(db, deposit.SubjectGUID).Name);
                Assert.False(new DepositAccount(db, account.AccountGuid).IsLive);
                Assert.Equal(0, Subject.QuerySubjectBalance(db, deposit.SubjectGUID));
            }
        }

        /// <summary>
        /// Petty cash spent under one citation is refilled from cash by one exchange that names
        /// that citation.
        /// </summary>
        [Fact]
        public void PettyCashReplenished()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DateTime now = DateTime.Now;
                // spent is a petty-cash citation number; the spending flow carries it with a
                // trailing "#".
                string spent = "提A" + Db.New();
                AssetFlow flow = new AssetFlow { FromSubjectGUID = Subject.PETTYCASH_GUID, ToSubjectGUID = "LIABSUB-111", Title = "郵資", CitationNumber2 = spent + "#" };
                // A 120 postage flow out of petty cash, the spending to be refilled.
                flow.AddToDB(db, 120);
                // The refill of 120 lists the marked citation, spent plus "#", in its info.
                PettyCashExchangeLiability refill = new PettyCashExchangeLiability(Db.New(), "零用金補現", Subject.CASH_GUID, Subject.PETTYCASH_GUID, 120,
                    new[] { spent + "#" }, now, DbDateTime.INFINITE_TIME);
                refill.AddToDB(db);
                // PettyCashExchange returns an exchange citation, and calling it again returns the
                // same one.
                string citation = refill.PettyCashExchange(db, Db.New(), now);
                Assert.StartsWith(AssetFlow.CITATIONNUMBER_EXCHANGE, citation);
                Assert.Equal(citation, refill.PettyCashExchange(db, Db.New(), now));
                // As in the transfer test, a row written afterwards is counted from a second
                // session to show the repeated exchange left db's writes committed.
                ExchangeLiability later = new ExchangeLiability(Db.New(), "調撥", Subject.CASH_GUID, Subject.PETTYCASH_GUID, 1, new string[0], now, DbDateTime.INFINITE_TIME);
                later.AddToDB(db);
                using (DbSession other = Db.Community().ToSession())
                {
                    Assert.Equal(1, other.QueryScaleData(Liability.TABLE_NAME, new[] { Liability.COL_0_GUID }, new object[] { later.LiabilityGUID }));
                }
                // Exactly one live flow carries the refill citation.
                DataRow row = Flows(db, citation).Rows.Cast<DataRow>().Single();
                // That flow goes from cash to petty cash for 120. Its liability column is "8"
                // followed by the refill GUID, and its owner column is the citation without the
                // "#".
                Assert.Equal(new object[] { Subject.CASH_GUID, Subject.PETTYCASH_GUID, "8" + refill.LiabilityGUID, spent, 120 },
                    new object[] { row[AssetFlow.COL_1_FROM_SUBJECT_GUID], row[AssetFlow.COL_2_TO_SUBJECT_GUID], row[AssetFlow.COL_3_LIABILITY], row[AssetFlow.COL_6_OWNER], Convert.ToInt32(row[AssetFlow.COL_4_AMOUNT]) });
                // The spending flow's CitationNumber2 loses its trailing "#" after the refill.
                Assert.Equal(spent, new AssetFlow(db, flow.AssetFlowGUID).CitationNumber2);
                // The refill row is stored with category PETTYCASH_EXCHANGE.
                Assert.Equal(LiabilityCategory.PETTYCASH_EXCHANGE, (LiabilityCategory)Convert.ToInt32(db.QuerySingleDataRow(Liability.TABLE_NAME,
                    new[] { Liability.COL_0_GUID }, new object[] { refill.LiabilityGUID })[Liability.COL_1_CATEGORY]));
            }
        }
        /// <summary>
        /// Checks the default chart of accounts, bank account records, balances by date, and the
        /// move of a center's subject to a new GUID.
        /// </summary>
        [Fact]
        public void ChartOfAccountsAndBankAccounts()
        {
            // a database of its own: the default subjects are made once
            using (DbSession db = new DBExeMSSQL(Db.COMMUNITY.Replace("CommunityTests", "FinanceSubjectTests")).ToSession())
            {
                Subject.CreateDefaultSubjects(db);
                // The default cash subjects are exactly these two names, compared in sorted order.
                Assert.Equal(new[] { "待存現金", "零用金" }, Subject.GetCategorySubjects(db, new[] { SubjectCategory.AssetCash }).Select(x => x.ShowName).OrderBy(n => n));
                // There are 26 default expense subjects, and the regular rent subject has this
                // title.
                Assert.Equal(26, Subject.GetCategorySubjects(db, new[] { SubjectCategory.Expense }).Length);
                Assert.Equal("長期租賃費", Subject.ConvertGuidToTitle(db, Subject.EXPENSE_REGULAR_RENT_GUID));

                // A deposit account is stored before any subject is linked to it; its bank code
                // text has two parts, from which BankName1 is later looked up.
                DepositAccount account = new DepositAccount(db) { AccountGuid = Db.New(), BankCode = "822 0123", BankAccountCode = "0123456789", Purpose = AccountPurpose.PublicFund };
                account.UpdateToDB(db);
                Subject subject = new Subject { Name = "中信活存", Category = SubjectCategory.AssetDeposit, UpdateTime = DateTime.Now };
                // SetSubjectAccount rejects an account of the wrong kind: a time-deposit account
                // on a deposit subject throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => subject.SetSubjectAccount(new TimeDepositAccount(db) { AccountGuid = Db.New() }));
                subject.SetSubjectAccount(account);
                subject.AddToDB(db);
                // ShowName appends the account kind in parentheses.
                Assert.Equal("中信活存 (活存)", new Subject(db, subject.SubjectGUID).ShowName);
                DepositAccount saved = (DepositAccount)new Subject(db, subject.SubjectGUID).GetSubjectAccount(db);
                // Bank names come from the bank code, and BankName2 is empty for this one.
                Assert.Equal(new[] { "822 0123", "中國信託商業銀行", "" }, new[] { saved.BankCode, saved.BankName1, saved.BankName2 });
                saved.AccountComment = "公共基金";
                // UpdateToDB writes the changed comment back under the same account GUID.
                saved.UpdateToDB(db);
                Assert.Equal("公共基金", new DepositAccount(db, account.AccountGuid).AccountComment);
                // A query time one minute ahead finds this subject as the only public-fund
                // subject, while a time one day back finds none.
                Assert.Equal(subject.SubjectGUID, Subject.QueryPublickFundSubject(db, DateTime.Now.AddMinutes(1)).Single().SubjectGUID);
                // A time-deposit account with bank code "004" is saved, then updated with an
                // interest rate of 1.2.
                TimeDepositAccount term = new TimeDepositAccount(db) { AccountGuid = Db.New(), BankCode = "004", TimeBegin = new DateTime(2026, 1, 1), TimeEnd = new DateTime(2027, 1, 1) };
                term.UpdateToDB(db);
                term.InterestRate = 1.2;
                term.UpdateToDB(db);
                // The reread after the second UpdateToDB shows the rate, the term end and the bank
                // name found from "004".
                TimeDepositAccount savedTerm = new TimeDepositAccount(db, term.AccountGuid);
                Assert.Equal(new object[] { 1.2, new DateTime(2027, 1, 1), "台灣銀行" }, new object[] { savedTerm.InterestRate, savedTerm.TimeEnd, savedTerm.BankName1 });
                Assert.Empty(Subject.QueryPublickFundSubject(db, DateTime.Now.AddDays(-1)));

                // balances: what flows in less what flows out, up to a date
                new AssetFlow { FromSubjectGUID = Subject.CASH_GUID, ToSubjectGUID = subject.SubjectGUID, CreateTime = DateTime.Today.AddDays(-2) }.AddToDB(db, 900);
                // 900 flows in two days ago and 15 flows out today, so the account balance is 900
                // - 15 = 885, while the balance up to yesterday counts only the 900.
                new AssetFlow { FromSubjectGUID = subject.SubjectGUID, ToSubjectGUID = "LIABSUB-190", CreateTime = DateTime.Today }.AddToDB(db, 15);
                Assert.Equal(885, saved.AccountBalance(db));
                Assert.Equal(900, Subject.QuerySubjectBalance(db, subject.SubjectGUID, DateTime.Today.AddDays(-1)));

                // a center's subject moves under a new GUID with its flows
                Subject center = new Subject { Name = "代收中心", Category = SubjectCategory.AssetCenter, UpdateTime = DateTime.Now };
                center.AddToDB(db);
                new AssetFlow { FromSubjectGUID = "LIABSUB-000", ToSubjectGUID = center.SubjectGUID }.AddToDB(db, 300);
                // Only an AssetCenter subject can be moved; trying to move a deposit subject
                // throws, with its GUID in the message.
                Assert.Equal("錯誤，來源科目類型錯誤：" + subject.SubjectGUID,
                    Assert.Throws<Exception>(() => Subject.ShiftSubjectContent_ForCenter(db, subject.SubjectGUID, "CNT-" + Db.New())).Message);
                string moved = "CNT-" + Db.New();
                // Moves the center subject to a new "CNT-" GUID.
                Subject.ShiftSubjectContent_ForCenter(db, center.SubjectGUID, moved);
                // The new GUID has the name, the category and the 300 that flowed in; the old GUID
                // has a zero balance and no subject row.
                Assert.Equal(new object[] { "代收中心", SubjectCategory.AssetCenter, 300L, 0L },
                    new object[] { new Subject(db, moved).Name, new Subject(db, moved).Category, Subject.QuerySubjectBalance(db, moved), Subject.QuerySubjectBalance(db, center.SubjectGUID) });
                Assert.Equal(0, db.QueryScaleData(Subject.TABLE_NAME, new[] { Subject.COL_0_GUID }, new object[] { center.SubjectGUID }));
            }
            // Short bank names for four bank codes, looked up without the database.
            Assert.Equal(new[] { "中華郵政", "彰化六信", "台銀", "央行" }, new[] { "700", "162", "004", "000" }.Select(c => BankName.CovertToSimpleName(BankName.QueryBankNames(c).Name1)));
        }
        /// <summary>
        /// Flow lists and ledger reports of one bank subject over three flows: 1000 in forty days
        /// back, 200 out five days back, and 300 to a fund an hour ahead.
        /// </summary>
        [Fact]
        public void LedgerReportsOfASubject()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                Subject bank = new Subject { Name = "土銀活存", Category = SubjectCategory.AssetDeposit, UpdateTime = DateTime.Now }, fund = new Subject { Name = "修繕基金", Category = SubjectCategory.Other, UpdateTime = DateTime.Now };
                bank.AddToDB(db);
                fund.AddToDB(db);
                DateTime today = DateTime.Today;
                // A transfer liability of 300 that is not stored until the end of the test; the
                // move flow is tied to it with SetLiability.
                ExchangeLiability transfer = new ExchangeLiability(Db.New(), "提撥", bank.SubjectGUID, fund.SubjectGUID, 300, new string[0], today, today);
                AssetFlow fee = new AssetFlow { FromSubjectGUID = "LIABSUB-000", ToSubjectGUID = bank.SubjectGUID, Title = "管理費", CreateTime = today.AddDays(-40) },
                    postage = new AssetFlow { FromSubjectGUID = bank.SubjectGUID, ToSubjectGUID = "LIABSUB-111", Title = "郵資", CreateTime = today.AddDays(-5) },
                    move = new AssetFlow { FromSubjectGUID = bank.SubjectGUID, ToSubjectGUID = fund.SubjectGUID, CreateTime = today.AddHours(1) };
                move.SetLiability(transfer);
                fee.AddToDB(db, 1000);
                postage.AddToDB(db, 200);
                move.AddToDB(db, 300);

                AssetFlow[] all = AssetFlow.GetSubjectFlows(db, bank.SubjectGUID);
                // Given only a GUID, every flow that touches the subject comes back, in creation
                // order.
                Assert.Equal(new[] { fee.AssetFlowGUID, postage.AssetFlowGUID, move.AssetFlowGUID }, all.Select(f => f.AssetFlowGUID));
                // With subject arrays, only flows out of the bank are listed, so the fee, which
                // flows in, is missing. A second array keeps only the flows going to the fund, and
                // an empty source array gives nothing.
                Assert.Equal(new[] { postage.AssetFlowGUID, move.AssetFlowGUID }, AssetFlow.GetSubjectFlows(db, new[] { bank }, null).Select(f => f.AssetFlowGUID));
                Assert.Equal(move.AssetFlowGUID, AssetFlow.GetSubjectFlows(db, new[] { bank }, new[] { fund }).Single().AssetFlowGUID);
                Assert.Empty(AssetFlow.GetSubjectFlows(db, new Subject[0], null));

                // from a day on: the balance before it as one row, then the flows (up to an end, untitled ones named by the other subject)
                AssetFlow[] report = AssetFlow.GetSubjectReportFlows(db, bank.SubjectGUID, today.AddDays(-10), today.AddDays(-10));
                Assert.Equal(new object[] { "*開帳 (" + today.AddDays(-10).ToString("yyyy/MM/dd") + ") 前結餘", bank.SubjectGUID, 1000.0 }, new object[] { report[0].Title, report[0].ToSubjectGUID, report[0].Amount });
                Assert.Equal(new[] { postage.AssetFlowGUID, move.AssetFlowGUID }, report.Skip(1).Select(f => f.AssetFlowGUID));
                // With a balance day of yesterday, the first row holds 1000 - 200 = 800. The
                // untitled move, inside the end of tomorrow, comes next under the fund's name.
                report = AssetFlow.GetSubjectReportFlows(db, bank.SubjectGUID, today.AddDays(-60), today.AddDays(-1), today.AddDays(1));
                Assert.Equal(new object[] { "*" + today.AddDays(-1).ToString("yyyy/MM/dd") + " 前結餘", 800.0, "修繕基金" }, new object[] { report[0].Title, report[0].Amount, report[1].Title });
                // The title filter "郵" lists only the postage flow, with no balance row.
                Assert.Equal(new[] { "郵資" }, AssetFlow.GetSubjectReportFlows(db, bank.SubjectGUID, "郵", today.AddDays(-60), today.AddDays(-60)).Select(f => f.Title));
                // Filtered by "管理", the fee lies before the balance day, so only the balance row
                // appears.
                Assert.Equal(new[] { "*" + today.AddDays(-10).ToString("yyyy/MM/dd") + " 前結餘" }, AssetFlow.GetSubjectReportFlows(db, bank.SubjectGUID, "管理", today.AddDays(-60), today.AddDays(-10), today).Select(f => f.Title));

                // GetTimedFlows covers the window from six to four days back, so it holds the
                // postage but not the fee.
                Assert.Contains(AssetFlow.GetTimedFlows(db, today.AddDays(-6), today.AddDays(-4)), f => f.AssetFlowGUID == postage.AssetFlowGUID);
                Assert.DoesNotContain(AssetFlow.GetTimedFlows(db, today.AddDays(-6), today.AddDays(-4)), f => f.AssetFlowGUID == fee.AssetFlowGUID);
                // The move is found by its liability key, "9" followed by the transfer's GUID,
                // even before the transfer row exists.
                AssetFlow byLiability = AssetFlow.GetLiabilityFlows(db, new[] { "9" + transfer.LiabilityGUID }).Single();
                Assert.Equal(move.AssetFlowGUID, byLiability.AssetFlowGUID);
                // The transfer is stored first so that GetLiability can return it, typed as
                // ExchangeLiability.
                transfer.AddToDB(db);
                Assert.Equal(transfer.LiabilityGUID, Assert.IsType<ExchangeLiability>(byLiability.GetLiability(db)).LiabilityGUID);
            }
        }

        /// <summary>
        /// Each number is a prefix, the day as yyyyMMdd, a dash and a five-digit sequence that
        /// continues from that day's stored numbers.
        /// </summary>
        [Fact]
        public void VoucherNumbering()
        {
            // a database of its own: the numbers counted are all of that day's
            using (DbSession db = new DBExeMSSQL(Db.COMMUNITY.Replace("CommunityTests", "FinanceNumberTests")).ToSession())
            {
                DateTime day = new DateTime(2029, 3, 1);
                // receipts[1] is filled only after the first receipt number is stored.
                string[] receipts = { IncomeBill.QueryLastestReceiptNumber(Subject.CASH_GUID, db, day), null };
                Assert.Equal("收A20290301-00001", receipts[0]);
                // Storing a flow with the receipt number and a "存A" citation makes the next
                // receipt number 00002.
                new AssetFlow { ReceiptNumber = receipts[0], CitationNumber2 = AssetFlow.QueryLastestCitationNumber(db, "存A", day) }.AddToDB(db, 10);
                receipts[1] = IncomeBill.QueryLastestReceiptNumber(Subject.CASH_GUID, db, day);
                new AssetFlow { ReceiptNumber = receipts[1], CitationNumber2 = AssetFlow.QueryLastestCitationNumber(db, "存A", day) }.AddToDB(db, 20);
                // Citation 00003 follows the two stored "存A" citations, 00001 and 00002.
                Assert.Equal(new[] { "收A20290301-00002", "存A20290301-00003" }, new[] { receipts[1], AssetFlow.QueryLastestCitationNumber(db, "存A", day) });

                // Both receipts are pasted under one paste number, 00001, so the next paste number
                // is 00002.
                Dictionary<string, List<string>> pasted = AssetFlow.AcceptPastedNumbers(db, receipts);
                Assert.Equal("憑A20290301-00001", pasted.Single().Key);
                Assert.Equal(receipts, pasted.Single().Value);
                Assert.Equal("憑A20290301-00002", AssetFlow.QueryLastestPastedNumber(db, AssetFlow.PASTENUMBER_INCOME_CASH, day));
                // Pasting the same receipts again throws "包含已憑貼的收入項目".
                Assert.Equal("包含已憑貼的收入項目", Assert.Throws<Exception>(() => AssetFlow.AcceptPastedNumbers(db, receipts)).Message);

                // First numbers of other kinds. Paid numbers depend on the paying subject:
                // "LIABSUB-252" gives 支B, "LIABSUB-251" gives 支Z, and a new subject gives 支D. Then
                // come the token number, the cashed-cheque process number and the draft receipt
                // number.
                Assert.Equal(new[] { "支B20290301-00001", "支Z20290301-00001", "支D20290301-00001", "收K20290301-00001", "票兌20290301-00001", "收B20290301-00001" },
                    new[] { ExpenseBill.QueryLastestPaidNumber("LIABSUB-252", db, day), ExpenseBill.QueryLastestPaidNumber("LIABSUB-251", db, day),
                        ExpenseBill.QueryLastestPaidNumber(Db.New(), db, day), IncomeBill.QueryLastestTokenNumber(db, day),
                        Liability.QueryLastestCheckProcessNumber(db, AssetFlow.CHECK_PROCESS_CASHED, day), DraftBill.QueryLastestReceiptNumber("LIABSUB-252", db, day) });
            }
        }
        /// <summary>
        /// Closing two months in a row moves the close time to the end of the second month. Writes
        /// dated before the close are refused until the later close is reverted.
        /// </summary>
        [Fact]
        public void PeriodClosedAndReopened()
        {
            // a database of its own: a close refuses every earlier write
            using (DbSession db = new DBExeMSSQL(Db.COMMUNITY.Replace("CommunityTests", "FinanceCloseTests")).ToSession())
            {
                // A database with no close returns DbDateTime.EMPTY_TIME.
                Assert.Equal(DbDateTime.EMPTY_TIME, FinanceClosed.ClosedTime(db));
                FinanceClosed.Close(db, new DateTime(2030, 1, 1), new DateTime(2030, 2, 1), Db.New(), "2030年1月", "{}");
                FinanceClosed.Close(db, new DateTime(2030, 2, 1), new DateTime(2030, 3, 1), Db.New(), "2030年2月", "{}");
                Assert.Equal(new DateTime(2030, 3, 1), FinanceClosed.ClosedTime(db));

                // TestTime throws for a time before the close and passes at the close time itself.
                Exception refused = Assert.Throws<Exception>(() => FinanceClosed.TestTime(db, new DateTime(2030, 2, 28)));
                Assert.Equal("無法寫入關帳日 (2030/03/01) 前的財務資料", refused.Message);
                FinanceClosed.TestTime(db, new DateTime(2030, 3, 1));
                ExpenseLiability early = new ExpenseLiability(Db.New(), LiabilityCategory.EXPENSE_POSTAGE, "郵資", "", new ExpenseLiabilityItem { Category = "", Number = "", Title = "" },
                    "*郵局", -50, new DateTime(2030, 2, 20), new DateTime(2030, 2, 20), "");
                // AddToDB of a liability dated inside a closed month throws and leaves no row, and
                // a flow with that date throws too.
                Assert.Throws<Exception>(() => early.AddToDB(db));
                Assert.Throws<Exception>(() => new AssetFlow { CreateTime = new DateTime(2030, 2, 20) }.AddToDB(db, 50));
                Assert.Equal(0, db.QueryScaleData(Liability.TABLE_NAME, new[] { Liability.COL_0_GUID }, new object[] { early.LiabilityGUID }));

                // reopening February lets its writes in again, January stays closed
                FinanceClosed.RevertClose(db, new DateTime(2030, 2, 1));
                // Reverting the later close by its start sets the close time back to that start,
                // so the earlier liability can now be stored.
                Assert.Equal(new DateTime(2030, 2, 1), FinanceClosed.ClosedTime(db));
                early.AddToDB(db);
                // A flow dated in the first closed month still throws.
                Assert.Throws<Exception>(() => new AssetFlow { CreateTime = new DateTime(2030, 1, 31) }.AddToDB(db, 50));
            }
        }
        /// <summary>
        /// A draft bill is receipted in cash and refused a second time. It is then restored, with
        /// its dishes, its copy and the cash balance put back.
        /// </summary>
        [Fact]
        public void DraftBillReceiptedAndRestored()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DraftBill draft = Draft(db, 150, 80);
                // The cash balance before the receipt, compared again after the restore.
                long cash = Subject.QuerySubjectBalance(db, Subject.CASH_GUID);
                Assert.StartsWith("4B", draft.WriteOffCode);
                // TotalCharge adds the dishes: 150 + 80 = 230.
                Assert.Equal(230, draft.TotalCharge(db));
                Assert.True(draft.ReceiptBill(db, "", "社區", "A1", Subject.CASH_GUID, "王大明", Db.New(), IncomeBill.ForceReceiptType.Deny, 230, DateTime.Today, Cycle, "sign", out string message), message);

                // the draft and its receipted copy '1B' carry the receipt; the dishes became income of the bar
                DraftBill receipted = new DraftBill(db, draft.BillGuid);
                // The copy is found by its write-off code, which is "1B" in place of the draft's
                // "4B" with the rest the same.
                IncomeBill copy = new IncomeBill(db.QuerySingleDataRow(Bill.TABLE_NAME, new[] { Bill.COL_2_WRITEOFF }, new object[] { "1B" + draft.WriteOffCode.Substring(2) }));
                Assert.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_CASH, receipted.ReceiptNumber);
                Assert.Equal(new object[] { receipted.ReceiptNumber, 230, DateTime.Today }, new object[] { copy.ReceiptNumber, receipted.ReceiptAmount, receipted.ReceiptTime });
                Assert.All(receipted.Liabilities(db), l => Assert.Equal(LiabilityCategory.INCOME_BAR, l.Category));
                // The live flows under the receipt number add up to the 230 received.
                Assert.Equal(230, Flows(db, receipted.ReceiptNumber).Rows.Cast<DataRow>().Sum(r => Convert.ToInt32(r[AssetFlow.COL_4_AMOUNT])));
                // Receipting the already receipted draft fails with "帳單已銷帳".
                Assert.False(receipted.ReceiptBill(db, "", "社區", "A1", Subject.CASH_GUID, "王大明", Db.New(), IncomeBill.ForceReceiptType.Deny, 230, DateTime.Today, Cycle, "sign", out message));
                Assert.Equal("帳單已銷帳", message);

                // restored: the copy voided with its flows, the draft open again with its dishes
                Assert.True(DraftBill.RestoreFromReceipt(db, "社區", "", "A1", Subject.CASH_GUID, draft.BillGuid, out message), message);
                DraftBill restored = new DraftBill(db, draft.BillGuid);
                Assert.False(restored.IsReceipt);
                // The restored draft has the same dish GUIDs, back in OTHER_BAR with an empty
                // ReceiptGUID.
                Assert.Equal(draft.Liabilities(db).Select(l => l.LiabilityGUID).OrderBy(g => g), restored.Liabilities(db).Select(l => l.LiabilityGUID).OrderBy(g => g));
                Assert.All(restored.Liabilities(db), l => Assert.Equal(new object[] { LiabilityCategory.OTHER_BAR, "" }, new object[] { l.Category, l.ReceiptGUID }));
                // The copy row stays, but its write-off code turns "1Z", its flows are no longer
                // live, and the cash report and balance lose the receipt.
                Assert.StartsWith("1Z", new IncomeBill(db, copy.BillGuid).WriteOffCode);
                Assert.Equal(0, Flows(db, receipted.ReceiptNumber).Rows.Count);
                Assert.DoesNotContain(AssetFlow.GetSubjectReportFlows(db, Subject.CASH_GUID, DateTime.Today, DateTime.Today), f => f.ReceiptNumber == receipted.ReceiptNumber);
                Assert.Equal(cash, Subject.QuerySubjectBalance(db, Subject.CASH_GUID));
                // A second restore fails with "無法還原未銷帳的帳單。" because the draft is no longer
                // receipted.
                Assert.False(DraftBill.RestoreFromReceipt(db, "社區", "", "A1", Subject.CASH_GUID, draft.BillGuid, out message));
                Assert.Equal("無法還原未銷帳的帳單。", message);
            }
        }

        /// <summary>
        /// One draft is receipted with an extra liability added at payment; another is paid at the
        /// center and then restored.
        /// </summary>
        [Fact]
        public void DraftBillReceiptedWithExtrasOrByTheCenter()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DraftBill draft = Draft(db, 120);
                // A service fee of 12 for the draft's apartment and first owner, passed as an
                // extra to ReceiptBill2.
                IncomeLiability service = new IncomeLiability(Db.New(), LiabilityCategory.INCOME_BAR, "服務費", draft.ApartmentGuid(db), draft.OwnerGuids(db)[0],
                    new IncomeLiabilityItem { Guid = "", Title = "", ChargeMethod = "", TokenMethod = "", TokenDeadline = "", Spec = "" }, 12, 0, DateTime.Today, DateTime.Today.AddDays(1));
                service.AddToDB(db);
                // The 132 received is the 120 dish plus the 12 fee.
                Assert.True(draft.ReceiptBill2(db, "", "社區", draft.ApartmentGuid(db), "A1", Subject.CASH_GUID, draft.OwnerGuids(db)[0], "王大明", Db.New(),
                    IncomeBill.ForceReceiptType.Deny, 132, 0, DateTime.Today, Cycle, "sign", new List<IncomeLiability> { service }, out string message), message);
                DraftBill receipted = new DraftBill(db, draft.BillGuid);
                // Info field 1 is rewritten from "0/120" to "0/132".
                Assert.Equal(new object[] { 132, DateTime.Today, "0/132" }, new object[] { receipted.ReceiptAmount, receipted.ReceiptTime, DraftBill.decodeInfos(receipted.DiscountGuids)[1] });
                // The extra liability joins the draft's liabilities.
                Assert.Contains(service.LiabilityGUID, receipted.Liabilities(db).Select(l => l.LiabilityGUID));

                // paid at the center: the draft alone is marked, restoring drops the unreceipted copy
                DraftBill center = Draft(db, 90, 60);
                // The center payment of 150 covers the dishes, 90 + 60; the draft's receipt number
                // becomes DraftBill.ReceiptInit_Other rather than a cash number.
                Assert.True(center.ReceiptBill_byCenter(db, Db.New(), "0001", 150, "sign", out message), message);
                Assert.Equal(DraftBill.ReceiptInit_Other, new DraftBill(db, center.BillGuid).ReceiptNumber);
                string copyWriteOff = "1B" + center.WriteOffCode.Substring(2);
                // The center payment creates exactly one copy row with the "1B" write-off code.
                Assert.Equal(1, db.QueryScaleData(Bill.TABLE_NAME, new[] { Bill.COL_2_WRITEOFF }, new object[] { copyWriteOff }));
                Assert.True(DraftBill.RestoreFromReceipt(db, "社區", "", "A1", Subject.CASH_GUID, center.BillGuid, out message), message);
                // After the restore the copy row is gone, and the dishes are back on the open
                // draft.
                Assert.Equal(0, db.QueryScaleData(Bill.TABLE_NAME, new[] { Bill.COL_2_WRITEOFF }, new object[] { copyWriteOff }));
                DraftBill open = new DraftBill(db, center.BillGuid);
                Assert.False(open.IsReceipt);
                Assert.Equal(center.Liabilities(db).Select(l => l.LiabilityGUID).OrderBy(g => g), open.Liabilities(db).Select(l => l.LiabilityGUID).OrderBy(g => g));
            }
        }

        /// <summary>
        /// Edit locks on draft bills by waiter name and a time in seconds, the bulk unlock for one
        /// waiter, and the not-on-table field.
        /// </summary>
        [Fact]
        public void DraftBillLocks()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                DraftBill draft = Draft(db, 100, 50);
                // waiterA locks at time 1000, and waiterB's request at 1010 is refused. An action
                // other than the request and release constants is refused even for the holder.
                Assert.True(draft.processLock(db, DraftBill.REQUEST_LOCK, "waiterA", 1000));
                Assert.False(DraftBill.processLock(db, DraftBill.REQUEST_LOCK, draft.BillGuid, "waiterB", 1010));
                Assert.False(DraftBill.processLock(db, "TAKE", draft.BillGuid, "waiterA", 1010));
                DraftBill locked = new DraftBill(db, draft.BillGuid);
                // The lock holds up to 1000 + lockMaximum_timesec inclusive, and until then only
                // waiterA may edit. One second later waiterA loses permission and waiterB gains
                // it.
                Assert.True(locked.EditPermission(db, "waiterA", 1000 + DraftBill.lockMaximum_timesec));
                Assert.False(locked.EditPermission(db, "waiterA", 1001 + DraftBill.lockMaximum_timesec));
                Assert.False(locked.EditPermission(db, "waiterB", 1000 + DraftBill.lockMaximum_timesec));
                Assert.True(locked.EditPermission(db, "waiterB", 1001 + DraftBill.lockMaximum_timesec));

                // the locker's own bills are unlocked at once; one released becomes free for another
                DraftBill other = Draft(db, 70);
                // A second draft is locked by waiterC.
                Assert.True(DraftBill.processLock(db, DraftBill.REQUEST_LOCK, other.BillGuid, "waiterC", 1000));
                // QueryAndUnlockAll for waiterA returns bill rows that include waiterC's draft. It
                // clears waiterA's own lock in info field 7 and leaves waiterC's lock in place.
                List<DataRow> bills = DraftBill.QueryAndUnlockAll(db, "waiterA");
                Assert.Contains(bills, r => r[Bill.COL_0_GUID].ToString() == other.BillGuid);
                Assert.Equal("", DraftBill.decodeInfos(new DraftBill(db, draft.BillGuid).DiscountGuids)[7]);
                Assert.Equal("waiterC", DraftBill.decodeInfos(new DraftBill(db, other.BillGuid).DiscountGuids)[7]);
                // Once waiterC releases the lock, waiterB can take that draft.
                Assert.True(DraftBill.processLock(db, DraftBill.RELEASE_LOCK, other.BillGuid, "waiterC", 1020));
                Assert.True(new DraftBill(db, other.BillGuid).processLock(db, DraftBill.REQUEST_LOCK, "waiterB", 1030));

                // which dishes are not on the table
                DraftBill table = new DraftBill(db, draft.BillGuid);
                // With flags "1" and "0" for the two dishes, field 6 ends up holding the GUID of
                // the second dish.
                table.AdjustNotTables(db, new[] { "1", "0" });
                Assert.Equal(table.Liabilities(db)[1].LiabilityGUID, DraftBill.decodeInfos(new DraftBill(db, draft.BillGuid).DiscountGuids)[6]);
            }
        }
    }
}
