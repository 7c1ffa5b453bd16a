/*
 * Represents a deposit-in-transit liability, such as a cheque waiting for collection, stored as
 * one row of the Liability table and rebuilt from that row through setDataRow. A new instance
 * starts with an empty receipt and an unprocessed ProcessInformation, is inserted with AddToDB,
 * and is listed by QueryUncashedLiability until CashedDepositInTransits posts it. Cashing groups
 * the chosen liabilities by month, renumbers their receipt references across the flow, token and
 * bill tables, posts one bank transfer per liability, and settles any attached service fees into
 * one expense bill per month, all in one transaction. ProcessInformation keeps the collection and
 * cashing stages as caret-separated text in the discounts column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Sytetro.Database;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore
{
    public class DepositInTransitLiability : ILiability
    {
        #region constructor
        /// <summary>
        /// Builds an unsaved liability with a fresh GUID and a CreateTime of today's date with no
        /// time part. ReceiptGUID starts empty, which is what marks the liability as uncashed, and
        /// Process starts unprocessed, so SaveToText yields an empty string. The owners and
        /// serviceFees strings are later split on ';' by CashedDepositInTransits.
        /// </summary>
        public DepositInTransitLiability(string creatorGuid, string title, string owners, string serviceFees, int charge, DateTime begin, DateTime end)
        {
            LiabilityGUID = GuidString.New();
            CreateTime = DateTime.Today;

            Title = title;
            DateBegin = begin;
            DateEnd = end;

            CreatorGuid = creatorGuid;

            ReceiptGUID = "";
            OwnerGUIDs = owners;
            ServiceFeeGUIDs = serviceFees;
            Process = new ProcessInformation();

            // Empties the cache that Receipt fills on first use.
            _receipt = null;

            Charge = charge;
        }

        /// <summary>
        /// Loads the row whose GUID column equals liabilityGuid and fills every property from it
        /// through setDataRow.
        /// </summary>
        public DepositInTransitLiability(DbSession dbSession, string liabilityGuid)
        {
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID }, new object[] { liabilityGuid });

            setDataRow(row);
        }

        public DepositInTransitLiability(DataRow row)
        {
            setDataRow(row);
        }
        #endregion

        #region method
        /// <summary>
        /// Opens a transaction on the session and calls TestTime with DateBegin before inserting.
        /// If TestTime or the insert throws, nothing is kept: the transaction is rolled back and
        /// the exception is rethrown to the caller.
        /// </summary>
        public void AddToDB(DbSession dbSession)
        {
            dbSession.TransactionBegin();

            try
            {
                FinanceClosed.TestTime(dbSession, this.DateBegin);

                // columnNames and values are parallel arrays matched by position, so a new column
                // must be added at the same index in both.
                dbSession.Insert(Liability.TABLE_NAME, columnNames, values);

                dbSession.TransactionCommit();
            }
            catch (Exception ex) { dbSession.TransactionRollback(); throw ex; }
        }
        #endregion

        #region private method
        /// <summary>
        /// Reads back the columns that values writes, except category and apartment; Category is
        /// fixed by the class. The discounts column holds the ProcessInformation text, and
        /// LoadFromText throws when that text is not in its expected form.
        /// </summary>
        private void setDataRow(DataRow row)
        {
            LiabilityGUID = row[Liability.COL_0_GUID].ToString();
            Title = row[Liability.COL_2_TITLE].ToString();
            DateBegin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
            DateEnd = Convert.ToDateTime(row[Liability.COL_4_DATEEND]);

            CreatorGuid = row[Liability.COL_5_CREATOR].ToString();

            OwnerGUIDs = row[Liability.COL_7_OWNERS].ToString();
            ReceiptGUID = row[Liability.COL_8_RECEIPT].ToString();
            ServiceFeeGUIDs = row[Liability.COL_9_ITEMS].ToString();
            Charge = Convert.ToInt32(row[Liability.COL_A_CHARGE]);
            Process = new ProcessInformation(row[Liability.COL_C_DISCOUNTS].ToString());

            CreateTime = Convert.ToDateTime(row[Liability.COL_D_CREATETIME]);
        }

        /// <summary>
        /// 依照欄位與參數順序一一對應
        /// </summary>
        private string[] columnNames
        {
            // There are fifteen columns, COL_0 to COL_E, and values must return fifteen items in
            // this order.
            get { return new string[] { Liability.COL_0_GUID, 
                                        Liability.COL_1_CATEGORY,
                                        Liability.COL_2_TITLE,
                                        Liability.COL_3_DATEBEGIN,
                                        Liability.COL_4_DATEEND,
                                        Liability.COL_5_CREATOR, 
                                        Liability.COL_6_APARTMENT,
                                        Liability.COL_7_OWNERS,
                                        Liability.COL_8_RECEIPT,
                                        Liability.COL_9_ITEMS,
                                        Liability.COL_A_CHARGE,
                                        Liability.COL_B_CASHTOKEN,
                                        Liability.COL_C_DISCOUNTS,
                                        Liability.COL_D_CREATETIME,
                                        Liability.COL_E_ISLIVE};
            }
        }
        /// <summary>
        /// 依照欄位與參數順序一一對應
        /// </summary>
        private object[] values
        {
            get
            {
                // Category is written as its integer value, the apartment as an empty string, the
                // cash token as 0 and the live flag as true. Process is serialized into the
                // discounts column.
                return new object[] { LiabilityGUID,
                                      (int)Category,
                                      Title,
                                      DateBegin,
                                      DateEnd,
                                      CreatorGuid,
                                      "", 
                                      OwnerGUIDs,
                                      ReceiptGUID,
                                      ServiceFeeGUIDs,
                                      Charge,
                                      0, // CashToken
                                      Process.SaveToText(),
                                      CreateTime,
                                      true };
            }
        }
        #endregion

        #region property
        public string LiabilityGUID { get; private set; }
        public LiabilityCategory Category { get { return LiabilityCategory.OTHER_DEPOSIT_IN_TRANSIT; } }
        /// <summary>
        /// Derived from the fixed category, so every instance reports the same subject.
        /// </summary>
        public string SubjectGuid { get { return Liability.CategorySubjectGUID(LiabilityCategory.OTHER_DEPOSIT_IN_TRANSIT); } }
        /// <summary>
        /// 資料庫內 Title ，* 代表支票
        /// </summary>
        public string Title { get; private set; }
        /// <summary>
        /// 顯示於 Forms 之出帳或收據名稱
        /// </summary>
        public string ShowTitle
        {
            get
            {
                // A leading "*" marks a cheque in the stored title and is removed for display. For
                // example, "*Rent" shows as "Rent", and a title without the mark is returned
                // unchanged. Title must not be null here.
                if (Title.StartsWith("*"))
                {
                    return Title.Substring(1);
                }
                else
                {
                    return Title;
                }
            }
        }
        public DateTime DateBegin { get; private set; }
        public DateTime DateEnd { get; private set; }
        public DateTime CreateTime { get; private set; }
        public string CreatorGuid { get; private set; }
        /// <summary>
        /// Holds semicolon-separated entries. CashedDepositInTransits treats each entry as an
        /// existing receipt number, replaces it everywhere with a new number, and writes the new
        /// list back here in the same order.
        /// </summary>
        public string OwnerGUIDs { get; set; }
        public string ServiceFeeGUIDs { get; set; }
        public int Charge { get; private set; }
        /// <summary>
        /// Empty while uncashed. CashedDepositInTransits sets it to the month's citation number,
        /// which makes IsReceipt true and drops the row from QueryUncashedLiability.
        /// </summary>
        public string ReceiptGUID { get; private set; }
        public ProcessInformation Process { get; set; }
        #region 收據
        private IncomeBill _receipt;
        /// <summary>
        /// Returns the income bill named by ReceiptGUID, loading it once and caching it in
        /// _receipt. It returns null when there is no receipt, and also when the GUID starts with
        /// the exchange citation prefix. In that second case nothing is cached, so the prefix check
        /// runs again on every call.
        /// </summary>
        public IncomeBill Receipt(DbSession dbSession)
        {
            if (string.IsNullOrEmpty(ReceiptGUID))
            {
                return null;
            }
            else
            {
                if (_receipt == null)
                {
                    if (ReceiptGUID.StartsWith(AssetFlow.CITATIONNUMBER_EXCHANGE))
                    {
                        // is in transit to cashed 匯款代收
                        return null;
                    }

                    // Reached only with a non-empty, non-exchange GUID. The bill stays cached
                    // until CashedDepositInTransits clears _receipt after changing ReceiptGUID.
                    _receipt = new IncomeBill(dbSession, ReceiptGUID);
                }
                return _receipt;
            }
        }
        #endregion

        public bool IsReceipt
        {
            // True for any stored receipt value, including an exchange-prefixed one for which
            // Receipt still returns null.
            get { return !string.IsNullOrEmpty(ReceiptGUID); }
        }

        #endregion

        #region method 存入
        /// <summary>
        /// 應為所有未入帳之支票，與客戶所申請之一般收據，但仍未對應之收入科目。
        /// </summary>
        /// <param name="dbSession"></param>
        /// <returns></returns>
        public static List<DepositInTransitLiability> QueryUncashedLiability(DbSession dbSession)
        {
            // Matches rows of this category whose receipt column is empty: every liability not yet
            // posted by CashedDepositInTransits, whatever its Process state.
            DataTable table = dbSession.QueryDataTable(Liability.TABLE_NAME,
                                                        new string[] { Liability.COL_1_CATEGORY, 
                                                                       Liability.COL_8_RECEIPT },
                                                        new object[] { LiabilityCategory.OTHER_DEPOSIT_IN_TRANSIT, "" });

            List<DepositInTransitLiability> result = new List<DepositInTransitLiability>();
            foreach (DataRow row in table.Rows)
            {
                result.Add(new DepositInTransitLiability(row));
            }
            return result;
        }

        /// <summary>
        /// 批次處理下列支票入帳，代收費用隨支票自動處理入帳（限 Owner 為物件時，不含客戶代收）
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="liabilitieGUIDs"></param>
        /// <param name="receipterGuid"></param>
        /// <returns></returns>
        public static List<string> CashedDepositInTransits(DbSession dbSession, string[] liabilitieGUIDs, string receipterGuid)
        {
            // The whole batch runs in one transaction. Any exception, including the checks below,
            // rolls back every update made so far and is rethrown, so either all listed
            // liabilities are cashed or none are. The result holds one citation number per month
            // group, in the order the groups are processed.
            List<string> result = new List<string>();
            try
            {
                dbSession.TransactionBegin();


                List<DepositInTransitLiability> liabilities = new List<DepositInTransitLiability>();
                //此為反覆計帳，不需 TestTime 測試系統日期
                DataTable table = dbSession.QueryDataTable(Liability.TABLE_NAME,
                                                           new string[] { Liability.COL_0_GUID },
                                                           new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                                                           new object[] { liabilitieGUIDs },
                                                           new string[] { Liability.COL_7_OWNERS });

                // The IN query returns each matching row once, so an unknown GUID or a GUID passed
                // twice makes the counts differ. For example, two copies of one GUID give one row
                // against a length of 2, and the batch is refused.
                if (table.Rows.Count != liabilitieGUIDs.Length)
                {
                    throw new InvalidOperationException("部分銀行代收無效");
                }
                foreach (DataRow row in table.Rows)
                {
                    // A non-empty receipt means the liability has already been cashed, and one
                    // such row aborts the whole batch.
                    if (!string.IsNullOrEmpty(row[Liability.COL_8_RECEIPT].ToString()))
                    {
                        throw new Exception("部分銀行代收已完成入帳");
                    }
                    liabilities.Add(new DepositInTransitLiability(row));
                }

                // Sorts by end date, then start date, and groups by the first day of the month of
                // DateEnd. An open-ended liability, whose DateEnd is not below INFINITE_TIME, uses
                // today instead. For example, two cheques ending on different days of one month
                // share a key, and so share one citation number and one pasted number. Because
                // GroupBy keeps first-seen order, groups come out in ascending month order.
                var groups = liabilities.OrderBy(L => L.DateEnd)
                                        .ThenBy(L => L.DateBegin)
                                        .GroupBy(L => Convert.ToDateTime((L.DateEnd < DbDateTime.INFINITE_TIME) ? L.DateEnd : DateTime.Today).ToString("yyyy/MM/1"));




                foreach (var group in groups)
                {
                    // 此服務費自動繳清
                    List<ExpenseLiability> serviceFees = new List<ExpenseLiability>();
                    // Both dictionaries are keyed by fee liability GUID and record each fee's
                    // posting date and bank subject. Add throws if the same fee GUID appears under
                    // two deposits of one month, which rolls back the batch.
                    Dictionary<string, DateTime> liabilityDateTimes = new Dictionary<string, DateTime>();
                    Dictionary<string, string> liabilitySubjests = new Dictionary<string, string>();

                    // 相同月份之支票＆相同承租戶可統一開立收據
                    string citationNumber = AssetFlow.QueryLastestCitationNumber(dbSession, AssetFlow.CITATIONNUMBER_INCOME_CITATION_DEPOSIT_IN_TRANSIT, Convert.ToDateTime(group.Key));
                    string pastedNumber = AssetFlow.QueryLastestPastedNumber(dbSession, AssetFlow.PASTENUMBER_INCOME_DEPOSIT_IN_TRANSIT, Convert.ToDateTime(group.Key));

                    result.Add(citationNumber);
                    foreach (DepositInTransitLiability deposit in group)
                    {
                        // An open-ended liability is posted at the server time. This posting date
                        // later becomes the liability's new DateEnd and the date of its service
                        // fees.
                        DateTime sysdate = deposit.DateEnd;
                        if (sysdate >= DbDateTime.INFINITE_TIME) { sysdate = dbSession.ServerTime; }

                        List<string> singleReceiptNumbers = new List<string>();
                        // Each entry is an existing receipt number. It is replaced by a newly
                        // allocated process number in the flow, token and bill tables, with rows
                        // matched by the old number.
                        string[] owners = deposit.OwnerGUIDs.Split(';');
                        foreach (string owner in owners)
                        {
                            // A number is queried for each entry inside the transaction, after the
                            // updates for the earlier entries have run.
                            string singleReceiptNumber = Liability.QueryLastestProcessNumber(dbSession, AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT, sysdate);

                            // 更換每一筆 Token 支票號碼
                            dbSession.Update(AssetFlow.TABLE_NAME,
                                            new string[] { AssetFlow.COL_5_RECEIPTNUMBER, 
                                                           AssetFlow.COL_A_PASTED,
                                                           AssetFlow.COL_B_CITATED,
                                                           AssetFlow.COL_C_UPDATETIME },
                                            new object[] { singleReceiptNumber,
                                                           pastedNumber,
                                                           citationNumber,
                                                           sysdate },
                                            new string[] { AssetFlow.COL_5_RECEIPTNUMBER },
                                            new object[] { owner });

                            // Token rows that carry the old number as their receipt number take
                            // the new one.
                            dbSession.Update(TokenFlow.TABLE_NAME,
                                            new string[] { TokenFlow.COL_5_RECEIPTNUMBER },
                                            new object[] { singleReceiptNumber },
                                            new string[] { TokenFlow.COL_5_RECEIPTNUMBER },
                                            new object[] { owner });

                            // Leading '收' characters and dashes are removed from both numbers, and
                            // single quotes are doubled so the values fit inside SQL string
                            // literals. For example, "收A-1" becomes "A1". Token codes starting
                            // with the stripped old number get that text replaced by the stripped
                            // new one. Only tokens whose owner equals the deposit's whole
                            // OwnerGUIDs string are changed, and that string is still the old list
                            // at this point.
                            string title1 = owner.TrimStart('收').Replace("-", "").Replace("'", "''"); //切除類別及 -
                            string title2 = singleReceiptNumber.TrimStart('收').Replace("-", "").Replace("'", "''"); //切除類別及 -
                            dbSession.ExecuteSQL("UPDATE " + TokenFlow.TABLE_NAME +
                                                       " SET " + TokenFlow.COL_1_CODE + "=REPLACE(" + TokenFlow.COL_1_CODE + ",'" + title1 + "','" + title2 + "')" +
                                                       " WHERE " + TokenFlow.COL_1_CODE + " LIKE '" + title1 + "%' AND " + TokenFlow.COL_3_OWNER + "='" + deposit.OwnerGUIDs.Replace("'", "''") + "'");

                            // 修正收據號碼，車位單據認列
                            dbSession.Update(Bill.TABLE_NAME,
                                              new string[] { Bill.COL_8_RECEIPTNUMBER },
                                              new object[] { singleReceiptNumber },
                                              new string[] { Bill.COL_8_RECEIPTNUMBER },
                                              new object[] { owner });

                            singleReceiptNumbers.Add(singleReceiptNumber);
                        }


                        // CollectBankGuid and CollectBankName throw unless the first stage is a
                        // collection registered by SetCollect, so an uncollected cheque aborts the
                        // batch here.
                        string bankGuid = deposit.Process.CollectBankGuid;
                        string bankName = deposit.Process.CollectBankName;
                        int charge = deposit.Charge;
                        // 異動至銀行-支票科目（驗證於 AssetFlow，非 0 則為應付 非0，反之為應收 非 0 ，驗證於 ILayByilitable
                        AssetFlow flow = new AssetFlow();
                        flow.CreatorGUID = receipterGuid;
                        flow.SetLiability(deposit);
                        flow.FromSubjectGUID = "LIABSUB-251";
                        flow.ToSubjectGUID = bankGuid;
                        flow.Owner = "";
                        flow.Title = "在途存款入帳";
                        flow.Title2 = deposit.DateEnd.ToString("yyyy/MM/dd") + " 入帳";
                        flow.ReceiptNumber = AssetFlow.CITATIONNUMBER_EXCHANGE;
                        flow.PasteNumber = "";
                        flow.CitationNumber2 = citationNumber;
                        flow.CreateTime = sysdate;

                        flow.AddToDB(dbSession, charge);

                        // Points the deposit at the citation number and drops the cached bill, so
                        // Receipt reloads from the new value.
                        deposit.ReceiptGUID = citationNumber;
                        deposit._receipt = null;

                        // 更換每一筆 Token 支票號碼
                        deposit.OwnerGUIDs = string.Join(";", singleReceiptNumbers);
                        deposit.DateEnd = sysdate;
                        // Records the cashed second stage and throws unless the first stage is a
                        // collection. When saved, the citation number is stored without its first
                        // character.
                        deposit.Process.CompleteCollectCashed(receipterGuid, citationNumber);

                        // Writes the receipt, process text, new owner list and posting date back
                        // to the liability row in one update.
                        dbSession.Update(Liability.TABLE_NAME,
                                            new string[] { Liability.COL_8_RECEIPT, Liability.COL_C_DISCOUNTS, Liability.COL_7_OWNERS, Liability.COL_4_DATEEND },
                                            new object[] { deposit.ReceiptGUID, deposit.Process.SaveToText(), deposit.OwnerGUIDs, deposit.DateEnd },
                                            new string[] { Liability.COL_0_GUID },
                                            new object[] { deposit.LiabilityGUID });

                        List<ExpenseLiability> depositServiceFees = new List<ExpenseLiability>();
                        // Fee GUIDs are semicolon-separated. Each fee found is queued for this
                        // month's expense bill, dated at the deposit's posting date and booked
                        // against the same bank.
                        if (!string.IsNullOrEmpty(deposit.ServiceFeeGUIDs))
                        {
                            DataTable serviceFeeTable = dbSession.QueryDataTable(Liability.TABLE_NAME,
                                                                                new string[] { Liability.COL_0_GUID },
                                                                                new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                                                                                new object[] { deposit.ServiceFeeGUIDs.Split(';') });

                            //取得收入明星
                            foreach (DataRow feeRow in serviceFeeTable.Rows)
                            {
                                ExpenseLiability fee = new ExpenseLiability(feeRow);
                                depositServiceFees.Add(fee);
                                // deposit.DateEnd already holds the posting date assigned above.
                                liabilityDateTimes.Add(fee.LiabilityGUID, deposit.DateEnd);
                                liabilitySubjests.Add(fee.LiabilityGUID, bankGuid);
                            }
                        }
                        serviceFees.AddRange(depositServiceFees);
                    }

                    // 服務費出帳 
                    if (serviceFees.Count > 0)
                    {
                        // All fees of the month go into one expense bill. It starts at the
                        // earliest fee start and has an open end. Its subject and paid number come
                        // from the first dictionary values, while each fee's own flow keeps its
                        // deposit's bank and date.
                        string guid = receipterGuid;
                        string subjectGuid = liabilitySubjests.Values.First();
                        ExpenseBill billBag = new ExpenseBill(dbSession,
                                                                guid,
                                                                serviceFees.Min(L => L.DateBegin),
                                                                DbDateTime.INFINITE_TIME,
                                                                serviceFees,
                                                                subjectGuid,
                                                                'X',
                                                                true);

                        // One paid number is queried per bill and shared by every fee flow and by
                        // the bill itself.
                        string paidNumber = ExpenseBill.QueryLastestPaidNumber(subjectGuid, dbSession, liabilityDateTimes.Values.First());
                        // Each fee posts a flow from its own subject to its deposit's bank. It is
                        // then marked settled by storing the bill GUID as its receipt and its
                        // posting date as DateEnd.
                        foreach (ExpenseLiability fee in billBag.Liabilities(dbSession))
                        {
                            AssetFlow flow = new AssetFlow();
                            flow.CreatorGUID = guid;
                            flow.SetLiability(fee);
                            flow.FromSubjectGUID = fee.SubjectGuid;
                            flow.ToSubjectGUID = liabilitySubjests[fee.LiabilityGUID];
                            flow.CreateTime = liabilityDateTimes[fee.LiabilityGUID];
                            flow.UpdateTime = liabilityDateTimes[fee.LiabilityGUID];
                            flow.Owner = Liability.OwnerShowName(dbSession, fee.Owner);
                            flow.Title = fee.ShowTitle;
                            flow.Title2 = fee.Item.Title;
                            flow.ReceiptNumber = paidNumber;
                            flow.PasteNumber = "";
                            flow.CitationNumber2 = paidNumber;
                            flow.AddToDB(dbSession, fee.Charge);

                            dbSession.Update(Liability.TABLE_NAME,
                                                new string[] { Liability.COL_8_RECEIPT, Liability.COL_4_DATEEND },
                                                new object[] { billBag.BillGuid, liabilityDateTimes[fee.LiabilityGUID] },
                                                new string[] { Liability.COL_0_GUID },
                                                new object[] { fee.LiabilityGUID });
                        }
                        // 結帳
                        dbSession.Update(Bill.TABLE_NAME,
                                        new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME },
                                        new object[] { guid, paidNumber, billBag.TotalCharge(dbSession), liabilityDateTimes.Values.First() },
                                        new string[] { Bill.COL_0_GUID },
                                        new object[] { billBag.BillGuid });

                    }
                }
                // Nothing is committed until every month group has been processed.
                dbSession.TransactionCommit();
                return result;
            }
            catch (Exception ex)
            {
                result = null;
                dbSession.TransactionRollback();
                throw ex;
            }

        }

        #endregion

        #region sub class
        /// <summary>
        /// 為存取方便自訂一個簡單的 Property 儲存與載入格式。
        /// </summary>
        public class ProcessInformation
        {
            /// <summary>
            /// _type is the first stage, the collection registration, and _type2 is the second
            /// stage, cashed or uncashed. Each stage has its own processor GUID and time. The
            /// cashed exchange number and the uncashed liability hold the second stage's result.
            /// </summary>
            private DepositInTransitProcessType _type;
            private string _processorGuid;
            private DateTime _processTime;
            private DepositInTransitProcessType2 _type2;
            private string _processorGuid2;
            private DateTime _processTime2;
            private string _collectBankGuid;
            private string _collectBankName;
            private string _collectCashedExchange;
            private string _collectUncashedLiability;

            /// <summary>
            /// The default empty text gives the fully unprocessed state.
            /// </summary>
            public ProcessInformation(string processText = "")
            {
                LoadFromText(processText);
            }

            /// <summary>
            /// 依入帳方式：0 未記錄， 1 托收
            /// </summary>
            /// <param name="processText"></param>
            public void LoadFromText(string processText)
            {
                // Resets the stage types, processors, times and bank fields before parsing. Null
                // or empty text stops here, unprocessed.
                initialize();

                if (string.IsNullOrEmpty(processText))
                {
                    return;
                }
                // Field 0 is the first-stage type. For type "1", fields 1 and 2 are the processor
                // and hex time, 3 is the bank GUID and 4 is the bank name as Base64 UTF-8. Field
                // 5, if present, is the second-stage type, 6 and 7 are its processor and hex time,
                // and 8 is its result. Empty entries are dropped by the split, so every field must
                // be non-empty for these positions to hold.
                string[] split = processText.Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);

                try
                {
                    int i;
                    switch (split[0])
                    {
                        // Type "0" stops parsing and leaves every field at its reset value.
                        case "0"://DepositInTransitProcessType.Unprocess:
                            return;
                        case "1":// DepositInTransitProcessType.Collection
                            _type = DepositInTransitProcessType.Collection;
                            _collectBankGuid = split[3];
                            _collectBankName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(split[4]));
                            i = 5;
                            break;
                        default:
                            throw new Exception("Unknown DepositInTransitProcessType");
                    }

                    _processorGuid = split[1];
                    _processTime = convertHexToDateTime(split[2]);

                    // Text holding only the five collection fields ends here, with the second
                    // stage unprocessed.
                    if (split.Length <= i)
                    {
                        return;
                    }

                    switch (split[i])
                    {
                        case "0"://DepositInTransitProcessType2.Unprocess:
                            return;
                        case "1":// DepositInTransitProcessType2.CollectionCashed
                            _type2 = DepositInTransitProcessType2.CollectionCashed;
                            // SaveToText stores this value without its first character, and "轉" is
                            // put back in front here. For example, a cashedExchange of "X123"
                            // saves as "123" and reloads as "轉123".
                            _collectCashedExchange = "轉" + split[i + 3];
                            break;
                        case "2":// DepositInTransitProcessType2.CollectionUncashed
                            _type2 = DepositInTransitProcessType2.CollectionUncashed;
                            _collectUncashedLiability = split[i + 3];
                            break;
                        default:
                            throw new Exception("Unknown DepositInTransitProcessType2");
                    }

                    _processorGuid2 = split[i + 1];
                    _processTime2 = convertHexToDateTime(split[i + 2]);

                }
                catch (Exception)
                {
                    // Any failure above is reported as this one exception, without the inner
                    // exception attached. Examples are a missing field, an unknown type, a bad
                    // Base64 name or a bad hex time.
                    throw new Exception("Unknown DepositInTransitProcessInformation");
                }

            }
            /// <summary>
            /// 依入帳方式：0 未記錄， 1 托收
            /// </summary>
            /// <returns></returns>
            public string SaveToText()
            {
                // null, type_0, guid_0, time_hex_0 (, BankGuid, BankName)
                // null, type_0, guid_0, time_hex_0 (, DepositInTransitProcessType2.CollectionCashed, guid_1, time_hex_1, BillNumber)
                // null, type_0, guid_0, time_hex_0 (, DepositInTransitProcessType2.CollectionUncashed, guid_1, time_hex_1, UncashedLiabilityNo)

                List<string> text = new List<string>();
                // The unprocessed state writes no fields, so the result is an empty string, which
                // LoadFromText reads back as unprocessed.
                if (_type != DepositInTransitProcessType.Unprocess)
                {
                    // Each type is written as its enum's integer value, which LoadFromText reads
                    // as "1" for a collection and "1" or "2" for the second stage.
                    text.Add(((int)_type).ToString());
                    text.Add(_processorGuid);
                    text.Add(convertDateTimeToHex(_processTime));
                    if (_type == DepositInTransitProcessType.Collection)
                    {
                        text.Add(_collectBankGuid);
                        // Base64 keeps characters such as '^' in a bank name out of the
                        // caret-separated text. A null name throws here.
                        string name = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_collectBankName));
                        text.Add(name);
                    }

                    if (_type2 != DepositInTransitProcessType2.Unprocess)
                    {
                        text.Add(((int)_type2).ToString());
                        text.Add(_processorGuid2);
                        text.Add(convertDateTimeToHex(_processTime2));

                        switch (_type2)
                        {
                            case DepositInTransitProcessType2.CollectionCashed:
                                // Drops the first character; LoadFromText adds "轉" in its place.
                                text.Add(_collectCashedExchange.Substring(1));
                                break;
                            case DepositInTransitProcessType2.CollectionUncashed:
                                text.Add(_collectUncashedLiability);
                                break;
                        }
                    }
                }

                // Produces text such as "1^P^hex^B^name" for a registered collection, with
                // "^1^Q^hex^number" appended once cashed.
                return string.Join("^", text);
            }


            /// <summary>
            /// 托收登記
            /// </summary>
            /// <param name="processorGuid"></param>
            /// <param name="bankGuid"></param>
            /// <param name="bankName"></param>
            public void SetCollect(string processorGuid, string bankGuid, string bankName)
            {
                // Resets everything first, so registering again discards any earlier second stage.
                // The time comes from the local clock.
                initialize();

                _type = DepositInTransitProcessType.Collection;
                _processTime = DateTime.Now;
                _processorGuid = processorGuid;
                _collectBankGuid = bankGuid;
                _collectBankName = bankName;
            }

            /// <summary>
            /// 入帳 (只能作用於提收在 Loadtext 後)
            /// </summary>
            /// <param name="processorGuid2"></param>
            /// <param name="cashedExchange">必須為項目內部使用序號</param>
            public void CompleteCollectCashed(string processorGuid2, string cashedExchange)
            {
                // Valid only once a collection is registered, either by SetCollect or by loading
                // collection text. Otherwise it throws.
                if (_type != DepositInTransitProcessType.Collection)
                {
                    throw new Exception("Invalid operation");
                }

                _type2 = DepositInTransitProcessType2.CollectionCashed;
                _processorGuid2 = processorGuid2;
                _processTime2 = DateTime.Now;
                _collectCashedExchange = cashedExchange;
            }

            /// <summary>
            /// 支票退票 (只能作用於提收在 Loadtext 後) 
            /// </summary>
            /// <param name="processorGuid2"></param>
            /// <param name="uncashedLiability"></param>
            public void CompleteCollectUncashed(string processorGuid2, string uncashedLiability)
            {
                // Has the same collection requirement. The uncashed liability reference is stored
                // and saved exactly as given.
                if (_type != DepositInTransitProcessType.Collection)
                {
                    throw new Exception("Invalid operation");
                }

                _type2 = DepositInTransitProcessType2.CollectionUncashed;
                _processorGuid2 = processorGuid2;
                _processTime2 = DateTime.Now;
                _collectUncashedLiability = uncashedLiability;
            }


            public DepositInTransitProcessType Type { get { return _type; } }
            public string ProcessorGuid
            {
                get
                {
                    // Every first-stage getter throws while the state is unprocessed.
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    return _processorGuid;
                }
            }
            public DateTime ProcessTime
            {
                get
                {
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    return _processTime;
                }
            }
            public DepositInTransitProcessType2 Type2 { get { return _type2; } }
            public string ProcessorGuid2
            {
                get
                {
                    // Second-stage getters also throw until a second stage has been recorded.
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    if (_type2 == DepositInTransitProcessType2.Unprocess)
                    {
                        throw new Exception("支票尚未處理完成");
                    }
                    return _processorGuid2;
                }
            }
            public DateTime ProcessTime2
            {
                get
                {
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    if (_type2 == DepositInTransitProcessType2.Unprocess)
                    {
                        throw new Exception("支票尚未處理完成");
                    }
                    return _processTime2;
                }
            }
            public string CollectBankGuid
            {
                get
                {
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    // Reached only for a first-stage type other than unprocessed and collection.
                    if (_type != DepositInTransitProcessType.Collection)
                    {
                        throw new Exception("非托收支票");
                    }
                    return _collectBankGuid;
                }
            }
            public string CollectBankName
            {
                get
                {
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    if (_type != DepositInTransitProcessType.Collection)
                    {
                        throw new Exception("非托收支票");
                    }
                    return _collectBankName;
                }
            }
            public string CollectCashedExchange
            {
                get
                {
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    if (_type != DepositInTransitProcessType.Collection)
                    {
                        throw new Exception("非托收支票");
                    }
                    // Requires the cashed second stage. After a load, the value starts with "轉".
                    if (_type2 != DepositInTransitProcessType2.CollectionCashed)
                    {
                        throw new Exception("非兌現支票");
                    }
                    return _collectCashedExchange;
                }
            }
            public string CollectUncashedLiability
            {
                get
                {
                    if (_type == DepositInTransitProcessType.Unprocess)
                    {
                        throw new Exception("支票尚未入帳");
                    }
                    if (_type != DepositInTransitProcessType.Collection)
                    {
                        throw new Exception("非托收支票");
                    }
                    // Requires the uncashed second stage. The value is the reference as it was
                    // saved.
                    if (_type2 != DepositInTransitProcessType2.CollectionUncashed)
                    {
                        throw new Exception("非被退票支票");
                    }
                    return _collectUncashedLiability;
                }
            }

            private void initialize()
            {
                // The cashed and uncashed result fields keep their values; access to them stays
                // guarded by _type2 in the getters.
                _type = DepositInTransitProcessType.Unprocess;
                _processorGuid = null;
                _processTime = DbDateTime.EMPTY_TIME;
                _type2 = DepositInTransitProcessType2.Unprocess;
                _processorGuid2 = null;
                _processTime2 = DbDateTime.EMPTY_TIME;
                _collectBankGuid = null;
                _collectBankName = null;
            }
            private string convertDateTimeToHex(DateTime time)
            {
                // ToBinary packs the ticks and the DateTime kind into one long. Reversing on
                // little-endian machines puts the most significant byte first, giving 16 uppercase
                // hex digits with no dashes.
                var bytes = BitConverter.GetBytes(time.ToBinary());
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);
                return BitConverter.ToString(bytes).Replace("-", "");
            }
            private DateTime convertHexToDateTime(string hex)
            {
                if (!BitConverter.IsLittleEndian)
                {
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();

                    int i = hex.Length / 2;
                    for (int j = 0; j < i; j++)
                    {

                        int k = (i - j) * 2;

                        builder.Append(hex[k]);
                        builder.Append(hex[k + 1]);
                    }
                    hex = builder.ToString();
                }
                // long.Parse with HexNumber reads the digits most significant first, matching what
                // convertDateTimeToHex writes. Sixteen digits with the top bit set, as ToBinary
                // gives for a local-kind time, parse back to the same negative long, so FromBinary
                // restores the kind.
                return DateTime.FromBinary(long.Parse(hex, System.Globalization.NumberStyles.HexNumber));
            }
        }
        #endregion
    }
}
