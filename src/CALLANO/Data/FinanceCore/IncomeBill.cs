/*
 * Builds, stores and settles income bills. Each bill gathers the income liabilities of one
 * apartment, or of one owner, into a row of the Bill table, together with totals for the current
 * and past periods, discounts, taxes and tokens. The main constructor hashes the deadline, the
 * liability GUIDs and the discount arguments. If an identical stored bill exists, it reuses that
 * bill; otherwise it sorts the liabilities into past, current and repaid lists and totals them
 * before inserting the row. A bill loaded from a row keeps only its list of liability GUIDs: each
 * accessor that takes a DbSession first calls initializeLiabilitiesAndCharge, which loads the
 * liabilities and computes the totals once. Each settlement method opens a transaction, hands the
 * accounting to IncomeLiability, then writes the receipt columns back. Static helpers find bills
 * through the Bill, BillCode and AssetFlow tables.
 */
using Sytetro.welneTiaCore.PeriodCycleUtility;
using Sytetro.BankUtility;
using Sytetro.Database;
using Sytetro.GuidUtility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// A bill is known by BillGuid and by a write-off code built by getRandomWriteOff as "1", then
    /// one prefix letter, then ten upper-case hex characters from a new GUID. Many members read the
    /// first two characters of that code to tell what kind of bill it is.
    /// </summary>
    public class IncomeBill
    {
        /// <summary>
        /// Each prefix letter becomes the second character of WriteOffCode. With WRITEOFF_REGULAR,
        /// for example, the code starts with "1N", which GetBillTitle matches to print a periodic
        /// management-fee title.
        /// </summary>
        public const char WRITEOFF_RECURRING = 'A';
        public const char WRITEOFF_CLONE = 'C';
        public const char WRITEOFF_FOODGOODS = 'B';
        public const char WRITEOFF_ITEMGOODS = 'D';
        public const char WRITEOFF_TOKENGOODS = 'E';
        /// <summary>
        /// Besides acting as a write-off prefix, this letter is passed to
        /// PrepaidUtility.QueryPrepaidAmount in ReceiptFromPrepaidEx.
        /// </summary>
        public const char WRITEOFF_PREPAIDGOODS = 'F';
        public const char WRITEOFF_REGULAR = 'N';
        public const char WRITEOFF_TEMPORARY = 'Y';
        /// <summary>
        /// A write-off code starting with "1Q" is excluded from DelaiedCharge. Such a bill keeps
        /// its total even when its receipt number carries the other-income prefix.
        /// </summary>
        public const char WRITEOFF_OPERATE = 'Q';
        public const char WRITEOFF_OTHER = 'X';
        /// <summary>
        /// "1" followed by this letter gives the "1Z" prefix that IsReject and GetBillTitle treat
        /// as a voided bill.
        /// </summary>
        public const char WRITEOFF_REJECT = 'Z';
        /// <summary>
        /// This column holds the apartment GUID. For a bill that belongs to a person rather than an
        /// apartment, it holds "*" followed by the owner GUID; see apartmentColumnValue and
        /// UpdateFromRow.
        /// </summary>
        public static readonly string COL_0_APARTMENT = "ApartmentGUID";
        public static readonly string COL_1_START = "StartTime";

        /// <summary>
        /// 預覽帳單（未寫入資料庫）所使用的銷帳戳
        /// </summary>
        public const string WRITEOFF_PREVIEW = "XXXXXXXXXXXX";

        /// <summary>
        /// 依債務列表建立帳單，若已存在內容相同的帳單則直接載入該帳單
        /// </summary>
        public IncomeBill(DbSession dbSession, string creatorGuid, DateTime begin, DateTime deadline, List<IncomeLiability> liabilities, bool manual, List<string> discountArgs, List<string> taxArgs, bool writeToDb, char prefix, bool allowPastDiscount = false)
        {
            // The hash covers only the deadline, the liability GUIDs sorted and the discount
            // arguments sorted. Begin, taxArgs, manual, prefix and writeToDb do not change it, so
            // calls that differ only in those values resolve to the same stored bill.
            Hash = computeBillHash(deadline, liabilities, discountArgs);
            DataRow existingRow = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_1_HASH }, new object[] { Hash });
            // When a bill with the same hash is found, this object simply becomes that bill. None
            // of the other arguments are applied, no write-off code is generated, and nothing is
            // written, even when writeToDb is true.
            if (existingRow != null)
            {
                UpdateFromRow(existingRow);
                return;
            }

            // A GUID is assigned even to a preview bill that is never stored.
            BillGuid = GuidString.New();
            CreateTime = dbSession.ServerTime;
            // The empty check comes after the hash lookup, so an empty list still costs one query
            // before it is rejected.
            int cnt = liabilities.Count;
            if (cnt == 0)
            {
                throw new ArgumentException("liabilities can't be empty");
            }
            // Every liability must share the first liability's apartment GUID; owners are
            // collected without duplicates. With an empty apartment GUID the bill belongs to one
            // person, so two owners are refused. For example, two liabilities with ApartmentGUID
            // "" and owners A and B throw.
            _apartmentGuid = liabilities[0].ApartmentGUID;
            _ownerGuids = new List<string>();
            _ownerGuids.Add(liabilities[0].OwnerGUID);
            for (int i = 1; i < cnt; i++)
            {
                if (!_ownerGuids.Contains(liabilities[i].OwnerGUID))
                {
                    _ownerGuids.Add(liabilities[i].OwnerGUID);
                }
                if (!_apartmentGuid.Equals(liabilities[i].ApartmentGUID))
                {
                    throw new ArgumentException("liabilities can't have one more ApartmentGuids");
                }
            }
            if (string.IsNullOrEmpty(_apartmentGuid))
            {
                if (_ownerGuids.Count > 1)
                {
                    throw new ArgumentException("liabilities can't have one more Owners");
                }
            }

            Deadline = deadline;
            StartTime = begin;
            CreatorGuid = creatorGuid;

            _liabilityGuids = new List<string>();
            // The caller's list is copied before sorting, so the caller's order is left alone.
            // Sorting by period makes _liabilityGuids come out in the same order that
            // refreshLiabilities later rebuilds.
            _liabilities = new List<IncomeLiability>(liabilities);
            _pastLiabilities = new List<IncomeLiability>();
            _currLiabilities = new List<IncomeLiability>();
            _repaidLiabilities = new List<IncomeLiability>();
            _liabilities.Sort(CompareIncomeLiabilityByPeriod);
            foreach (IncomeLiability liability in _liabilities)
            {
                // A liability that is already receipted is stored with a leading "*", which
                // refreshLiabilities reads as repaid. It is not sorted into the past or current
                // lists, so it adds nothing to the charge totals and gives no token.
                if (liability.IsReceipt)
                {
                    _liabilityGuids.Add("*" + liability.LiabilityGUID);
                    _repaidLiabilities.Add(liability);
                    continue;
                }
                _liabilityGuids.Add(liability.LiabilityGUID);
                // ReceiptNumber is still unset at this point, so IsReceipt is false.
                // extractTokenResult therefore skips its own-bill check and considers every
                // non-repaid liability that carries tokens.
                extractTokenResult(this, _tokenResults, liability, begin);
                // The split uses the begin argument. A liability whose DateEnd equals begin
                // exactly counts as past debt, not current.
                if (liability.DateEnd <= StartTime)
                {
                    _pastLiabilities.Add(liability);
                }
                else
                {
                    _currLiabilities.Add(liability);
                }
            }

            // Current liabilities are always discountable. Past ones are discountable only when
            // allowPastDiscount is set; otherwise only past liabilities whose Title starts with
            // "*" qualify.
            List<IncomeLiability> discountable = new List<IncomeLiability>();
            if (allowPastDiscount)
            {
                discountable.AddRange(_pastLiabilities);
            }
            else
            {
                foreach (IncomeLiability liability in _pastLiabilities)
                {
                    if (liability.Title.StartsWith("*"))
                    {
                        discountable.Add(liability);
                    }
                }
            }
            discountable.AddRange(_currLiabilities);

            Dictionary<string, List<IncomeLiability>> availableDiscounts = Discount.ComputeAvailableDiscounts(discountable);
            // A null discountArgs selects the overload without arguments. In the hash, null is
            // recorded as "*;" while an empty list adds nothing, so the two produce different
            // bills.
            if (discountArgs != null)
            {
                DiscountResults = Discount.ComputeDiscountResults(dbSession, _apartmentGuid, deadline, availableDiscounts, manual, discountArgs);
            }
            else
            {
                DiscountResults = Discount.ComputeDiscountResults(dbSession, _apartmentGuid, deadline, availableDiscounts, manual);
            }
            // Taxes are computed over every liability, repaid ones included, while discounts use
            // only the discountable subset built above.
            Dictionary<string, List<IncomeLiability>> availableTaxs = Tax.ComputeAvailableTaxs(_liabilities);
            if (taxArgs != null)
            {
                TaxResults = Tax.ComputeTaxResults(dbSession, _apartmentGuid, availableTaxs, manual, taxArgs);
            }
            else
            {
                TaxResults = Tax.ComputeTaxResults(dbSession, _apartmentGuid, availableTaxs, manual);
            }

            // Overcharge entries in the current period are moved from current to past. If
            // ComputeTotalCharge gives 1,000 for all current items and -200 for the overcharge
            // ones, currCharge becomes 1,200 and -200 is added to _pastCharge.
            int overpayCharge = IncomeLiability.ComputeTotalCharge(_currLiabilities.Where(L => L.Category == LiabilityCategory.INCOME_OVERCHARGE).ToList());
            int currCharge = IncomeLiability.ComputeTotalCharge(_currLiabilities) - overpayCharge;
            _pastCharge = IncomeLiability.ComputeTotalCharge(_pastLiabilities) + overpayCharge;
            _totalDiscount = DiscountResult.ComputeTotalCharge(DiscountResults);
            _totalTax = TaxResult.ComputeTotalCharge(TaxResults);
            // Discount and tax totals are added to the sum. With current 1,200, past 300, discount
            // -100 and tax 50, _totalCharge is 1,450 and _currCharge below is 1,150, so the
            // current charge includes the discount and the tax.
            _totalCharge = currCharge + _pastCharge + _totalDiscount + _totalTax;
            _totalToken = TokenResult.ComputeTotalToken(_tokenResults);
            _feedToken = TokenResult.ComputeFeedToken(_tokenResults, DiscountResults);
            _currCharge = _totalCharge - _pastCharge;

            // A new bill starts with no receipt, so IsReceipt is false until one of the receipt
            // methods succeeds. The prepaid totals stay at zero, because only refreshCharge sets
            // them.
            ReceipterGuid = "";
            ReceiptNumber = "";
            ReceiptAmount = 0;
            ReceiptTime = DbDateTime.EMPTY_TIME;
            ReceiptOvercharge = false;
            SignHash = "";

            if (writeToDb)
            {
                try
                {
                    // The write-off code is generated inside the transaction, so the uniqueness
                    // query, the insert and the code dispatch commit or roll back together.
                    dbSession.TransactionBegin();
                    WriteOffCode = getRandomWriteOff(prefix, dbSession);
                    AddToDB(dbSession);
                    // TotalCharge does not reload anything here, because _liabilities is already
                    // set, and DelaiedCharge is 0 because ReceiptNumber is empty. So a BillCode is
                    // dispatched only for a positive total on a bill with prefix A or N.
                    if (TotalCharge(dbSession) > 0 && (prefix == WRITEOFF_RECURRING || prefix == WRITEOFF_REGULAR))
                    {
                        BillCode.DispatchCode(dbSession, BillGuid, Deadline);
                    }
                    dbSession.TransactionCommit();
                }
                catch (Exception)
                {
                    // The exception is rethrown after rollback. The object keeps its BillGuid and
                    // the write-off code generated inside the failed transaction.
                    dbSession.TransactionRollback();
                    throw;
                }
            }
            else
            {
                // A preview gets the shared placeholder stamp. IsPreview recognises it by its
                // leading "X", and the receipt and dispose methods refuse it.
                WriteOffCode = WRITEOFF_PREVIEW;
            }
        }
        /// <summary>
        /// 依帳單GUID從資料庫載入帳單
        /// </summary>
        public IncomeBill(DbSession dbSession, string billGuid)
        {
            // Loads a stored bill by GUID and throws if no row matches. Liabilities and totals are
            // left for lazy loading.
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new object[] { billGuid });
            if (row == null)
            {
                throw new Exception("Unknown billGuid = '" + billGuid + "'");
            }
            UpdateFromRow(row);
        }
        /// <summary>
        /// Builds the bill from an already fetched row without touching the database. Liabilities
        /// are loaded on first access through an accessor that takes a DbSession.
        /// </summary>
        public IncomeBill(DataRow row)
        {
            UpdateFromRow(row);
        }

        /// <summary>
        /// 將帳單新增至資料庫
        /// </summary>
        public void AddToDB(DbSession dbSession)
        {
            // Writes every column, including the "*" markers of repaid liabilities inside the
            // ";"-joined GUID list. The live flag is set to true. apartmentColumnValue may need
            // the database to resolve owners.
            dbSession.Insert(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID, Bill.COL_1_HASH, Bill.COL_2_WRITEOFF, COL_1_START, Bill.COL_3_DEADLINE, Bill.COL_4_CREATOR, COL_0_APARTMENT, Bill.COL_5_LIABILITIES, Bill.COL_6_DISCOUNTS, Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME, Bill.COL_B_RECEIPTOVER, Bill.COL_C_CREATETIME, Bill.COL_D_ISLIVE, Bill.COL_E_SIGNHASH },
                new object[] { BillGuid, Hash, WriteOffCode, StartTime, Deadline, CreatorGuid, apartmentColumnValue(dbSession), string.Join(";", _liabilityGuids), discountColumnValue(), ReceipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime, ReceiptOvercharge, CreateTime, true, SignHash });
        }
        /// <summary>
        /// 將帳單內容更新至資料庫
        /// </summary>
        public void UpdateToDB(DbSession dbSession)
        {
            // Rewrites every column except the GUID, which selects the row, and sets the live flag
            // to true again. Callers should have refreshed the liabilities and charges first,
            // because the cached lists and results are what gets stored.
            dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_1_HASH, Bill.COL_2_WRITEOFF, COL_1_START, Bill.COL_3_DEADLINE, Bill.COL_4_CREATOR, COL_0_APARTMENT, Bill.COL_5_LIABILITIES, Bill.COL_6_DISCOUNTS, Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME, Bill.COL_B_RECEIPTOVER, Bill.COL_C_CREATETIME, Bill.COL_D_ISLIVE, Bill.COL_E_SIGNHASH },
                new object[] { Hash, WriteOffCode, StartTime, Deadline, CreatorGuid, apartmentColumnValue(dbSession), string.Join(";", _liabilityGuids), discountColumnValue(), ReceipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime, ReceiptOvercharge, CreateTime, true, SignHash },
                new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
        }
        /// <summary>
        /// 帳單歸屬欄位的值：房屋GUID，若歸屬個人則為 "*" + 戶長GUID
        /// </summary>
        string apartmentColumnValue(DbSession dbSession)
        {
            // For an apartment bill the apartment GUID is returned unchanged. For a personal bill
            // owned by "abc", the result is "*abc". UpdateFromRow strips that "*" again to recover
            // the owner.
            string apartment = ApartmentGuid(dbSession);
            if (string.IsNullOrEmpty(apartment))
            {
                string ownerGuid = OwnerGuids(dbSession)[0];
                if (!ownerGuid.StartsWith("*"))
                {
                    apartment = "*" + ownerGuid;
                }
            }
            return apartment;
        }
        /// <summary>
        /// 回饋金與代扣稅結果的編碼字串
        /// </summary>
        string discountColumnValue()
        {
            // Discounts and taxes share one column: for example "d1;d2@t1". The "@" part is
            // dropped when there are no taxes, and UpdateFromRow treats a value without exactly
            // one "@" as discounts only.
            string discounts = encodeDiscountResults(DiscountResults);
            string taxes = encodeTaxResults(TaxResults);
            return string.IsNullOrEmpty(taxes) ? discounts : discounts + "@" + taxes;
        }

        #region 帳單記錄資料

        /// <summary>
        /// 帳單GUID
        /// </summary>
        public string BillGuid { get; private set; }
        /// <summary>
        /// 帳單的內容密碼
        /// 用以防止使用者無意中，假造帳單
        /// </summary>
        public string Hash { get; private set; }

        /// <summary>
        /// 帳單銷帳戳
        /// </summary>
        public string WriteOffCode { get; private set; }
        /// <summary>
        /// 起始時間
        /// </summary>
        public DateTime StartTime { get; private set; }
        /// <summary>
        /// 帳單截止時間
        /// </summary>
        public DateTime Deadline { get; set; }
        /// <summary>
        /// 帳單原始產生時間
        /// </summary>
        public DateTime CreateTime { get; private set; }
        /// <summary>
        /// 帳單截止日
        /// </summary>
        public string ShowDeadline(string format = null)
        {
            // A deadline in year 9999 prints as "-". Otherwise the day before Deadline is shown,
            // so a Deadline at midnight at the start of a day prints as the previous date.
            if (Deadline.Year == 9999) { return "-"; }
            if (string.IsNullOrEmpty(format))
            {
                return Deadline.AddDays(-1).ToString("yyyy/MM/dd");
            }
            else
            {
                return Deadline.AddDays(-1).ToString(format);
            }
        }
        /// <summary>
        /// 帳單是否超過截止日
        /// </summary>
        public bool IsPast { get { return Deadline < DateTime.Today; } }
        /// <summary>
        /// Tests for the "1Z" prefix, that is "1" followed by WRITEOFF_REJECT.
        /// </summary>
        public bool IsReject { get { return WriteOffCode.StartsWith("1Z"); } }

        /// <summary>
        /// 帳單是由誰產生的
        /// </summary>
        public string CreatorGuid { get; private set; }

        /// <summary>
        /// 帳單包含的債務列表
        /// </summary>
        public List<IncomeLiability> Liabilities(DbSession dbSession)
        {
            // These list accessors share one lazy load. The first call loads everything from
            // _liabilityGuids, and later calls return the same cached lists, not copies.
            initializeLiabilitiesAndCharge(dbSession);
            return _liabilities;
        }
        /// <summary>
        /// 帳單包含的本期債務列表
        /// </summary>
        public List<IncomeLiability> CurrentLiabilities(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _currLiabilities;
        }
        /// <summary>
        /// 帳單包含的歷史債務列表
        /// </summary>
        public List<IncomeLiability> PastLiabilities(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _pastLiabilities;
        }
        /// <summary>
        /// 帳單含的已沖銷債務列表
        /// </summary>
        public List<IncomeLiability> RepaidLiabilities(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _repaidLiabilities;
        }

        /// <summary>
        /// 帳單上的回饋金此次使用的結果
        /// </summary>
        public List<DiscountResult> DiscountResults { get; private set; }

        /// <summary>
        /// 帳單上的代扣稅結果
        /// </summary>
        public List<TaxResult> TaxResults { get; private set; }

        /// <summary>
        /// Token summaries are appended by the constructor and rebuilt from scratch by
        /// refreshLiabilities, which clears the list first.
        /// </summary>
        List<TokenResult> _tokenResults = new List<TokenResult>();
        /// <summary>
        /// 帳單的點數摘要列表
        /// </summary>
        public List<TokenResult> TokenResults(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _tokenResults;
        }

        /// <summary>
        /// 歷史欠款金額
        /// </summary>
        public int PastCharge(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _pastCharge;
        }
        /// <summary>
        /// 本期應繳金額
        /// </summary>
        public int CurrentCharge(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _currCharge;
        }
        /// <summary>
        /// 併入下期的金額，若未併入下期則為 0
        /// </summary>
        public int DelaiedCharge(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            // A bill counts as carried into the next period when its total is positive, its
            // receipt number has the other-income prefix and its code does not start with "1Q".
            // For example, a total of 800 on such a bill returns 800 here, and TotalCharge then
            // returns 0.
            if (_totalCharge > 0 && ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_OTHER) && !WriteOffCode.StartsWith("1Q"))
            {
                return _totalCharge;
            }
            return 0;
        }
        /// <summary>
        /// 帳單總應繳金額
        /// </summary>
        public int TotalCharge(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            // A bill carried into the next period reports no amount due, so its total is not
            // charged twice.
            if (DelaiedCharge(dbSession) != 0) { return 0; }
            return _totalCharge;
        }
        /// <summary>
        /// 回饋金總額
        /// </summary>
        public int TotalDiscount(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _totalDiscount;
        }
        /// <summary>
        /// 代扣稅總額
        /// </summary>
        public int TotalTax(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _totalTax;
        }
        /// <summary>
        /// 點數總額
        /// </summary>
        public int TotalToken(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _totalToken;
        }
        /// <summary>
        /// 回饋點數摘要
        /// </summary>
        public string FeedToken(DbSession dbSession)
        {
            initializeLiabilitiesAndCharge(dbSession);
            return _feedToken;
        }
        /// <summary>
        /// 應繳金額與點數的顯示字串
        /// </summary>
        public string TotalChargeAndToken(DbSession dbSession, string separater)
        {
            initializeLiabilitiesAndCharge(dbSession);
            List<string> parts = new List<string>();
            // For a bill carried into the next period the money parts are left out and only tokens
            // can appear. A charge of 1,500, prepaid use of 300 and 20 tokens, with separator " /
            // ", give "1,500 元 / 消費儲值 300 元 / 20 點" under a culture that groups thousands with
            // commas.
            if (DelaiedCharge(dbSession) == 0)
            {
                int charge = TotalCharge(dbSession);
                if (charge != 0)
                {
                    parts.Add(string.Format("{0:N0} 元", charge));
                }
                if (_usedPrepaid != 0)
                {
                    parts.Add(string.Format("消費儲值 {0:N0} 元", _usedPrepaid));
                }
            }
            int token = TotalToken(dbSession);
            if (token != 0)
            {
                parts.Add(string.Format("{0:N0} 點", token));
            }
            if (parts.Count == 0) { return "免繳"; }
            return string.Join(separater, parts);
        }
        /// <summary>
        /// 實收金額與點數的顯示字串
        /// </summary>
        public string ReceiptAmountAndToken(DbSession dbSession, string separater)
        {
            initializeLiabilitiesAndCharge(dbSession);
            // A voided bill shows only the voided label, whatever its receipt fields hold.
            if (IsReject) { return "(已作廢)"; }
            List<string> parts = new List<string>();
            if (IsReceipt)
            {
                if (ReceiptAmount != 0)
                {
                    // Check receipts show the full amount and negative amounts show as a refund.
                    // Any other amount is split into prepaid top-up and the rest: a receipt of
                    // 1,000 with 300 saved as prepaid gives "儲值 300 元" and "700 元". When both are
                    // equal, only the prepaid part appears.
                    if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_CHECK))
                    {
                        parts.Add(string.Format("支票 {0:N0} 元", ReceiptAmount));
                    }
                    else if (ReceiptAmount < 0)
                    {
                        parts.Add(string.Format("退 {0:N0} 元", -ReceiptAmount));
                    }
                    else
                    {
                        if (_savedPrepaid != 0)
                        {
                            parts.Add(string.Format("儲值 {0:N0} 元", _savedPrepaid));
                        }
                        if (_savedPrepaid != ReceiptAmount)
                        {
                            parts.Add(string.Format("{0:N0} 元", ReceiptAmount - _savedPrepaid));
                        }
                    }
                }
                if (_usedPrepaid != 0)
                {
                    parts.Add(string.Format("消費儲值 {0:N0} 元", _usedPrepaid));
                }
            }
            else
            {
                // An unpaid bill is marked as unpaid, but its tokens are still added after it.
                parts.Add("未繳");
            }
            int token = TotalToken(dbSession);
            if (token != 0)
            {
                parts.Add(string.Format("{0:N0} 點", token));
            }
            if (parts.Count == 0) { return "免繳"; }
            return string.Join(separater, parts);
        }

        /// <summary>
        /// 此帳單歸屬房屋GUID
        /// </summary>
        /// <remarks>
        /// 若帳單歸屬個人非房屋，此欄位為空字串
        /// </remarks>
        string _apartmentGuid;
        /// <summary>
        /// 帳單歸屬的房屋GUID
        /// </summary>
        /// <returns>
        /// 若帳單並未歸屬於房屋，而是個人時，則回傳空字串
        /// </returns>
        public string ApartmentGuid(DbSession dbSession)
        {
            // UpdateFromRow never leaves this field null, so after loading from a row this returns
            // the stored column value. Only a bill whose field was never set falls back to
            // resolving from its liabilities.
            if (_apartmentGuid == null) { initializeApartmentOwners(dbSession); }
            return _apartmentGuid;
        }

        /// <summary>
        /// 歸屬於此帳單的戶長GUID陣列
        /// </summary>
        /// <remarks>
        /// 此陣列形式的長度，通常為 [1]
        /// </remarks>
        List<string> _ownerGuids;
        /// <summary>
        /// 取得歸屬於此帳單的戶長GUID
        /// </summary>
        public List<string> OwnerGuids(DbSession dbSession)
        {
            // For a row whose apartment column has no "*", UpdateFromRow leaves this list null on
            // a fresh instance. The first call then loads the liabilities and sets both the owners
            // and _apartmentGuid from them.
            if (_ownerGuids == null) { initializeApartmentOwners(dbSession); }
            return _ownerGuids;
        }
        /// <summary>
        /// 取得帳單戶長姓名列表
        /// </summary>
        public List<string> OwnerNames(DbSession dbSession)
        {
            List<string> ownerNames = new List<string>();

            if (IsReceipt)
            {
                // For a receipted bill, names come from the distinct, non-empty owner values of
                // AssetFlow rows with this receipt number, sorted. Quotes in the number are
                // doubled by escapeSql. Without such rows, or without a receipt, the names are
                // looked up from the owner GUIDs.
                DataTable dtPayers = dbSession.QuerySQL("SELECT " + AssetFlow.COL_6_OWNER + " FROM " + AssetFlow.TABLE_NAME + " WHERE " + AssetFlow.COL_5_RECEIPTNUMBER + "='" + escapeSql(ReceiptNumber) + "' AND " + AssetFlow.COL_6_OWNER + "<>'' GROUP BY " + AssetFlow.COL_6_OWNER + " ORDER BY " + AssetFlow.COL_6_OWNER);
                if (dtPayers.Rows.Count > 0)
                {
                    foreach (DataRow row in dtPayers.Rows)
                    {
                        ownerNames.Add(row[AssetFlow.COL_6_OWNER].ToString());
                    }
                    return ownerNames;
                }
            }

            foreach (string ownerGuid in OwnerGuids(dbSession))
            {
                ownerNames.Add(Liability.OwnerShowName(dbSession, ownerGuid));
            }

            return ownerNames;
        }
        /// <summary>
        /// 取得收款人姓名列表（非收據所屬戶長）
        /// </summary>
        public List<string> PayerNames(DbSession dbSession)
        {
            List<string> ownerNames = new List<string>();

            if (IsReceipt)
            {
                DataTable dtPayers = dbSession.QuerySQL("SELECT " + AssetFlow.COL_6_OWNER + " FROM " + AssetFlow.TABLE_NAME + " WHERE " + AssetFlow.COL_5_RECEIPTNUMBER + "='" + escapeSql(ReceiptNumber) + "' AND " + AssetFlow.COL_6_OWNER + "<>'' GROUP BY " + AssetFlow.COL_6_OWNER + " ORDER BY " + AssetFlow.COL_6_OWNER);
                if (dtPayers.Rows.Count > 0)
                {
                    foreach (DataRow row in dtPayers.Rows)
                    {
                        // Only the text before the first "@" is kept; QueryReceiptMethod reads the
                        // text after it as a payment label. An unreceipted bill returns an empty
                        // list rather than falling back to the owners.
                        ownerNames.Add(row[AssetFlow.COL_6_OWNER].ToString().Split('@')[0]);
                    }
                    return ownerNames;
                }
                else
                {
                    foreach (string ownerGuid in OwnerGuids(dbSession))
                    {
                        ownerNames.Add(Liability.OwnerShowName(dbSession, ownerGuid));
                    }
                    return ownerNames;
                }
            }
            else
            {
                return ownerNames;
            }
        }

        /// <summary>
        /// Everything up to and including the first '月' is cut from each title, and equal
        /// remainders are counted. Titles "3月管理費", "4月管理費" and "3月車位費" give "管理費2筆、車位費". A title
        /// without '月' is counted as it is.
        /// </summary>
        public string LiabilitiesAbstract(DbSession dbSession)
        {
            Dictionary<string, int> costUnit = new Dictionary<string, int>();
            foreach (IncomeLiability liability in Liabilities(dbSession))
            {
                string title = liability.ShowTitle;
                int index = title.IndexOf('月');
                if (index >= 0)
                {
                    title = title.Substring(index + 1);
                }
                if (costUnit.ContainsKey(title))
                {
                    costUnit[title] += 1;
                }
                else
                {
                    costUnit.Add(title, 1);
                }
            }
            List<string> compare = new List<string>();
            foreach (string key in costUnit.Keys)
            {
                int cnt = costUnit[key];
                if (cnt == 1)
                {
                    compare.Add(key);
                }
                else
                {
                    compare.Add(key + cnt.ToString() + "筆");
                }
            }
            return string.Join("、", compare);
        }

        public string GoodsAbstract(DbSession dbSession){
            // Only bills whose code starts with "1D", the item-goods prefix, are accepted; any
            // other code throws.
            if (!WriteOffCode.StartsWith("1D")){
                throw new Exception("非商品帳單");
            }
            Dictionary<string, int> costUnit = new Dictionary<string, int>();
            foreach (IncomeLiability liability in Liabilities(dbSession))
            {
                // Overcharge entries are left out, so refunds and credits do not appear as goods.
                if (liability.Category == LiabilityCategory.INCOME_OVERCHARGE) { continue; }
                string title = liability.Title;
                if (string.IsNullOrEmpty(title))
                {
                    title = liability.ShowTitle;
                }
                int cnt = 1;
                // An item title of the form "x" plus a number gives the quantity. TryParse sets
                // cnt to 0 on failure, which is why it is reset to 1. Two liabilities titled "咖啡"
                // with item titles "x3" and "x2" give "咖啡x5".
                if (liability.Item.Title.StartsWith("x")){
                    if (!int.TryParse(liability.Item.Title.Substring(1), out cnt)){
                        cnt = 1;
                    }
                }
                int index = title.IndexOf('月');
                if (index >= 0)
                {
                    title = title.Substring(index + 1);
                }
                if (costUnit.ContainsKey(title))
                {
                    costUnit[title] += cnt;
                }
                else
                {
                    costUnit.Add(title, cnt);
                }
            }
            List<string> compare = new List<string>();
            foreach (string key in costUnit.Keys)
            {
                int cnt = costUnit[key];
                if (cnt == 1)
                {
                    compare.Add(key);
                }
                else
                {
                    compare.Add(key + "x" + cnt.ToString());
                }
            }
            return string.Join("、", compare);
        }

        public string GetBillTitle(DbSession dbSession, MonthCycle cycle){
            // Voided bills get a fixed title before any other case is checked; the preview stamp
            // is tested next, then the prefixes of recurring, counter, clone, food, goods and
            // token bills. Any other code falls back to the liability summary.
            if (WriteOffCode.StartsWith("1Z")){return "已作廢";}
            List<string> desc = new List<string>();
            if (WriteOffCode.Equals(WRITEOFF_PREVIEW))
            {
                desc.Add("(未出帳)");
            }
            else if (WriteOffCode.StartsWith("1N"))
            {
                desc.Add(cycle.ComputePeriod(StartTime, true) + "定期管理費");
            }
            else if (WriteOffCode.StartsWith("1A"))
            {
                desc.Add("臨櫃管理費");
            }
            else if (WriteOffCode.StartsWith("1C"))
            {
                desc.Add("重複繳費");
            }
            else if (WriteOffCode.StartsWith("1B"))
            {
                desc.Add(cycle.ComputePeriod(StartTime, true) + "餐飲服務費");
            }
            else if (WriteOffCode.StartsWith("1D")){
                desc.Add(GoodsAbstract(dbSession));
            }
            else if (WriteOffCode.StartsWith("1E"))
            {
                desc.Add(cycle.ComputePeriod(StartTime, true) + "加購點數");
            }
            else
            {
                desc.Add(this.LiabilitiesAbstract(dbSession));
            }
            // The amount received is compared with TotalCharge, which is already 0 for a bill
            // carried into the next period. A receipt of 900 against a charge of 1,000 adds "短收
            // 100 元", unless the receipt number carries the other-income prefix.
            if (IsReceipt)
            {
                int charge = TotalCharge(dbSession);
                if (ReceiptAmount < charge)
                {
                    if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_OTHER)){
                        desc.Add("併入下期管理費");
                    }
                    else{
                        desc.Add("短收 " + (charge - ReceiptAmount).ToString("N0") + " 元");
                    }
                    
                }
                else if (ReceiptAmount > charge)
                {
                    desc.Add("溢收 " + (ReceiptAmount - charge).ToString("N0") + " 元");
                }
            }
            return string.Join("、", desc);
        }



        /// <summary>
        /// Real write-off codes begin with "1", and the preview stamp begins with "X".
        /// </summary>
        public bool IsPreview { get { return WriteOffCode.StartsWith("X"); } }
        /// <summary>
        /// A bill counts as receipted as soon as any receipt number is bound, whatever the amount.
        /// </summary>
        public bool IsReceipt { get { return !string.IsNullOrEmpty(ReceiptNumber); } }
        /// <summary>
        /// True when any listed liability is already receipted. Callers use this to clone a bill
        /// rather than settle a liability twice.
        /// </summary>
        public bool IsContentPaid(DbSession dbSession)
        {
            foreach (IncomeLiability liability in Liabilities(dbSession))
            {
                if (liability.IsReceipt) { return true; }
            }
            return false;
        }

        /// <summary>
        /// 收據執行者的GUID
        /// </summary>
        public string ReceipterGuid { get; private set; }
        /// <summary>
        /// 綁定之收據編號，若無綁定收據則為空字串
        /// </summary>
        public string ReceiptNumber { get; private set; }
        /// <summary>
        /// 綁定之收據金額
        /// </summary>
        public int ReceiptAmount { get; private set; }
        /// <summary>
        /// 綁定之收據時間
        /// </summary>
        public DateTime ReceiptTime { get; private set; }
        /// <summary>
        /// 是否為溢收所產生之收據
        /// </summary>
        public bool ReceiptOvercharge { get; private set; }
        /// <summary>
        /// 簽名OTP
        /// </summary>
        public string SignHash { get; private set; }
        
        #endregion

        /// <summary>
        /// 以自己為樣板複製一份新的帳單
        /// </summary>
        public IncomeBill Clone(DbSession dbSession, string creatorGuid, DataRow row)
        {
            // The caller's row is changed in place: its GUID column receives the clone's GUID. The
            // hash, liability list, dates, discounts and sign hash are copied from the row, a new
            // code with prefix 'C' is drawn, and the receipt fields are cleared. The creation time
            // comes from the local clock, not from dbSession.ServerTime. Clone opens no
            // transaction of its own.
            row[Bill.COL_0_GUID] = GuidString.New();
            IncomeBill template = new IncomeBill(row);
            template.WriteOffCode = getRandomWriteOff(WRITEOFF_CLONE, dbSession);

            template.CreatorGuid = creatorGuid;
            template.CreateTime = DateTime.Now;

            template.ReceipterGuid = "";
            template.ReceiptNumber = "";
            template.ReceiptAmount = 0;
            template.ReceiptTime = DbDateTime.EMPTY_TIME;
            template.ReceiptOvercharge = false;
            template.AddToDB(dbSession);
            return template;
        }
        /// <summary>
        /// 帳單銷帳動作
        /// </summary>
        /// <param name="receipterGuid">收據執行者的GUID</param>
        /// <param name="forceReceiptType">繳費金額與帳單不符時的處理方式</param>
        /// <param name="receiptTime">收據時間</param>
        public bool ReceiptBill(DbSession dbSession, string communityGuid, string communityName, string apartmentName, string toSubjectGuid, string payerName, string receipterGuid, ForceReceiptType forceReceiptType, int realReceipt, DateTime receiptTime, MonthCycle tokenCycle, out string message, string receipterTitle = null)
        {
            // These two checks throw instead of returning false, and they run before any
            // transaction starts.
            if (IsReceipt) { throw new Exception("帳單已銷帳"); }
            if (IsPreview) { throw new Exception("無法對預覽帳單銷帳"); }
            try
            {
                dbSession.TransactionBegin();
                // IncomeLiability.ReceiptBill receives this bill while ReceiptNumber is still
                // empty. An empty result means it refused the receipt, and message explains why;
                // the transaction is then rolled back.
                ReceiptNumber = IncomeLiability.ReceiptBill(dbSession, receipterGuid, communityGuid, communityName, apartmentName, toSubjectGuid, payerName, this, forceReceiptType, realReceipt, receiptTime, tokenCycle, out message, receipterTitle);
                if (string.IsNullOrEmpty(ReceiptNumber))
                {
                    dbSession.TransactionRollback();
                    return false;
                }
                // A leading "*" on the returned number marks a receipt caused by overcharge. The
                // flag is set and the marker is removed before the number is stored, so "*"
                // followed by a number is stored as the number alone.
                if (ReceiptNumber[0] == '*')
                {
                    ReceiptOvercharge = true;
                    ReceiptNumber = ReceiptNumber.Substring(1);
                }
                else
                {
                    ReceiptOvercharge = false;
                }
                ReceiptTime = receiptTime;
                ReceiptAmount = realReceipt;
                ReceipterGuid = receipterGuid;
                // Only the receipter, number, amount and time columns are updated; the rest of the
                // row stays as it was.
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }, new object[] { ReceipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                // On failure the message carries the stack trace as well as the exception text,
                // and the transaction is rolled back.
                message = "錯誤行數: " + ex.StackTrace + " msg: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// 塗銷帳單
        /// </summary>
        public bool DisposeBill(DbSession dbSession, string communityGuid, string communityName, string apartmentName, string payerName, string receipterGuid, DateTime receiptTime, MonthCycle tokenCycle, out string message, string receipterTitle = null)
        {
            if (IsReceipt) { throw new Exception("帳單已銷帳"); }
            if (IsPreview) { throw new Exception("無法塗銷預覽帳單"); }
            try
            {
                dbSession.TransactionBegin();
                // Before reversal, the token and discount columns of every listed liability are
                // zeroed, so the voided bill gives no tokens or discounts.
                dbSession.Update(Liability.TABLE_NAME,new string[]{Liability.COL_B_CASHTOKEN,Liability.COL_C_DISCOUNTS},new object[]{0,""},new string[]{Liability.COL_0_GUID},new DbSession.WhereOp[]{DbSession.WhereOp.IN},new object[]{_liabilityGuids});
                DataTable dt = dbSession.QueryDataTable(Liability.TABLE_NAME,new string[]{Liability.COL_0_GUID},new DbSession.WhereOp[]{DbSession.WhereOp.IN},new object[]{_liabilityGuids});
                foreach (DataRow row in dt.Rows)
                {
                    string guid = row[Liability.COL_0_GUID].ToString();
                    // Each liability gets a reversing copy: its GUID is "@" plus the old GUID, its
                    // title is "塗銷" plus the title without a leading "*", and its charge is
                    // negated. The copy runs from receiptTime with no end. A charge of 1,200 thus
                    // gains a -1,200 partner and the pair nets to zero.
                    string newGuid = "@" + guid;
                    string title = row[Liability.COL_2_TITLE].ToString();
                    if (title.StartsWith("*"))
                    {
                        title = title.Substring(1);
                    }
                    row[Liability.COL_0_GUID] = newGuid;
                    row[Liability.COL_2_TITLE] = "塗銷" + title;
                    row[Liability.COL_A_CHARGE] = -Convert.ToInt64(row[Liability.COL_A_CHARGE]);
                    DateTime oldBegin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
                    // If the original starts after receiptTime, its begin date is moved back to
                    // receiptTime, so it does not start later than its reversal.
                    if (oldBegin > receiptTime) {
                        dbSession.Update(Liability.TABLE_NAME, new string[] { Liability.COL_3_DATEBEGIN }, new object[] { receiptTime }, new string[] { Liability.COL_0_GUID }, new object[] { guid });
                    }
                    row[Liability.COL_3_DATEBEGIN] = receiptTime;
                    row[Liability.COL_4_DATEEND] = DbDateTime.INFINITE_TIME;
                    dbSession.Insert(Liability.TABLE_NAME, row);
                    _liabilityGuids.Add(newGuid);
                }
                // The extended GUID list is saved, the discounts are dropped and the liabilities
                // and charges are reloaded. IncomeLiability.ReceiptBill therefore sees the netted
                // total and can settle it with an amount of 0 under Deny.
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_5_LIABILITIES }, new object[] { string.Join(";", _liabilityGuids) }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                DiscountResults.Clear();
                refreshLiabilities(dbSession);
                refreshCharge();

                ReceiptNumber = IncomeLiability.ReceiptBill(dbSession, receipterGuid, communityGuid, communityName, apartmentName, "", payerName, this, ForceReceiptType.Deny, 0, receiptTime, tokenCycle, out message, receipterTitle);
                if (string.IsNullOrEmpty(ReceiptNumber))
                {
                    dbSession.TransactionRollback();
                    return false;
                }
                if (ReceiptNumber[0] == '*')
                {
                    ReceiptOvercharge = true;
                    ReceiptNumber = ReceiptNumber.Substring(1);
                }
                else
                {
                    ReceiptOvercharge = false;
                }
                ReceiptTime = receiptTime;
                // A voided bill records no money received.
                ReceiptAmount = 0;
                ReceipterGuid = receipterGuid;
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }, new object[] { ReceipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }


        public bool ReceiptFromPrepaid(DbSession dbSession, DateTime receiptTime, string receipterGuid,string payerName, out string message){
            // Unlike ReceiptBill, this path has no preview check. The amount is stored as 0
            // because the bill is paid from prepaid balance rather than from money received.
            if (IsReceipt) { throw new Exception("帳單已銷帳"); }
            try
            {
                dbSession.TransactionBegin();
                string receiptNumber = IncomeLiability.ReceiptFromPrepaid(dbSession, this, receipterGuid, receiptTime, payerName, out message);
                if (string.IsNullOrEmpty(receiptNumber))
                {
                    dbSession.TransactionRollback();
                    return false;
                }
                ReceiptOvercharge = false;
                ReceiptNumber = receiptNumber;
                ReceiptTime = receiptTime;
                ReceiptAmount = 0;
                ReceipterGuid = receipterGuid;
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }, new object[] { receipterGuid, receiptNumber, 0, receiptTime }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        public bool ReceiptFromPrepaidEx(DbSession dbSession, DateTime receiptTime, string receipterGuid, string payerName, int prefType, string itemGuid,string itemTitle, string itemSpec, out int usePref, out int useGen, out string message)
        {
            if (IsReceipt) { throw new Exception("帳單已銷帳"); }
            try
            {
                dbSession.TransactionBegin();

                // The prepaid balances are indexed by type: index 0 is the general balance and
                // prefType picks a preferential one. With prefType 0 no preferential balance is
                // used.
                int[] pastAmount = PrepaidUtility.QueryPrepaidAmount(dbSession, ApartmentGuid(dbSession), receiptTime, WRITEOFF_PREPAIDGOODS);
                IncomeLiability firstLiability = Liabilities(dbSession).First();
                int pref = 0;
                if (prefType != 0){
                    pref = pastAmount[prefType];
                }
                int gen = pastAmount[0];
                int charge = TotalCharge(dbSession);
                usePref = 0;
                useGen = 0;
                // The preferential balance is drawn first, then the general one. For a charge of
                // 500 with pref 300 and gen 400: usePref is 300 and useGen is 200. With pref 600,
                // usePref is 500. With 300 and 100 the balance is short and the call fails.
                if (pref + gen >= TotalCharge(dbSession))
                {
                    if (pref >= charge)
                    {
                        usePref = charge;
                        useGen = 0;
                    }
                    else
                    {
                        usePref = pref;
                        useGen = charge - pref;
                    }
                    // The array has four slots, so prefType must lie between 1 and 3. Any other
                    // value throws inside the try block, and the call returns false.
                    int[] paidAmount = new int[] { useGen, 0, 0, 0 };
                    if (prefType != 0)
                    {
                        paidAmount[prefType] = usePref;
                    }
                    // The new prepaid-use liabilities carry the item details passed in and are
                    // stored. Their GUIDs are appended so that the reload below includes them in
                    // this bill's totals.
                    List<IncomeLiability> pastLiabilities = PrepaidUtility.BuildPrepaidLiabilities(paidAmount, receipterGuid, firstLiability.ApartmentGUID, firstLiability.OwnerGUID, receiptTime);
                    foreach (IncomeLiability liability in pastLiabilities)
                    {
                        liability.Item.Guid = itemGuid;
                        liability.Item.Title = itemTitle;
                        liability.Item.Spec = itemSpec;
                        liability.AddToDB(dbSession);
                        _liabilityGuids.Add(liability.LiabilityGUID);
                    }
                }
                else
                {
                    message = "儲值額度不足";
                    dbSession.TransactionRollback();
                    return false;
                }
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_5_LIABILITIES }, new object[] { string.Join(";", _liabilityGuids) }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });

                DiscountResults.Clear();
                refreshLiabilities(dbSession);
                refreshCharge();

                string receiptNumber = IncomeLiability.ReceiptFromPrepaid(dbSession, this, receipterGuid, receiptTime, payerName, out message);
                if (string.IsNullOrEmpty(receiptNumber))
                {
                    dbSession.TransactionRollback();
                    return false;
                }
                ReceiptOvercharge = false;
                ReceiptNumber = receiptNumber;
                ReceiptTime = receiptTime;
                ReceiptAmount = 0;
                ReceipterGuid = receipterGuid;
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }, new object[] { receipterGuid, receiptNumber, 0, receiptTime }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                // On failure both outputs are reset to 0, so callers never see partial allocation
                // figures.
                useGen = 0;
                usePref = 0;
                return false;
            }
        }

        /// <summary>
        /// 來自收銀中心之銷帳動作
        /// </summary>
        public bool ReceiptBillByCenter(DbSession dbSession, string communityGuid, string communityName, string apartmentName, string serialNumber, string payerName, string receipterGuid, ForceReceiptType forceReceiptType, int realReceipt, DateTime receiptTime, MonthCycle tokenCycle, out string message, string receipterTitle)
        {
            // This path does not check IsPreview. The target subject is "CNT-" plus the serial
            // number, a form that QueryLastestReceiptNumber and the daily queries recognise.
            if (IsReceipt) { throw new Exception("帳單已銷帳"); }
            try
            {
                dbSession.TransactionBegin();
                ReceiptNumber = IncomeLiability.ReceiptBill(dbSession, receipterGuid, communityGuid, communityName, apartmentName, "CNT-" + serialNumber, payerName, this, forceReceiptType, realReceipt, receiptTime, tokenCycle, out message, receipterTitle);
                if (string.IsNullOrEmpty(ReceiptNumber))
                {
                    dbSession.TransactionRollback();
                    return false;
                }
                if (ReceiptNumber[0] == '*')
                {
                    ReceiptOvercharge = true;
                    ReceiptNumber = ReceiptNumber.Substring(1);
                }
                else
                {
                    ReceiptOvercharge = false;
                }
                ReceiptTime = receiptTime;
                ReceiptAmount = realReceipt;
                ReceipterGuid = receipterGuid;
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }, new object[] { ReceipterGuid, ReceiptNumber, ReceiptAmount, receiptTime }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 帳單銷帳動作(支票)
        /// </summary>
        public bool ReceiptBillByCheck(DbSession dbSession, string communityGuid, string communityName, string apartmentName, MonthCycle cycle,MonthCycle tokenCycle, string checkOwner, string checkOwnerAccount, DateTime checkDate, string checkNumber, string checkBank, string payerName, string receipterGuid, ForceReceiptType forceReceiptType, int realReceipt, DateTime receiptTime, out string message, string receipterTitle = null)
        {
            if (IsReceipt) { throw new Exception("帳單已銷帳"); }
            try
            {
                dbSession.TransactionBegin();
                // The check details and both cycles are forwarded to
                // IncomeLiability.ReceiptBillByCheck. The handling of the returned number and the
                // columns written match ReceiptBill.
                ReceiptNumber = IncomeLiability.ReceiptBillByCheck(dbSession, receipterGuid, communityGuid, communityName, apartmentName, checkOwner, checkOwnerAccount, checkDate, checkNumber, checkBank, payerName, this, cycle,tokenCycle, forceReceiptType, realReceipt, receiptTime, out message, receipterTitle);
                if (string.IsNullOrEmpty(ReceiptNumber))
                {
                    dbSession.TransactionRollback();
                    return false;
                }
                if (ReceiptNumber[0] == '*')
                {
                    ReceiptOvercharge = true;
                    ReceiptNumber = ReceiptNumber.Substring(1);
                }
                else
                {
                    ReceiptOvercharge = false;
                }
                ReceiptTime = receiptTime;
                ReceiptAmount = realReceipt;
                ReceipterGuid = receipterGuid;
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_7_RECEIPTER, Bill.COL_8_RECEIPTNUMBER, Bill.COL_9_RECEIPTAMOUNT, Bill.COL_A_RECEIPTTIME }, new object[] { ReceipterGuid, ReceiptNumber, ReceiptAmount, ReceiptTime }, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
                dbSession.TransactionCommit();
                return true;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 根據帳單GUID清單查詢帳單
        /// </summary>
        public static List<IncomeBill> QueryIncomeBills(DbSession dbSession, string[] billGUIDs)
        {
            // GUIDs without a matching row are simply missing from the result, and the rows come
            // back in whatever order the database returns them.
            DataTable dt = dbSession.QueryDataTable(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new DbSession.WhereOp[] { DbSession.WhereOp.IN }, new object[] { billGUIDs });
            List<IncomeBill> bills = new List<IncomeBill>();
            foreach (DataRow row in dt.Rows) {
                bills.Add(new IncomeBill(row));
            }
            return bills;
        }
        /// <summary>
        /// 根據銷帳編號組查詢帳單
        /// </summary>
        public static Dictionary<int, IncomeBill> QueryIncomeBills(DbSession dbSession, IEnumerable<int> codes, bool forReceipt = false, string handlerGuid = null)
        {
            Dictionary<int, IncomeBill> bills = new Dictionary<int, IncomeBill>();
            int cntRequest = 0;
            // Duplicate codes are collapsed, and each one starts with a null entry. A code without
            // a BillCode row or without a bill stays null in the result. For example, codes 5, 5
            // and 7 produce the keys 5 and 7.
            foreach (int code in codes)
            {
                if (bills.ContainsKey(code)) { continue; }
                bills.Add(code, null);
                cntRequest++;
            }
            if (cntRequest == 0) { return bills; }
            DataTable dt = dbSession.QueryDataTable(BillCode.TABLE_NAME, new string[] { BillCode.COL_0_CODE, BillCode.COL_1_BILL }, new string[] { BillCode.COL_0_CODE }, new DbSession.WhereOp[] { DbSession.WhereOp.IN }, new object[] { codes });
            Dictionary<string, int> guidAboutCode = new Dictionary<string, int>();

            List<string> guids = new List<string>();
            foreach (DataRow row in dt.Rows) {
                int code = Convert.ToInt32(row[BillCode.COL_0_CODE]);
                string guid =  row[BillCode.COL_1_BILL].ToString();
                // Add throws if the same bill GUID appears under two codes.
                guidAboutCode.Add(guid, code);
                guids.Add(guid);
            }
            DataTable dtBill = dbSession.QueryDataTable(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new DbSession.WhereOp[] { DbSession.WhereOp.IN }, new object[] { guids });
            foreach (DataRow row in dtBill.Rows)
            {
                IncomeBill bill = new IncomeBill(row);
                string guid = bill.BillGuid;
                // For receipt use, an already receipted bill is replaced by a fresh clone created
                // by handlerGuid, so the caller always gets a bill that can still be settled. The
                // clone gets its own stored row.
                if (forReceipt)
                {
                    if (string.IsNullOrEmpty(bill.ReceiptNumber))
                    {
                        bills[guidAboutCode[guid]] = bill;
                        continue;
                    }
                    bills[guidAboutCode[guid]] = bill.Clone(dbSession, handlerGuid, row);
                }
                else
                {
                    bills[guidAboutCode[guid]] = bill;
                }
            }
            return bills;
        }
        /// <summary>
        /// 查詢指定科目id的最後收據號
        /// </summary>
        public static string QueryLastestReceiptNumber(string assetSubject, DbSession dbSession, DateTime receiptTime)
        {
            // Picks the receipt-number prefix from the asset subject: the cash subject, two fixed
            // liability subjects, an empty subject, "CNT-" or "CASH-" subjects, then a default
            // deposit prefix. Only the empty subject computes the next number here; the others
            // delegate to Liability.QueryLastestProcessNumber.
            string prefix;
            if (assetSubject == Subject.CASH_GUID)
            {
                prefix = AssetFlow.RECEIPTNUMBER_INCOME_CASH;
            }
            else if (assetSubject == "LIABSUB-252")
            {
                prefix = AssetFlow.RECEIPTNUMBER_INCOME_CHECK;
            }
            else if (assetSubject == "LIABSUB-251")
            {

                prefix = AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT_TEMP;
            }
            else if (assetSubject == "")
            {
                prefix = AssetFlow.RECEIPTNUMBER_INCOME_OTHER;
                
                DataRow rowNumber = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { "MAX(" + Bill.COL_8_RECEIPTNUMBER + ")" }, new string[] { Bill.COL_8_RECEIPTNUMBER }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }, new object[] { prefix + Liability.QueryProcessNumberDateStr(receiptTime) + "%" });
                // MAX over no matching rows returns one NULL row, so numbering starts at 1, padded
                // to five digits as "00001".
                if (rowNumber.IsNull(0))
                {
                    return string.Format(prefix + Liability.QueryProcessNumberDateStr(receiptTime) + "{0:00000}", 1);
                }
                else
                {
                    string strNumber = rowNumber[0].ToString();
                    // The digits after the first "-" of the largest existing number are parsed and
                    // incremented. A largest number ending in "00041" thus gives a new number
                    // ending in "00042".
                    int number = int.Parse(strNumber.Substring(strNumber.IndexOf("-") + 1));
                    return string.Format(prefix + Liability.QueryProcessNumberDateStr(receiptTime) + "{0:00000}", number + 1);
                }
            }
            else if (assetSubject.StartsWith("CNT-")||assetSubject.StartsWith("CASH-")){
                
                DataRow rowSubject = dbSession.QuerySingleDataRow(Subject.TABLE_NAME, new string[] { Subject.COL_1_ACCOUNT }, new string[] { Subject.COL_0_GUID }, new object[] { assetSubject });
                // For "CNT-" and "CASH-" subjects the prefix is "收" plus the subject's account.
                // QueryReceiptMethod reads the account back from the second character of the
                // receipt number.
                prefix = "收" + rowSubject[Subject.COL_1_ACCOUNT].ToString();
            }
            else
            {
                prefix = AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT;
            }
            return Liability.QueryLastestProcessNumber(dbSession, prefix, receiptTime);
        }
        /// <summary>
        /// 查詢最後一張點數收據號碼
        /// </summary>
        public static string QueryLastestTokenNumber(DbSession dbSession, DateTime? receiptTime = null)
        {
            // Without a receipt time the local clock decides which day's sequence is used. The
            // numbering follows the same MAX plus one scheme as the empty-subject case above.
            DateTime effectTime = DateTime.Now;
            if (receiptTime.HasValue) {
                effectTime = receiptTime.Value;
            }
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { "MAX(" + Bill.COL_8_RECEIPTNUMBER + ")" }, new string[] { Bill.COL_8_RECEIPTNUMBER }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }, new object[] { AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + Liability.QueryProcessNumberDateStr(effectTime) + "%" });
            if (row.IsNull(0))
            {
                return string.Format(AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + Liability.QueryProcessNumberDateStr(effectTime) + "{0:00000}", 1);
            }
            string strNumber = row[0].ToString();
            int number = int.Parse(strNumber.Substring(strNumber.IndexOf("-") + 1));
            return string.Format(AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + Liability.QueryProcessNumberDateStr(effectTime) + "{0:00000}", number + 1);
        }
        /// <summary>
        /// 根據收據號碼，查詢帳單
        /// </summary>
        public static IncomeBill QueryBillByReceiptNumber(DbSession dbSession, string receiptNumber)
        {
            // Only live bills match. A match whose write-off code starts with "2" yields null, as
            // the inline note marks, so callers must handle null.
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_8_RECEIPTNUMBER, Bill.COL_D_ISLIVE}, new object[] { receiptNumber, true }); //繳費單已被刪除? 
            if (row == null) { return null; }
            if (row[Bill.COL_2_WRITEOFF].ToString().StartsWith("2"))
            {//使用的是明碼單
                return null;
            }
            return new IncomeBill(row);
        }

        public static IncomeBill QueryBillBySigleLiabilityGUID(DbSession dbSession, string liability_guid)
        {
            // Same filtering as QueryBillByReceiptNumber, but the row is looked up by the
            // liabilities column against the single GUID given.
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_5_LIABILITIES, Bill.COL_D_ISLIVE }, new object[] { liability_guid, true }); //繳費單已被刪除? 
            if (row == null) { return null; }
            if (row[Bill.COL_2_WRITEOFF].ToString().StartsWith("2"))
            {//使用的是明碼單
                return null;
            }
            return new IncomeBill(row);
        }
        /// <summary>
        /// 查詢科目尚未憑條的帳單列表
        /// </summary>
        public static List<IncomeBill> QuerySubjectUnpastedBills(DbSession dbSession, string subject, MonthCycle cycle)
        {
            // Receipt numbers of AssetFlow rows that target the subject and have an empty pasted
            // column are collected without duplicates. Each is turned into a bill, and the list
            // can hold null where QueryBillByReceiptNumber finds none.
            DataTable dt = dbSession.QueryDataTable(AssetFlow.TABLE_NAME, new string[] { AssetFlow.COL_5_RECEIPTNUMBER }, new string[] { AssetFlow.COL_2_TO_SUBJECT_GUID, AssetFlow.COL_A_PASTED }, new object[] { subject, "" }, new string[] { AssetFlow.COL_5_RECEIPTNUMBER });
            List<string> receiptNumbers = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                string receiptNumber = row[AssetFlow.COL_5_RECEIPTNUMBER].ToString();
                if (!receiptNumbers.Contains(receiptNumber))
                {
                    receiptNumbers.Add(receiptNumber);
                }
            }

            List<IncomeBill> bills = new List<IncomeBill>();
            foreach (string number in receiptNumbers)
            {
                bills.Add(QueryBillByReceiptNumber(dbSession, number));
            }
            return bills;
        }

        /// <summary>
        /// 針對明細帳內容與帳單內容，進行超商代收銷帳
        /// </summary>
        /// <param name="dbSession">資料庫連線</param>
        /// <param name="billAmountMap">帳單GUID對應[應收金額、方式英文代號、入帳時間、帳單戶號、手續費]</param>
        /// <param name="communityGuid">社區GUID</param>
        /// <param name="communityName">社區名稱</param>
        /// <param name="bookDate">入帳日</param>
        /// <param name="receipterGuid">監收人GUID</param>
        /// <param name="forceReceiptType">若明細帳內容與帳單內容不相等時，采取之動作</param>
        /// <param name="method">使用繳費方法</param>
        /// <param name="bankName">銀行名稱</param>
        /// <param name="cycle">月週期</param>
        /// <param name="tokenCycle">點數週期</param>
        /// <param name="message">執行錯誤時之訊息</param>
        /// <param name="handlerTitle">經手人抬頭</param>
        public static DepositInTransitLiability ReceiptBillsByDepositInTransit(DbSession dbSession, Dictionary<string, object[]> billAmountMap, string communityGuid, string communityName, DateTime bookDate, string receipterGuid, ForceReceiptType forceReceiptType, string method, string bankName, MonthCycle cycle, MonthCycle tokenCycle, out string message, string handlerTitle = null)
        {
            try
            {
                // Everything below shares one transaction: cloning, each receipt, the handling-fee
                // expenses and the final deposit. Any failure rolls all of it back and returns
                // null with message set.
                dbSession.TransactionBegin();

                List<IncomeBill> bills = new List<IncomeBill>();
                DataTable dtBill = dbSession.QueryDataTable(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID, Bill.COL_D_ISLIVE }, new object[] { billAmountMap.Keys, "1" });
                foreach (DataRow row in dtBill.Rows)
                {
                    IncomeBill bill = new IncomeBill(row);
                    // Each map value holds, in order, the amount received, a method code used as
                    // the apartment-name argument, the entry time, the account holder text and the
                    // handling fee.
                    object[] args = billAmountMap[bill.BillGuid];
                    if (bill.IsReceipt || bill.IsContentPaid(dbSession))
                    {
                        // A bill already receipted, or holding a paid liability, is replaced by a
                        // clone. The clone's GUID is added to the map with the same arguments, and
                        // the original key stays too, so the BillCode lookup and the minimum time
                        // below still see it.
                        bill = bill.Clone(dbSession, receipterGuid, row);
                        billAmountMap.Add(bill.BillGuid, args);
                    }
                    bills.Add(bill);
                }
                DataTable dtBillCode = dbSession.QueryDataTable(BillCode.TABLE_NAME, new string[] { BillCode.COL_0_CODE, BillCode.COL_1_BILL }, new string[] { BillCode.COL_1_BILL }, new object[] { billAmountMap.Keys });
                Dictionary<string, int> guidAboutCode = new Dictionary<string, int>();
                foreach (DataRow row in dtBillCode.Rows)
                {
                    string guid = row[BillCode.COL_1_BILL].ToString();
                    int code = Convert.ToInt32(row[BillCode.COL_0_CODE]);
                    guidAboutCode.Add(guid, code);
                }

                List<string> billNumbers = new List<string>();
                int totalReceipt = 0;
                List<ExpenseLiability> handlingChargeLiabilities = new List<ExpenseLiability>();
                foreach (IncomeBill bill in bills)
                {
                    // These casts unbox directly, so the amount and the fee must be boxed ints.
                    // Any other type throws, and the whole batch rolls back.
                    int realReceipt = (int)billAmountMap[bill.BillGuid][0];
                    string sWriteOffKind = billAmountMap[bill.BillGuid][1].ToString();
                    string sProfileHolder = billAmountMap[bill.BillGuid][3].ToString();
                    if (guidAboutCode.ContainsKey(bill.BillGuid)){
                        // When the bill has a BillCode, the code is put in front of the account
                        // holder text, as in "1234 (holder)".
                        sProfileHolder = guidAboutCode[bill.BillGuid].ToString() + " (" + sProfileHolder + ")";
                    }
                    int handlingCharge = (int)billAmountMap[bill.BillGuid][4];
                    DateTime effectTime = Convert.ToDateTime(billAmountMap[bill.BillGuid][2]);
                    // The effective receipt time is never later than the book date.
                    if (effectTime > bookDate) { effectTime = bookDate; }
                    // Every bill is settled against the fixed subject that
                    // QueryLastestReceiptNumber maps to the temporary deposit-in-transit prefix.
                    // One refusal rolls back the whole batch.
                    bool success = bill.ReceiptBill(dbSession, communityGuid, communityName, sWriteOffKind, "LIABSUB-251", sProfileHolder, receipterGuid, forceReceiptType, realReceipt, effectTime, tokenCycle, out message, handlerTitle);
                    if (!success)
                    {
                        dbSession.TransactionRollback();
                        return null;
                    }
                    if (handlingCharge > 0) {
                        ExpenseLiabilityItem item = new ExpenseLiabilityItem();
                        item.Category = method + "手續費";
                        item.Title = sWriteOffKind + " / " + bill.GetBillTitle(dbSession, cycle);
                        item.Number = bill.WriteOffCode;

                        // A handling fee becomes an expense liability with a negated charge,
                        // running from the receipt time with no end. The bill's write-off code
                        // serves as the item number, so the fee can be traced back to the bill.
                        ExpenseLiability handlingExpense = new ExpenseLiability(receipterGuid, LiabilityCategory.EXPENSE_HANDLING, method + "手續費", "", item, "*" + bankName, -handlingCharge, effectTime, DbDateTime.INFINITE_TIME, "");
                        handlingExpense.AddToDB(dbSession);
                        handlingChargeLiabilities.Add(handlingExpense);
                    }
                    billNumbers.Add(bill.ReceiptNumber);
                    totalReceipt += bill.ReceiptAmount;
                }
                DateTime minInTime = DateTime.Now;
                
                // Min over boxed values compares them with the default comparer, so DateTime
                // entries are compared as dates. If the minimum is null, the local time is kept,
                // and the result is clamped to the book date like each receipt time.
                if (billAmountMap.Keys.Min(K => billAmountMap[K][2]) != null)
                {
                    minInTime = (DateTime)billAmountMap.Keys.Min(K => billAmountMap[K][2]);
                }
                if (minInTime > bookDate) { minInTime = bookDate; }
                // The deposit records all receipt numbers and handling-fee GUIDs joined by ";".
                // Its amount is the sum of the amounts actually received, and its dates run from
                // the earliest entry time to the book date.
                DepositInTransitLiability deposit = new DepositInTransitLiability(receipterGuid, "在途存款", string.Join(";", bills.Select(B => B.ReceiptNumber)), string.Join(";", handlingChargeLiabilities.Select(L => L.LiabilityGUID)), totalReceipt, minInTime, bookDate);
                deposit.AddToDB(dbSession);

                dbSession.TransactionCommit();
                message = "";
                return deposit;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// 查詢某日產生的臨櫃緊急帳單
        /// </summary>
        public static List<IncomeBill> QueryTemporaryIncomeBill(DbSession dbSession, DateTime queryDate)
        {
            // Covers the half-open day from midnight of queryDate to the next midnight. The dates
            // are sent as "yyyy/MM/dd" text for the database to compare.
            DateTime beginDateTime = queryDate.Date;
            DateTime endDateTime = beginDateTime.AddDays(1);

            //------------ 查詢臨櫃所開出之收銀機繳費單
            DataTable dt = dbSession.QuerySQL("SELECT * FROM " + Bill.TABLE_NAME + " WHERE " + Bill.COL_8_RECEIPTNUMBER + " IN (SELECT " + AssetFlow.COL_5_RECEIPTNUMBER + " FROM " + AssetFlow.TABLE_NAME + " WHERE " + AssetFlow.COL_D_CREATETIME + ">='" + beginDateTime.ToString("yyyy/MM/dd") + "' AND " + AssetFlow.COL_D_CREATETIME + "<'" + endDateTime.ToString("yyyy/MM/dd") + "' AND " + AssetFlow.COL_5_RECEIPTNUMBER + " LIKE '" + AssetFlow.RECEIPTNUMBER_INCOME + "%' AND (" + AssetFlow.COL_1_FROM_SUBJECT_GUID + " LIKE 'CNT-%' OR " + AssetFlow.COL_2_TO_SUBJECT_GUID + " LIKE 'CNT-%') GROUP BY " + AssetFlow.COL_5_RECEIPTNUMBER + ")");
            //------------ 查詢點數交易單
            DataTable dtToken = dbSession.QuerySQL("SELECT * FROM " + Bill.TABLE_NAME + " where (" + Bill.COL_8_RECEIPTNUMBER + " LIKE '" + AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + "%' AND " + Bill.COL_A_RECEIPTTIME + ">='" + beginDateTime.ToString("yyyy/MM/dd") + "' AND " + Bill.COL_A_RECEIPTTIME + "<'" + endDateTime.ToString("yyyy/MM/dd") + "') ORDER BY " + Bill.COL_A_RECEIPTTIME + " DESC");

            List<IncomeBill> bills = new List<IncomeBill>();
            //------------ 將以上所查詢之帳單封裝成IncomeBill物件
            foreach (DataRow row in dt.Rows) {
                bills.Add(new IncomeBill(row));
            }
            foreach (DataRow row in dtToken.Rows) {
                bills.Add(new IncomeBill(row));
            }
            // The two result sets are combined, passed through Distinct and ordered newest receipt
            // first.
            List<IncomeBill> arReceiveBills = bills.Distinct().OrderByDescending(o => o.ReceiptTime).ToList();
            return arReceiveBills;
        }
        /// <summary>
        /// 查詢某用戶銷售摘要
        /// </summary>
        public static List<IncomeBill> QueryTemporaryIncomeBill(DbSession dbSession, DateTime begin, DateTime end, string receipterGuid)
        {
            // The end date becomes inclusive: begin and end on the same day cover exactly that
            // day. Both queries are also limited to rows created or receipted by receipterGuid.
            end = end.AddDays(1);
            //------------ 查詢臨櫃所開出之收銀機繳費單
            DataTable dt = dbSession.QuerySQL("SELECT * FROM " + Bill.TABLE_NAME + " WHERE " + Bill.COL_8_RECEIPTNUMBER + " IN (SELECT " + AssetFlow.COL_5_RECEIPTNUMBER + " FROM " + AssetFlow.TABLE_NAME + " WHERE " + AssetFlow.COL_9_CREATOR + "='" + escapeSql(receipterGuid) + "' AND " + AssetFlow.COL_D_CREATETIME + ">='" + begin.ToString("yyyy/MM/dd") + "' AND " + AssetFlow.COL_D_CREATETIME + "<'" + end.ToString("yyyy/MM/dd") + "' AND " + AssetFlow.COL_5_RECEIPTNUMBER + " LIKE '" + AssetFlow.RECEIPTNUMBER_INCOME + "%' AND (" + AssetFlow.COL_1_FROM_SUBJECT_GUID + " LIKE 'CNT-%' OR " + AssetFlow.COL_2_TO_SUBJECT_GUID + " LIKE 'CNT-%') GROUP BY " + AssetFlow.COL_5_RECEIPTNUMBER + ")");
            //------------ 查詢點數交易單
            DataTable dtToken = dbSession.QuerySQL("SELECT * FROM " + Bill.TABLE_NAME + " where " + Bill.COL_7_RECEIPTER + "='" + escapeSql(receipterGuid) + "' AND " + Bill.COL_8_RECEIPTNUMBER + " LIKE '" + AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN + "%' AND " + Bill.COL_A_RECEIPTTIME + ">='" + begin.ToString("yyyy/MM/dd") + "' AND " + Bill.COL_A_RECEIPTTIME + "<'" + end.ToString("yyyy/MM/dd") + "' ORDER BY " + Bill.COL_A_RECEIPTTIME + " DESC");

            List<IncomeBill> bills = new List<IncomeBill>();
            //------------ 將以上所查詢之帳單封裝成IncomeBill物件
            foreach (DataRow row in dt.Rows)
            {
                bills.Add(new IncomeBill(row));
            }
            foreach (DataRow row in dtToken.Rows)
            {
                bills.Add(new IncomeBill(row));
            }
            List<IncomeBill> arReceiveBills = bills.Distinct().OrderByDescending(o => o.ReceiptTime).ToList();
            return arReceiveBills;
        }
        /// <summary>
        /// 查詢未繳納的商品銷售帳單
        /// </summary>
        public static List<IncomeBill> QueryUnReceiptGoodsIncomeBill(DbSession dbSession, string apartmentGUID=null, string ownerGUID=null)
        {
            // Unpaid goods bills are those whose code has a food, item, token or prepaid prefix
            // and whose receipt number is empty. These four prefixes match the letters B, D, E and
            // F after the leading "1".
            string[] goodsPrefix = new string[] { "1B", "1D", "1E", "1F" };
            StringBuilder sqlCMD = new StringBuilder();
            sqlCMD.Append("SELECT * FROM " + Bill.TABLE_NAME);
            sqlCMD.Append(" WHERE ((" + Bill.COL_2_WRITEOFF + " LIKE '" + string.Join("%') OR (" + Bill.COL_2_WRITEOFF + " LIKE '", goodsPrefix) + "%'))");
            sqlCMD.Append(" AND (" + Bill.COL_8_RECEIPTNUMBER + " = '')");
            if (!string.IsNullOrEmpty(apartmentGUID) || !string.IsNullOrEmpty(ownerGUID))
            {
                sqlCMD.Append(" AND (");
                // With both filters the condition reads "(ApartmentGUID = 'a') OR (ApartmentGUID =
                // '*o')". The owner is matched with the "*" prefix that apartmentColumnValue
                // writes for personal bills.
                sqlCMD.Append(string.IsNullOrEmpty(apartmentGUID) ? "" : "(" + IncomeBill.COL_0_APARTMENT + " = '" + escapeSql(apartmentGUID) + "')");
                sqlCMD.Append(string.IsNullOrEmpty(ownerGUID) ? "" : (string.IsNullOrEmpty(apartmentGUID) ? "" : " OR ") + "(" + IncomeBill.COL_0_APARTMENT + " = '*" + escapeSql(ownerGUID) + "')");
                sqlCMD.Append(")");    
            }
            sqlCMD.Append(" ORDER BY " + Bill.COL_C_CREATETIME);
            DataTable dt = dbSession.QueryDataTable(sqlCMD.ToString());
            List<IncomeBill> bills = new List<IncomeBill>();
            foreach (DataRow row in dt.Rows) {
                bills.Add(new IncomeBill(row));
            }
            return bills;
        }

        public static int QueryUnReceiptGoodsIncomeBillCount(DbSession dbSession){
            // Uses the same four goods prefixes without the apartment or owner filter. COUNT
            // returns a single row, so only the first row is read.
            DataTable dtCount = dbSession.QuerySQL("SELECT COUNT(*) FROM " + Bill.TABLE_NAME + " WHERE (" + Bill.COL_2_WRITEOFF + " LIKE '1B%' OR " + Bill.COL_2_WRITEOFF + " LIKE '1D%' OR " + Bill.COL_2_WRITEOFF + " LIKE '1E%' OR " + Bill.COL_2_WRITEOFF + " LIKE '1F%') AND " + Bill.COL_8_RECEIPTNUMBER + "=''");
            int cntGoodsBills = 0;
            foreach (DataRow row in dtCount.Rows)
            {
                cntGoodsBills = Convert.ToInt32(row[0]);
                break;
            }
            return cntGoodsBills;
        }
        /// <summary>
        /// 退回塗銷原帳單
        /// </summary>
        public void RefreshRepaid(DbSession dbSession)
        {
            // Liabilities receipted since the bill was built are marked with "*" so that they
            // count as repaid. The lists are then rebuilt from the database.
            List<string> newLiabilityGuids = new List<string>();
            foreach (IncomeLiability liability in Liabilities(dbSession)) {
                if (liability.IsReceipt) {
                    newLiabilityGuids.Add("*" + liability.LiabilityGUID);
                }
                else {
                    newLiabilityGuids.Add(liability.LiabilityGUID);
                }
            }
            _liabilityGuids = newLiabilityGuids;
            refreshLiabilities(dbSession);

            // Unlike the constructor, discounts and taxes are recomputed over current liabilities
            // only, in automatic mode. The refreshed totals are then written back with UpdateToDB.
            Dictionary<string, List<IncomeLiability>> dic = Discount.ComputeAvailableDiscounts(CurrentLiabilities(dbSession));
            DiscountResults = Discount.ComputeDiscountResults(dbSession, ApartmentGuid(dbSession), Deadline, dic, false);
            Dictionary<string, List<IncomeLiability>> dic2 = Tax.ComputeAvailableTaxs(CurrentLiabilities(dbSession));
            TaxResults = Tax.ComputeTaxResults(dbSession, ApartmentGuid(dbSession), dic2, false);

            refreshCharge();
            UpdateToDB(dbSession);
        }
        /// <summary>
        /// 臨櫃繳費(產生尚欠帳單)
        /// </summary>
        public List<IncomeLiability> RefreshShortage(DbSession dbSession, int realReceipt, string creatorGuid)
        {
            List<IncomeLiability> liabilities = new List<IncomeLiability>();
            liabilities.AddRange(PastLiabilities(dbSession));
            liabilities.AddRange(CurrentLiabilities(dbSession));
            List<IncomeLiability> toFullLiabilities = new List<IncomeLiability>();
            List<IncomeLiability> savePrepayLiabilities = new List<IncomeLiability>();
            // Credits and zero-charge liabilities always count as settled, and each one raises the
            // available amount. With a receipt of 1,000 and a -200 credit, 1,200 is available for
            // the positive charges.
            foreach (IncomeLiability liability in liabilities) {
                if (liability.Charge <= 0) {
                    realReceipt -= liability.Charge;
                    toFullLiabilities.Add(liability);
                }
                else {
                    savePrepayLiabilities.Add(liability);
                }
            }
            // Positive charges are paid oldest first. With 1,200 available and charges of 500, 500
            // and 400, the first two are paid in full. The third is replaced by a shortage
            // liability for the remaining 200, and allocation stops.
            savePrepayLiabilities.Sort(CompareIncomeLiabilityByPeriod);
            foreach (IncomeLiability liability in savePrepayLiabilities) {
                if (realReceipt == 0) {
                    break;
                }
                else if (realReceipt < liability.Charge) {
                    IncomeLiability shortage = IncomeLiability.ShortageLiability(dbSession,liability, realReceipt);
                    toFullLiabilities.Add(shortage);
                    liabilities.Add(shortage);
                    break;
                }
                else {
                    realReceipt -= liability.Charge;
                    toFullLiabilities.Add(liability);
                }
            }
            liabilities.Sort(CompareIncomeLiabilityByPeriod);
            toFullLiabilities.Sort(CompareIncomeLiabilityByPeriod);
            List<string> newLiabilityGuids = new List<string>();
            foreach (IncomeLiability liability in liabilities) {
                newLiabilityGuids.Add(liability.LiabilityGUID);
            }
            // The new bill copies this bill's row with a new GUID and an empty hash, the updated
            // liability list, the given creator, the server time, a fresh recurring code and no
            // discounts. The old row is left unchanged.
            DataRow row = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new object[] { BillGuid });
            string newBillGuid = GuidString.New();
            row[Bill.COL_0_GUID] = newBillGuid;
            row[Bill.COL_1_HASH] = "";
            row[Bill.COL_5_LIABILITIES] = string.Join(";", newLiabilityGuids);
            row[Bill.COL_4_CREATOR] = creatorGuid;
            row[Bill.COL_C_CREATETIME] = dbSession.ServerTime;
            row[Bill.COL_2_WRITEOFF] = getRandomWriteOff(WRITEOFF_RECURRING, dbSession);
            row[Bill.COL_6_DISCOUNTS] = "";
            dbSession.Insert(Bill.TABLE_NAME, row);
            // This instance now represents the new bill. UpdateFromRow clears the cached
            // liabilities, so the next access reloads them, shortage included.
            this.UpdateFromRow(row);
            return toFullLiabilities;
        }
        /// <summary>
        /// IncomeLiability列表排序比較方式
        /// </summary>
        public static int CompareIncomeLiabilityByPeriod(IncomeLiability x, IncomeLiability y)
        {
            // Orders by period end first, then by the numeric value of the category, then by the
            // displayed title with note. This gives every list and the stored GUID list the same
            // order.
            int copmareDateEnd = DateTime.Compare(x.DateEnd, y.DateEnd);
            if (copmareDateEnd != 0) { return copmareDateEnd; }
            int compareCategory = ((int)x.Category) - ((int)y.Category);
            if (compareCategory != 0) { return compareCategory; }
            return string.Compare(x.ShowTitleWithNote, y.ShowTitleWithNote);
        }
        /// <summary>
        /// 從資料庫Row中抽取ReceiptBill_Info資訊
        /// </summary>
        public void UpdateFromRow(DataRow row)
        {
            
            // Clearing _liabilities makes the next accessor reload the liabilities and totals from
            // the GUID list rebuilt here.
            _liabilities = null;
            _liabilityGuids = new List<string>();//從 row 重新建構表頭資訊
            BillGuid = row[Bill.COL_0_GUID].ToString();
            Hash = row[Bill.COL_1_HASH].ToString();
            WriteOffCode = row[Bill.COL_2_WRITEOFF].ToString();
            StartTime = Convert.ToDateTime(row[IncomeBill.COL_1_START]);
            Deadline = Convert.ToDateTime(row[Bill.COL_3_DEADLINE]);
            CreatorGuid = row[Bill.COL_4_CREATOR].ToString();
            _apartmentGuid = row[IncomeBill.COL_0_APARTMENT].ToString();
            // A "*" prefix marks a personal bill: the owner comes from the column and the
            // apartment becomes empty. Otherwise _ownerGuids keeps its previous value, which is
            // null on a fresh instance.
            if (_apartmentGuid.StartsWith("*")) {
                _ownerGuids = new List<string>();
                _ownerGuids.Add(_apartmentGuid.Substring(1));
                _apartmentGuid = "";
            }
            string temp = row[Bill.COL_5_LIABILITIES].ToString();
            if (!string.IsNullOrEmpty(temp))
            {
                _liabilityGuids.AddRange(temp.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            // Deadline is set above before decoding, because discount entries in the old
            // four-field form derive their token deadline from it.
            string[] args = row[Bill.COL_6_DISCOUNTS].ToString().Split('@');
            if (args.Length == 2)
            {
                DiscountResults = decodeDiscountResults(args[0]);
                TaxResults = decodeTaxResults(args[1]);
            }
            else
            {
                DiscountResults = decodeDiscountResults(row[Bill.COL_6_DISCOUNTS].ToString());
                TaxResults = new List<TaxResult>();
            }
            ReceipterGuid = row[Bill.COL_7_RECEIPTER].ToString();
            ReceiptNumber = row[Bill.COL_8_RECEIPTNUMBER].ToString();
            ReceiptAmount = Convert.ToInt32(row[Bill.COL_9_RECEIPTAMOUNT]);
            ReceiptTime = Convert.ToDateTime(row[Bill.COL_A_RECEIPTTIME]);
            ReceiptOvercharge = Convert.ToBoolean(row[Bill.COL_B_RECEIPTOVER]);
            CreateTime = Convert.ToDateTime(row[Bill.COL_C_CREATETIME]);
            SignHash = row[Bill.COL_E_SIGNHASH].ToString();
        }
        /// <summary>
        /// 上層調用者, 根據債務代幣設定, 進行代幣回饋摘要計算的動作
        /// </summary>
        static void extractTokenResult(IncomeBill bill, List<TokenResult> list, IncomeLiability liability, DateTime startTime)
        {
            // On a receipted bill, only liabilities settled by this bill contribute tokens, so
            // tokens are not counted again on other bills that list the same liability.
            if (bill.IsReceipt)
            {
                if (!bill.BillGuid.Equals(liability.ReceiptGUID)) { return; }
            }

            if (liability.CashToken == 0) { return; }

            DateTime deadline;
            try
            {
                // TokenDeadline is read as "yyyyMM" and becomes the first day of that month. Any
                // parse failure, including a missing or short value, falls back to two months
                // after the liability begins.
                int year = int.Parse(liability.Item.TokenDeadline.Substring(0, 4));
                int month = int.Parse(liability.Item.TokenDeadline.Substring(4, 2));
                DateTime temp = new DateTime(year, month, 1);
                deadline = temp;
            }
            catch (Exception)
            {
                deadline = liability.DateBegin.AddMonths(2);
            }
            // Tokens whose deadline is before the reference time are left out; one ending exactly
            // at it is kept.
            if (deadline < startTime) { return; }

            TokenResult token = new TokenResult();
            token.Title = liability.ShowTitleWithNote;
            token.Method = liability.Item.TokenMethod;
            token.Amount = liability.CashToken;
            token.AutoCheck = true;
            // The displayed deadline is the day before the stored one, following the same rule as
            // ShowDeadline.
            token.Deadline = deadline.AddDays(-1).ToString("yyyy/MM/dd");
            // Type 3 marks overcharge tokens, type 1 negative tokens and type 2 positive tokens;
            // the overcharge test comes first.
            if (liability.Category == LiabilityCategory.INCOME_OVERCHARGE)
            {
                token.Type = 3;
            }
            else if (liability.CashToken < 0)
            {
                token.Type = 1;
            }
            else
            {
                token.Type = 2;
            }
            list.Add(token);
        }
        /// <summary>
        /// IncomeLiability列表排序比較方式，用以計算Hash
        /// </summary>
        static int compareIncomeLiabilityByGuid(IncomeLiability x, IncomeLiability y)
        {
             // Sorting by GUID makes the hash independent of the order in which the caller lists
             // the liabilities.
             string lguidX = x.LiabilityGUID;
             string lguidY = y.LiabilityGUID;
             return lguidX.CompareTo(lguidY);
        }
        /// <summary>
        /// 計算帳單驗證字串
        /// </summary>
        string computeBillHash(DateTime deadline, List<IncomeLiability> liabilities, List<string> discountArgs)
        {
            // The hashed text is the deadline as "yyyyMMddHHmmss;", each sorted GUID plus ";", and
            // each sorted discount argument plus ";" (or "*;" when there are none). The 16-byte
            // MD5 digest becomes 24 Base64 characters, and removing the "==" padding leaves 22.
            List<IncomeLiability> sortedLiabilities = new List<IncomeLiability>();
            sortedLiabilities.AddRange(liabilities);
            sortedLiabilities.Sort(compareIncomeLiabilityByGuid);
            StringBuilder builder = new StringBuilder();
            builder.Append(deadline.ToString("yyyyMMddHHmmss") + ";");
            foreach (IncomeLiability liability in sortedLiabilities)
            {
                builder.Append(liability.LiabilityGUID + ";");
            }
            if (discountArgs != null)
            {
                List<string> sortedArgs = new List<string>();
                sortedArgs.AddRange(discountArgs);
                sortedArgs.Sort();
                foreach (string arg in sortedArgs)
                {
                    builder.Append(arg + ";");
                }
            }
            else {
                builder.Append("*;");
            }

            MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
            byte[] src = Encoding.UTF8.GetBytes(builder.ToString());
            byte[] dist = provider.ComputeHash(src);
            return Convert.ToBase64String(dist).Replace("=", "");
        }
        void initializeApartmentOwners(DbSession dbSesion)
        {
            // Applies the same ownership rules as the constructor, but to stored liabilities.
            // Repaid liabilities also appear in the loaded list, so some are seen twice; the
            // duplicate owners are dropped and the apartment check passes for them.
            List<IncomeLiability> liabilities = new List<IncomeLiability>(Liabilities(dbSesion));
            liabilities.AddRange(RepaidLiabilities(dbSesion));
            int cnt = liabilities.Count;
            if (cnt == 0)
            {
                throw new ArgumentException("liabilities can't be empty");
            }
            _apartmentGuid = liabilities[0].ApartmentGUID;
            _ownerGuids = new List<string>();
            _ownerGuids.Add(liabilities[0].OwnerGUID);
            for (int i = 1; i < cnt; i++)
            {
                if (!_ownerGuids.Contains(liabilities[i].OwnerGUID))
                {
                    _ownerGuids.Add(liabilities[i].OwnerGUID);
                }
                if (!_apartmentGuid.Equals(liabilities[i].ApartmentGUID))
                {
                    throw new ArgumentException("liabilities can't have one more ApartmentGuids");
                }
            }
            if (string.IsNullOrEmpty(_apartmentGuid))
            {
                if (_ownerGuids.Count > 1)
                {
                    throw new ArgumentException("liabilities can't have one more Owners");
                }
            }
        }
        /// <summary>
        /// Each result becomes five Base64 fields joined by "^": key, name, charge bytes, token
        /// bytes and the token deadline as "yyyyMM". Results are joined by ";". Base64 output never
        /// contains "^", ";" or "@", so the separators cannot appear inside a field.
        /// </summary>
        string encodeDiscountResults(List<DiscountResult> results)
        {
            List<string> temp = new List<string>();
            foreach (DiscountResult result in results)
            {
                temp.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Key)) + "^" +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(result.ChargeName)) + "^" +
                    Convert.ToBase64String(BitConverter.GetBytes(result.Charge)) + "^" +
                    Convert.ToBase64String(BitConverter.GetBytes(result.Token)) + "^" +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(result.TokenDeadline.ToString("yyyyMM"))));
            }
            return string.Join(";", temp.ToArray());
        }
        List<DiscountResult> decodeDiscountResults(string args)
        {
            List<DiscountResult> results = new List<DiscountResult>();
            // An empty value or one starting with "*" means no discounts. Entries with fewer than
            // three fields are skipped.
            if (string.IsNullOrEmpty(args)) { return results; }
            if (args.StartsWith("*")) { return results; }
            string[] temp = args.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string tempArg in temp)
            {
                string[] pairs = tempArg.Split('^');
                if (pairs.Length < 3) { continue; }
                DiscountResult result = new DiscountResult();
                result.Key = Encoding.UTF8.GetString(Convert.FromBase64String(pairs[0]));
                result.ChargeName = Encoding.UTF8.GetString(Convert.FromBase64String(pairs[1]));
                result.Charge = BitConverter.ToInt32(Convert.FromBase64String(pairs[2]), 0);
                // Older, shorter entries are still read. Three fields give no token. Four fields
                // set the token deadline to the first day of the bill's deadline month plus two
                // months. Five fields use the stored "yyyyMM".
                if (pairs.Length < 4)
                {
                    result.Token = 0;
                }
                else
                {
                    if (pairs.Length < 5)
                    {
                        result.Token = BitConverter.ToInt32(Convert.FromBase64String(pairs[3]), 0);
                        result.TokenDeadline = new DateTime(Deadline.Year, Deadline.Month, 1).AddMonths(2);
                    }
                    else
                    {
                        result.Token = BitConverter.ToInt32(Convert.FromBase64String(pairs[3]), 0);
                        string deadlineString = Encoding.UTF8.GetString(Convert.FromBase64String(pairs[4]));
                        int year = int.Parse(deadlineString.Substring(0, 4));
                        int month = int.Parse(deadlineString.Substring(4, 2));
                        result.TokenDeadline = new DateTime(year, month, 1);
                    }
                }
                
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// Tax results use the same Base64 and "^" scheme with three fields: key, name and charge.
        /// </summary>
        string encodeTaxResults(List<TaxResult> results)
        {
            List<string> temp = new List<string>();
            foreach (TaxResult result in results)
            {
                temp.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Key)) + "^" +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Name)) + "^" +
                    Convert.ToBase64String(BitConverter.GetBytes(result.Charge)));
            }
            return string.Join(";", temp.ToArray());
        }
        /// <summary>
        /// Reads back the three-field entries written by encodeTaxResults and skips shorter ones.
        /// The charge is read with BitConverter.ToInt32, mirroring the encoding.
        /// </summary>
        List<TaxResult> decodeTaxResults(string args)
        {
            List<TaxResult> results = new List<TaxResult>();
            if (string.IsNullOrEmpty(args)) { return results; }
            string[] temp = args.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string tempArg in temp)
            {
                string[] pairs = tempArg.Split('^');
                if (pairs.Length < 3) { continue; }
                TaxResult result = new TaxResult();
                result.Key = Encoding.UTF8.GetString(Convert.FromBase64String(pairs[0]));
                result.Name = Encoding.UTF8.GetString(Convert.FromBase64String(pairs[1]));
                result.Charge = BitConverter.ToInt32(Convert.FromBase64String(pairs[2]), 0);
                results.Add(result);
            }
            return results;
        }

        string getRandomWriteOff(char prefix, DbSession dbSession)
        {
            string seed = "";
            while (true)
            {
                // The code is "1", the prefix and the first ten upper-case hex digits of a new
                // GUID: twelve characters, the same length as the preview stamp. A new candidate
                // is drawn until no bill row holds the same code.
                seed = "1" + prefix + Guid.NewGuid().ToString().Replace("-", "").ToUpper().Substring(0, 10);
                int cnt = dbSession.QueryScaleData(Bill.TABLE_NAME, new String[]{Bill.COL_2_WRITEOFF},  new object[]{ seed });
                if (cnt != 0) { continue; }
                break;
            }
            return seed;
        }

        string getRandomWriteOff(char header, char prefix, DbSession dbSession)
        {
            string seed = "";
            while (true)
            {
                // This variant checks only the suffix: any stored code ending with prefix plus the
                // ten hex digits counts as taken. The header character is added only after the
                // check passes.
                seed = prefix + Guid.NewGuid().ToString().Replace("-", "").ToUpper().Substring(0, 10);
                int cnt = dbSession.QueryScaleData(Bill.TABLE_NAME, new String[] { Bill.COL_2_WRITEOFF }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE }, new object[] { "%" + seed });
                if (cnt != 0) { continue; }
                break;
            }
            return header + seed;
        }
        /// <summary>
        /// 將字串中的單引號跳脫，以便置入 SQL 字串常值
        /// </summary>
        static string escapeSql(string value)
        {
            // Doubles each single quote, so "a'b" becomes "a''b" inside a quoted SQL literal; null
            // is passed through as null.
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// 只有在讀取時才會被執行，以便增加效能
        /// </summary>
        void initializeLiabilitiesAndCharge(DbSession dbSession)
        {
            // The lists are loaded only when _liabilities is null, which is the state right after
            // UpdateFromRow. A bill without a GUID list is rejected.
            if (_liabilities == null)
            {
                if (_liabilityGuids == null) { throw new Exception("Invalid Bill"); }
                refreshLiabilities(dbSession);
                refreshCharge();
            }
        }
        void refreshLiabilities(DbSession dbSession)
        {
            _tokenResults.Clear();
            _liabilities = new List<IncomeLiability>();
            _pastLiabilities = new List<IncomeLiability>();
            _currLiabilities = new List<IncomeLiability>();
            _repaidLiabilities = new List<IncomeLiability>();
            List<string> orgGuids = new List<string>();
            List<string> repaidGuids = new List<string>();
            // A "*" entry is queried under its plain GUID and remembered as repaid. GUIDs that
            // return no row disappear when the list is rebuilt below.
            foreach (string liaGuid in _liabilityGuids)
            {
                if (liaGuid.StartsWith("*"))
                {
                    repaidGuids.Add(liaGuid.Substring(1));
                    orgGuids.Add(liaGuid.Substring(1));  
                    continue;
                }
                orgGuids.Add(liaGuid);
            }
            var dtLiability = dbSession.QueryDataTable(Liability.TABLE_NAME, new[] { Liability.COL_0_GUID }, new DbSession.WhereOp[] { DbSession.WhereOp.IN }, new object[] { orgGuids });
            DateTime effectTime;

            // A receipted bill splits past from current at its receipt time, an open bill at its
            // start time. The same bill may therefore classify differently before and after it is
            // receipted.
            if (IsReceipt) { effectTime = ReceiptTime; }
            else { effectTime = StartTime; }
            
            foreach (DataRow row in dtLiability.Rows) {
                string guid = row[Liability.COL_0_GUID].ToString();
                IncomeLiability liability = null;
                try {
                    liability = new IncomeLiability(row);
                }
                catch (Exception ex) { throw ex; }
                _liabilities.Add(liability);

                if (repaidGuids.Contains(guid)) {
                    _repaidLiabilities.Add(liability);
                    continue;
                }
                // Past and current liabilities both give tokens; repaid ones were skipped above
                // and give none.
                if (liability.DateEnd <= effectTime)
                {
                    _pastLiabilities.Add(liability);
                    extractTokenResult(this, _tokenResults, liability, effectTime);
                    continue;
                }
                _currLiabilities.Add(liability);
                extractTokenResult(this, _tokenResults, liability, effectTime);
            }
            _liabilities.Sort(CompareIncomeLiabilityByPeriod);
            _repaidLiabilities.Sort(CompareIncomeLiabilityByPeriod);
            _pastLiabilities.Sort(CompareIncomeLiabilityByPeriod);
            _currLiabilities.Sort(CompareIncomeLiabilityByPeriod);
            // The GUID list is rebuilt from the sorted liabilities, with the "*" marker restored
            // for repaid ones, so that it stays in step with _liabilities.
            _liabilityGuids.Clear();
            foreach (IncomeLiability liability in _liabilities)
            {
                //這麼做是為了讓 _liabilityGuids 的排序方式與 IncomeLiability 的排序方式相同
                if (_repaidLiabilities.Contains(liability))
                {
                    _liabilityGuids.Add("*" + liability.LiabilityGUID);
                }
                else
                {
                    _liabilityGuids.Add(liability.LiabilityGUID);
                }
            }
        }
        void refreshCharge()
        {
            // Same totals as the constructor, plus the prepaid figures. OTHER_PREPAY charges of
            // +300 and -150 give _savedPrepaid 300 and _usedPrepaid 150.
            int overpayCharge = IncomeLiability.ComputeTotalCharge(_currLiabilities.Where(L => L.Category == LiabilityCategory.INCOME_OVERCHARGE).ToList());
            int currCharge = IncomeLiability.ComputeTotalCharge(_currLiabilities) - overpayCharge;
            _pastCharge = IncomeLiability.ComputeTotalCharge(_pastLiabilities) + overpayCharge;
            _savedPrepaid = 0;
            _usedPrepaid = 0;
            foreach (IncomeLiability liability in _liabilities) {
                if (liability.Category.Equals(LiabilityCategory.OTHER_PREPAY)) {
                    if (liability.Charge < 0) {
                        _usedPrepaid += -liability.Charge;
                        continue;
                    }
                    _savedPrepaid += liability.Charge;
                }
            }
            _totalDiscount = DiscountResult.ComputeTotalCharge(DiscountResults);
            _totalTax = TaxResult.ComputeTotalCharge(TaxResults);
            _totalCharge = currCharge + _pastCharge + _totalDiscount + _totalTax;
            _totalToken = TokenResult.ComputeTotalToken(_tokenResults);
            _feedToken = TokenResult.ComputeFeedToken(_tokenResults, DiscountResults);
            _currCharge = _totalCharge - _pastCharge;
        }

        #region 快取資料
        #region 預算資料
        /// <summary>
        /// _liabilityGuids is the stored form, with "*" marking repaid entries; the lists below are
        /// its loaded form, and the ints and string are totals derived from them.
        /// refreshLiabilities and refreshCharge rebuild them together.
        /// </summary>
        List<string> _liabilityGuids;
        List<IncomeLiability> _liabilities, _currLiabilities, _pastLiabilities, _repaidLiabilities;//_liabilties 需與 _liabilityGuids 完全同步
        int _pastCharge, _currCharge, _totalCharge, _totalDiscount, _totalTax;
        int _totalToken;
        int _usedPrepaid;
        int _savedPrepaid;
        string _feedToken;
        #endregion
        #endregion

        /// <summary>
        /// Passed through to IncomeLiability when the amount received differs from the bill.
        /// DisposeBill uses Deny with an amount of 0.
        /// </summary>
        public enum ForceReceiptType
        {
            /// <summary>
            /// 直接回復銷帳失敗之訊息
            /// </summary>
            Deny = 0,

            /// <summary>
            /// 強制進行銷帳之動作
            /// </summary>
            Force = 1,

            /// <summary>
            /// 訂為暫代餐飲服務費付款
            /// </summary>
            Delay = 2
        }

        /// <summary>
        /// Unreceipted bills and the two fixed receipt numbers are answered first. The prefixes are
        /// then tested in order, with the deposit-in-transit prefixes before the general deposit
        /// prefix, so a number matching both gets the convenience-store label.
        /// </summary>
        public string QueryReceiptMethod(DbSession dbSession){
            if (!IsReceipt) { return "(尚未繳納)"; }
            initializeLiabilitiesAndCharge(dbSession);
            if (ReceiptNumber.Equals(DraftBill.ReceiptInit_Other)) { return "(餐飲消費於櫃檯結帳)"; }
            if (ReceiptNumber.Equals("(開帳設定)")) { return "(開帳設定)"; }
            
            if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_CASH)) { return "現金"; }
            if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_CHECK)) { return "支票"; }
            if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT) || ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT_TEMP)){ return "超商代收"; }
            if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_DEPOSIT)) { 
                DataRow payerRow = dbSession.QuerySingleDataRow(AssetFlow.TABLE_NAME, new string[] { AssetFlow.COL_6_OWNER }, new string[] { AssetFlow.COL_5_RECEIPTNUMBER }, new object[] { ReceiptNumber });
                if (payerRow == null){throw new Exception("無效的收據編號: " + ReceiptNumber);}
                // The AssetFlow owner column may hold "name@label". When it does, the label after
                // the "@" is reported as the payment method; otherwise a generic transfer label is
                // returned.
                string[] args = payerRow[0].ToString().Split(new char[] { '@' });
                if (args.Length > 1) { return args[1]; }
                return "匯款或超商代收"; 
            }
            if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_OTHER)) {
                // Receipts with the other-income prefix read as carried into the next period when
                // a positive total remains, and as offset automatically otherwise.
                if (_totalCharge > 0) {
                    return "併入下期管理費";
                }
                else {
                    return "自動扣抵";
                }
            }
            if (ReceiptNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_ALLTOKEN)) {
                if (_totalToken == 0)
                {
                    return "免費";
                }
                else {
                    return "點數交易";
                }
            }
            // The last case treats the character after the first as the account of a cash-center
            // subject, matching the "收" plus account prefix from QueryLastestReceiptNumber. An
            // unknown account throws.
            DataRow subjectRow = dbSession.QuerySingleDataRow(Subject.TABLE_NAME, new string[] { Subject.COL_2_NAME }, new string[]{Subject.COL_3_CATEGORY, Subject.COL_1_ACCOUNT}, new object[]{SubjectCategory.AssetCenter, ReceiptNumber.Substring(1,1)});
            if (subjectRow == null) { throw new Exception("無效的收據編號: " + ReceiptNumber); }
            return "現金(" + subjectRow[0].ToString() + ")";
        }
    }
}
