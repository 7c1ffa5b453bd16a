/*
 * Computes and lists stored-value (prepaid) balances kept as prepaid-category rows in the
 * liability table, split into four kinds that every int[4] here indexes in the same order:
 * general, management fee, facility, food. PrepaidType maps a liability title to one of these
 * slots by keyword, so a title's wording decides where its money counts. The balance queries sum
 * charges per title, fold them into the four slots, clamp negative slots to zero and may zero the
 * slots a write-off code does not accept. ConvertPrepaidTexts renders such an array as text,
 * ComputePrepaid splits a payment across it, and BuildPrepaidLiabilities turns that split into
 * negative liabilities. The flow queries list an apartment's prepaid movements after a cutoff plus
 * a summary of everything before it, and DeleteNotBackedBill removes an unpaid refund bill and its
 * liabilities in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public class PrepaidUtility
    {
        /// <summary>
        /// Slot indices into every four-element prepaid array in this class; PrepaidType,
        /// PrepaidTitle and the text labels all use this order.
        /// </summary>
        public const int TYPE_GENERAL = 0;
        public const int TYPE_MANAGEMENT = 1;
        public const int TYPE_FACILITY = 2;
        public const int TYPE_FOOD = 3;
        /// <summary>
        /// Community-wide totals, not per owner. A row counts only if it has a receipt or a
        /// negative charge, so positive top-ups that were never received are left out while
        /// deductions always count. Rows from the database server's current time onward are
        /// excluded through GetDate().
        /// </summary>
        public static int[] QueryPrepaidAmount(DbSession dbSession)
        {
            int[] prepaids = new int[4];//依序:通用, 管理費, 設施費, 伙食費

            DataTable dtTemp = dbSession.QuerySQL("SELECT " + Liability.COL_2_TITLE + ",SUM(" + Liability.COL_A_CHARGE + ") FROM " + Liability.TABLE_NAME + " WHERE " +
                Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() + " AND (" + Liability.COL_8_RECEIPT + "<>'' OR " + Liability.COL_A_CHARGE + "<0)" +
                " AND " + Liability.COL_D_CREATETIME + "<=GetDate() GROUP BY " + Liability.COL_2_TITLE);
            // Several titles can map to the same slot and are added together. For example, sums of
            // 500 and -200 for two general-matching titles give slot 0 = 300.
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string item = drTemp[0].ToString();
                // Convert.ToInt32 throws if a summed value does not fit in an int.
                int amount = System.Convert.ToInt32(drTemp[1]);
                prepaids[PrepaidType(item)] += amount;
            }
            // Clamping happens after all titles are folded in, so one slot's deficit never reduces
            // another slot. A slot total of -200 is reported as 0.
            for (int i = 0; i < 4; i++)
            {
                if (prepaids[i] < 0)
                    prepaids[i] = 0;
            }
            return prepaids;
        }
        /// <summary>
        /// 查詢住戶在進行預計付款操作時的所擁有的儲值清單
        /// </summary>
        /// <param name="dbSession">資料庫物件</param>
        /// <param name="owner">住戶GUID, 可以為公設, 管理費伙食費或非住戶方均可</param>
        /// <param name="time">實際付款時間</param>
        /// <param name="writeOff">實際付款沖銷方式, 只有當沖銷方式不接受該類預付款或退款時, 讓該類預付款不回傳(但不可退款但可使用的通用預收不會列入計算)</param>
        public static List<string> QueryPrepaidAmountTexts(DbSession dbSession, string owner, DateTime time, char writeOff = 'F')
        {
            // Same receipt and negative-charge filter as the community total. Rows are limited to
            // those whose apartment or owners column equals owner and whose creation time is at or
            // before time, and time is sent with microseconds so rows later in the same second are
            // excluded.
            int[] prepaids = new int[4];//依序:通用, 管理費, 設施費, 伙食費
            DataTable dtTemp = dbSession.QuerySQL("SELECT " + Liability.COL_2_TITLE + ",SUM(" + Liability.COL_A_CHARGE + ") FROM " + Liability.TABLE_NAME + " WHERE " +
                Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() + " AND (" + Liability.COL_8_RECEIPT + "<>'' OR " + Liability.COL_A_CHARGE + "<0) AND (" +
                Liability.COL_6_APARTMENT + "='" + SqlQuote(owner) + "' OR " + Liability.COL_7_OWNERS + "='" + SqlQuote(owner) + "') AND " + Liability.COL_D_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "' GROUP BY " + Liability.COL_2_TITLE);
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string item = drTemp[0].ToString();
                int amount = System.Convert.ToInt32(drTemp[1]);
                prepaids[PrepaidType(item)] += amount;
            }
            for (int i = 0; i < 4; i++)
            {
                if (prepaids[i] < 0)
                    prepaids[i] = 0;
            }
            // With the default 'F', all slots are kept. 'B' keeps general and food, 'D' and 'E'
            // keep only general, and any other character zeroes every slot, so the result is
            // empty.
            switch (writeOff)
            {
                case 'D':
                case 'E':
                    //需清理通用以外的儲值資訊
                    prepaids[TYPE_MANAGEMENT] = 0;
                    prepaids[TYPE_FACILITY] = 0;
                    prepaids[TYPE_FOOD] = 0;
                    break;
                case 'B':
                    //需清理管理費與公設的儲值資訊
                    prepaids[TYPE_MANAGEMENT] = 0;
                    prepaids[TYPE_FACILITY] = 0;
                    break;
                case 'F':
                    //不須清理任何資訊
                    break;
                default:
                    //其餘視為不接受任何類別的沖銷
                    prepaids[TYPE_GENERAL] = 0;
                    prepaids[TYPE_MANAGEMENT] = 0;
                    prepaids[TYPE_FACILITY] = 0;
                    prepaids[TYPE_FOOD] = 0;
                    break;
            }
            // Only positive slots become text, so an empty list means nothing is usable under this
            // write-off code.
            return ConvertPrepaidTexts(prepaids);
        }

        /// <summary>
        /// 個住戶的儲值餘額清單(key為住戶GUID):索引0:通用儲值, 1:管理費, 2:設施費, 3:伙食費
        /// </summary>
        public static Dictionary<string, int[]> QueryOwnerPrepaidAmount(DbSession dbSession)
        {
            // Returns, per payer key, the four clamped balances, keeping only keys with at least
            // one positive slot.
            Dictionary<string, int[]> results = new Dictionary<string, int[]>();
            //公設存在的意義:
            //1. 若公設為allZero, 則他存在的意義是存下預收品名, 可以對個住戶進行儲值額度的初始儲值設定
            //2. 若公設不為allZero, 則他存在的意義當然是代表少收或不收多少公設
            DataTable dtTemp = dbSession.QuerySQL("SELECT " + Liability.COL_6_APARTMENT + "," + Liability.COL_7_OWNERS + "," + Liability.COL_2_TITLE + ",SUM(" + Liability.COL_A_CHARGE + ") FROM " + Liability.TABLE_NAME + " WHERE " +
                Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() + " AND (" + Liability.COL_8_RECEIPT + "<>'' OR " + Liability.COL_A_CHARGE + "<0)" +
                " AND " + Liability.COL_D_CREATETIME + "<=GetDate() GROUP BY " + Liability.COL_6_APARTMENT + "," + Liability.COL_7_OWNERS + "," + Liability.COL_2_TITLE);
            // Uses the same receipt or negative-charge filter as the other balance queries,
            // grouped by apartment, owners and title, so one payer can yield several rows.
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string apart = drTemp[0].ToString();
                string owner = drTemp[1].ToString();
                string title = drTemp[2].ToString();
                // A row with an apartment is keyed by the apartment GUID. Otherwise it is keyed by
                // "*" plus the owners value, for example owners "abc" with no apartment becomes
                // "*abc", so apartment keys and non-resident keys stay apart.
                int amount = System.Convert.ToInt32(drTemp[3]);
                //如果有標明戶別, 則以戶別為基礎
                if (!String.IsNullOrEmpty(apart))
                    owner = apart;
                else
                    owner = "*" + owner;//非住戶前墜*號以示區別
                // The array is stored in the dictionary before it is filled, so adding into
                // prepaids updates the stored entry directly.
                int[] prepaids;
                if (results.ContainsKey(owner))
                    prepaids = results[owner];
                else
                {
                    prepaids = new int[4];
                    results.Add(owner, prepaids);
                }
                prepaids[PrepaidType(title)] += amount;
            }
            // Empty keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its Keys throws InvalidOperationException.
            List<string> emptyKeys = new List<string>();
            foreach (string owner in results.Keys)
            {
                int[] prepaids = results[owner];
                bool isEmpty = true;
                // Clamps each slot to zero in place. An entry is empty when no slot is positive,
                // for example {0,-50,0,0} becomes {0,0,0,0} and is removed.
                for (int i = 0; i < 4; i++)
                {
                    if (prepaids[i] > 0)
                        isEmpty = false;
                    else
                        prepaids[i] = 0;
                }
                if (isEmpty) emptyKeys.Add(owner);
            }
            foreach (string key in emptyKeys)
            {
                results.Remove(key);
            }
            return results;
        }
        /// <summary>
        /// Loads full liability rows that look like recorded prepaid refunds: prepaid category,
        /// negative charge, receipt starting with "*", title ending in "已退款", and end date strictly
        /// after deadline.
        /// </summary>
        public static List<IncomeLiability> QueryOwnerPrepaidBacked(DbSession dbSession, DateTime deadline)
        {
            List<IncomeLiability> results = new List<IncomeLiability>();
            // deadline is formatted as a date only, so the comparison is against midnight at the
            // start of that day.
            DataTable dtTemp = dbSession.QueryDataTable("SELECT * FROM " + Liability.TABLE_NAME + " WHERE " +
                Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() + " AND " + Liability.COL_A_CHARGE +
                "<0 AND " + Liability.COL_8_RECEIPT + " LIKE '*%' AND " + Liability.COL_4_DATEEND + ">'" + deadline.ToString("yyyy/MM/dd") + "' AND " + Liability.COL_2_TITLE + " LIKE '%已退款'");
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                results.Add(new IncomeLiability(drTemp));
            }
            return results;
        }
        /// <summary>
        /// 查詢未入帳的退款帳單
        /// </summary>
        public static List<ExpenseBill> QueryNotBackBills(DbSession dbSession)
        {
            // Selects bills whose receipt number equals the empty string, whose live flag is true
            // and whose write-off code starts with "2V", and wraps each row in an ExpenseBill.
            DataTable dtTemp = dbSession.QueryDataTable(Bill.TABLE_NAME, null, new string[] { Bill.COL_8_RECEIPTNUMBER, Bill.COL_D_ISLIVE, Bill.COL_2_WRITEOFF },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.LIKE },
                new object[] { "", true, "2V%" }, new string[] { Bill.COL_C_CREATETIME });
            List<ExpenseBill> results = new List<ExpenseBill>();
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                results.Add(new ExpenseBill(drTemp));
            }
            return results;
        }
        /// <summary>
        /// Does nothing when the bill is already paid or its write-off code does not start with
        /// "2V". Otherwise it deletes the bill's liabilities, the liabilities that reference them,
        /// and then the bill, all in one transaction.
        /// </summary>
        public static void DeleteNotBackedBill(DbSession dbSession, string billGuid)
        {
            try
            {
                dbSession.TransactionBegin();
                ExpenseBill bill = new ExpenseBill(dbSession, billGuid);
                // The early exits still commit, so the transaction opened above is always closed
                // on these paths.
                if (bill.IsPaid)
                {
                    dbSession.TransactionCommit();
                    return;
                }
                if (!bill.WriteOffCode.StartsWith("2V"))
                {
                    dbSession.TransactionCommit();
                    return;
                }
                List<string> idxs = new List<string>();
                foreach (ExpenseLiability liability in bill.Liabilities(dbSession))
                {
                    idxs.Add(liability.LiabilityGUID);
                }
                // Deletes all of the bill's own liabilities in one call by matching the GUID
                // column against the collected list.
                dbSession.Delete(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID }, new object[] { idxs });
                foreach (string idx in idxs)
                {
                    // Builds the prefix Base64(UTF-8 bytes of the liability GUID) plus "^". Any
                    // liability whose items column begins with that prefix refers to a deleted
                    // liability, and it is removed with a LIKE prefix match.
                    string otherInfo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(idx)) + "^";
                    dbSession.Delete(Liability.TABLE_NAME, new string[] { Liability.COL_9_ITEMS }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }, new object[] { otherInfo + "%" });
                }
                // The bill row is deleted last, after every liability tied to it.
                dbSession.Delete(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new object[] { billGuid });
                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                // Any failure, including a bill that cannot be loaded, undoes all deletes in this
                // call and the exception is thrown again to the caller.
                dbSession.TransactionRollback();
                throw ex;
            }
        }
        /// <summary>
        /// Returns the same array that QueryPrepaidAmountTexts turns into text. It uses the same
        /// owner and time filter, clamping and write-off switch, and the two return matching
        /// figures only while both are kept identical.
        /// </summary>
        public static int[] QueryPrepaidAmount(DbSession dbSession, string owner, DateTime time, char writeOff = 'F')
        {
            int[] prepaids = new int[4];//依序:通用, 管理費, 設施費, 伙食費

            DataTable dtTemp = dbSession.QuerySQL("SELECT " + Liability.COL_2_TITLE + ",SUM(" + Liability.COL_A_CHARGE + ") FROM " + Liability.TABLE_NAME + " WHERE " +
                Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() + " AND (" + Liability.COL_8_RECEIPT + "<>'' OR " + Liability.COL_A_CHARGE + "<0)" +
                " AND (" + Liability.COL_6_APARTMENT + "='" + SqlQuote(owner) + "' OR " + Liability.COL_7_OWNERS + "='" + SqlQuote(owner) + "') AND " + Liability.COL_D_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "' GROUP BY " + Liability.COL_2_TITLE);
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string item = drTemp[0].ToString();
                int amount = System.Convert.ToInt32(drTemp[1]);
                prepaids[PrepaidType(item)] += amount;
            }
            for (int i = 0; i < 4; i++)
            {
                if (prepaids[i] < 0)
                    prepaids[i] = 0;
            }
            // 'F' keeps every slot, 'B' zeroes management and facility, 'D' and 'E' keep only
            // general, and any other code zeroes all four.
            switch (writeOff)
            {
                case 'D':
                case 'E':
                    //需清理通用以外的儲值資訊
                    prepaids[TYPE_MANAGEMENT] = 0;
                    prepaids[TYPE_FACILITY] = 0;
                    prepaids[TYPE_FOOD] = 0;
                    break;
                case 'B':
                    //需清理管理費與公設的儲值資訊
                    prepaids[TYPE_MANAGEMENT] = 0;
                    prepaids[TYPE_FACILITY] = 0;
                    break;
                case 'F':
                    //不須清理任何資訊
                    break;
                default:
                    //其餘視為不接受任何類別的沖銷
                    prepaids[TYPE_GENERAL] = 0;
                    prepaids[TYPE_MANAGEMENT] = 0;
                    prepaids[TYPE_FACILITY] = 0;
                    prepaids[TYPE_FOOD] = 0;
                    break;
            }
            return prepaids;
        }
        /// <summary>
        /// Needs at least four elements and skips slots of zero or less. Labels follow the
        /// PrepaidType keywords, so {1200,0,0,50} gives "通用儲值 1,200 元" and "餐飲儲值 50 元". The N0
        /// separator depends on the current culture.
        /// </summary>
        public static List<string> ConvertPrepaidTexts(int[] prepaids)
        {
            string[] prepaidTitle = new string[] { "通用", "管理費", "公設", "餐飲" };
            List<string> texts = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                if (prepaids[i] <= 0)
                    continue;
                texts.Add(prepaidTitle[i] + "儲值 " + prepaids[i].ToString("N0") + " 元");
            }
            return texts;
        }
        //回傳所需扣抵總額度
        public static int[] ComputePrepaid(int amount, int[] prepaids)
        {
            // Works on a copy so the caller's balances stay unchanged.
            int[] paids = new int[] { prepaids[0], prepaids[1], prepaids[2], prepaids[3] };
            // Spends slots from food (index 3) down to general (index 0), so general stored value
            // is used last. For amount 1000 and {500,300,0,400}: slot 3 gives 400 (600 left), slot
            // 2 gives 0, slot 1 gives 300 (300 left), and slot 0 gives only 300, giving
            // {300,300,0,400}.
            for (int i = paids.Length - 1; i >= 0; i--)
            {
                if (paids[i] < amount)
                    amount -= paids[i];
                else
                {
                    // Once the amount is covered, every lower slot gets the remaining 0. If the
                    // balances cannot cover the amount, the result equals the full balances and
                    // the shortfall is not reported.
                    paids[i] = amount;
                    amount = 0;
                }
            }
            return paids;
        }
        /// <summary>
        /// Turns a deduction plan, such as ComputePrepaid's result, into one prepaid-category
        /// liability per positive slot. Each charge is negated, so the balance queries count these
        /// rows through their negative-charge condition even without a receipt.
        /// </summary>
        public static List<IncomeLiability> BuildPrepaidLiabilities(int[] prepaids, string creatorGuid, string apartmentGuid, string ownerGuid, DateTime createTime)
        {
            List<IncomeLiability> result = new List<IncomeLiability>();
            for (int i = 0; i < 4; i++)
            {
                int prepaid = prepaids[i];
                if (prepaid <= 0)
                    continue;
                IncomeLiabilityItem detail = new IncomeLiabilityItem();
                detail.Guid = "";
                detail.Spec = "";
                detail.Title = "";
                string title;
                // Each title contains the keyword of its own slot, so PrepaidType maps it back to
                // the same index. For example "消費公設儲值額度" contains "公設" and maps to 2.
                switch (i)
                {
                    case TYPE_MANAGEMENT:
                        title = "消費管理費儲值額度";
                        break;
                    case TYPE_FACILITY:
                        title = "消費公設儲值額度";
                        break;
                    case TYPE_FOOD:
                        title = "消費餐飲儲值額度";
                        break;
                    default:
                        title = "消費通用儲值額度";
                        break;
                }
                detail.ChargeMethod = "直接扣抵";
                detail.TokenMethod = "";
                // The item detail is marked as a direct deduction with token deadline "999912",
                // and the liability gets DbDateTime.INFINITE_TIME.
                detail.TokenDeadline = "999912";
                IncomeLiability liability = new IncomeLiability(creatorGuid, LiabilityCategory.OTHER_PREPAY, title, apartmentGuid, ownerGuid, detail, -prepaid, 0, createTime, DbDateTime.INFINITE_TIME, true);
                result.Add(liability);
            }
            return result;
        }

        /// <summary>
        /// 查詢特定戶別明細記錄
        /// </summary>
        /// <param name="apartmentGuid">戶別GUID</param>
        /// <param name="afterDay">分界值, 代表預收款彙總至何時的分界值</param>
        public static List<PrepaidBill> QueryApartmentPrepaidFlows(DbSession dbSession, string apartmentGuid, DateTime afterDay)
        {
            //取得指定時間之前, 各個預收款之總額度
            List<PrepaidSummary> prepaidSummarys = QueryApartmentPrepaidFlowsSummary(dbSession, apartmentGuid, afterDay);
            // Folds summary rows by the same keyword order as PrepaidType. Unlike PrepaidType, a
            // title matching no keyword is dropped here rather than counted as general.
            int[] counts = new int[4];
            int[] prepaids = new int[4];
            foreach (PrepaidSummary prepaidSummary in prepaidSummarys)
            {
                //欄位說明: title, charge, counts
                if (prepaidSummary.title.Contains("通用"))
                {
                    prepaids[TYPE_GENERAL] += prepaidSummary.charge;
                    counts[TYPE_GENERAL] += prepaidSummary.count;
                }
                else if (prepaidSummary.title.Contains("管理費"))
                {
                    prepaids[TYPE_MANAGEMENT] += prepaidSummary.charge;
                    counts[TYPE_MANAGEMENT] += prepaidSummary.count;
                }
                else if (prepaidSummary.title.Contains("公設"))
                {
                    prepaids[TYPE_FACILITY] += prepaidSummary.charge;
                    counts[TYPE_FACILITY] += prepaidSummary.count;
                }
                else if (prepaidSummary.title.Contains("餐飲"))
                {
                    prepaids[TYPE_FOOD] += prepaidSummary.charge;
                    counts[TYPE_FOOD] += prepaidSummary.count;
                }
            }
            //開始組出一筆初始化預收金額帳單
            PrepaidBill summaryBill = new PrepaidBill(dbSession, prepaids, counts);

            //查詢指定時間後的戶別預收款資料
            DataTable dtTemp = dbSession.QueryDataTable(Liability.TABLE_NAME,
                new string[] { Liability.COL_0_GUID, Liability.COL_2_TITLE, Liability.COL_A_CHARGE, Liability.COL_8_RECEIPT, Liability.COL_D_CREATETIME },
                new string[] { Liability.COL_1_CATEGORY, Liability.COL_6_APARTMENT, Liability.COL_D_CREATETIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.GT },
                new object[] { LiabilityCategory.OTHER_PREPAY, apartmentGuid, afterDay.ToString("yyyy/MM/dd HH:mm:ss.ffffff") }
                );
            // With no rows after afterDay, the result is just the summary entry.
            List<PrepaidBill> prepaidBills = new List<PrepaidBill>();
            // The query above matches by apartment only, not by the owners column, and takes rows
            // strictly after afterDay whether or not they have a receipt.
            if (dtTemp.Rows.Count == 0)
            {
                prepaidBills.Add(summaryBill);
                return prepaidBills;
            }
            List<string> receiptBills = new List<string>();
            List<string> billInfos = new List<string>();
            List<string> refundBills = new List<string>();
            // Receipts starting with "(" are ignored. A "*" receipt names a refund bill whose GUID
            // follows the star, and any other non-empty receipt is a bill GUID. Rows without a
            // receipt are not turned into entries.
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string guid = drTemp[Liability.COL_0_GUID].ToString();
                string receipt = drTemp[Liability.COL_8_RECEIPT].ToString();
                if (string.IsNullOrEmpty(receipt))
                {
                    billInfos.Add(guid);
                }
                else
                {
                    if (receipt.StartsWith("("))
                        continue;
                    if (receiptBills.Contains(receipt))
                        continue;
                    if (receipt.StartsWith("*"))
                        refundBills.Add(receipt.Substring(1));
                    else
                        receiptBills.Add(receipt);
                }
            }
            List<string> queryBills = new List<string>();
            queryBills.AddRange(receiptBills);
            queryBills.AddRange(refundBills);

            // Loads every referenced bill with a single IN query, keyed by GUID for the lookups
            // below.
            DataTable dtBills = dbSession.QueryDataTable(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new DbSession.WhereOp[] { DbSession.WhereOp.IN }, new object[] { queryBills });
            Dictionary<string, IncomeBill> dicBills = new Dictionary<string, IncomeBill>();
            foreach (DataRow drBill in dtBills.Rows)
            {
                string billGuid = drBill[Bill.COL_0_GUID].ToString();
                dicBills.Add(billGuid, new IncomeBill(drBill));
            }
            // Produces one entry per distinct receipt string, so a bill with several prepaid
            // liabilities appears once. "*X" and "X" are different strings, so the same bill can
            // appear once as a refund and once as a payment.
            HashSet<string> listed = new HashSet<string>();
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string receipt = drTemp[Liability.COL_8_RECEIPT].ToString();
                if (!listed.Add(receipt))
                    continue;
                if (receipt.StartsWith("*"))
                {
                    string receiptGuid = receipt.Substring(1);
                    // A refund receipt whose bill was not loaded throws KeyNotFoundException. A
                    // normal receipt with no loaded bill is skipped.
                    prepaidBills.Add(new PrepaidBill(dbSession, dicBills[receiptGuid], true));
                }
                else
                {
                    if (dicBills.ContainsKey(receipt))
                        prepaidBills.Add(new PrepaidBill(dbSession, dicBills[receipt]));
                }
            }

            // Sorts by time, then by amount. The summary is appended after sorting, so it is
            // always the last element.
            prepaidBills.Sort(PrepaidBill.Compare);
            prepaidBills.Add(summaryBill);
            return prepaidBills;
        }


        /// <summary>
        /// 查詢特定戶別明細記錄
        /// </summary>
        /// <param name="apartmentGuid">戶別GUID</param>
        /// <param name="afterDay">分界值, 代表預收款彙總至何時的分界值</param>
        public static List<PrepaidLiability> QueryApartmentPrepaidFlows2(DbSession dbSession, string apartmentGuid, DateTime afterDay, bool isContainSummary = true)
        {
            // Variant that yields one entry per liability row rather than per bill, and leaves out
            // the summary when isContainSummary is false.
            PrepaidLiability summaryLiability = null;
            if (isContainSummary)
            {
                //取得指定時間之前, 各個預收款之總額度
                List<PrepaidSummary> prepaidSummarys = QueryApartmentPrepaidFlowsSummary(dbSession, apartmentGuid, afterDay);
                int[] counts = new int[4];
                int[] prepaids = new int[4];
                foreach (PrepaidSummary prepaidSummary in prepaidSummarys)
                {
                    //欄位說明: title, charge, counts
                    if (prepaidSummary.title.Contains("通用"))
                    {
                        prepaids[TYPE_GENERAL] += prepaidSummary.charge;
                        counts[TYPE_GENERAL] += prepaidSummary.count;
                    }
                    else if (prepaidSummary.title.Contains("管理費"))
                    {
                        prepaids[TYPE_MANAGEMENT] += prepaidSummary.charge;
                        counts[TYPE_MANAGEMENT] += prepaidSummary.count;
                    }
                    else if (prepaidSummary.title.Contains("公設"))
                    {
                        prepaids[TYPE_FACILITY] += prepaidSummary.charge;
                        counts[TYPE_FACILITY] += prepaidSummary.count;
                    }
                    else if (prepaidSummary.title.Contains("餐飲"))
                    {
                        prepaids[TYPE_FOOD] += prepaidSummary.charge;
                        counts[TYPE_FOOD] += prepaidSummary.count;
                    }
                }
                //開始組出一筆初始化預收金額帳單
                summaryLiability = new PrepaidLiability(dbSession, prepaids, counts);
            }
            //查詢指定時間後的戶別預收款資料
            DataTable dtTemp = dbSession.QueryDataTable(Liability.TABLE_NAME,
                new string[] { Liability.COL_0_GUID, Liability.COL_2_TITLE, Liability.COL_A_CHARGE, Liability.COL_8_RECEIPT, Liability.COL_D_CREATETIME },
                new string[] { Liability.COL_1_CATEGORY, Liability.COL_6_APARTMENT, Liability.COL_D_CREATETIME, Liability.COL_8_RECEIPT },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.GT, DbSession.WhereOp.NE },
                new object[] { LiabilityCategory.OTHER_PREPAY, apartmentGuid, afterDay.ToString("yyyy/MM/dd HH:mm:ss.ffffff"), "" }
                );
            // The query above also requires a non-empty receipt, so rows without a receipt never
            // appear here.
            List<PrepaidLiability> prepaidLiabilities = new List<PrepaidLiability>();
            if (dtTemp.Rows.Count == 0)
            {
                if (isContainSummary)
                    prepaidLiabilities.Add(summaryLiability);
                return prepaidLiabilities;
            }
            List<string> receiptBills = new List<string>();
            List<string> notReceiptBills = new List<string>();
            List<string> refundBills = new List<string>();
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string liaGuid = drTemp[Liability.COL_0_GUID].ToString();
                string receipt = drTemp[Liability.COL_8_RECEIPT].ToString();
                // Rows with a "(" receipt are listed from their own data and are not looked up as
                // bills. For "*" receipts the starred GUID is queried, and it may repeat in
                // receiptBills, which does no harm inside IN.
                if (receipt.StartsWith("("))
                    notReceiptBills.Add(liaGuid);
                else if (receipt.StartsWith("*"))
                {
                    refundBills.Add(receipt);
                    receiptBills.Add(receipt.Substring(1));
                }
                else
                {
                    if (receiptBills.Contains(receipt))
                        continue;
                    receiptBills.Add(receipt);
                }
            }

            DataTable dtBills = dbSession.QueryDataTable(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new DbSession.WhereOp[] { DbSession.WhereOp.IN }, new object[] { receiptBills });
            Dictionary<string, IncomeBill> dicBills = new Dictionary<string, IncomeBill>();
            foreach (DataRow drBill in dtBills.Rows)
            {
                string billGuid = drBill[Bill.COL_0_GUID].ToString();
                dicBills.Add(billGuid, new IncomeBill(drBill));
            }
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string liaGuid = drTemp[Liability.COL_0_GUID].ToString();
                string receipt = drTemp[Liability.COL_8_RECEIPT].ToString();

                // Each row yields its own entry, so a bill with three prepaid liabilities gives
                // three entries that share its receipt number and time. A bill missing from
                // dicBills throws KeyNotFoundException.
                if (receipt.StartsWith("*"))
                {
                    string receiptGuid = receipt.Substring(1);
                    prepaidLiabilities.Add(new PrepaidLiability(dbSession, drTemp, dicBills[receiptGuid]));
                }
                else if (notReceiptBills.Contains(liaGuid))
                    prepaidLiabilities.Add(new PrepaidLiability(dbSession, drTemp[Liability.COL_2_TITLE].ToString(), drTemp[Liability.COL_8_RECEIPT].ToString(), Convert.ToInt32(drTemp[Liability.COL_A_CHARGE]), Convert.ToDateTime(drTemp[Liability.COL_D_CREATETIME]), false));
                else
                    prepaidLiabilities.Add(new PrepaidLiability(dbSession, drTemp, dicBills[receipt]));
            }

            // Sorts by time and then amount; the summary, stamped with the current time, is added
            // after sorting so it stays last.
            prepaidLiabilities.Sort(PrepaidLiability.Compare);
            if (isContainSummary)
                prepaidLiabilities.Add(summaryLiability);
            return prepaidLiabilities;
        }

        /// <summary>
        /// 查詢特定戶別明細記錄
        /// </summary>
        public static List<PrepaidSummary> QueryApartmentPrepaidFlowsSummary(DbSession dbSession, string apartmentGuid, DateTime SummaryDay)
        {
            // Sums and counts charges per title for the apartment, using rows created strictly
            // before SummaryDay. Unlike the balance queries there is no receipt filter. COUNT
            // counts rows with a non-null charge.
            DataTable dtTemp = dbSession.QueryDataTable("SELECT " + Liability.COL_2_TITLE + ", SUM(" + Liability.COL_A_CHARGE + ") AS Summary, COUNT(" + Liability.COL_A_CHARGE + ") As Counts FROM " + Liability.TABLE_NAME + " WHERE " +
                Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() + " AND " + Liability.COL_6_APARTMENT + "='" + SqlQuote(apartmentGuid) + "' AND " + Liability.COL_D_CREATETIME + "<'" +
                SummaryDay.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "' group by " + Liability.COL_2_TITLE
                );
            List<PrepaidSummary> results = new List<PrepaidSummary>();
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string title = drTemp[Liability.COL_2_TITLE].ToString();
                int Summary = Convert.ToInt32(drTemp["Summary"]);
                int Counts = Convert.ToInt32(drTemp["Counts"]);
                results.Add(new PrepaidSummary(title, Summary, Counts));
            }
            return results;
        }
        public static Dictionary<string, List<CommunityPrepaidSummary>> QueryCommunityPrepaidFlowsSummary(DbSession dbSession, DateTime SummaryDay)
        {
            // The inner join keeps only liabilities whose receipt equals a bill GUID exactly, so
            // starred refund receipts, "(" receipts and empty receipts are left out. The cutoff is
            // the bill's receipt time, not the liability's creation time.
            DataTable dtTemp = dbSession.QueryDataTable(
                "SELECT " + Liability.COL_6_APARTMENT + "," +
                Liability.COL_2_TITLE + ", SUM(" + Liability.COL_A_CHARGE + ") AS Summary FROM " +
                "( " +
                "SELECT " + Liability.TABLE_NAME + ".*," + Bill.TABLE_NAME + "." + Bill.COL_A_RECEIPTTIME +
                " FROM " + Liability.TABLE_NAME + " INNER JOIN " + Bill.TABLE_NAME + " ON " + Liability.TABLE_NAME + "." + Liability.COL_8_RECEIPT + "=" + Bill.TABLE_NAME + "." + Bill.COL_0_GUID +
                " WHERE " + Liability.TABLE_NAME + "." + Liability.COL_1_CATEGORY + "=" + ((int)LiabilityCategory.OTHER_PREPAY).ToString() +
                " AND " + Bill.TABLE_NAME + "." + Bill.COL_A_RECEIPTTIME + "<'" + SummaryDay.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "'" +
                ") " +
                "AS TEMP group by " + Liability.COL_6_APARTMENT + "," + Liability.COL_2_TITLE + " order by " + Liability.COL_6_APARTMENT
                );
            // Groups the rows per apartment GUID, creating each list on its first row, and keeps
            // them in the order the query returns them.
            Dictionary<string, List<CommunityPrepaidSummary>> results = new Dictionary<string, List<CommunityPrepaidSummary>>();
            List<CommunityPrepaidSummary> prepaidSummarys = new List<CommunityPrepaidSummary>();
            foreach (DataRow drTemp in dtTemp.Rows)
            {
                string apartmentGuid = drTemp[Liability.COL_6_APARTMENT].ToString();
                string title = drTemp[Liability.COL_2_TITLE].ToString();
                int Summary = Convert.ToInt32(drTemp["Summary"]);
                if (!results.ContainsKey(apartmentGuid))
                {
                    results.Add(apartmentGuid, new List<CommunityPrepaidSummary>());
                }
                results[apartmentGuid].Add(new CommunityPrepaidSummary(title, Summary, apartmentGuid));
            }
            return results;
        }

        /// <summary>
        /// Enables a slot when any prepaid-category goods item name contains its keyword. Names are
        /// checked in PrepaidType's order, but an unmatched name enables nothing instead of falling
        /// back to general.
        /// </summary>
        public static bool[] isPrepaidsEnabled(DbSession dbSession)
        {
            bool[] isEnabled = new bool[4];

            List<CALLANO.Data.GoodsCore.GoodsMenu2> menus = CALLANO.Data.GoodsCore.Goods2.QueryMenus(dbSession, (int)LiabilityCategory.OTHER_PREPAY, false);
            foreach (CALLANO.Data.GoodsCore.GoodsMenu2 menu in menus)
            {
                foreach (CALLANO.Data.GoodsCore.GoodsItem2 item in menu.Items)
                {
                    if (item.Name.Contains("通用"))
                        isEnabled[TYPE_GENERAL] = true;
                    else if (item.Name.Contains("管理費"))
                        isEnabled[TYPE_MANAGEMENT] = true;
                    else if (item.Name.Contains("公設"))
                        isEnabled[TYPE_FACILITY] = true;
                    else if (item.Name.Contains("餐飲"))
                        isEnabled[TYPE_FOOD] = true;
                }
            }
            return isEnabled;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a single-quoted SQL literal, for
        /// example O'Neil becomes O''Neil. Null becomes an empty string.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// One row of QueryApartmentPrepaidFlowsSummary: a title, its summed charge and its row
        /// count.
        /// </summary>
        public class PrepaidSummary
        {
            public string title;
            public int charge;
            public int count;
            public PrepaidSummary(string _title, int _charge, int _count)
            {
                title = _title;
                charge = _charge;
                count = _count;
            }
        }
        /// <summary>
        /// One apartment and title total from QueryCommunityPrepaidFlowsSummary; isRefund is left
        /// null by the constructor.
        /// </summary>
        public class CommunityPrepaidSummary
        {
            public string title;
            public int charge;
            public string apartGuid;
            public string isRefund;
            public CommunityPrepaidSummary(string _title, int _charge, string _apartGuid)
            {
                title = _title;
                charge = _charge;
                apartGuid = _apartGuid;
            }
        }
        /// <summary>
        /// Per-bill entry of QueryApartmentPrepaidFlows. amount is always the sum of the four
        /// relatedPrepaids slots, except in the single-title constructor, where it equals the
        /// charge.
        /// </summary>
        public class PrepaidBill
        {
            public IncomeBill bill;
            public DateTime time;
            public int amount;
            public bool isSummary;
            public int[] count;
            public int[] relatedPrepaids;
            public bool isRefund;
            public PrepaidBill(DbSession dbSession, int[] prepaidSummary, int[] _count, bool _isRefund = false)
            {
                bill = null;
                time = DbDateTime.INFINITE_TIME;
                isSummary = true;
                // The summary keeps a reference to the caller's array rather than a copy. Its time
                // is DbDateTime.INFINITE_TIME, so Compare places it after dated entries.
                relatedPrepaids = prepaidSummary;
                amount = relatedPrepaids[0] + relatedPrepaids[1] + relatedPrepaids[2] + relatedPrepaids[3];
                count = _count;
                isRefund = _isRefund;
            }
            public PrepaidBill(DbSession dbSession, IncomeBill _bill, bool _isRefund = false)
            {
                bill = _bill;
                isSummary = false;
                relatedPrepaids = new int[4];
                // Only the bill's prepaid-category liabilities are counted, each added to its
                // title's slot. The entry's time is the bill's receipt time.
                foreach (IncomeLiability liability in bill.Liabilities(dbSession))
                {
                    switch (liability.Category)
                    {
                        case LiabilityCategory.OTHER_PREPAY:
                            relatedPrepaids[PrepaidUtility.PrepaidType(liability.Title)] += liability.Charge;
                            break;
                    }
                }
                time = _bill.ReceiptTime;
                amount = relatedPrepaids[0] + relatedPrepaids[1] + relatedPrepaids[2] + relatedPrepaids[3];
                isRefund = _isRefund;
            }
            public PrepaidBill(DbSession dbSession, string title, int charge, DateTime _time, bool _isRefund = false)
            {
                bill = null;
                isSummary = false;
                relatedPrepaids = new int[4];
                relatedPrepaids[PrepaidUtility.PrepaidType(title)] += charge;
                time = _time;
                amount = charge;
                isRefund = _isRefund;
            }
            /// <summary>
            /// Orders by time, then by ascending amount when times are equal, and is used as the
            /// Comparison for List.Sort.
            /// </summary>
            public static int Compare(PrepaidBill x, PrepaidBill y)
            {
                int diff = DateTime.Compare(x.time, y.time);
                if (diff == 0)
                    return x.amount - y.amount;
                return diff;
            }
        }
        /// <summary>
        /// Per-liability entry of QueryApartmentPrepaidFlows2, carrying a display title and number
        /// besides the slot amounts.
        /// </summary>
        public class PrepaidLiability
        {
            public IncomeBill bill;
            public DateTime time;
            public string title;
            public string number;
            public int amount;
            public bool isSummary;
            public int[] count;
            public int[] relatedPrepaids;
            public bool isRefund;
            public PrepaidLiability(DbSession dbSession, int[] prepaidSummary, int[] _count)
            {
                bill = null;
                // The summary is stamped with the current time and titled "儲值餘額". relatedPrepaids
                // refers to the caller's array, not a copy.
                time = DateTime.Now;
                title = "儲值餘額";
                number = "";
                isSummary = true;
                relatedPrepaids = prepaidSummary;
                amount = relatedPrepaids[0] + relatedPrepaids[1] + relatedPrepaids[2] + relatedPrepaids[3];
                count = _count;
                isRefund = false;
            }
            public PrepaidLiability(DbSession dbSession, DataRow liaRow, IncomeBill _bill)
            {
                bill = _bill;
                title = liaRow[Liability.COL_2_TITLE].ToString();
                // Number and time come from the bill's receipt number and receipt time, not from
                // the liability row. The entry is a refund when the row's receipt starts with "*".
                number = _bill.ReceiptNumber;
                isSummary = false;
                relatedPrepaids = new int[4];
                relatedPrepaids[PrepaidUtility.PrepaidType(liaRow[Liability.COL_2_TITLE].ToString())] += Convert.ToInt32(liaRow[Liability.COL_A_CHARGE]);
                time = _bill.ReceiptTime;
                amount = relatedPrepaids[0] + relatedPrepaids[1] + relatedPrepaids[2] + relatedPrepaids[3];
                isRefund = liaRow[Liability.COL_8_RECEIPT].ToString().StartsWith("*");
            }
            public PrepaidLiability(DbSession dbSession, string _title, string _number, int charge, DateTime _time, bool _isRefund = false)
            {
                // Used for rows that have no bill. The raw receipt text becomes the number, and
                // time and amount come from the row itself.
                bill = null;
                title = _title;
                number = _number;
                isSummary = false;
                relatedPrepaids = new int[4];
                relatedPrepaids[PrepaidUtility.PrepaidType(_title)] += charge;
                time = _time;
                amount = charge;
                isRefund = _isRefund;
            }
            public static int Compare(PrepaidLiability x, PrepaidLiability y)
            {
                int diff = DateTime.Compare(x.time, y.time);
                if (diff == 0)
                    return x.amount - y.amount;
                return diff;
            }
        }

        /// <summary>
        /// Keywords are checked in slot order, so a title containing both "通用" and "管理費" counts as
        /// general. A title matching nothing also counts as general, and a null title throws
        /// NullReferenceException.
        /// </summary>
        public static int PrepaidType(string title)
        {
            if (title.Contains("通用"))
                return TYPE_GENERAL;
            else if (title.Contains("管理費"))
                return TYPE_MANAGEMENT;
            else if (title.Contains("公設"))
                return TYPE_FACILITY;
            else if (title.Contains("餐飲"))
                return TYPE_FOOD;
            else
                return TYPE_GENERAL;
        }
        public static string PrepaidTitle(int type)
        {
            // Labels match the PrepaidType keywords, so PrepaidType(PrepaidTitle(t)) returns t for
            // t from 0 to 3.
            string[] titles = new string[] { "通用", "管理費", "公設", "餐飲" };
            try
            {
                return titles[type];
            }
            catch (Exception)
            {
                // An index outside 0–3 is reported with the type in the message, for example type
                // 4 gives "無效的儲值類型:4".
                throw new Exception("無效的儲值類型:" + type.ToString());
            }
        }
    }
}
