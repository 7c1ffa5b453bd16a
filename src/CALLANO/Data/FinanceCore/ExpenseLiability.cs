/*
 * Records one payable (an expense liability) as a row in the Liability table. An instance is built
 * in memory from arguments or loaded from a DataRow, then inserted through the paired
 * columnNames/values arrays. Its item is stored as three Base64 fields joined by '^'. PayBill
 * settles every liability of an ExpenseBill inside one transaction in three passes: it re-reads
 * each row to reject ones already paid, writes asset flows and any per-liability fee rows, then
 * stamps the bill GUID into each receipt column. A final difference row covers any gap between the
 * amount paid and the bill total. Depending on the category, the private write-off helpers also
 * change related Liability rows in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Sytetro.Database;
using CALLANO.Data.GoodsCore;
using Sytetro.GuidUtility;
using Sytetro.welneTiaCore.PeriodCycleUtility;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// Keeps PaidGUID, _paid, _liabilityItem and _liabilityItemArg in step. The database columns it
    /// uses are named differently from its properties: the apartment column holds CopartnerGUID,
    /// the receipt column holds PaidGUID and the discounts column holds ExtInfo.
    /// </summary>
    public class ExpenseLiability : ILiability
    {
        /// <summary>
        /// Lazily loaded bill for PaidGUID, filled by Paid(). It is not keyed by GUID, so any code
        /// that changes PaidGUID must also reset it to null, as PayBill does.
        /// </summary>
        private ExpenseBill _paid;
        private ExpenseLiabilityItem _liabilityItem = null;
        /// <summary>
        /// Encoded form of _liabilityItem; it must always equal
        /// EncodeLiabilityItemArg(_liabilityItem). The values array writes this string, and
        /// TryAddToDB matches duplicates on it.
        /// </summary>
        private string _liabilityItemArg = "";

        /// <summary>
        /// Builds a new unpaid liability in memory with a fresh GUID and the local time as
        /// CreateTime; nothing is stored until AddToDB or TryAddToDB. The item is encoded
        /// immediately, so item and its Category, Number and Title must be non-null, or
        /// Encoding.UTF8.GetBytes throws ArgumentNullException.
        /// </summary>
        public ExpenseLiability(string creatorGuid, LiabilityCategory category, string title, 
            string copartnerGuid, ExpenseLiabilityItem item, string owner, int charge, 
            DateTime begin, DateTime end, string extInfo)
        {
            this.LiabilityGUID = GuidString.New();
            this.CreateTime = DateTime.Now;
            this.Category = category;
            this.Title = title;
            this.DateBegin = begin;
            this.DateEnd = end;
            this.CreatorGuid = creatorGuid;
            // An empty PaidGUID is the "unpaid" state that IsPaid, Paid() and PayBill test for.
            this.PaidGUID = "";
            this.CopartnerGUID = copartnerGuid;
            this._paid = null;
            this._liabilityItem = item;
            this._liabilityItemArg = EncodeLiabilityItemArg(this._liabilityItem);
            this.Owner = owner;
            this.ExtInfo = extInfo;
            this.Charge = charge;
        }

        /// <summary>
        /// Loads one row by GUID. A missing row throws instead of returning a half-filled object.
        /// </summary>
        public ExpenseLiability(DbSession dbSession, string liabilityGuid)
        {
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                new string[] { Liability.COL_0_GUID }, new object[] { liabilityGuid });
            if (row == null)
            {
                throw new Exception("Unknown ExpenseLiability GUID: " + liabilityGuid);
            }
            setDataRow(row);
        }

        public ExpenseLiability(DataRow row)
        {
            setDataRow(row);
        }

        /// <summary>
        /// FinanceClosed.TestTime runs on DateBegin inside the transaction before the insert, so
        /// any exception it raises rolls back and propagates with nothing inserted.
        /// </summary>
        public void AddToDB(DbSession dbSession)
        {
            dbSession.TransactionBegin();
            try
            {
                FinanceClosed.TestTime(dbSession, this.DateBegin);
                dbSession.Insert(Liability.TABLE_NAME, columnNames, values);
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }

        /// <summary>
        /// Fills every property from a full row. The cash-token and is-live columns are not read.
        /// Item is null when the stored string is empty or has fewer than two '^' parts.
        /// </summary>
        private void setDataRow(DataRow row)
        {
            this.LiabilityGUID = row[Liability.COL_0_GUID].ToString();
            this.Category = (LiabilityCategory)Convert.ToInt32(row[Liability.COL_1_CATEGORY]);
            this.Title = row[Liability.COL_2_TITLE].ToString();
            this.DateBegin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
            this.DateEnd = Convert.ToDateTime(row[Liability.COL_4_DATEEND]);
            this.CreatorGuid = row[Liability.COL_5_CREATOR].ToString();
            this.CopartnerGUID = row[Liability.COL_6_APARTMENT].ToString();
            this.Owner = row[Liability.COL_7_OWNERS].ToString();
            this.PaidGUID = row[Liability.COL_8_RECEIPT].ToString();
            this._liabilityItemArg = row[Liability.COL_9_ITEMS].ToString();
            this._liabilityItem = DecodeLiabilityItemArg(this._liabilityItemArg);
            this.Charge = Convert.ToInt32(row[Liability.COL_A_CHARGE]);
            this.ExtInfo = row[Liability.COL_C_DISCOUNTS].ToString();
            this.CreateTime = Convert.ToDateTime(row[Liability.COL_D_CREATETIME]);
        }


        /// <summary>
        /// Fifteen column names that pair position by position with values; reordering one array
        /// without the other writes data into the wrong columns.
        /// </summary>
        private string[] columnNames
        {
            get
            {
                return new string[] {Liability.COL_0_GUID,Liability.COL_1_CATEGORY,Liability.COL_2_TITLE,
                    Liability.COL_3_DATEBEGIN,Liability.COL_4_DATEEND,Liability.COL_5_CREATOR,
                    Liability.COL_6_APARTMENT,Liability.COL_7_OWNERS,Liability.COL_8_RECEIPT,Liability.COL_9_ITEMS,
                    Liability.COL_A_CHARGE,Liability.COL_B_CASHTOKEN,Liability.COL_C_DISCOUNTS,Liability.COL_D_CREATETIME,Liability.COL_E_ISLIVE};
            }
        }

        private object[] values
        {
            get
            {
                // Every insert writes 0 to the cash-token column and true to the is-live column,
                // whatever the row held before.
                return new object[] { this.LiabilityGUID, (int)this.Category, this.Title, 
                    this.DateBegin, this.DateEnd, this.CreatorGuid,
                    this.CopartnerGUID, this.Owner, this.PaidGUID, this._liabilityItemArg,
                    this.Charge, 0, this.ExtInfo, this.CreateTime,true };
            }
        }
        #region ILiability成員

        public string LiabilityGUID { get; private set; }

        public LiabilityCategory Category { get; private set; }

        /// <summary>
        /// Derived from Category on every read. PayBill uses it as the default source subject of
        /// the asset flow.
        /// </summary>
        public string SubjectGuid { get { return Liability.CategorySubjectGUID(this.Category); } }

        public string Title { get; private set; }
        /// <summary>
        /// Removes one leading '*' for display: "*Rent" becomes "Rent", and "**Rent" becomes
        /// "*Rent".
        /// </summary>
        public string ShowTitle
        {
            get
            {
                if (Title.StartsWith("*"))
                {
                    return  Title.Substring(1);
                }
                else
                {
                    return Title;
                }
            }
        }
        /// <summary>
        /// Appends the item title in parentheses when it has one, e.g. "Rent (Room 3)". It reads
        /// Item.Title, so it needs a decoded item.
        /// </summary>
        public string ShowTitleWithNote 
        {
            get
            {
                if (String.IsNullOrEmpty(this.Item.Title))
                {
                    return ShowTitle;
                }
                else
                {
                    return ShowTitle + " (" + this.Item.Title + ")";
                }
            }
        }

        public DateTime DateBegin { get; private set; }

        public DateTime DateEnd { get; private set; }

        public DateTime CreateTime { get; private set; }

        public string CreatorGuid { get; private set; }

        /// <summary>
        /// CopartnerGUID and Owner are publicly settable. Changes reach the database only through a
        /// later insert, because no update method here writes them.
        /// </summary>
        public string CopartnerGUID { get; set; }

        public string Owner { get; set; }

        public int Charge { get; private set; }

        public string PaidGUID { get; private set; }

        /// <summary>
        /// Returns null for an unpaid liability. Otherwise it loads the ExpenseBill once and reuses
        /// the cached instance on later calls.
        /// </summary>
        public ExpenseBill Paid(DbSession dbSession)
        {
            if (String.IsNullOrEmpty(this.PaidGUID))
            {
                return null;
            }
            else
            {
                if (this._paid == null)
                {
                    this._paid = new ExpenseBill(dbSession, this.PaidGUID);
                }
                return this._paid;
            }
        }

        public bool IsPaid
        {
            get { return !String.IsNullOrEmpty(this.PaidGUID); }
        }

        public ExpenseLiabilityItem Item { get { return this._liabilityItem; } }

        public string ExtInfo { get; private set; }

        #endregion




        /// <summary>
        /// Inserts only when no existing row has the same category, DateBegin and encoded item with
        /// a non-zero charge. Example: an existing row with charge 0 does not block the insert, but
        /// one with charge 500 does. On a match the empty transaction is committed and false is
        /// returned. Unlike AddToDB, this path does not call FinanceClosed.TestTime.
        /// </summary>
        public bool TryAddToDB(DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();
                int rows = dbSession.QueryScaleData(Liability.TABLE_NAME,
                    new string[] { Liability.COL_1_CATEGORY, Liability.COL_3_DATEBEGIN,Liability.COL_9_ITEMS
                        , Liability.COL_A_CHARGE },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ
                        , DbSession.WhereOp.NE },
                    new object[] { (int)this.Category, this.DateBegin, this._liabilityItemArg, 0});
                if (rows > 0)
                {
                    dbSession.TransactionCommit();
                    return false;
                }

                dbSession.Insert(Liability.TABLE_NAME, columnNames, values);
                
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception x)
            {
                dbSession.TransactionRollback();
                throw x;
            }
          
        }

        /// <summary>
        /// Writes M_id into the discounts column, which backs ExtInfo. The in-memory value changes
        /// only after a successful commit, so a failed update leaves the object as it was.
        /// </summary>
        public void setExtInfo(DbSession dbSession, string M_id)
        {
            try
            {
                dbSession.TransactionBegin();
                dbSession.Update(Liability.TABLE_NAME, 
                    new string[] { Liability.COL_C_DISCOUNTS }, new object[] { M_id }, 
                    new string[] { Liability.COL_0_GUID }, new object[] { this.LiabilityGUID });
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
            this.ExtInfo = M_id;
        }

        /// <summary>
        /// Stores the new item encoding, then refreshes both the item and its encoded string
        /// together. This keeps _liabilityItemArg equal to the encoding of _liabilityItem.
        /// </summary>
        public void setLiabilityItem(DbSession dbSession, ExpenseLiabilityItem item)
        {
            try
            {
                dbSession.TransactionBegin();
                dbSession.Update(Liability.TABLE_NAME,
                    new string[] { Liability.COL_9_ITEMS }, new object[] { EncodeLiabilityItemArg(item) },
                    new string[] { Liability.COL_0_GUID }, new object[] { this.LiabilityGUID });
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
            this._liabilityItem = item;
            this._liabilityItemArg = EncodeLiabilityItemArg(item);
        }

        /// <summary>
        /// Each field is Base64 of its UTF-8 bytes. The Base64 alphabet has no '^', so the
        /// separator can never occur inside a part. Example: Category "A", Number "1", Title ""
        /// gives "QQ==^MQ==^".
        /// </summary>
        public static string EncodeLiabilityItemArg(ExpenseLiabilityItem item)
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Category)) + "^"
                + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Number)) + "^"
                + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Title));
        }

        /// <summary>
        /// Reverses EncodeLiabilityItemArg. Malformed Base64 throws FormatException.
        /// </summary>
        public static ExpenseLiabilityItem DecodeLiabilityItemArg(string arg)
        {
            if (String.IsNullOrEmpty(arg))
            {
                return null;
            }
            string[] args = arg.Split('^');
            // At least Category and Number are required. Example: "QQ==" alone returns null, while
            // "QQ==^MQ==" returns Category "A", Number "1" and Title "".
            if (args.Length < 2)
            {
                return null;
            }
            ExpenseLiabilityItem item = new ExpenseLiabilityItem();
            item.Category = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
            item.Number = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
            if (args.Length > 2)
            {
                item.Title = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
            }
            else
            {
                item.Title = "";
            }
            return item;
        }

        /// <summary>
        /// Settles every liability of the bill and returns the receipt number, or null with a
        /// message. Validation failures, a liability already paid, and any exception inside the
        /// transaction all return null instead of throwing. realPay is the amount actually paid,
        /// and operCharges maps liability GUIDs to handling fees.
        /// </summary>
        public static string PayBill(DbSession dbSession, string paiderGuid,
            string fromSubjectGuid, ExpenseBill paid, int realPay, Dictionary<string, int> operCharges, DateTime paidTime, out string message)
        {
            string ownerName = Liability.OwnerShowName(dbSession, paiderGuid);
            DateTime today = DateTime.Today;
            DateTime thisMonth = new DateTime(today.Year, today.Month, 1);
            // Anything from tomorrow's midnight onward is rejected; any time later today is still
            // accepted.
            if (paidTime >= today.AddDays(1))
            {
                message = "支出日期不得大於今天 (" + today.ToString("yyyy/MM/dd") + ")";
                return null;
            }
            // The lower bound is the first day of the month 18 months before the current month.
            // For example, a payment made on any day of month M may be dated no earlier than day 1
            // of month M−18.
            if (paidTime < thisMonth.AddMonths(-18))
            {
                message = "支出日期不得小於 (" + thisMonth.AddMonths(-18).ToString("yyyy/MM/dd") + ")";
                return null;
            }

            try
            {
                // Every following step shares this transaction, so a failure in any pass, helper
                // or AssetFlow.AddToDB undoes all of them.
                dbSession.TransactionBegin();

                // One number is taken up front and reused on every flow and fee row, so all
                // records of this payment share it.
                string paidNumber = ExpenseBill.QueryLastestPaidNumber(fromSubjectGuid,dbSession, paidTime);

                //檢查是否已作廢     
                foreach (ExpenseLiability item in paid.Liabilities(dbSession))
                {
                    // Re-reads the receipt column instead of trusting the in-memory PaidGUID. This
                    // way, a liability paid by another session after the bill was loaded is still
                    // caught, and the rollback happens before anything is written.
                    DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                        new string[] { Liability.COL_8_RECEIPT },
                        new string[] { Liability.COL_0_GUID }, new object[] { item.LiabilityGUID });

                    if (row == null)
                    {
                        // Thrown inside the try block, so it ends up as a rollback with this text
                        // as the message.
                        throw new InvalidOperationException("Liability miss GUID");
                    }
                    item.PaidGUID = row[Liability.COL_8_RECEIPT].ToString();
                    item._paid = null;
                    if (!String.IsNullOrEmpty(item.PaidGUID))
                    {
                        dbSession.TransactionRollback();

                        message = item.ShowTitleWithNote + "重複銷帳";
                        return null;
                    }
                }

                // Collects the non-zero fees so that SetOperatorFees can record them on the bill
                // after the loop.
                List<OperatorCharge> operFees=new List<OperatorCharge>();
                //將未銷帳的應付款刻上收據號碼,並更新銷帳狀態
                foreach (ExpenseLiability item in paid.Liabilities(dbSession))
                {
                    // Defaults to the category's subject; the refund branch below replaces it with
                    // a fixed subject chosen by the item category.
                    string subjectGuid = item.SubjectGuid;
                    // Three categories trigger extra write-offs of related rows; every other
                    // category only gets the flow and the optional fee.
                    if (item.Category == LiabilityCategory.OTHER_TEMPORARY)
                    {
                        //如果是退票欠款，要結清待兌現
                        writeoffCheckBack(dbSession, item);
                    }
                    else if (item.Category == LiabilityCategory.OTHER_NONE)
                    {
                        //如果是退客戶逾收票據，要更改被逾收的客戶應繳應收。
                        writeoffCheckUncash(dbSession, item, paiderGuid);
                    }
                    else if (item.Category == LiabilityCategory.EXPENSE_BACK)
                    {
                        //如果是退租客,自動找出原本的項目進行沖銷
                        if (item.Item.Category == 99.ToString())
                        {
                            // For refunds, the item's Category string selects both the write-off
                            // helper and a fixed source subject.
                            subjectGuid = "LIABSUB-099";
                            writeoffOverBack(dbSession, item, paid.BillGuid);
                        }
                        else if (item.Item.Category == 254.ToString())
                        {
                            subjectGuid = "LIABSUB-254";
                            writeoffTempBack(dbSession, item, paid.BillGuid);
                        }
                        else if (item.Item.Category == 220.ToString())
                        {
                            subjectGuid = "LIABSUB-220";
                            writeoffPrepaidBack(dbSession, item, paid.BillGuid);
                        }
                        else
                        {
                            // An unrecognised code throws, which rolls back the whole payment,
                            // including liabilities already processed in this loop.
                            throw new Exception("無效的退款科目：" + item.Item.Category);
                        }
                    }

                    string showOwnerName = Liability.OwnerShowName(dbSession, item.Owner);
                    // One flow per liability moves item.Charge from the liability's subject to the
                    // paying subject, dated paidTime.
                    AssetFlow flow = new AssetFlow();
                    flow.CreatorGUID = paiderGuid;

                    flow.SetLiability(item);
                    flow.FromSubjectGUID = subjectGuid;
                    flow.ToSubjectGUID = fromSubjectGuid;
                    flow.CreateTime = paidTime;
                    flow.UpdateTime = paidTime;
                    flow.Owner = showOwnerName;
                    flow.Title = item.ShowTitle;
                    flow.Title2 = item.Item.Title;
                    flow.ReceiptNumber = paidNumber;
                    // When the payer is not petty cash, PasteNumber is cleared and the receipt
                    // number is also stored as CitationNumber2. For petty cash, both fields keep
                    // the AssetFlow defaults.
                    if (fromSubjectGuid != Subject.PETTYCASH_GUID)
                    {
                        flow.PasteNumber = "";
                        flow.CitationNumber2 = paidNumber;
                    }
                    flow.AddToDB(dbSession,item.Charge);

                    // A GUID missing from operCharges, or mapped to zero, adds no fee.
                    if (operCharges.ContainsKey(item.LiabilityGUID))
                    {
                        int operC = operCharges[item.LiabilityGUID];
                        if (operC != 0)
                        {
                            operFees.Add(new OperatorCharge(item.LiabilityGUID, operC));
                            ExpenseLiabilityItem tempItem = new ExpenseLiabilityItem();
                            tempItem.Category = "付款手續費";
                            tempItem.Title = item.ShowTitle;
                            tempItem.Number = "";
                            // The fee is stored with the negated amount and the flow uses
                            // -fee.Charge. Example: operC 15 gives a fee row with Charge -15 and a
                            // flow of 15 from petty cash to the fixed fee subject.
                            ExpenseLiability fee = new ExpenseLiability(paiderGuid,
                                LiabilityCategory.EXPENSE_HANDLING, "付款手續費", "",
                                tempItem, paiderGuid, -operC, paidTime, paidTime, "");
                            // Set before the insert because values reads PaidGUID, so the fee row
                            // is stored already paid by this bill.
                            fee.PaidGUID = paid.BillGuid;
                            dbSession.Insert(Liability.TABLE_NAME, fee.columnNames, fee.values);
                            AssetFlow flowF = new AssetFlow();
                            flowF.CreatorGUID = paiderGuid;
                            flowF.SetLiability(fee);
                            flowF.FromSubjectGUID = Subject.PETTYCASH_GUID;
                            flowF.ToSubjectGUID = "LIABSUB-190";
                            flowF.CreateTime = paidTime;
                            flowF.UpdateTime = paidTime;
                            flowF.Owner = showOwnerName;
                            flowF.Title = fee.ShowTitle;
                            flowF.Title2 = fee.Item.Title;
                            flowF.ReceiptNumber = paidNumber;
                            flowF.AddToDB(dbSession, -fee.Charge);
                        }
                    }
                }

                // Runs only after every liability has been processed, so the full fee list is
                // written in one call.
                paid.SetOperatorFees(dbSession, operFees);

                //再將銷帳狀態刻上
                foreach (ExpenseLiability item in paid.Liabilities(dbSession))
                {
                    // Third pass: the receipt is stamped only after all flows succeeded. For an
                    // early payment (paidTime before DateBegin), both dates are moved to paidTime.
                    // Otherwise only DateEnd becomes paidTime, and DateBegin is kept.
                    if (paidTime < item.DateBegin)
                    {
                        //提前付款情況，則將起始時間往前移
                        dbSession.Update(Liability.TABLE_NAME,
                            new string[] { Liability.COL_8_RECEIPT,Liability.COL_3_DATEBEGIN,Liability.COL_4_DATEEND },
                            new object[] { paid.BillGuid , paidTime, paidTime },
                            new string[] { Liability.COL_0_GUID }, new object[] { item.LiabilityGUID });
                    }
                    else
                    {
                        dbSession.Update(Liability.TABLE_NAME,
                            new string[] { Liability.COL_8_RECEIPT, Liability.COL_4_DATEEND },
                            new object[] { paid.BillGuid, paidTime }, new string[] { Liability.COL_0_GUID }, new object[] { item.LiabilityGUID });
                    }
                    // Keeps the returned objects consistent with the rows just updated and clears
                    // the cached bill so Paid() reloads it.
                    item.PaidGUID = paid.BillGuid;
                    item._paid = null;
                }

                // Positive means overpaid, negative means underpaid. Example: realPay 1000 against
                // a total of 985 gives 15, stored as a difference liability with Charge 15 and a
                // flow of 15.
                int difference = realPay - paid.TotalCharge(dbSession);
                //補足差額
                if (difference != 0)
                {
                    ExpenseLiabilityItem tempItem = new ExpenseLiabilityItem();
                    tempItem.Category = "付款差額";
                    tempItem.Title = ownerName;
                    tempItem.Number = paidNumber;
                    // The difference row stays unpaid (empty PaidGUID), runs from the payment day
                    // to DbDateTime.INFINITE_TIME, and uses the owner's display name as Owner.
                    ExpenseLiability diff = new ExpenseLiability(paiderGuid,
                        LiabilityCategory.EXPENSE_HANDLING, "付款差額", "",
                        tempItem, ownerName, difference, paidTime.Date, DbDateTime.INFINITE_TIME, "");
                    dbSession.Insert(Liability.TABLE_NAME, diff.columnNames, diff.values); 
                    AssetFlow flow = new AssetFlow();
                    flow.CreatorGUID = paiderGuid;
                    flow.SetLiability(diff);
                    flow.FromSubjectGUID = "LIABSUB-099"; //營業收入其他
                    flow.ToSubjectGUID = fromSubjectGuid;
                    flow.CreateTime = paidTime;
                    flow.UpdateTime = paidTime;
                    flow.Owner = ownerName;
                    flow.Title = "付款差額";
                    flow.Title2 = ownerName;
                    flow.ReceiptNumber = paidNumber;
                    if (fromSubjectGuid != Subject.PETTYCASH_GUID)
                    {
                        flow.PasteNumber = "";
                        flow.CitationNumber2 = paidNumber;
                    }
                    flow.AddToDB(dbSession, difference);
                }
                // Commit happens only after all three passes and the difference row succeed.
                dbSession.TransactionCommit();
                message = null;
                return paidNumber;
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                // Failures are reported through message and a null return instead of being
                // rethrown.
                message = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Sums Charge over the list. A null or empty list gives 0.
        /// </summary>
        public static int ComputeTotalCharge(List<ExpenseLiability> liabilities)
        {
            int charge = 0;
            if (liabilities != null)
            {
                foreach (ExpenseLiability liab in liabilities)
                {
                    charge = charge + liab.Charge;
                }
            }
            return charge;
        }

        /// <summary>
        /// Comparison for sorting: earlier DateBegin first, then lower category enum value, then
        /// ShowTitle by String.Compare. Two liabilities that tie on all three return 0.
        /// </summary>
        public static int Compare(ExpenseLiability x, ExpenseLiability y)
        {
            if (x.DateBegin > y.DateBegin)
            {
                return 1;
            }
            else if (y.DateBegin > x.DateBegin)
            {
                return -1;
            }
            else
            {
                if (x.Category > y.Category)
                {
                    return 1;
                }
                else if (y.Category > x.Category)
                {
                    return -1;
                }
                else
                {

                    return String.Compare(x.ShowTitle, y.ShowTitle);
                }
            }
        }

        //=====
        //私有化
        private static void writeoffCheckBack(DbSession dbSession, ExpenseLiability liability)
        {
            // Finds the row whose discounts column ends with "^" followed by this liability's
            // GUID; the pattern has no trailing wildcard. If a row is found, a new check-process
            // number is written into its receipt column, which marks it settled. If none is found,
            // nothing changes.
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                 new string[] { Liability.COL_0_GUID ,Liability.COL_9_ITEMS},
                 new string[] { Liability.COL_C_DISCOUNTS },
                 new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                 new object[] { "%^" + liability.LiabilityGUID }, null);
            if (row != null)
            {
                string guid = row[Liability.COL_0_GUID].ToString();
                string number = Liability.QueryLastestProcessNumber(dbSession,
                    AssetFlow.CHECK_PROCESS_BACK, dbSession.ServerTime);//支票沖銷
                dbSession.Update(Liability.TABLE_NAME,
                    new string[] { Liability.COL_8_RECEIPT }, new object[] { number },
                new string[] { Liability.COL_0_GUID }, new object[] { guid });
            }
        }

        /// <summary>
        /// Uses the same "ends with ^GUID" lookup as writeoffCheckBack, and expects it to find a
        /// row, since the row is read without a null check. The row's item gives a bill GUID.
        /// Without that bill, an income liability is created from the row's copartner, owner,
        /// charge and dates. With the bill, its token flow is disposed and each listed liability is
        /// copied as a new unpaid row. The matched row then gets a new process number in its
        /// receipt column.
        /// </summary>
        private static void writeoffCheckUncash(DbSession dbSession, ExpenseLiability liability, string paiderGuid)
        {

            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                 new string[] { Liability.COL_0_GUID, Liability.COL_6_APARTMENT,Liability.COL_7_OWNERS,Liability.COL_A_CHARGE, Liability.COL_9_ITEMS,
                     Liability.COL_3_DATEBEGIN ,Liability.COL_4_DATEEND },
                 new string[] { Liability.COL_C_DISCOUNTS },
                 new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                 new object[] { "%^" + liability.LiabilityGUID });

            // The check item's Guid is the bill key used in the next query.
            CheckLiabilityItem tokenItem = CheckLiability.DecodeLiabilityItemArg(row[Liability.COL_9_ITEMS].ToString());
            DateTime now = dbSession.ServerTime;
            DataRow rowBill = dbSession.QuerySingleDataRow(Bill.TABLE_NAME,
                new string[] { Bill.COL_5_LIABILITIES,Bill.COL_8_RECEIPTNUMBER },
                new string[] { Bill.COL_0_GUID }, new object[] { tokenItem.Guid });
            DateTime begin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
            DateTime end=Convert.ToDateTime(row[Liability.COL_4_DATEEND]);
            if (rowBill == null)
            {
                //找不到對應的票號，手動產生對應租客的逾收金
                string liabGuid = row[Liability.COL_0_GUID].ToString();
                string copartnerGuid = row[Liability.COL_6_APARTMENT].ToString();
                string ownerGuid = row[Liability.COL_7_OWNERS].ToString();
                int charge = Convert.ToInt32(row[Liability.COL_A_CHARGE]);

                IncomeLiabilityItem item = new IncomeLiabilityItem();
                item.Guid = liabGuid;
                item.Title = liability.ShowTitle;
                item.ChargeMethod = "";
                item.TokenMethod = "";
                item.TokenDeadline = "";
                item.Spec = "退票欠款";
                IncomeLiability income = new IncomeLiability(paiderGuid, LiabilityCategory.INCOME_OVERCHARGE, "退票欠款", copartnerGuid, ownerGuid, item, charge, 0, begin,end, false);
                income.AddToDB(dbSession);
            }
            else
            {
                //否則則將原本應有之帳單再產生一次
                TokenFlow.DisposeTokenFlow(dbSession, rowBill[Bill.COL_8_RECEIPTNUMBER].ToString(), null);
                //找到原本商品的組成，回復成信封
                string liabilitynames = rowBill[Bill.COL_5_LIABILITIES].ToString();
                // RemoveEmptyEntries drops blanks, so "a;b;" yields two GUIDs; a listed GUID with
                // no row is skipped below.
                string[] names = liabilitynames.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string name in names)
                {
                    // Each copy gets a fresh GUID, the title plus a suffix, an empty receipt so it
                    // is unpaid again, the matched row's dates and the server time. The other
                    // columns come from the original liability.
                    DataRow temprow = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID }, new object[] { name });
                    if (temprow != null)
                    {
                        dbSession.Insert(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID,Liability.COL_1_CATEGORY,Liability.COL_2_TITLE
                            ,Liability.COL_3_DATEBEGIN,Liability.COL_4_DATEEND,Liability.COL_5_CREATOR
                            ,Liability.COL_6_APARTMENT,Liability.COL_7_OWNERS,Liability.COL_8_RECEIPT,Liability.COL_9_ITEMS
                            ,Liability.COL_A_CHARGE,Liability.COL_B_CASHTOKEN,Liability.COL_C_DISCOUNTS,Liability.COL_D_CREATETIME
                            ,Liability.COL_E_ISLIVE }
                        ,new object[] { GuidString.New(),temprow[Liability.COL_1_CATEGORY],temprow[Liability.COL_2_TITLE].ToString()+"退票欠款"
                            ,begin,end,temprow[Liability.COL_5_CREATOR]
                            ,temprow[Liability.COL_6_APARTMENT],temprow[Liability.COL_7_OWNERS],""
                            ,temprow[Liability.COL_9_ITEMS],temprow[Liability.COL_A_CHARGE],temprow[Liability.COL_B_CASHTOKEN]
                            ,temprow[Liability.COL_C_DISCOUNTS],now,true });
                    }

                }
            }
            //待兌現轉為沖銷
            string number = Liability.QueryLastestProcessNumber(dbSession,
                    AssetFlow.CHECK_PROCESS_UNCASHED, now);//支票沖銷
            dbSession.Update(Liability.TABLE_NAME,
                new string[] { Liability.COL_8_RECEIPT }, new object[] { number },
            new string[] { Liability.COL_0_GUID }, new object[] { row[Liability.COL_0_GUID] });
        }
        /// <summary>
        /// Only a guard; it writes nothing. It throws when any other refund row with the same
        /// ExtInfo already has a non-empty receipt, which blocks a second refund against the same
        /// source.
        /// </summary>
        private static void writeoffTempBack(DbSession dbSession, ExpenseLiability liability, string  paidGuid)
        {
            int count = dbSession.QueryScaleData(Liability.TABLE_NAME ,
                 new string[] {
                         Liability.COL_1_CATEGORY
                         , Liability.COL_C_DISCOUNTS, Liability.COL_8_RECEIPT
                         ,Liability.COL_0_GUID}, 
                 new DbSession.WhereOp[] {
                         DbSession.WhereOp.EQ
                         , DbSession.WhereOp.EQ, DbSession.WhereOp.NE
                         ,DbSession.WhereOp.NE }, 
                 new object[] { 
                         LiabilityCategory.EXPENSE_BACK,
                         liability.ExtInfo,"", 
                         liability.LiabilityGUID});
            if (count != 0)
            {
                throw new Exception("重複退款錯誤");
            }
            
        }

        /// <summary>
        /// Matches rows whose encoded item starts with Base64(this GUID) followed by "^", i.e. rows
        /// whose item Category field is this liability's GUID. Zero matches changes nothing.
        /// </summary>
        private static void writeoffPrepaidBack(DbSession dbSession, ExpenseLiability liability, string  paidGuid)
        {
            //收取租客預收款項是以分割繳清繳滿設計，會有一個以上的帳單進行退款
            string liabguid=System.Convert.ToBase64String(Encoding.UTF8.GetBytes(liability.LiabilityGUID))+"^";
            DataTable items = dbSession.QueryDataTable(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID, Liability.COL_2_TITLE },
                new string[] { Liability.COL_9_ITEMS }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                new object[] {liabguid+"%"
                });
            foreach (DataRow row in items.Rows)
            {
                string title = row[Liability.COL_2_TITLE].ToString();
                // A title already ending in "已退款" throws, which rolls back the whole payment.
                if (title.EndsWith("已退款"))
                {
                    throw new Exception("重複退款");
                }
                string guid = row[Liability.COL_0_GUID].ToString();
                // Replaces "待退款" with "已退款" in the title and writes "*" plus the bill GUID into
                // the receipt column. The leading '*' keeps this value distinct from a plain bill
                // GUID.
                dbSession.Update(Liability.TABLE_NAME, 
                    new string[] { Liability.COL_2_TITLE, Liability.COL_8_RECEIPT }, 
                    new object[] { title.Replace("待退款", "已退款"), "*" + paidGuid },
                    new string[] { Liability.COL_0_GUID }, new object[] { guid });
            }
        }

        /// <summary>
        /// ExtInfo holds the GUID of the row being refunded. The count looks for that row with an
        /// empty receipt. If it is found, its receipt is set to "*" plus the bill GUID; a count of
        /// zero throws instead.
        /// </summary>
        private static void writeoffOverBack(DbSession dbSession, ExpenseLiability liability, string paidGuid)
        {
            int count = dbSession.QueryScaleData(Liability.TABLE_NAME,
                new string[] { Liability.COL_0_GUID,
                    Liability.COL_8_RECEIPT},
                new object[] {liability.ExtInfo, ""
                    });
            if (count == 0)
            {
                throw new Exception("重複退款錯誤");
            }

            dbSession.Update(Liability.TABLE_NAME,
                        new string[] { Liability.COL_8_RECEIPT }, new object[] { "*" + paidGuid },
                        new string[] { Liability.COL_0_GUID }, new object[] { liability.ExtInfo });
        }
    }

    /// <summary>
    /// Plain holder for the three encoded fields. All three must be non-null before
    /// EncodeLiabilityItemArg is called.
    /// </summary>
    public class ExpenseLiabilityItem
    {
        public string Category { get; set; }
        public string Title { get; set; }
        public string Number { get; set; }
    }
}
