/*
 * Keeps a bill as one row of the Bill table: a draft is either built from income liabilities and
 * deduplicated by a hash, or loaded from an existing row, and columnNames with values write it
 * back in matching order. Liability lists and charge totals are derived lazily from the stored
 * ';'-joined GUID list, where a leading '*' marks a receipted liability. The discount column holds
 * a nine-field ';'-separated record whose fields 7 and 8 carry a lock owner and time. Receipt
 * methods clone the draft into a copy with a "1B" write-off inside a transaction, and
 * RestoreFromReceipt follows that link back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sytetro.Database;
using System.Data;
using Sytetro.welneTiaCore.PeriodCycleUtility;
using CALLANO.Data.FinanceCore;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore {

    /// <summary>
    /// 在未確認電子發票前處理繳費金額用
    /// </summary>
    public partial class DraftBill {
        /// <summary>
        /// Loads this bill's liabilities through initializeLiabilities and collects their GUIDs,
        /// then checks them against the Liability table. An empty liability list counts as invalid
        /// rather than trivially valid.
        /// </summary>
        public bool isDraftBillValid(string billGuid, DbSession dbSession) {
            IEnumerable<string> guidsQuery = from l in this.Liabilities(dbSession) select l.LiabilityGUID;
            int count = guidsQuery.Count();
            if (count > 0) {
                // The count returned for the GUID array is compared with the number of loaded
                // liabilities. The bill is reported valid only when the two numbers match exactly.
                int validCount = dbSession.QueryScaleData(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID }
                                    , new Object[] { guidsQuery.ToArray() });
                return count == validCount;
            }
            else {
                return false;
            }
        }
        /// <summary>
        /// Reads the bill's liability column directly instead of building a DraftBill. The bill
        /// GUID must exist, because the returned row is indexed without a null check.
        /// </summary>
        public static bool isDraftBillValid(Sytetro.Database.DbSession dbSession, string billGuid) {
            DataRow dr = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_5_LIABILITIES }
                              , new string[] { Bill.COL_0_GUID }
                              , new Object[] { billGuid });
            // Stored GUIDs may carry a leading '*' for receipted items, so the '*' is trimmed
            // before lookup. For example, "A;*B" becomes the two GUIDs A and B.
            string[] guids = dr[Bill.COL_5_LIABILITIES].ToString().Split(';').Select(g => g.TrimStart('*')).ToArray();
            //
            int count = dbSession.QueryScaleData(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID }
                            , new Object[] { guids });
            return guids.Length == count;
        }

        #region 收款備註
        /// <summary>
        /// Builds up to two remark lines for a receipt from the liabilities being paid. A
        /// stored-value balance line is added when any liability is OTHER_PREPAY, and a points
        /// balance line is added when any liability has a nonzero CashToken.
        /// </summary>
        private static List<string> BuildComment(DbSession dbSession, List<IncomeLiability> iiabilities, String apartmentGuid) {
            List<string> comments = new List<string>();
            // Both flags are set by a single pass over the list and stay true once any liability
            // matches. Duplicate matches change nothing.
            bool using1001 = false, using2381 = false;
            foreach (IncomeLiability il in iiabilities) {
                if (il.Category == LiabilityCategory.OTHER_PREPAY) {
                    using1001 = true;
                }
                if (il.CashToken != 0) {
                    using2381 = true;
                }
            }
            //
            if (using1001 && !String.IsNullOrEmpty(apartmentGuid)) {
                // The balance texts come from PrepaidUtility at the server time. An empty result
                // produces the "used up" message instead of an empty list.
                List<string> prepaidResults = PrepaidUtility.QueryPrepaidAmountTexts(dbSession, apartmentGuid, dbSession.ServerTime, 'F');
                if (prepaidResults.Count > 0) {
                    comments.Add("貴戶剩餘" + String.Join("、", prepaidResults) + "。");
                } else {
                    comments.Add("貴戶儲值額度已使用完畢。");
                }
            }
            //
            List<string> tokens = new List<string>();
            // Points are summed for the apartment at the server time. A sum of exactly zero
            // produces the "used up" wording, and any other value is shown thousands-grouped, so
            // 12345 shows as "12,345".
            if (using2381 && !String.IsNullOrEmpty(apartmentGuid)) {
                int tokenSum = TokenFlow.QueryApartmentTokenSum(dbSession, apartmentGuid, dbSession.ServerTime);
                if (tokenSum == 0) {
                    tokens.Add("貴戶點數已使用完畢");
                } else {
                    tokens.Add("貴戶點數剩餘 " + tokenSum.ToString("N0") + " 點");
                }
            }
            //
            if (tokens.Count > 0) {
                // Points text becomes one comment line. It is skipped entirely when no apartment
                // was given or no liability carried tokens.
                comments.Add(String.Join("，", tokens) ?? "");
            }
            return comments;
        }
        #endregion

        /// <summary>
        /// Action strings accepted by both processLock overloads. Any other action string is
        /// rejected only by the static overload.
        /// </summary>
        public const string REQUEST_LOCK = "REQUEST_LOCK";
        public const string RELEASE_LOCK = "RELEASE_LOCK";

        /// <summary>
        /// Undoes a receipt on the bill identified by billguid. The method finds the copy whose
        /// write-off is "1B" followed by this bill's write-off from its third character on. If that
        /// copy was never receipted, the copy is deleted; otherwise it must pass invalid first. In
        /// both cases the liabilities revert and the bill's receipt fields are cleared in one
        /// transaction. On failure it returns false with a message and never throws.
        /// </summary>
        public static bool RestoreFromReceipt(DbSession dbSession, string communityName, string communityGuid, string apartmentName, string toSubjectGuid, string billguid, out string message) {
            DataRow receiptBill = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new Object[] { billguid });
            if (receiptBill == null) {
                message = "帳單不存在。";
                return false;
            }
            //
            string oriWriteOff = receiptBill[Bill.COL_2_WRITEOFF].ToString();
            // A non-empty receipt number is the only signal that the bill was written off.
            // Unreceipted bills are refused below.
            string receiptNumber = receiptBill[Bill.COL_8_RECEIPTNUMBER].ToString();
            string[] liaGuids = receiptBill[Bill.COL_5_LIABILITIES].ToString().Split(new char[] { ';' });
            string receiptDiscounts = receiptBill[Bill.COL_6_DISCOUNTS].ToString();
            string receiptAmountStr = receiptBill[Bill.COL_9_RECEIPTAMOUNT].ToString();
            int receiptAmount = 0;
            int.TryParse(receiptAmountStr, out receiptAmount);
            //
            bool realDelete = (receiptNumber.Length != 0);
            //
            //做一些基礎檢查
            if (realDelete == false) {
                // The message tells the caller that an unreceipted bill cannot be restored.
                message = "無法還原未銷帳的帳單。";
                return false;
            }
            //
            int validIiCount = dbSession.QueryScaleData(Liability.TABLE_NAME, new String[] { Liability.COL_0_GUID }, new object[] { liaGuids.Select(g => g.TrimStart('*')).ToArray() });
            // Every listed GUID, with any leading '*' trimmed, must still exist as a liability.
            // Otherwise restoration is refused before anything is changed.
            if (validIiCount != liaGuids.Length) {
                message = "無法還原的帳單。";
                return false;
            }
            //
            DataRow draftBill = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_2_WRITEOFF }, new Object[] { "1B" + oriWriteOff.Substring(2) });
            // The copy is found only through the rebuilt write-off code. For example, an original
            // write-off of "4B0F3C9D21B7" is matched against "1B0F3C9D21B7".
            if (draftBill == null) {
                message = "帳單不存在。";
                return false;
            }
            //
            try {
                // The 1970-01-01 value is what the receipt time column is reset to when the
                // receipt is undone.
                DateTime nullDateTime = new DateTime(1970, 1, 1);

                IncomeBill draftIB = new IncomeBill(draftBill);
                string draftGuid = draftIB.BillGuid;
                string new_wriOffCode = draftIB.WriteOffCode;
                string new_receiptNumber = draftIB.ReceiptNumber;
                String[] draft_liaGuids = draftBill[Bill.COL_5_LIABILITIES].ToString().Split(new char[] { ';' });
                //
                List<IncomeLiability> liaList = draftIB.Liabilities(dbSession);
                // Values read from the copy before the transaction begins. Liabilities, apartment
                // and owners are all resolved here, so lookup failures surface before any write.
                string new_receipter = draftIB.ReceipterGuid;
                string apartmentGuid = draftIB.ApartmentGuid(dbSession);
                List<string> ownerGuids = draftIB.OwnerGuids(dbSession);
                int totalToken = draftIB.TotalToken(dbSession);
                string feedToken = draftIB.FeedToken(dbSession);
                int realReceipt = draftIB.ReceiptAmount;
                //
                //Start 要 Restore 了
                dbSession.TransactionBegin();
                //
                if (String.IsNullOrEmpty(new_receiptNumber)) {
                    // The unreceipted-copy branch removes INCOME_OVERCHARGE and OTHER_PREPAY
                    // liabilities among the listed GUIDs. It also turns INCOME_BAR items back into
                    // OTHER_BAR with an empty receipt, then deletes the copy row itself.
                    dbSession.Delete(Liability.TABLE_NAME, new String[] { Liability.COL_0_GUID, Liability.COL_1_CATEGORY }, new Object[] { liaGuids, LiabilityCategory.INCOME_OVERCHARGE });
                    dbSession.Delete(Liability.TABLE_NAME, new String[] { Liability.COL_0_GUID, Liability.COL_1_CATEGORY }, new Object[] { liaGuids, LiabilityCategory.OTHER_PREPAY });
                    dbSession.Update(Liability.TABLE_NAME, new String[] { Liability.COL_1_CATEGORY, Liability.COL_8_RECEIPT }, new Object[] { LiabilityCategory.OTHER_BAR, "" }, new String[] { Liability.COL_0_GUID, Liability.COL_1_CATEGORY }, new Object[] { liaGuids, LiabilityCategory.INCOME_BAR });
                    dbSession.Delete(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new object[] { draftGuid });

                    // liaList was loaded before the updates above, so this filter picks out the
                    // items that were INCOME_BAR on the copy. Their GUIDs become the bill's new
                    // liability list.
                    IEnumerable<IncomeLiability> iiaQuery = (from l in liaList where l.Category == LiabilityCategory.INCOME_BAR select l);
                    IEnumerable<string> newIiGuidsQuery = from l in iiaQuery select l.LiabilityGUID;
                    string UpdatedReceiptDiscounts = UpdateInfos(receiptDiscounts, iiaQuery.ToList());
                    //
                    //Restore Receipt Bill
                    receiptBill[Bill.COL_5_LIABILITIES] = String.Join(";", newIiGuidsQuery.ToArray());
                    // UpdateInfos rewrites field 1 with the kept items' token and charge totals.
                    // It also trims field 6 to the GUIDs that are still listed.
                    receiptBill[Bill.COL_6_DISCOUNTS] = UpdatedReceiptDiscounts;
                    receiptBill[Bill.COL_7_RECEIPTER] = "";
                    receiptBill[Bill.COL_8_RECEIPTNUMBER] = "";
                    receiptBill[Bill.COL_9_RECEIPTAMOUNT] = 0;
                    // The receipt time column stores the formatted 1970 marker as text, not a
                    // DateTime.
                    receiptBill[Bill.COL_A_RECEIPTTIME] = nullDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                    // The whole modified row is written back under the original bill GUID before
                    // the commit.
                    dbSession.Update(Bill.TABLE_NAME, receiptBill, new String[] { Bill.COL_0_GUID }, new Object[] { billguid });
                    dbSession.TransactionCommit();
                    message = "";
                    return true;
                }
                else {
                    // The receipted-copy branch calls invalid for the copy with the receipt amount
                    // parsed earlier. A parse failure leaves that amount at 0. Only a true result
                    // lets the same liability and bill reset go ahead.
                    bool check = invalid(dbSession, communityName, communityGuid, apartmentName, toSubjectGuid, draftGuid, receiptAmount, true, out message);
                    if (check) {

                        // The same reset as the unreceipted branch, except that the copy row is
                        // not deleted here.
                        dbSession.Delete(Liability.TABLE_NAME, new String[] { Liability.COL_0_GUID, Liability.COL_1_CATEGORY }, new Object[] { liaGuids, LiabilityCategory.INCOME_OVERCHARGE });
                        dbSession.Delete(Liability.TABLE_NAME, new String[] { Liability.COL_0_GUID, Liability.COL_1_CATEGORY }, new Object[] { liaGuids, LiabilityCategory.OTHER_PREPAY });
                        dbSession.Update(Liability.TABLE_NAME, new String[] { Liability.COL_1_CATEGORY, Liability.COL_8_RECEIPT }, new Object[] { LiabilityCategory.OTHER_BAR, "" }, new String[] { Liability.COL_0_GUID, Liability.COL_1_CATEGORY }, new Object[] { liaGuids, LiabilityCategory.INCOME_BAR });
                        IEnumerable<IncomeLiability> iiaQuery = (from l in liaList where l.Category == LiabilityCategory.INCOME_BAR select l);
                        IEnumerable<string> newIiGuidsQuery = from l in iiaQuery select l.LiabilityGUID;
                        string UpdatedReceiptDiscounts = UpdateInfos(receiptDiscounts, iiaQuery.ToList());
                        //
                        //Restore Receipt Bill
                        receiptBill[Bill.COL_5_LIABILITIES] = String.Join(";", newIiGuidsQuery.ToArray());
                        receiptBill[Bill.COL_6_DISCOUNTS] = UpdatedReceiptDiscounts;
                        receiptBill[Bill.COL_7_RECEIPTER] = "";
                        receiptBill[Bill.COL_8_RECEIPTNUMBER] = "";
                        receiptBill[Bill.COL_9_RECEIPTAMOUNT] = 0;
                        receiptBill[Bill.COL_A_RECEIPTTIME] = nullDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                        dbSession.Update(Bill.TABLE_NAME, receiptBill, new String[] { Bill.COL_0_GUID }, new Object[] { billguid });
                        dbSession.TransactionCommit();
                        message = "";
                        return true;
                    }
                    else {
                        // A false result from invalid rolls back everything started in this method
                        // and reports a generic failure.
                        dbSession.TransactionRollback();
                        message = "無法還原的帳單。";
                        return false;
                    }
                }
            }
            catch (Exception e) {
                // Any exception inside the try, including failures while reading the copy, ends in
                // a rollback and the generic message.
                dbSession.TransactionRollback();
                message = "無法還原的帳單。";
                return false;
            }
        }
        /// <summary>
        /// Returns every bill whose write-off begins with '4', ordered by receipt number descending
        /// and then by creation time. Along the way it releases each lock held by locker. The
        /// returned rows include the in-memory edits whether or not the database update committed.
        /// </summary>
        public static List<DataRow> QueryAndUnlockAll(DbSession dbSession, string locker) {
            var billList = new List<DataRow>();
            // LIKE "4%" selects write-offs built with header '4' by getRandomWriteOff.
            DataTable dt = dbSession.QueryDataTable(
                                Bill.TABLE_NAME, new string[] { Bill.COL_2_WRITEOFF }
                                , new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }
                                , new object[] { "4%" }
                                , new String[] { Bill.COL_8_RECEIPTNUMBER + " DESC, " + Bill.COL_C_CREATETIME });
            //
            List<DataRow> drList = new List<DataRow>();
            // Each row's discount field must decode to at least eight fields, or the data[7]
            // lookup throws before the transaction starts.
            foreach (DataRow row in dt.Rows) {
                string[] data = decodeInfos(row[Bill.COL_6_DISCOUNTS].ToString());
                // Only rows locked by exactly this locker are cleared and queued for update. Other
                // locks and the lock times in field 8 are left as they are.
                if (data[7].Equals(locker)) {
                    data[7] = "";
                    row[Bill.COL_6_DISCOUNTS] = encodeInfos(data);
                    drList.Add(row);
                }
                // Every queried row is returned, changed or not.
                billList.Add(row);
            }
            //
            try {
                // All unlock updates share one transaction, so either every queued row is saved or
                // none is.
                dbSession.TransactionBegin();
                foreach (DataRow row1 in drList) {
                    dbSession.Update(Bill.TABLE_NAME, row1, new String[] { Bill.COL_0_GUID }, new Object[] { row1[Bill.COL_0_GUID] });
                }
                dbSession.TransactionCommit();
            }
            catch (Exception e) {
                // A failure is swallowed after the rollback, and the caller still receives the
                // list.
                dbSession.TransactionRollback();
            }
            return billList;
        }


        /// <summary>
        /// Takes or frees the lock stored in this bill's discount fields. It succeeds when the lock
        /// is free or already held by locker, and it stores timesec in field 8 in both cases. An
        /// action that matches neither constant still refreshes the time and returns true.
        /// </summary>
        public bool processLock(DbSession dbSession, string action, string locker, Int64 timesec) {
            try {
                // The decoded array is re-encoded later, so it must hold exactly nine fields.
                // encodeInfos returns null for any other count.
                string[] data = decodeInfos(this.DiscountGuids);
                // A lock held by someone else blocks both requesting and releasing.
                if (data[7].Length == 0 || data[7].Equals(locker)) {
                    if (action.Equals(REQUEST_LOCK)) {
                        data[7] = locker;
                    }
                    if (action.Equals(RELEASE_LOCK)) {
                        data[7] = "";
                    }
                    // The time is rewritten even on release, so field 8 always records the last
                    // lock operation.
                    data[8] = timesec.ToString() ?? "";
                    this.DiscountGuids = encodeInfos(data);
                    // Saves the whole bill row, not only the discount column. Any exception from
                    // decoding or saving yields false.
                    this.UpdateToDB(dbSession);
                    return true;
                }
                else {
                    return false;
                }
            }
            catch (Exception e) {
                return false;
            }
        }
        /// <summary>
        /// Static form that works on a bill GUID without loading liabilities. It updates only the
        /// discount column, and returns false for a missing bill, a lock held by someone else, an
        /// unknown action or a failed update.
        /// </summary>
        public static bool processLock(DbSession dbSession, string action, string billguid, string locker, Int64 timesec) {
            // Only the discount column is selected, which keeps this path free of liability
            // loading.
            DataRow disc_row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_6_DISCOUNTS }, new string[] { Bill.COL_0_GUID }, new object[] { billguid });
            if (disc_row == null) return false;
            string[] data = decodeInfos(disc_row[Bill.COL_6_DISCOUNTS].ToString());
            // The rule matches the instance overload: the lock must be empty or already owned by
            // locker.
            if (data[7].Length == 0 || data[7].Equals(locker)) {
                // The switch compares against the constants, so callers must pass REQUEST_LOCK or
                // RELEASE_LOCK exactly.
                switch (action) {
                    case REQUEST_LOCK:
                        data[7] = locker;
                        break;
                    case RELEASE_LOCK:
                        data[7] = "";
                        break;
                    default:
                        return false;
                }
                data[8] = timesec.ToString() ?? "";
                try {
                    dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_6_DISCOUNTS }, new object[] { encodeInfos(data) }, new string[] { Bill.COL_0_GUID }, new object[] { billguid });
                    return true;
                }
                catch (Exception ex) {
                    return false;
                }
            }
            else {
                return false;
            }
        }
        /// <summary>
        /// Length of the lock window, measured in the same unit as the timesec values passed to the
        /// lock methods.
        /// </summary>
        public static readonly long lockMaximum_timesec = 1800; // 1800 second
        /// <summary>
        /// Decides whether requester may edit. A free lock always allows it. The holder may edit
        /// only while its lock is at most lockMaximum_timesec old, and anyone else only after it is
        /// older. With a lock at 1000 and a window of 1800: another user at 2500 (difference 1500)
        /// is refused, and at 2900 (difference 1900) is allowed, while the holder at 2900 is
        /// refused.
        /// </summary>
        public bool EditPermission(DbSession dbSession, string requester, Int64 request_timesec) {
            string[] data = decodeInfos(this.DiscountGuids);
            string locker = data[7];
            // Field 8 is parsed before the empty-locker test, so a blank or non-numeric time
            // throws even when nobody holds the lock.
            Int64 lock_timesec = long.Parse(data[8]);
            if (String.IsNullOrEmpty(locker)) {
                return true;
            }
            else {
                if (locker.Equals(requester)) {
                    // Exactly 1800 seconds still counts as inside the holder's window.
                    if (request_timesec - lock_timesec <= lockMaximum_timesec) {
                        return true;
                    }
                }
                else {
                    if (request_timesec - lock_timesec > lockMaximum_timesec) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Token results for the current-period liabilities. The constructor fills this list, and
        /// initializeLiabilities clears and refills it when it reloads.
        /// </summary>
        List<TokenResult> _tokenResults = new List<TokenResult>();

        #region 建構
        /// <summary>
        /// GMT+8
        /// </summary>
        /// <param name="begin">yyyy/MM/dd</param>
        /// <param name="deadline">yyyy/MM/dd</param>
        public DraftBill(DbSession dbSession
            , string creatorGuid, DateTime begin, DateTime deadline, List<IncomeLiability> liabilities
            , bool manual, List<string> discountArgs, List<string> taxArgs, bool writeToDb
            , char prefix) {

            // Builds or reuses a draft. The hash of deadline, liability GUIDs and discounts is
            // looked up first, and a matching row is loaded and returned at once, so the remaining
            // arguments are ignored and nothing is written. Otherwise the liabilities are checked,
            // sorted and split into repaid, past and current groups, totals are computed, and with
            // writeToDb set a fresh write-off is generated and the row is inserted.
            this.Hash = computeBillHash(deadline, liabilities, discountArgs);
            // Two calls with the same deadline, the same liability set in any order and the same
            // discount set produce the same hash, so they resolve to one stored bill.
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_1_HASH }, new Object[] { this.Hash });
            if (row != null) {
                setDataRow(row);
                return;
            }
            // The GUID and creation time are assigned only on the new-bill path.
            this.BillGuid = GuidString.New();
            this.CreateTime = DateTime.Now;
            //
            int j = liabilities.Count;
            // The empty check comes after the hash lookup, so an empty list can still load an
            // existing row that shares its hash.
            if (j == 0) throw new ArgumentException("liabilities can't be empty");
            // All liabilities must share the first one's apartment, or an ArgumentException is
            // raised.
            _apartmentGuid = liabilities[0].ApartmentGUID;
            _ownerGuids = new List<string>();
            _ownerGuids.Add(liabilities[0].OwnerGUID);
            //
            for (int i = 1; i < j; i += 1) {
                // Owners are collected without duplicates in the order they first appear.
                if (!_ownerGuids.Contains(liabilities[i].OwnerGUID)) {
                    _ownerGuids.Add(liabilities[i].OwnerGUID);
                }
                if (!_apartmentGuid.Equals(liabilities[i].ApartmentGUID)) {
                    throw new ArgumentException("liabilities can't have one more ApartmentGuids");
                }
            }
            // Without an apartment, the bill may have only one owner. values relies on this when
            // it stores the first owner as the apartment key.
            if (String.IsNullOrEmpty(_apartmentGuid)) {
                if (_ownerGuids.Count > 1) {
                    throw new ArgumentException("liabilities can't have one more Owners");
                }
            }
            //
            this.Deadline = deadline;
            // StartTime is set before the loop, which compares each liability's DateEnd against
            // it.
            this.StartTime = begin;
            this.CreatorGuid = creatorGuid;
            this._liabilityGuids = new List<string>();
            this._liabilities = new List<IncomeLiability>();
            this._pastLiabilities = new List<IncomeLiability>();
            this._currLiabilities = new List<IncomeLiability>();
            this._repaidLiabilities = new List<IncomeLiability>();
            //
            _liabilities.AddRange(liabilities);
            // Sorting by period first means the stored GUID list and every sub-list follow
            // DateBegin order, with ties broken by title.
            _liabilities.Sort(CompareIncomeLiabilityByPeriod); // 處理排序
            //
            foreach (IncomeLiability l in this._liabilities) {
                // Receipted items are stored with a '*' prefix and kept apart. They add nothing to
                // charges or tokens.
                if (l.IsReceipt) {
                    // 遇到已結清項目，則在 Guid 加 *
                    this._liabilityGuids.Add("*" + l.LiabilityGUID);
                    this._repaidLiabilities.Add(l);
                }
                else if (l.DateEnd <= this.StartTime) {
                    // A liability ending on or before StartTime counts as past, including one
                    // whose end equals the start exactly.
                    this._liabilityGuids.Add(l.LiabilityGUID);
                    this._pastLiabilities.Add(l);
                }
                else {
                    // Only current liabilities feed the token results.
                    this._currLiabilities.Add(l);
                    extractTokenResult(this._tokenResults, l);
                    this._liabilityGuids.Add(l.LiabilityGUID);
                }
            }
           
            //

            //
            this.DiscountGuids = String.Join(";", discountArgs);
            //2024-07-15 add calculate real credit
            int totalOverchargeCharge = IncomeLiability.ComputeTotalCharge((from L in this._currLiabilities where (L.Category == LiabilityCategory.INCOME_OVERCHARGE) select L).ToList());
            // Overcharge items among the current ones are moved into the past charge. With past
            // 500 and current 1200 that includes a 200 overcharge: non-overcharge current is 1000,
            // past is 700, total is 1700, and current charge is 1700 - 700 = 1000.
            int notOverchargecurr = IncomeLiability.ComputeTotalCharge(this._currLiabilities) - totalOverchargeCharge;
            this._pastCharge = IncomeLiability.ComputeTotalCharge(this._pastLiabilities) + totalOverchargeCharge;
            this._totalCharge =notOverchargecurr + this._pastCharge;
            this._totalToken = TokenResult.ComputeTotalToken(this._tokenResults);
            this._feedToken = TokenResult.ComputeFeedToken(this._tokenResults, null);
            // Deriving current charge as total minus past gives the same value that
            // initializeLiabilities assigns directly.
            this._currCharge = this._totalCharge - this._pastCharge;
            //

            this.SignHash = "";
            // A new draft starts with empty receipt fields and DbDateTime.EMPTY_TIME as its
            // receipt time.
            this.ReceipterGuid = "";
            this.ReceiptNumber = "";
            this.ReceiptAmount = 0;
            this.ReceiptTime = DbDateTime.EMPTY_TIME;
            this.ReceiptOvercharge = false;
            //
            // 處理繳款單號
            if (writeToDb) {
                // The write-off is '4', then prefix, then ten random characters, and it is unique
                // in the table before the row is inserted.
                this.WriteOffCode = this.getRandomWriteOff('4', prefix, dbSession);
                this.AddToDB(dbSession);
            }
            else {
                // A bill that is not written keeps the all-X preview code, which IsPreview and
                // GetBillTitle recognise.
                this.WriteOffCode = DraftBill.WRITEOFF_PREVIEW;
            }
            //
        }
        #endregion

        #region 從 DB 取得資料
        /// <summary>
        /// The GUID must exist, because setDataRow reads columns from the returned row without a
        /// null check.
        /// </summary>
        public DraftBill(DbSession dbSession, String billGuid) {
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new String[] { Bill.COL_0_GUID }, new Object[] { billGuid });
            setDataRow(row);
        }
        /// <summary>
        /// Liabilities are not loaded here; they load on first access through
        /// initializeLiabilities.
        /// </summary>
        public DraftBill(DataRow row) {
            setDataRow(row);
        }
        #endregion
        #region 寫入 DB
        /// <summary>
        /// Inserts using columnNames and values, whose entries pair up by position.
        /// </summary>
        public void AddToDB(DbSession dbSession) {
            dbSession.Insert(Bill.TABLE_NAME, this.columnNames, this.values(dbSession));

        }
        /// <summary>
        /// 不能更改帳單，因此這個動作非常危險
        /// </summary>
        public void UpdateToDB(DbSession dbSession) {
            // Overwrites every column of the row with this bill's GUID. Lock, receipt and discount
            // changes all go through this full write.
            dbSession.Update(Bill.TABLE_NAME, this.columnNames, this.values(dbSession)
                , new String[] { Bill.COL_0_GUID }, new Object[] { BillGuid });
        }
        #endregion
        /// <summary>
        /// Guid
        /// </summary>
        public string BillGuid { get; private set; }
        /// <summary>
        /// Hash
        /// </summary>
        public string Hash { get; private set; }
        /// <summary>
        /// 繳款單號
        /// </summary>
        public string WriteOffCode { get; private set; }
        /// <summary>
        /// 設定時間, Format GMT+8
        /// </summary>
        public DateTime StartTime { get; private set; }
        /// <summary>
        /// 截止時間, Format GMT+8
        /// </summary>
        public DateTime Deadline { get; private set; }
        /// <summary>
        /// 產生時
        /// </summary>
        public DateTime CreateTime { get; private set; }
        /// <summary>
        /// 顯示繳款時間
        /// </summary>
        public DateTime ShowDeadline {
            get {
                // The displayed deadline is one day before Deadline.
                return this.Deadline.AddDays(-1);
            }
        }
        /// <summary>
        /// 繳款繳款是否已經過時
        /// </summary>
        public bool IsPast {
            get {
                // Compares the full Deadline value with today's midnight, so a deadline of today
                // at 00:00 is not yet past.
                return this.Deadline < DateTime.Today;
            }
        }
        /// <summary>
        /// 已退貨
        /// </summary>
        public bool IsReject {
            get {
                // Rejected bills carry a write-off beginning with "1" followed by WRITEOFF_REJECT.
                return this.WriteOffCode.StartsWith("1" + WRITEOFF_REJECT);
            }
        }
        /// <summary>
        /// 建立人
        /// </summary>
        public string CreatorGuid { get; private set; }
        /// <summary>
        /// 費用明細
        /// </summary>
        public List<IncomeLiability> Liabilities(DbSession dbSession) {
            // Each accessor below runs initializeLiabilities first. The first call loads from the
            // database, and later calls return the cached lists.
            this.initializeLiabilities(dbSession);
            return this._liabilities;
        }
        /// <summary>
        /// 當期費用
        /// </summary>
        public List<IncomeLiability> CurrentLiabilities(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._currLiabilities;
        }
        /// <summary>
        /// 過期費用
        /// </summary>
        public List<IncomeLiability> PastLiabilities(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._pastLiabilities;
        }
        public List<IncomeLiability> RepaidLiabilities(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._repaidLiabilities;
        }
        /// <summary>
        /// 有的項目才有折扣
        /// </summary>
        public string DiscountGuids { get; set; }
        /// <summary>
        /// 被計算過的結果
        /// </summary>
        public List<TokenResult> TokenResults(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._tokenResults;
        }
        public int PastCharge(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._pastCharge;
        }
        public int CurrentCharge(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._currCharge;
        }
        public int TotalCharge(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._totalCharge;
        }
        public int TotalToken(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._totalToken;
        }
        public string FeedToken(DbSession dbSession) {
            this.initializeLiabilities(dbSession);
            return this._feedToken;
        }
        /// <summary>
        /// 合計應繳費用
        /// </summary>
        public string TotalChargeAndToken(DbSession dbSession, string separater) {
            // Combines money and points. For example, charge 1500 with token 0 gives "1,500 元",
            // both nonzero are joined with separater, and both zero give an empty string.
            this.initializeLiabilities(dbSession);
            var results = new List<string>();
            //
            int itemCharge = this.TotalCharge(dbSession);
            // A zero part is left out rather than shown as 0.
            if (itemCharge != 0) {
                results.Add(String.Format("{0:N0} 元", itemCharge));
            }
            int itemToken = this.TotalToken(dbSession);
            if (itemToken != 0) {
                results.Add(String.Format("{0:N0} 點", itemToken));
            }
            return String.Join(separater, results);
        }

        /// <summary>
        /// Caches for the apartment and owners. Null means not yet resolved, while an empty
        /// apartment string is a resolved value.
        /// </summary>
        private string _apartmentGuid = null;
        private List<string> _ownerGuids = null;
        /// <summary>
        /// Stored GUID list, kept in the same order as _liabilities, with '*' marking repaid
        /// entries. This is what values writes to the liabilities column.
        /// </summary>
        private List<string> _liabilityGuids = null;
        /// <summary>
        /// A null _liabilities is the signal for initializeLiabilities to reload all four lists.
        /// </summary>
        private List<IncomeLiability> _liabilities = null, _currLiabilities = null, _pastLiabilities = null, _repaidLiabilities = null;
        /// <summary>
        /// Totals set together with the lists, both in the constructor and in
        /// initializeLiabilities.
        /// </summary>
        private int _pastCharge, _currCharge, _totalCharge, _totalToken;
        private String _feedToken;
        /// <summary>
        /// if the ApartmentGuid is null, the OwnerGuids is only one.
        /// </summary>
        public string ApartmentGuid(DbSession dbSession) {
            // Resolves lazily only when the cache is null, which for a loaded bill means reading
            // every liability.
            if (_apartmentGuid == null) {
                initializeApartmentOwners(dbSession);
            }
            return _apartmentGuid;
        }
        public List<string> OwnerGuids(DbSession dbSession) {
            // Shares initializeApartmentOwners with ApartmentGuid, so one call fills both caches.
            if (this._ownerGuids == null) {
                initializeApartmentOwners(dbSession);
            }
            return this._ownerGuids;
        }
        /// <summary>
        /// 有家戶編號者以家戶列出，並且取得戶主姓名，否則列出使用者姓名。
        /// </summary>
        public List<string> OwnerNames(DbSession dbSession) {
            // One display name per distinct owner, in the order the owners were collected.
            List<string> list = new List<string>();
            foreach (String g in this.OwnerGuids(dbSession)) {
                list.Add(Liability.OwnerShowName(dbSession, g));
            }
            return list;
        }
        #region 取得帳單抬頭、摘要
        /// <summary>
        /// 科目文字摘要
        /// </summary>
        public String LiabilitiesAbstract(DbSession dbSession) {
            // Counts liabilities by title with any month prefix removed, so items from different
            // months merge. For example, "3月管理費", "4月管理費" and "車位費" become "管理費2筆、車位費".
            Dictionary<String, int> titles = new Dictionary<String, int>();
            foreach (IncomeLiability il in this.Liabilities(dbSession)) {
                String curr_title = il.ShowTitle;
                // Everything up to and including the first '月' is dropped. A title without '月' is
                // kept unchanged.
                int indexOfMonth = curr_title.IndexOf('月');
                if (indexOfMonth >= 0) {
                    curr_title = curr_title.Substring(indexOfMonth + 1);
                }
                //
                if (titles.ContainsKey(curr_title)) {
                    // A repeated title increases its count instead of adding a second entry.
                    titles[curr_title] += 1;
                }
                else {
                    titles.Add(curr_title, 1);
                }
            }
            //
            List<string> text2 = new List<string>();
            foreach (String filteredTitle in titles.Keys) {
                int items = titles[filteredTitle];
                // A count of one shows the bare title; higher counts append the number and "筆".
                if (items == 1) {
                    text2.Add(filteredTitle);
                }
                else {
                    text2.Add(filteredTitle + items + "筆");
                }
            }
            //
            if (this.IsReceipt) {
                // For a receipted bill the difference from the total charge is appended. For
                // example, a receipt of 1000 against a total of 1200 adds "短收200", and 1300
                // against 1200 adds "溢收100".
                int total = this.TotalCharge(dbSession);
                if (this.ReceiptAmount < total) {
                    text2.Add("短收" + (total - this.ReceiptAmount).ToString("N0"));
                }
                else if (this.ReceiptAmount > total) {
                    text2.Add("溢收" + (this.ReceiptAmount - total).ToString("N0"));
                }
            }
            return String.Join("、", text2);
        }

        public String GetBillTitle(DbSession dbSession, MonthCycle cycle) {
            // The preview code is tested first, before the prefix checks that follow.
            if (this.WriteOffCode.Equals(WRITEOFF_PREVIEW)) {
                return "(未出帳)";
            }
            else if (this.WriteOffCode.StartsWith("1N")) {
                // "1N" bills are titled by the period that cycle computes from StartTime.
                return "" + cycle.ComputePeriod(this.StartTime, false) + "定期管理費";
            }
            else if (this.WriteOffCode.StartsWith("1A")) {
                return "臨櫃管理費";
            }
            else if (this.WriteOffCode.StartsWith("1" + DraftBill.WRITEOFF_REJECT)) {
                return "已作廢";
            }
            else {
                return this.LiabilitiesAbstract(dbSession);
            }
        }
        #endregion
        /// <summary>
        /// 尚未對帳單進行檢查
        /// </summary>
        public bool IsPreview {
            get {
                // Preview codes begin with "X", as WRITEOFF_PREVIEW does.
                return this.WriteOffCode.StartsWith("X");
            }
        }
        /// <summary>
        /// Receipt number written by the center receipt methods in place of a generated number.
        /// </summary>
        public static readonly string ReceiptInit_Other = "櫃台結帳";
        /// <summary>
        /// Character that follows "1" in a rejected bill's write-off, as IsReject tests.
        /// </summary>
        public static readonly char WRITEOFF_REJECT = 'Z';

        #region 隸屬於收知單的資訊，帳單只做顯示用。
        /// <summary>
        /// Twelve characters, the same length as a generated write-off of header, prefix and ten
        /// random characters.
        /// </summary>
        public static readonly string WRITEOFF_PREVIEW = "XXXXXXXXXXXX";
        /// <summary>
        /// Any non-empty receipt number marks the bill as receipted, including ReceiptInit_Other.
        /// </summary>
        public bool IsReceipt { get { return !String.IsNullOrEmpty(this.ReceiptNumber); } }

        public bool IsContentPaid(DbSession dbSession) {
            // True as soon as any single liability is receipted, even if the bill itself has no
            // receipt number.
            foreach (IncomeLiability il in this.Liabilities(dbSession)) {
                if (il.IsReceipt) {
                    return true;
                }
            }
            return false;
        }
        public string ReceipterGuid { get; private set; }
        public string ReceiptNumber { get; private set; }
        public int ReceiptAmount { get; private set; }
        public DateTime ReceiptTime { get; private set; }
        public bool ReceiptOvercharge { get; private set; }
        #endregion
        /// <summary>
        /// 核發憑證的雜湊
        /// </summary>
        public string SignHash { get; private set; }
        #region Helper Methods

        /// <summary>
        /// Refreshes a discount record for a changed liability set. Field 1 becomes "token/charge"
        /// summed over liaList, and field 6, a comma list, keeps only GUIDs present in liaList. For
        /// example, field 6 "a,b,c" with items a and c becomes "a,c".
        /// </summary>
        public static String UpdateInfos(string info_original, List<IncomeLiability> liaList) {
            IEnumerable<String> liaGuids = from l in liaList select l.LiabilityGUID;
            List<string> liaGuidsList = liaGuids.ToList();
            List<string> filteredNotOnTables = new List<string>();
            int totalCharge = 0;
            int totalToken = 0;
            foreach (IncomeLiability x in liaList.ToList()) {
                totalCharge += x.Charge;
                totalToken += x.CashToken;
            }
            //
            string[] infoArray = decodeInfos(info_original);
            // An empty list gives "0/0".
            infoArray[1] = totalToken.ToString() + "/" + totalCharge.ToString();
            // Field 6 uses ',' internally so it survives the ';' split of the whole record.
            string[] notOnTables = infoArray[6].Split(',');
            foreach (String curr_liaGuid in notOnTables) {
                if (liaGuidsList.Contains(curr_liaGuid)) {
                    filteredNotOnTables.Add(curr_liaGuid);
                }
            }
            // An empty filter result leaves field 6 empty. The record must still decode to nine
            // fields, or encodeInfos returns null.
            infoArray[6] = String.Join(",", filteredNotOnTables);
            //
            String result = encodeInfos(infoArray);
            return result;
        }
        /// <summary>
        /// 清除帳單可能會衝突的交易編號，收過錢的帳單無效
        /// </summary>
        public bool ResetDraftWriteOff(DbSession dbSession) {
            // A receipted bill keeps its write-off; the method returns false and changes nothing.
            if (this.IsReceipt) {
                return false;
            }
            // A fresh code with header '4' and prefix 'B', unique among all stored write-offs.
            string new_writeOff = this.getRandomWriteOff('4', 'B', dbSession);
            try {
                // Only the write-off column is updated.
                dbSession.Update(Bill.TABLE_NAME, new String[] { Bill.COL_2_WRITEOFF }, new Object[] { new_writeOff }
                , new String[] { Bill.COL_0_GUID }, new Object[] { this.BillGuid });
                //
                DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new String[] { Bill.COL_0_GUID }, new Object[] { this.BillGuid });
                // Reloading through setDataRow clears the cached liability lists, so the next
                // access reads them from the database again.
                this.setDataRow(row);
                return true;
            }
            catch (Exception ex) {
                return false;
            }
        }
        /// <param name="row">帳單 Row</param>
        public DraftBill Clone(DbSession dbSession, string creatorGuid, DataRow row) {
            // The caller's row is modified: it receives a new GUID, and that row becomes the basis
            // of the copy.
            row[Bill.COL_0_GUID] = GuidString.New();
            DraftBill billCopy = new DraftBill(row);
            // The list itself is not used afterwards, but evaluating it calls CurrentLiabilities,
            // which loads _liabilities before the loop below reads it.
            List<IncomeLiability> currLiaList = (from L
                                                 in this.CurrentLiabilities(dbSession)
                                                 where L.IsReceipt == false
                                                 select L).ToList();
            // This value is overwritten a few lines later, so the copy is saved with an empty
            // discount field.
            billCopy.DiscountGuids = row[Bill.COL_6_DISCOUNTS].ToString();
            // 尚未出帳不可能有支付的清單，但是繳款心知建立時會有
            List<string> liaGuids = new List<string>();
            // Rebuilds the copy's GUID list from the loaded liabilities, with '*' on receipted
            // items, in the current sort order.
            foreach (var curr in this._liabilities) {
                if (curr.IsReceipt) {
                    liaGuids.Add("*" + curr.LiabilityGUID);
                }
                else {
                    liaGuids.Add(curr.LiabilityGUID);
                }
            }
            // Replacing the copy's list means the insert uses these GUIDs rather than the ones in
            // the row.
            billCopy._liabilityGuids = liaGuids;
            billCopy.CreatorGuid = creatorGuid;
            billCopy.CreateTime = DateTime.Now;
            // The copy starts with empty discounts and receipt fields, with only creator and
            // creation time taken from the arguments.
            billCopy.DiscountGuids = "";
            billCopy.ReceipterGuid = "";
            billCopy.ReceiptNumber = "";
            billCopy.ReceiptAmount = 0;
            billCopy.ReceiptTime = DbDateTime.EMPTY_TIME;
            billCopy.ReceiptOvercharge = false;
            // Inserts the copy. Resolving the copy's apartment during the insert loads its
            // liabilities from the database.
            billCopy.AddToDB(dbSession);
            return billCopy;
        }
        #endregion
        #region 轉換為繳費單
        /// <summary>
        /// 轉換成正式的繳費通知單
        /// </summary>
        public IncomeBill convertToIncomeBill(DbSession dbSession, string creatorGuid, string discount, out string message) {
            // Turns the draft into a receipted-bill copy. The draft row is re-read, cloned under a
            // new GUID, and the copy's write-off is set to "1B" plus the draft's code from the
            // third character on. Every listed liability becomes INCOME_BAR with the given
            // discount. Failures roll back and return null with a message.
            message = "";
            try {
                DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new String[] { Bill.COL_0_GUID }, new Object[] { this.BillGuid });
                // The GUIDs are split as stored, so any '*' prefixes stay on the values passed to
                // the liability update.
                String[] guids = (row[Bill.COL_5_LIABILITIES].ToString()).Split(new char[] { ';' });
                // This method begins and commits its own transaction, including when a receipt
                // method has already opened one.
                dbSession.TransactionBegin();
                DraftBill new_draft = this.Clone(dbSession, creatorGuid, row);
                if (new_draft == null) {
                    message = "Bill Copy Fail";
                    return null;
                }
                // Drops the header and prefix characters. For example, "4B0F3C9D21B7" becomes
                // "1B0F3C9D21B7", which is the link RestoreFromReceipt later searches for.
                string new_wriOffCode = "1B" + this.WriteOffCode.Substring(2);
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_2_WRITEOFF }, new object[] { new_wriOffCode }, new string[] { Bill.COL_0_GUID }, new object[] { new_draft.BillGuid });
                // Only liabilities already on the draft are recategorised.
                dbSession.Update(Liability.TABLE_NAME, new string[] { Liability.COL_1_CATEGORY, Liability.COL_C_DISCOUNTS }, new object[] { LiabilityCategory.INCOME_BAR, discount }, new String[] { Liability.COL_0_GUID }, new Object[] { guids });
                dbSession.TransactionCommit();
                // The copy is reloaded as an IncomeBill from the database after the commit.
                return new IncomeBill(dbSession, new_draft.BillGuid);
            }
            catch (Exception e) {
                dbSession.TransactionRollback();
                message = "Convert Fail";
                return null;
            }
        }
        public IncomeBill convertToIncomeBill2(DbSession dbSession, string creatorGuid, string discount, List<IncomeLiability> adjustLias, out string message) {
            message = "";
            try {
                // Same as convertToIncomeBill, except that the copy's liability list also gains
                // the GUIDs of adjustLias.
                DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new String[] { Bill.COL_0_GUID }, new Object[] { this.BillGuid });
                List<string> orig_liaguids = new List<string>();
                // old_guids keeps the draft's list by itself, because only these entries are
                // recategorised below.
                string[] old_guids = (row[Bill.COL_5_LIABILITIES].ToString()).Split(new char[] { ';' });
                orig_liaguids.AddRange(old_guids);
                IEnumerable<String> liaGuidsQuery = (from l
                                                     in adjustLias
                                                     select l.LiabilityGUID);
                // Added GUIDs are appended after the existing ones without removing duplicates.
                orig_liaguids.AddRange(liaGuidsQuery.ToList());
                // This combined list replaces the copy's liabilities column in the update below.
                string joined_guids = String.Join(";", orig_liaguids);
                //

                dbSession.TransactionBegin();
                DraftBill new_draft = this.Clone(dbSession, creatorGuid, row);
                if (new_draft == null) {
                    message = "Bill Copy Fail";
                    return null;
                }
                string new_wriOffCode = "1B" + this.WriteOffCode.Substring(2);
                // The write-off and the extended list are written to the copy in one update.
                dbSession.Update(Bill.TABLE_NAME,
                    new string[] { Bill.COL_2_WRITEOFF, Bill.COL_5_LIABILITIES },
                    new object[] { new_wriOffCode, joined_guids },
                    new string[] { Bill.COL_0_GUID }, new object[] { new_draft.BillGuid });
                // adjustLias keep their current category and discounts.
                dbSession.Update(Liability.TABLE_NAME, new string[] { Liability.COL_1_CATEGORY, Liability.COL_C_DISCOUNTS }, new object[] { LiabilityCategory.INCOME_BAR, discount }, new String[] { Liability.COL_0_GUID }, new Object[] { old_guids });
                dbSession.TransactionCommit();
                return new IncomeBill(dbSession, new_draft.BillGuid);
            }
            catch (Exception e) {
                dbSession.TransactionRollback();
                message = "Convert Fail";
                return null;
            }
        }
        #endregion
        #region 核發憑證
        /// <summary>
        /// Receipts this draft. It refuses an already receipted bill, saves signhash, creates the
        /// copy, and has IncomeLiability.ReceiptBill issue the receipt number. The receipt data is
        /// then written to both the copy and this bill. Every failure path rolls back and returns
        /// false with the message set.
        /// </summary>
        public bool ReceiptBill(DbSession dbSession
            , string communityGuid, string communityName, string apartmentName, string toSubjectGuid, string payerName
            , string receipterGuid, IncomeBill.ForceReceiptType forceReceiptType, int realReceipt, DateTime receiptTime, MonthCycle tokenCycle
            , string signhash, out string message) {
            // message starts empty and may be overwritten by the calls below.
            message = "";
            if (this.IsReceipt) {
                message = "帳單已銷帳";
                return false;
            }
            try {
                // This transaction spans the signature save, the conversion and both receipt
                // updates.
                dbSession.TransactionBegin();
                // The signature is saved through a full row update before the conversion.
                this.SignHash = signhash;
                this.UpdateToDB(dbSession);
                // "*" is passed as the discount value stored on every converted liability.
                IncomeBill billCopy = this.convertToIncomeBill(dbSession, receipterGuid, "*", out message);
                if (billCopy == null) {
                    dbSession.TransactionRollback();
                    return false;
                }
                // An empty result from IncomeLiability.ReceiptBill means failure, and that call's
                // message is kept.
                this.ReceiptNumber = IncomeLiability.ReceiptBill(dbSession, receipterGuid
                    , communityGuid, communityName, apartmentName, toSubjectGuid, payerName
                    , billCopy, forceReceiptType, realReceipt, receiptTime, tokenCycle, out message);
                if (String.IsNullOrEmpty(this.ReceiptNumber)) {
                    dbSession.TransactionRollback();
                    return false;
                }
                // A leading '*' on the returned number marks an overcharge. It is stripped, so
                // "*ABC" becomes number "ABC" with ReceiptOvercharge set.
                if (this.ReceiptNumber[0] == '*') {
                    this.ReceiptOvercharge = true;
                    this.ReceiptNumber = this.ReceiptNumber.Substring(1);
                }
                else {
                    this.ReceiptOvercharge = false;
                }
                this.ReceiptTime = receiptTime;
                this.ReceiptAmount = realReceipt;
                //
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }
                            , new object[] { receipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime }
                            , new string[] { Bill.COL_0_GUID }, new object[] { billCopy.BillGuid });
                // The same four receipt columns are written to this bill, so both rows share the
                // receipt number.
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }
                            , new object[] { receipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime }
                            , new string[] { Bill.COL_0_GUID }, new object[] { this.BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex) {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Variant of ReceiptBill that converts through convertToIncomeBill2 with liaList.
        /// Afterwards this bill's liability list and discount field 1 are replaced from the copy.
        /// </summary>
        public bool ReceiptBill2(DbSession dbSession
                    , string communityGuid, string communityName, string apartmentGuid, string apartmentName, string toSubjectGuid, string payerGuid, string payerName
                    , string receipterGuid, IncomeBill.ForceReceiptType forceReceiptType, int realReceipt, int realToken, DateTime receiptTime, MonthCycle tokenCycle
                    , string signhash, List<IncomeLiability> liaList, out string message) {
            message = "";
            if (this.IsReceipt) {
                message = "帳單已銷帳";
                return false;
            }
            try {
                dbSession.TransactionBegin();
                this.SignHash = signhash;
                // The full row is written with the new signature before the conversion.
                this.UpdateToDB(dbSession); // 多更新一次
                // liaList is appended to the copy's liabilities and keeps its own categories.
                IncomeBill billCopy = this.convertToIncomeBill2(dbSession, receipterGuid, "*", liaList, out message);
                if (billCopy == null) {
                    dbSession.TransactionRollback();
                    return false;
                }
                this.ReceiptNumber = IncomeLiability.ReceiptBill(dbSession, receipterGuid
                    , communityGuid, communityName, apartmentName, toSubjectGuid, payerName
                    , billCopy, forceReceiptType, realReceipt, receiptTime, tokenCycle, out message);
                if (String.IsNullOrEmpty(this.ReceiptNumber)) {
                    dbSession.TransactionRollback();
                    return false;
                }
                if (this.ReceiptNumber[0] == '*') {
                    this.ReceiptOvercharge = true;
                    this.ReceiptNumber = this.ReceiptNumber.Substring(1);
                }
                else {
                    this.ReceiptOvercharge = false;
                }
                this.ReceiptTime = receiptTime;
                this.ReceiptAmount = realReceipt;
                //
                string[] infoArray = decodeInfos(this.DiscountGuids);
                // Field 1 becomes the negated token total and the charge total of the copy. For
                // example, tokens 30 and charge 1500 give "-30/1500". DiscountGuids must decode to
                // nine fields for encodeInfos to return a record.
                infoArray[1] = (-billCopy.TotalToken(dbSession)).ToString() + "/" + billCopy.TotalCharge(dbSession).ToString();
                // The copy's liabilities load from the database here, after the conversion has
                // committed.
                IEnumerable<String> liaGuidsQuery = (from L in billCopy.Liabilities(dbSession) select L.LiabilityGUID);
                //
                dbSession.Update(Bill.TABLE_NAME,
                    new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME },
                    new object[] { receipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime },
                    new string[] { Bill.COL_0_GUID },
                    new object[] { billCopy.BillGuid });
                // This bill takes the copy's GUID list, without '*' prefixes, together with the
                // new record and the receipt fields.
                dbSession.Update(Bill.TABLE_NAME,
                    new string[] { Bill.COL_5_LIABILITIES, Bill.COL_6_DISCOUNTS, Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME },
                    new object[] { String.Join(";", liaGuidsQuery.ToArray()), encodeInfos(infoArray), receipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime },
                    new string[] { Bill.COL_0_GUID },
                    new object[] { this.BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex) {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Center variant: converts through convertToIncomeBill but does not call
        /// IncomeLiability.ReceiptBill. It stamps ReceiptInit_Other as the receipt number with the
        /// current time.
        /// </summary>
        public bool ReceiptBill_byCenter(DbSession dbSession
            , string receipterGuid, string sequenceNumber, int realReceipt
            , string signhash, out string message) {
            message = "";
            if (this.IsReceipt) {
                message = "帳單已銷帳";
                return false;
            }
            try {
                dbSession.TransactionBegin();
                this.SignHash = signhash;
                // The signature is saved before the conversion, within the same transaction.
                this.UpdateToDB(dbSession); // 多更新一次
                //
                IncomeBill billCopy = this.convertToIncomeBill(dbSession, receipterGuid, "*", out message);
                if (billCopy == null) {
                    dbSession.TransactionRollback();
                    return false;
                }
                // The local clock is used here instead of a time supplied by the caller.
                this.ReceiptTime = DateTime.Now;
                this.ReceiptAmount = realReceipt;
                // The fixed text makes IsReceipt true, so a second receipt attempt is refused.
                this.ReceiptNumber = ReceiptInit_Other;
                //  Update DraftBill 
                dbSession.Update(Bill.TABLE_NAME,
                    new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME },
                    new object[] { receipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime },
                    new string[] { Bill.COL_0_GUID },
                    new object[] { this.BillGuid });
                // Only this bill's row receives the receipt fields in this method.
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex) {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Center variant built on convertToIncomeBill2. It writes the receipt fields first and
        /// then the copy's liability list and the updated discount record to this bill.
        /// </summary>
        public bool ReceiptBill_byCenter2(DbSession dbSession
            , string receipterGuid, string sequenceNumber, int realReceipt, int realToken, List<IncomeLiability> liaList
            , string signhash, out string message) {
            message = "";
            if (this.IsReceipt) {
                message = "帳單已銷帳";
                return false;
            }
            try {
                dbSession.TransactionBegin();
                this.SignHash = signhash;
                this.UpdateToDB(dbSession); // 多更新一次

                // liaList is appended to the copy, as in ReceiptBill2.
                IncomeBill billCopy = this.convertToIncomeBill2(dbSession, receipterGuid, "*", liaList, out message);
                if (billCopy == null) {
                    dbSession.TransactionRollback();
                    return false;
                }
                this.ReceiptTime = DateTime.Now;
                this.ReceiptAmount = realReceipt;
                this.ReceiptNumber = ReceiptInit_Other;
                //
                string[] infoArray = decodeInfos(this.DiscountGuids);
                // Same negated "token/charge" form as ReceiptBill2, read from the copy.
                infoArray[1] = (-billCopy.TotalToken(dbSession)).ToString() + "/" + billCopy.TotalCharge(dbSession).ToString();
                IEnumerable<String> liaGuidsQuery = (from L in billCopy.Liabilities(dbSession) select L.LiabilityGUID);
                //
                dbSession.Update(Bill.TABLE_NAME,
                    new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME },
                    new object[] { receipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime },
                    new string[] { Bill.COL_0_GUID },
                    new object[] { this.BillGuid });
                // A second update on the same row replaces the liabilities and discount columns.
                dbSession.Update(Bill.TABLE_NAME,
                    new string[] { Bill.COL_5_LIABILITIES, Bill.COL_6_DISCOUNTS },
                    new object[] { String.Join(";", liaGuidsQuery.ToArray()), encodeInfos(infoArray) },
                    new string[] { Bill.COL_0_GUID },
                    new object[] { this.BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex) {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        public void prepareReceiptBill_byNextPeriod(DbSession dbSession
            , string receipterGuid, string sequenceNumber, int realReceipt
            , out string message) {
            message = "";
        }
        #endregion
        /// <summary>
        /// Rebuilds field 6 from per-liability flags. onTable is aligned by index with the loaded
        /// liabilities, which are sorted by period, and must be at least that long. For example,
        /// liabilities a, b, c with flags "1", "0", "1" give field 6 "b".
        /// </summary>
        public void AdjustNotTables(DbSession dbSession, string[] onTable) {
            IEnumerable<String> liaGuidsQuery = (from s in this.Liabilities(dbSession) select s.LiabilityGUID);
            List<string> liaGuidsList = liaGuidsQuery.ToList();
            List<String> notOnTables = new List<string>();
            // Runs over the liability count, so extra flags are ignored.
            for (int i = 0; i < liaGuidsList.Count; i++) {
                // Only the exact string "1" counts as on the table; any other value adds the GUID
                // to field 6.
                bool flag = (onTable[i].Equals("1")) ? true : false;
                if (!flag) {
                    notOnTables.Add(liaGuidsList[i]);
                }
            }
            string[] data = decodeInfos(this.DiscountGuids);
            // An all-"1" array clears field 6.
            data[6] = String.Join(",", notOnTables);
            this.DiscountGuids = encodeInfos(data);
            this.UpdateToDB(dbSession);
        }
        #region 類別方法
        /// <summary>
        /// Chooses a receipt number header from the asset subject and returns what
        /// Liability.QueryLastestProcessNumber gives for that header and time.
        /// </summary>
        public static string QueryLastestReceiptNumber(string assetSubject, DbSession dbSession, DateTime receiptTime) {
            string receiptNumberHeader = "";
            // The branches are tested in order; any subject that matches none of them uses the
            // plain deposit header.
            if (assetSubject == Subject.CASH_GUID) {
                receiptNumberHeader = AssetFlow.RECEIPTNUMBER_INCOME_CASH;
            }
            else if (assetSubject == "LIABSUB-252") {
                receiptNumberHeader = AssetFlow.RECEIPTNUMBER_INCOME_CHECK;
            }
            else if (assetSubject == "LIABSUB-251") {
                receiptNumberHeader = AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT_TEMP;
            }
            else if (assetSubject == "") {
                receiptNumberHeader = AssetFlow.RECEIPTNUMBER_INCOME_OTHER;
            }
            else if (assetSubject.StartsWith("CNT-")) {
                // "CNT-" subjects take their header from the subject's account column, prefixed
                // with "收". The subject must exist, because the row is indexed without a null
                // check.
                DataRow sRow = dbSession.QuerySingleDataRow(Subject.TABLE_NAME, new string[] { Subject.COL_1_ACCOUNT }
                                                , new string[] { Subject.COL_0_GUID }
                                                , new object[] { assetSubject });
                receiptNumberHeader = "收" + sRow[Subject.COL_1_ACCOUNT].ToString();
            }
            else {
                receiptNumberHeader = AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT;
            }
            // receiptTime is passed through unchanged.
            return Liability.QueryLastestProcessNumber(dbSession, receiptNumberHeader, receiptTime);
        }
        /// <summary>
        /// Returns the next token receipt number of the form header + "yyyyMM-" + a five-digit
        /// counter for the month of receiptTime, or of now when it is null. If no number exists
        /// yet, the counter starts at 00001.
        /// </summary>
        public static string QueryLastestTokenNumber(DbSession dbSession, DateTime? receiptTime = null) {
            DateTime nowTime = DateTime.Now;
            if (receiptTime != null) {
                nowTime = (DateTime)receiptTime;
            }
            // MAX compares text, and the zero padding keeps the text maximum equal to the numeric
            // maximum.
            DataRow r = dbSession.QuerySingleDataRow(Bill.TABLE_NAME
                        , new String[] { "MAX(" + Bill.COL_8_RECEIPTNUMBER + ")" }
                        , new String[] { Bill.COL_8_RECEIPTNUMBER }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }
                        , new Object[] { AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + nowTime.ToString("yyyyMM-") + "%" }
                      );
            // MAX gives a single null value when no receipt number matches, which is why a null
            // test stands in for a missing row.
            if (r.IsNull(0)) {
                return String.Format(AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + nowTime.ToString("yyyyMM-") + "{0:00000}", 1);
            }
            else {
                string recNum = r[0].ToString();
                // The counter begins after the header and the seven characters of "yyyyMM-". A
                // last number ending in 00041 yields one ending in 00042.
                int recint = Int32.Parse(recNum.Substring(7 + AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN.Length, 5));
                return String.Format(AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + nowTime.ToString("yyyyMM-") + "{0:00000}", recint + 1);
            }
        }
        /// <summary>
        /// Returns the live bill with this receipt number, or null when no row matches.
        /// </summary>
        public static IncomeBill QueryBillByReceiptNumber(DbSession dbSession, string receiptNumber) {
            // A duplicated receipt number gives whichever single row the query returns.
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new String[] { Bill.COL_8_RECEIPTNUMBER, Bill.COL_D_ISLIVE }, new Object[] { receiptNumber, true });
            if (row == null) return null;
            //檢查是否為假結帳
            if (row[Bill.COL_2_WRITEOFF].ToString().StartsWith("2")) {
                // Write-offs beginning with "2" also return null.
                return null;
            }
            return new IncomeBill(row);
        }

        #endregion
        #region Bill 存取
        /// <summary>
        /// NotOnTable 含有分隔文字 
        /// </summary>
        public static string[] decodeInfos(string encodedText) {
            // Splits the record without trimming or removing empty fields, so the nine positions
            // stay fixed. A null input throws.
            return encodedText.Split(';');
        }
        /// <summary>
        /// NotOnTable 必須用分隔文字組合
        /// </summary>
        public static string encodeInfos(string[] data) {
            // Any length other than nine returns null instead of throwing, and callers write that
            // value back unchecked.
            if (data.Length != 9) return null;
            return String.Join(";", data);
        }
        /// <summary>
        /// Fields in order: 0 sequence number, 1 total, 2 table, 3 chair, 4 apartment name, 5 user
        /// name, 6 not-on-table GUIDs, 7 locker, 8 lock time.
        /// </summary>
        public static string encodeInfos(string SequenceNumber, string total, string table, string chair, string apartName, string userName, string notOnTables, string locker, string locker_timesec) {
            String[] data = new string[9];
            data[0] = SequenceNumber;
            data[1] = total;
            data[2] = table;
            data[3] = chair;
            data[4] = apartName;
            data[5] = userName;
            data[6] = notOnTables;
            data[7] = locker;
            data[8] = locker_timesec;
            return String.Join(";", data);
        }
        #endregion
        #region 快速函式
        private void setDataRow(DataRow row) {
            // 初始化
            this._liabilities = null;
            // Clearing _liabilities makes the next accessor reload the lists from _liabilityGuids.
            // The cached apartment and owners are not reset here.
            this._liabilityGuids = new List<string>();
            //
            this.BillGuid = row[Bill.COL_0_GUID].ToString();
            this.Hash = row[Bill.COL_1_HASH].ToString();
            this.WriteOffCode = row[Bill.COL_2_WRITEOFF].ToString();
            this.StartTime = Convert.ToDateTime(row[IncomeBill.COL_1_START]);
            this.Deadline = Convert.ToDateTime(row[Bill.COL_3_DEADLINE]);
            this.CreatorGuid = row[Bill.COL_4_CREATOR].ToString();
            String liaGuidsStr = row[Bill.COL_5_LIABILITIES].ToString();
            // Empty entries are removed, so an empty column yields an empty list rather than one
            // blank GUID.
            if (!String.IsNullOrEmpty(liaGuidsStr)) {
                this._liabilityGuids.AddRange(liaGuidsStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            this.DiscountGuids = row[Bill.COL_6_DISCOUNTS].ToString();
            this.ReceipterGuid = row[Bill.COL_7_RECEIPTER].ToString();
            this.ReceiptNumber = row[Bill.COL_8_RECEIPTNUMBER].ToString();
            // Receipt amount, time and overcharge flag are converted from the row values and throw
            // if a column cannot be converted.
            this.ReceiptAmount = Convert.ToInt32(row[Bill.COL_9_RECEIPTAMOUNT]);
            this.ReceiptTime = Convert.ToDateTime(row[Bill.COL_A_RECEIPTTIME]);
            this.ReceiptOvercharge = Convert.ToBoolean(row[Bill.COL_B_RECEIPTOVER]);
            this.CreateTime = Convert.ToDateTime(row[Bill.COL_C_CREATETIME]);
            this.SignHash = row[Bill.COL_E_SIGNHASH].ToString();
        }
        private String[] columnNames {
            get {
                // Seventeen columns, positionally paired with values; adding or reordering one
                // requires the same change there.
                return new String[] {
                        Bill.COL_0_GUID,
                        Bill.COL_1_HASH,
                        Bill.COL_2_WRITEOFF,
                        IncomeBill.COL_1_START,
                        Bill.COL_3_DEADLINE,
                        Bill.COL_4_CREATOR,
                        IncomeBill.COL_0_APARTMENT,
                        Bill.COL_5_LIABILITIES,
                        Bill.COL_6_DISCOUNTS,
                        Bill.COL_7_RECEIPTER,
                        Bill.COL_8_RECEIPTNUMBER,
                        Bill.COL_9_RECEIPTAMOUNT,
                        Bill.COL_A_RECEIPTTIME,
                        Bill.COL_B_RECEIPTOVER,
                        Bill.COL_C_CREATETIME,
                        Bill.COL_D_ISLIVE,
                        Bill.COL_E_SIGNHASH };
            }
        }
        /// <summary>
        /// Builds the seventeen values for insert and update. IsLive is always written as true, and
        /// the liability list is written in its current order.
        /// </summary>
        private object[] values(DbSession dbSession) {
            String apartmentGuid = this.ApartmentGuid(dbSession);
            // Resolving the apartment may load every liability for a bill read from a row.
            if (String.IsNullOrEmpty(apartmentGuid)) {
                // 沒有家戶，鎖定第一個帳單轉入者
                String ownerGuid = this.OwnerGuids(dbSession)[0];
                // The first owner's GUID with a '*' prefix is used as the apartment key. If the
                // owner GUID already starts with '*', the value stays empty.
                if (!ownerGuid.StartsWith("*")) {
                    apartmentGuid = "*" + ownerGuid;
                }
            }
            // Order must match columnNames.
            return new Object[] { this.BillGuid, this.Hash, this.WriteOffCode, this.StartTime, this.Deadline, this.CreatorGuid
                                , apartmentGuid, String.Join(";", this._liabilityGuids), this.DiscountGuids
                                , this.ReceipterGuid, this.ReceiptNumber, this.ReceiptAmount, this.ReceiptTime
                                , this.ReceiptOvercharge, this.CreateTime, true, this.SignHash };
        }
        /// <summary>
        /// Adds a TokenResult for a liability with nonzero CashToken, carrying its title, method,
        /// amount, deadline and type. Zero-token liabilities add nothing.
        /// </summary>
        private static void extractTokenResult(List<TokenResult> list, IncomeLiability liability) {
            if (liability.CashToken == 0) {
                return;
            }
            TokenResult result = new TokenResult();
            result.Title = liability.ShowTitleWithNote;
            result.Method = liability.Item.TokenMethod;
            result.Amount = liability.CashToken;
            result.AutoCheck = true;
            // 可使用月數
            try {
                // The first six characters of TokenDeadline are read as year and month.
                int year = int.Parse(liability.Item.TokenDeadline.Substring(0, 4));
                int month = int.Parse(liability.Item.TokenDeadline.Substring(4, 2));
                DateTime endDT = new DateTime(year, month, 1);
                // The deadline is the day before the first of that month, which is the last day of
                // the previous month.
                result.Deadline = endDT.AddDays(-1).ToString("yyyy/MM/dd");
            }
            catch (Exception e) {
                // If TokenDeadline is missing or malformed, the deadline falls back to DateBegin
                // plus two months minus one day.
                result.Deadline = liability.DateBegin.AddMonths(2).AddDays(-1).ToString("yyyy/MM/dd");
            }
            // The checks run in order, so an overcharge item is type 3 even with a negative token,
            // a negative token is type 1, and all others are type 2.
            if (liability.Category == LiabilityCategory.INCOME_OVERCHARGE) {
                result.Type = 3;

            }
            else if (liability.CashToken < 0) {
                result.Type = 1; // 臨櫃回饋
            }
            else if (liability.Category == LiabilityCategory.INCOME_TOKEN) {
                result.Type = 2;
            }
            else {
                result.Type = 2;
            }
            list.Add(result);
        }
        #region 靜態工具
        /// <summary>
        /// Ordinal-by-culture string comparison of GUIDs, used only to order liabilities before
        /// hashing.
        /// </summary>
        private static int compareIncomeLiabilityByGuid(IncomeLiability x, IncomeLiability y) {
            return String.Compare(x.LiabilityGUID, y.LiabilityGUID);
        }
        /// <summary>
        /// 依開始日期排序，日期相同時依標題排序。
        /// </summary>
        public static int CompareIncomeLiabilityByPeriod(IncomeLiability x, IncomeLiability y) {
            // Earlier DateBegin sorts first; equal dates fall back to comparing ShowTitleWithNote.
            int dateOfOccur = DateTime.Compare(x.DateBegin, y.DateBegin);
            if (dateOfOccur == 0) {
                return String.Compare(x.ShowTitleWithNote, y.ShowTitleWithNote);
            }
            else {
                return dateOfOccur;
            }
        }
        // Hash String 依據應付民眾的科目而定
        private string computeBillHash(DateTime deadline, List<IncomeLiability> liabilities, List<string> discountArgs) {
            // A copy is sorted so the caller's list order is left as it is and does not affect the
            // hash.
            List<IncomeLiability> liaWithoutRecept = new List<IncomeLiability>();
            liaWithoutRecept.AddRange(liabilities);
            // Every liability contributes its GUID, whether receipted or not.
            liaWithoutRecept.Sort(compareIncomeLiabilityByGuid);
            StringBuilder builder = new StringBuilder();
            // The deadline is included down to the second, so the same items with a different
            // deadline hash differently.
            builder.Append(deadline.ToString("yyyyMMddHHmmss") + ";");
            // 只將 GUID 放入buffer內
            foreach (IncomeLiability l in liaWithoutRecept) {
                builder.Append(l.LiabilityGUID + ";");
            }
            // Discounts are sorted before appending, so their order does not matter.
            if (discountArgs != null) {
                List<string> sortedDiscounts = new List<string>();
                sortedDiscounts.AddRange(discountArgs);
                sortedDiscounts.Sort();
                foreach (string discount in sortedDiscounts) {
                    builder.Append(discount + ";");
                }
            }
            else {
                // A null discount list writes "*;", which hashes differently from an empty list,
                // since an empty list appends nothing.
                builder.Append("*;");
            }
            // MD5 over the UTF-8 text gives 16 bytes.
            var hasher = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hashData = hasher.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
            // Sixteen bytes encode to 24 Base64 characters ending in "==", so the stored hash is
            // 22 characters.
            string hash = Convert.ToBase64String(hashData).Replace("=", "");
            return hash;
        }
        // initial values
        private void initializeApartmentOwners(DbSession dbSesion) {
            // Same rules as the constructor: a non-empty list, one apartment, and a single owner
            // when the apartment is empty. Loading the liabilities may query the database.
            List<IncomeLiability> liaList = this.Liabilities(dbSesion);
            int j = liaList.Count;
            if (j == 0) throw new ArgumentException("liabilities can't be empty");
            _apartmentGuid = liaList[0].ApartmentGUID;
            _ownerGuids = new List<string>();
            _ownerGuids.Add(liaList[0].OwnerGUID);
            //
            for (int i = 1; i < j; i += 1) {
                if (!_ownerGuids.Contains(liaList[i].OwnerGUID)) {
                    _ownerGuids.Add(liaList[i].OwnerGUID);
                }
                if (!_apartmentGuid.Equals(liaList[i].ApartmentGUID)) {
                    throw new ArgumentException("liabilities can't have one more ApartmentGuids");
                }
            }
            if (String.IsNullOrEmpty(_apartmentGuid)) {
                if (_ownerGuids.Count > 1) {
                    throw new ArgumentException("liabilities can't have one more Owners");
                }
            }
        }
        /// <summary>
        /// Draws random codes until none matches an existing write-off's ending, then returns
        /// header plus prefix plus ten characters, twelve characters in total.
        /// </summary>
        private string getRandomWriteOff(char header, char prefix, DbSession dbSession) {
            string writeOff = "";
            for (; ; ) {
                // Ten uppercase hexadecimal characters from a new GUID, following the prefix
                // character.
                writeOff = prefix + System.Guid.NewGuid().ToString().Replace("-", "").ToUpper().Substring(0, 10);
                // The leading '%' matches any header, so the prefix-and-random part is unique
                // across all write-offs regardless of header.
                int count = dbSession.QueryScaleData(Bill.TABLE_NAME, new String[] { Bill.COL_2_WRITEOFF }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }, new Object[] { "%" + writeOff });
                if (count == 0) {
                    break;
                }
            }
            // The header is added only after the uniqueness test.
            return header + writeOff;
        }
        private void initializeLiabilities(DbSession dbSession) {
            // Runs only when the cache is empty. It loads each liability from its GUID, regroups
            // the lists, re-sorts them, and rewrites _liabilityGuids in sorted order.
            if (this._liabilities == null) {
                // A null GUID list means the bill has no source for its liabilities, so a plain
                // Exception is thrown.
                if (this._liabilityGuids == null) {
                    throw new Exception("Invalid Bill");
                }
                // Token results are rebuilt from scratch, so the list is cleared before any
                // liability is read.
                _tokenResults.Clear();
                this._liabilities = new List<IncomeLiability>();
                this._pastLiabilities = new List<IncomeLiability>();
                this._currLiabilities = new List<IncomeLiability>();
                this._repaidLiabilities = new List<IncomeLiability>();
                foreach (String guid in this._liabilityGuids) {
                    bool _isRepaid = false;
                    String isReceipt;
                    // The '*' prefix marks a repaid liability; it is stripped before the lookup by
                    // GUID.
                    if (guid.StartsWith("*")) {
                        _isRepaid = true;
                        isReceipt = guid.Substring(1);
                    }
                    else {
                        isReceipt = guid;
                    }
                    IncomeLiability il = null;
                    try {
                        il = new IncomeLiability(dbSession, isReceipt);

                    }
                    catch (Exception e) {
                        throw e;
                    }
                    this._liabilities.Add(il);
                    // Repaid status comes from the stored prefix, not from the loaded liability.
                    if (_isRepaid) {
                        _repaidLiabilities.Add(il);
                    }
                    else if (il.DateEnd <= this.StartTime) {
                        this._pastLiabilities.Add(il);
                    }
                    else {
                        this._currLiabilities.Add(il);
                        extractTokenResult(this._tokenResults, il);
                    }
                }
                //
                this._liabilities.Sort(CompareIncomeLiabilityByPeriod);
                // Each sub-list is sorted separately with the same period order.
                this._repaidLiabilities.Sort(CompareIncomeLiabilityByPeriod);
                this._pastLiabilities.Sort(CompareIncomeLiabilityByPeriod);
                this._currLiabilities.Sort(CompareIncomeLiabilityByPeriod);

                // The GUID list is rebuilt to follow the sorted order while keeping the '*'
                // markers.
                this._liabilityGuids.Clear();
                foreach (IncomeLiability il in this._liabilities) {
                    // Membership in the repaid list decides whether the '*' is restored.
                    if (this._repaidLiabilities.Contains(il)) {
                        this._liabilityGuids.Add("*" + il.LiabilityGUID);
                    }
                    else {
                        this._liabilityGuids.Add(il.LiabilityGUID);
                    }
                }
                // Same split as the constructor: current overcharge items are counted in the past
                // charge.
                int totalOverchargeCharge = IncomeLiability.ComputeTotalCharge((from L in this._currLiabilities where (L.Category == LiabilityCategory.INCOME_OVERCHARGE) select L).ToList());
                int notOverchargecurr = IncomeLiability.ComputeTotalCharge(this._currLiabilities) - totalOverchargeCharge;
                this._pastCharge = IncomeLiability.ComputeTotalCharge(this._pastLiabilities) + totalOverchargeCharge;
                this._totalCharge = notOverchargecurr + this._pastCharge;
                this._totalToken = TokenResult.ComputeTotalToken(this._tokenResults);
                this._feedToken = TokenResult.ComputeFeedToken(this._tokenResults, null);
                // Current charge is the non-overcharge current total directly, equal to total
                // minus past.
                this._currCharge = notOverchargecurr;
            }
        }
        /// <summary>
        /// 取得付款方式，要注意，如果沒有付款，也會顯示「(尚未繳納)」
        /// </summary>
        public String QueryReceiptMethod(DbSession dbSession) {
            // The receipt method is chosen by receipt number: an unreceipted bill reports
            // "(尚未繳納)", and otherwise known prefixes map to a label.
            if (!IsReceipt) {
                return "(尚未繳納)";
            }
            else if (ReceiptNumber.Equals("(開帳設定)")) {
                // "(開帳設定)" is matched exactly and returned as is.
                return "(開帳設定)";
            }
            else if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_CASH)) {
                return "現金";
            }
            else if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_CHECK)) {
                return "支票";
            }
            else if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT)
                  || ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT_TEMP)) {
                // The in-transit prefixes are tested before the plain deposit prefix, so a number
                // matching both is handled by this branch.
                return "超商代收";
            }
            else if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT)) {
                // Deposit receipts read the owner column of the matching asset flow. A missing
                // flow throws an exception that names the receipt number.
                DataRow rowTemp = dbSession.QuerySingleDataRow(AssetFlow.TABLE_NAME, new string[] { AssetFlow.COL_6_OWNER }
                                                                    , new string[] { AssetFlow.COL_5_RECEIPTNUMBER }
                                                                    , new object[] { ReceiptNumber });
                if (rowTemp == null) {
                    throw new Exception("無效的收據編號: " + ReceiptNumber);
                }
                // When the owner text contains '@', the part after the first '@' is returned as
                // the method; otherwise a generic wording is used.
                string[] detail = rowTemp[0].ToString().Split('@');
                if (detail.Length > 1) {
                    return detail[1];
                }
                else {
                    return "匯款或超商代收";
                }
            }
            else if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_OTHER)) {
                return "自動扣抵";
            }
            else if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN)) {
                return "點數消費";
            }
            else //  CNT-####(###) opener
            {
                // Any other number is taken as a counter receipt. The single character at index 1
                // is used as the account of an AssetCenter subject, whose name is returned inside
                // "現金(...)".
                DataRow rowTemp = dbSession.QuerySingleDataRow(Subject.TABLE_NAME, new String[] { Subject.COL_2_NAME }
                                                                    , new String[] { Subject.COL_3_CATEGORY, Subject.COL_1_ACCOUNT }
                                                                    , new Object[] { SubjectCategory.AssetCenter, ReceiptNumber.Substring(1, 1) });
                if (rowTemp == null) {
                    throw new Exception("無效的收據編號: " + ReceiptNumber);
                }
                return "現金(" + rowTemp[0].ToString() + ")";
            }
        }
        #endregion

        /// <summary>
        /// Builds six message fields: head, the current local time, a summary of amounts and points
        /// wrapped in {I} tags, the payment line, the receipt number, and the comments joined with
        /// {N} or an empty string.
        /// </summary>
        private static string[] buildRestoreMessageParams(string head, Dictionary<string, int> receiptAmounts
                                , Dictionary<string, int> receiptTokens, List<string> comments
                                , int realReceipt, int realToken, string feedToken, string toSubjectGuid, string receiptNumber, string communityName) {
            // The fields are added in a fixed order, and the position of each one is the contract
            // with whatever consumes the array.
            List<string> fieldArray = new List<string>();
            fieldArray.Add(head);
            // The local clock is used here, not any receipt time.
            fieldArray.Add(DateTime.Now.ToString("yyyy年 MM月 dd日 HH時 mm分"));
            // 交易金額摘要
            List<string> summaryItems = new List<string>();
            // Money items are listed before point items, each thousands-grouped.
            foreach (string key in receiptAmounts.Keys) {
                summaryItems.Add("{I}" + key + " " + receiptAmounts[key].ToString("N0") + " 元{/I}");
            }
            foreach (string key in receiptTokens.Keys) {
                summaryItems.Add("{I}" + key + " " + receiptTokens[key].ToString("N0") + " 點{/I}");
            }
            // The feed-token text is added only when it is non-empty.
            if (!String.IsNullOrEmpty(feedToken)) {
                summaryItems.Add("{I}合計已" + feedToken + "{/I}");
            }
            fieldArray.Add(String.Join("", summaryItems));
            // 實繳收費摘要
            if (realReceipt == 0) {
                // With no money received, the line shows points, or "共計 0 元" when both are zero.
                if (realToken == 0) {
                    fieldArray.Add("共計 0 元");
                }
                else {
                    fieldArray.Add("共計 " + realToken.ToString("N0") + " 點");
                }
            }
            else {
                string chargeText = "";
                // A positive amount is worded as a payment, with the cheque wording only for the
                // subject "LIABSUB-252".
                if (realReceipt >= 0) {
                    if (toSubjectGuid == "LIABSUB-252") {
                        chargeText = "共計 " + realReceipt.ToString("N0") + " 元支票一張";
                    }
                    else {
                        chargeText = "共計 " + realReceipt.ToString("N0") + " 元";
                    }

                }
                else {
                    // A negative amount uses the refund wording.
                    chargeText = "共退還 " + realReceipt.ToString("N0") + " 元";
                }
                if (realToken != 0) {
                    chargeText = chargeText + "、" + realToken.ToString("N0") + " 點";
                }
                fieldArray.Add(chargeText);
            }
            // The receipt number is passed through unchanged.
            fieldArray.Add(receiptNumber);
            // Each comment is preceded by "{N}"; with no comments the field is empty, so the array
            // always has six entries.
            if (comments.Count > 0) {
                fieldArray.Add("{N}" + String.Join("{N}", comments));
            }
            else {
                fieldArray.Add("");
            }
            // Returns a new array each call.
            return fieldArray.ToArray();
        }
        #endregion
    }
}
