/*
 * Builds, loads, stores and writes off receivable rows in the liability table, and also posts the
 * cash, token, discount, tax and overpayment entries that a write-off produces. An IncomeLiability
 * is made in one of three ways: from a chargeable and its ChargeConfig, from explicit values, or
 * from a stored DataRow. It writes itself back through the parallel columnNames and values arrays.
 * The static lookups keep one charge per period from being created twice and find rows by encoded
 * item guid or by date range. ReceiptBill is the central path: inside one transaction it checks
 * the bill, posts an AssetFlow for each liability, adds discount, tax, token and overpayment
 * records, stamps each liability with the bill guid and commits; only after the commit does it
 * queue the notification messages. The items column holds '^'-joined Base64 UTF-8 fields, so
 * several queries match a liability by the encoded guid at the start of that column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;

using System.Web.Script.Serialization;

using Sytetro.Database;
using Sytetro.GuidUtility;
using Sytetro.MessageUtility;
using Sytetro.welneTiaCore.PeriodCycleUtility;

namespace CALLANO.Data.FinanceCore
{
    public partial class IncomeLiability: ILiability
    {
        /// <summary>
        /// Returns the stored liability that already covers this chargeable, begin date and title,
        /// or, when none exists, a new unsaved preview. When a stored row exists and autoReshow is
        /// false, it returns null so the caller knows the period was already generated. The title
        /// is built exactly as the private constructor builds it; if the two ever differ, the
        /// lookup misses and duplicates appear.
        /// </summary>
        static public IncomeLiability MakeIncomeLiability(DbSession dbSession, string creatorGuid, IChargeable chargeable, ChargeConfig config, DateTime begin, DateTime end, bool autoReshow)
        {
            // The config name is split on '@', and a second part, when present, replaces the
            // chargeable's subject title. For example, a name of "X@Fee" gives CycleString(config,
            // begin) + "Fee". Empty pieces are dropped, so "@Fee" also yields "Fee" as sub[0] and
            // then falls to the chargeable title.
            string[] sub = config.Name.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            string title;
            if (sub.Length > 1)
                title = Liability.CycleString(config, begin) + sub[1];
            else
            {
                title = Liability.CycleString(config, begin) + chargeable.SubjectTitle(dbSession, config, begin);
            }

            // This is a reference comparison with the shared overcharge config object, so
            // overcharge liabilities skip the duplicate lookup here and a new one is built on
            // every call.
            if (config != OverCharge.OVERCHARGE_CONFIG)
            {
                // Uses the same Base64-of-UTF-8 encoding that EncodeLiabilityItemArg writes as the
                // first item field, so the pattern tagGuid + "^%" selects rows whose items column
                // begins with this chargeable's guid.
                string tagGuid = Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(chargeable.ChargeGUID));

                // The column, operator and value arrays line up by index: begin date equal, title
                // equal, items starting with the encoded guid, and creator not starting with '*'.
                // Rows with a '*' creator are the repeat templates that RepeatLiabilities handles
                // separately.
                DataRow r = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                    new string[] {
                        Liability.COL_3_DATEBEGIN,
                        Liability.COL_2_TITLE,
                        Liability.COL_9_ITEMS,
                        Liability.COL_5_CREATOR
                    },
                    new DbSession.WhereOp[] {
                        DbSession.WhereOp.EQ,
                        DbSession.WhereOp.EQ,
                        DbSession.WhereOp.LIKE,
                        DbSession.WhereOp.NOTLIKE
                    },
                    new object[] {
                        begin,
                        title,
                        tagGuid + "^%",
                        "*%"
                    });

                if (r != null)
                {
                    // The row constructor marks the result IsPreview = false, which tells the
                    // caller it is already stored and must not be inserted again.
                    if (autoReshow)
                    {
                        return new IncomeLiability(r);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            // The new object is a preview with a fresh guid and is not stored; the caller has to
            // call AddToDB to persist it.
            return new IncomeLiability(dbSession, creatorGuid, chargeable, config, begin, end);
        }

        /// <summary>
        /// Handles repeat liabilities, meaning rows whose creator starts with '*'. When such rows
        /// already exist for this chargeable and begin date, they are returned, or an empty list
        /// when autoReshow is false. Otherwise preview copies are built from the latest template of
        /// each creator/item pair whose creator text holds the letter for begin's month. Nothing is
        /// written to the database here.
        /// </summary>
        static public List<IncomeLiability> RepeatLiabilities(DbSession dbSession, IChargeable chargeable, DateTime begin, DateTime end, bool autoReshow)
        {
            string tagGuid = Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(chargeable.ChargeGUID));

            List<IncomeLiability> rl_list = new List<IncomeLiability>();

            // The three conditions are: begin date equal, items starting with the chargeable's
            // encoded guid, and creator starting with '*'.
            DataTable rl_table = dbSession.QueryDataTable(Liability.TABLE_NAME,
                new string[] {
                    Liability.COL_3_DATEBEGIN,
                    Liability.COL_9_ITEMS,
                    Liability.COL_5_CREATOR
                },
                new DbSession.WhereOp[] {
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.LIKE,
                    DbSession.WhereOp.LIKE
                },
                new object[] {
                    begin,
                    tagGuid + "^%",
                    "*%"
                });

            // When stored repeat rows exist, the method returns without building any copies, so
            // calling it again for the same begin date does not produce duplicates.
            if (rl_table.Rows.Count > 0)
            {
                if (autoReshow)
                {
                    foreach (DataRow r in rl_table.Rows)
                    {
                        rl_list.Add(new IncomeLiability(r));
                    }
                }

                // The list is empty when autoReshow is false; callers cannot tell that case apart
                // from "no templates" by the count alone.
                return rl_list;
            }
            else
            {
                // The apartment and owner for the copies are resolved once at begin. A null
                // relation leaves both as empty strings rather than null.
                ChargeRelation2 cr = chargeable.GetChargeRelation(dbSession, begin);
                string atmGuid, ownGuid;
                if (cr == null)
                {
                    atmGuid = "";
                    ownGuid = "";
                }
                else
                {
                    atmGuid = cr.ChargeApartmentGUID;
                    ownGuid = cr.ChargeOwnerGUID;
                }

                // Maps the month to a single character: months 1 to 9 become '1' to '9', and 10 to
                // 12 become 'A', 'B', 'C'. For example, November gives 'A' + (11 - 10) = 'B'.
                int monIdx = begin.Month;
                char monAlp;
                if (monIdx < 10)
                {
                    monAlp = (char)('0' + monIdx);
                }
                else
                {
                    monAlp = (char)('A' + (monIdx - 10));
                }

                // Groups the '*' templates for this chargeable by creator and items and takes the
                // latest begin date of each group, keeping only creators whose text contains the
                // month character. Each result row is read by position below: r[0] is the creator,
                // r[1] the items and r[2] the maximum begin date.
                DataTable liab = dbSession.QuerySQL("SELECT " + Liability.COL_5_CREATOR + "," +
                    Liability.COL_9_ITEMS + ",MAX(" + Liability.COL_3_DATEBEGIN + ") FROM " +
                    Liability.TABLE_NAME + " WHERE " +
                    Liability.COL_5_CREATOR + " LIKE '*%' AND " +
                    Liability.COL_9_ITEMS + " LIKE '" + tagGuid + "^%' AND " +
                    Liability.COL_5_CREATOR + " LIKE '%" + monAlp + "%' GROUP BY " +
                    Liability.COL_5_CREATOR + "," + Liability.COL_9_ITEMS);

                foreach (DataRow r in liab.Rows)
                {
                    // Fetches the full template row that matches the latest begin date, items and
                    // creator, so that every column can be copied into the new preview.
                    DataRow sl = dbSession.QuerySingleDataRow(
                        Liability.TABLE_NAME,
                        new string[] { Liability.COL_3_DATEBEGIN, Liability.COL_9_ITEMS, Liability.COL_5_CREATOR },
                        new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ },
                        new object[] { r[2], r[1], r[0] });
                    // The fetched row is changed only in memory. It gets a new guid and the new
                    // period and apartment/owner, and its receipt is cleared so the copy counts as
                    // unpaid.
                    if (sl != null)
                    {
                        sl[Liability.COL_0_GUID] = GuidString.New();
                        sl[Liability.COL_3_DATEBEGIN] = begin;
                        sl[Liability.COL_4_DATEEND] = end;
                        sl[Liability.COL_6_APARTMENT] = atmGuid;
                        sl[Liability.COL_7_OWNERS] = ownGuid;
                        sl[Liability.COL_8_RECEIPT] = "";

                        // 變更月份

                        string tt = sl[Liability.COL_2_TITLE].ToString();
                        // When the title contains '月', the text before and including the first '月'
                        // is replaced by the period that a MonthCycle computes for begin, and the
                        // text after it is kept as the subject.
                        int tp = tt.IndexOf('月');
                        if (tp >= 0)
                        {
                            string ct = tt.Substring(tp + 1);
                            // The MonthCycle is set up from the template creator text starting at
                            // its third character, then asked for the period that contains begin;
                            // the period's string form becomes the new title prefix.
                            MonthCycle mc = new MonthCycle(new int[] { }, 0, 1);
                            mc.FromString(r[0].ToString().Substring(2));

                            string np = mc.ComputePeriod(begin).ToString();
                            sl[Liability.COL_2_TITLE] = np + ct;
                        }

                        // The creation time comes from the database server clock, whereas the
                        // chargeable constructor uses the local DateTime.Now.
                        sl[Liability.COL_D_CREATETIME] = dbSession.ServerTime;

                        IncomeLiability sil = new IncomeLiability(sl);
                        // Must come after construction, because the row constructor sets IsPreview
                        // to false; the copy is not stored yet.
                        sil.IsPreview = true;
                        rl_list.Add(sil);
                    }
                }

                return rl_list;
            }
        }

        /// <summary>
        /// The decoded items column. It is null only when the object was loaded from a missing row,
        /// because every constructor path and setDataRow assign it.
        /// </summary>
        private IncomeLiabilityItem _liabilityItem = null;
        /// <summary>
        /// _allowDiscounts holds ';'-joined discount guids, or text starting with "*" for
        /// goods-style liabilities. _allowTaxs holds ';'-joined tax guids. Both are stored together
        /// in the discounts column as "discounts@taxes".
        /// </summary>
        private string _allowDiscounts = "", _allowTaxs = "";

        /// <summary>
        /// Builds an unsaved liability for one charge config of a chargeable. A third '@' part of
        /// the config name, when present, overrides the chargeable's category.
        /// </summary>
        private IncomeLiability(DbSession dbSession, string creatorGuid, IChargeable chargeable, ChargeConfig config, DateTime begin, DateTime end)
        {
            // A new guid is created for every instance, so two previews for the same period are
            // distinct until AddToDB or the duplicate lookups catch them.
            LiabilityGUID = GuidString.New();
            Category = chargeable.ChargeCategory;
            string[] sub = config.Name.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (sub.Length > 1)
            {
                Title = Liability.CycleString(config, begin) + sub[1];
                if (sub.Length > 2)
                {
                    // int.Parse throws FormatException on a non-numeric third part, which makes
                    // the whole construction fail.
                    Category = (LiabilityCategory)int.Parse(sub[2]);
                }
            }
            else
            {
                Title = Liability.CycleString(config, begin) + chargeable.SubjectTitle(dbSession, config, begin);
            }

            // Uses the local clock; ReceiptBill and the static makers overwrite CreateTime with
            // the receipt time where that matters.
            CreateTime = DateTime.Now;
            DateBegin = begin;
            DateEnd = end;
            CreatorGuid = creatorGuid;
            ReceiptGUID = "";

            // A null relation gives empty apartment and owner strings, which later queries compare
            // by equality.
            ChargeRelation2 cr = chargeable.GetChargeRelation(dbSession, begin);
            if (cr == null)
            {
                ApartmentGUID = "";
                OwnerGUID = "";
            }
            else
            {
                ApartmentGUID = cr.ChargeApartmentGUID;
                OwnerGUID = cr.ChargeOwnerGUID;
            }

            // The amount and the cash-token points both come from the chargeable for this config,
            // so a zero Charge here is what makes CreateChargeableLiability drop the result.
            Charge = chargeable.Charge(config);
            CashToken = chargeable.Token(config);
            
            _receipt = null;
            _liabilityItem = convertToItem(chargeable, config, begin);
            // The discount and tax guid lists are joined with ';', which is the form
            // AvailableDiscountGuids and AvailableTaxGuids split back apart.
            _allowDiscounts = String.Join(";", config.DiscountGuids);
            _allowTaxs = String.Join(";", config.TaxGuids);

            IsPreview = true;
        }

        /// <summary>
        /// Public constructor from explicit values, used for discount, tax, carried-forward and
        /// caller-built liabilities. asGoods = true stores "*" as the discount allowance, which
        /// makes AvailableDiscountGuids empty and changes how ReceiptBill titles the liability. A
        /// null item becomes an empty IncomeLiabilityItem, and a null or empty apartmentGuid
        /// becomes "".
        /// </summary>
        public IncomeLiability(string creatorGuid, LiabilityCategory category, string title, string apartmentGuid, string ownerGuid, IncomeLiabilityItem item, int charge, int token, DateTime begin, DateTime end, bool asGoods = false)
        {
            LiabilityGUID = GuidString.New();
            Category = category;
            Title = title;
            CreateTime = DateTime.Now;
            DateBegin = begin;
            DateEnd = end;
            CreatorGuid = creatorGuid;
            ReceiptGUID = "";

            // Only the apartment is normalised; a null ownerGuid stays null and is written as such
            // by values.
            ApartmentGUID = string.IsNullOrEmpty(apartmentGuid) ? "" : apartmentGuid;
            OwnerGUID = ownerGuid;
            Charge = charge;
            CashToken = token;
            
            _receipt = null;
            _liabilityItem = item;

            if (asGoods)
            {
                _allowDiscounts = "*";
            }
            else
            {
                _allowDiscounts = "";
            }
            _allowTaxs = "";

            if (_liabilityItem == null)
                _liabilityItem = new IncomeLiabilityItem();
            
            IsPreview = true;
        }

        /// <summary>
        /// Loads by guid. When no row matches, setDataRow does nothing, so every property keeps its
        /// default (null strings, zero amounts, IsPreview false).
        /// </summary>
        public IncomeLiability(DbSession dbSession, string liabilityGuid)
        {
            DataRow r = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                new string[] { Liability.COL_0_GUID },
                new object[] { liabilityGuid });

            setDataRow(r);
        }

        public IncomeLiability(DataRow row)
        {
            setDataRow(row);
        }

        /// <summary>
        /// Copies one liability row into the properties. It converts the category, dates and
        /// amounts and decodes the items column, and it splits the combined discount/tax column and
        /// the owner list.
        /// </summary>
        private void setDataRow(DataRow row)
        {
            if (row != null)
            {
                LiabilityGUID = row[Liability.COL_0_GUID].ToString();
                // Convert.ToInt32 and Convert.ToDateTime throw on malformed or DBNull values; the
                // range queries catch this per row and skip the row.
                Category = (LiabilityCategory)Convert.ToInt32(row[Liability.COL_1_CATEGORY]);
                Title = row[Liability.COL_2_TITLE].ToString();
                DateBegin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
                DateEnd = Convert.ToDateTime(row[Liability.COL_4_DATEEND]);
                CreatorGuid = row[Liability.COL_5_CREATOR].ToString();

                ApartmentGUID = row[Liability.COL_6_APARTMENT].ToString();
                // The owners column may hold several ';'-separated guids; only the first non-empty
                // one becomes OwnerGUID.
                string ownGuid = row[Liability.COL_7_OWNERS].ToString();

                ReceiptGUID = row[Liability.COL_8_RECEIPT].ToString();

                _liabilityItem = DecodeLiabilityItemArg(row[Liability.COL_9_ITEMS].ToString());

                Charge = Convert.ToInt32(row[Liability.COL_A_CHARGE]);
                CashToken = Convert.ToInt32(row[Liability.COL_B_CASHTOKEN]);

                // The column is split on '@'. Exactly two parts are read as discounts and taxes:
                // "g1;g2@t1" gives "g1;g2" and "t1". Any other count keeps the whole text as
                // discounts with no taxes, so "g1;g2" gives "g1;g2" and "".
                string[] discAndTax = row[Liability.COL_C_DISCOUNTS].ToString().Split(new char[] { '@' });
                if (discAndTax.Length == 2)
                {
                    _allowDiscounts = discAndTax[0];
                    _allowTaxs = discAndTax[1];
                }
                else
                {
                    _allowDiscounts = row[Liability.COL_C_DISCOUNTS].ToString();
                    _allowTaxs = "";
                }

                CreateTime = Convert.ToDateTime(row[Liability.COL_D_CREATETIME]);
                // Rows read from the table are marked as stored, so callers do not insert them
                // again.
                IsPreview = false;

                OwnerGUID = "";
                if (!string.IsNullOrEmpty(ownGuid))
                {
                    string[] owns = ownGuid.Split(
                        new char[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries);

                    // The loop takes the first element and stops; it is equivalent to owns[0]
                    // whenever owns is non-empty.
                    foreach (string x in owns)
                    {
                        OwnerGUID = x;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The column list must stay in the same order as values, because Insert pairs them by
        /// index.
        /// </summary>
        private string[] columnNames
        {
            get
            {
                return new string[] {
                   Liability.COL_0_GUID,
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
                    Liability.COL_E_ISLIVE
                };
            }
        }

        private object[] values
        {
            get
            {
                // Element order matches columnNames. The category is written as an int and the
                // items are encoded. The discount column holds "discounts@taxes" only when taxes
                // are non-empty, which is the form setDataRow splits. The live flag is written as
                // true.
                return new object[] {
                    LiabilityGUID,
                    (int)Category,
                    Title,
                    DateBegin,
                    DateEnd,
                    CreatorGuid,
                    ApartmentGUID,
                    OwnerGUID,
                    ReceiptGUID,
                    EncodeLiabilityItemArg(_liabilityItem),
                    Charge,
                    CashToken,
                    string.IsNullOrEmpty(_allowTaxs) ? _allowDiscounts : _allowDiscounts + "@" + _allowTaxs,
                    CreateTime,
                    true
                };
            }
        }

        /// <summary>
        /// Inserts the liability in its own transaction, and only when no row with this guid exists
        /// yet, so calling it twice does not duplicate the row. Any exception rolls back and is
        /// rethrown. IsPreview becomes false after a successful commit, even when the row was
        /// already present.
        /// </summary>
        public void AddToDB(DbSession dbSession)
        {
            dbSession.TransactionBegin();
            try
            {

            int cnt = dbSession.QueryScaleData(Liability.TABLE_NAME,
                new string[] { Liability.COL_0_GUID },
                new object[] { LiabilityGUID });
            if (cnt == 0)
            {
                // Called with DateBegin before the insert; if it throws, the insert is skipped and
                // the catch below rolls back.
                FinanceClosed.TestTime(dbSession, DateBegin);
                dbSession.Insert(Liability.TABLE_NAME, columnNames, values);
            }
            
            dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
                throw;
            }

            IsPreview = false;
        }

        public string LiabilityGUID { get; private set; }
        public LiabilityCategory Category { get; private set; }
        /// <summary>
        /// The subject is derived from the category alone, so changing Category also changes which
        /// subject AssetFlow entries are posted from.
        /// </summary>
        public string SubjectGuid
        {
            get { return Liability.CategorySubjectGUID(Category); }
        }

        public string Title { get; private set; }
        /// <summary>
        /// Strips exactly one leading '*' used as a marker in stored titles; "**A" shows as "*A".
        /// </summary>
        public string ShowTitle { get {
                if(Title.StartsWith("*")){
                    return Title.Substring(1);
                }else{
                    return Title;
                }
            }
        }

        /// <summary>
        /// Adds the item title in parentheses when it is present, for example "Fee (Unit 3)". It is
        /// used as the title that identifies a liability in messages and token records.
        /// </summary>
        public string ShowTitleWithNote {
            get{
                if (string.IsNullOrEmpty(Item.Title))
                {
                    return ShowTitle;
                }
                else
                {
                    return ShowTitle + " (" + Item.Title + ")";
                }
            }
        }
        public DateTime DateBegin { get; private set; }
        public DateTime DateEnd { get; private set; }
        public DateTime CreateTime { get; private set; }  

        public string CreatorGuid { get; private set; }
        public string ApartmentGUID { get; set; }
        public string OwnerGUID { get; set; }
        public string OwnerName(DbSession dbSession) { return Liability.OwnerShowName(dbSession, OwnerGUID); }

        public int Charge { get; private set; }        //應繳金額
        public int CashToken { get; private set; }     //現抵點數
        /// <summary>
        /// Builds the display text for the cash-token points. Zero gives "". Overcharge rows read
        /// as a charge when negative and a subsidy when positive. Other rows show a bare count when
        /// negative, and otherwise the item's token method or the default wording. For example, an
        /// overcharge with CashToken = -1200 gives "酌收 1,200 點". The group separator follows the
        /// current culture.
        /// </summary>
        public string CashTokenText()
        {
            if (CashToken == 0)
            {
                return "";
            }
            else
            {
                if (Category == LiabilityCategory.INCOME_OVERCHARGE)
                {
                    if (CashToken < 0)
                        return "酌收 " + (-CashToken).ToString("N0") + " 點";
                    else
                        return "補貼 " + CashToken.ToString("N0") + " 點";
                }
                else
                {
                    if (CashToken < 0)
                        return (-CashToken).ToString("N0") + " 點";
                    if (string.IsNullOrEmpty(Item.TokenMethod))
                        return "回饋 " + CashToken.ToString("N0") + " 點";
                    else
                        return Item.TokenMethod + " " + CashToken.ToString("N0") + " 點";
                }
            }
        }    
 
        public string ReceiptGUID { get; private set; }
        
        /// <summary>
        /// A cached bill for Receipt; it is set to null wherever ReceiptGUID changes so the next
        /// call reloads it.
        /// </summary>
        IncomeBill _receipt = null;
         
        /// <summary>
        /// Loads the paying bill once per instance, ignoring one leading '*' in the stored guid. It
        /// returns null when the liability is unpaid.
        /// </summary>
        public IncomeBill Receipt(DbSession dbSession)
        {
            if (string.IsNullOrEmpty(ReceiptGUID))
                return null;

            if (_receipt == null)
            {
                if (ReceiptGUID.StartsWith("*"))
                    _receipt = new IncomeBill(dbSession, ReceiptGUID.Substring(1));
                else
                    _receipt = new IncomeBill(dbSession, ReceiptGUID);
            }
            return _receipt;
        }

        /// <summary>
        /// Returns null when unpaid and "N/A" for the opening-balance marker. Otherwise it looks up
        /// the bill's receipt number, ignoring a leading '*', and throws when the bill row is
        /// missing.
        /// </summary>
        public string ReceiptNumber(DbSession dbSession)
        {
            if (string.IsNullOrEmpty(ReceiptGUID))
                return null;

            if (ReceiptGUID.Equals("(開帳設定)"))
                return "N/A";

            string receiptGuid;
            
            if (ReceiptGUID.StartsWith("*"))
                receiptGuid = ReceiptGUID.Substring(1);
            else
                receiptGuid = ReceiptGUID;

            // Reads only the receipt-number column of the bill whose guid matches.
            DataRow r = dbSession.QuerySingleDataRow(Bill.TABLE_NAME,
                new string[] { Bill.COL_8_RECEIPTNUMBER },
                new string[] { Bill.COL_0_GUID },
                new object[] { receiptGuid });

            if (r != null)
                return r[Bill.COL_8_RECEIPTNUMBER].ToString();
            else
                throw new Exception("無效的帳單識別(" + receiptGuid + ")");
        }
        
        public bool IsReceipt
        {
            get
            {
                return !string.IsNullOrEmpty(ReceiptGUID);
            }
        }

        /// <summary>
        /// True for objects built in memory and not yet stored. It is false for objects loaded from
        /// a row and after AddToDB.
        /// </summary>
        public bool IsPreview
        {
            get;
            private set;
        }

        #region 進一步解析屬性

        public IncomeLiabilityItem Item { get { return _liabilityItem; } }

        /// <summary>
        /// A '*' prefix means no discount applies, even if more text follows it.
        /// </summary>
        public string[] AvailableDiscountGuids
        {
            get
            {
                if (_allowDiscounts.StartsWith("*"))
                    return new string[] { };

                return _allowDiscounts.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public string[] AvailableTaxGuids
        {
            get
            {
                return _allowTaxs.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        #endregion

        /// <summary>
        /// A substring test on the raw ';'-joined text rather than a comparison against each listed
        /// guid; it returns true exactly when discountGuid occurs somewhere in _allowDiscounts.
        /// </summary>
        public bool IsDiscountApply(string discountGuid)
        {
            if (_allowDiscounts.IndexOf(discountGuid) == -1)
                return false;

            return true;
        }

        /// <summary>
        /// The same substring test against the joined tax guids.
        /// </summary>
        public bool IsTaxApply(string taxGuid)
        {
            if (_allowTaxs.IndexOf(taxGuid) == -1)
                return false;

            return true;
        }

        /// <summary>
        /// Looks for a stored liability with the same content as this instance: the same category,
        /// title, begin date, apartment, owner and charge, with items starting with the same
        /// encoded guid and title. It returns that row's creation time, or null when there is none,
        /// which lets callers see whether this preview already exists under another guid.
        /// </summary>
        public DateTime? ExistedContentTime(DbSession dbSession)
        {
            // The first two encoded item fields plus their '^' separators form the prefix matched
            // with LIKE.
            string tagLabel = Convert.ToBase64String(Encoding.UTF8.GetBytes(_liabilityItem.Guid)) + "^" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(_liabilityItem.Title)) + "^";

            DataRow r = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                new string[] { Liability.COL_D_CREATETIME },
                new string[] {
                    Liability.COL_1_CATEGORY,
                    Liability.COL_2_TITLE,
                    Liability.COL_3_DATEBEGIN,
                    Liability.COL_6_APARTMENT,
                    Liability.COL_7_OWNERS,
                    Liability.COL_9_ITEMS,
                    Liability.COL_A_CHARGE
                },
                new DbSession.WhereOp[] {
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.LIKE,
                    DbSession.WhereOp.EQ
                },
                new object[] {
                    (int)Category,
                    Title,
                    DateBegin,
                    ApartmentGUID,
                    OwnerGUID,
                    tagLabel + "%",
                    Charge
                });

            DateTime? rl = null;
            if (r != null)
            {
                // Reads the one requested column by position.
                rl = Convert.ToDateTime(r[0]);
            }

            return rl;
        }

        /// <summary>
        /// Returns one liability whose items column starts with the encoded guid. A null or empty
        /// guid, no match, or any exception gives null.
        /// </summary>
        public static IncomeLiability QueryLiabilityByItemGUID(DbSession dbSession, string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            try
            {
                // The fifth argument passes the creation-time column to QuerySingleDataRow
                // alongside the LIKE filter.
                DataRow r = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                    new string[] { Liability.COL_9_ITEMS },
                    new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                    new object[] { Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(guid)) + "%" },
                    new string[] { Liability.COL_D_CREATETIME });

                if (r == null)
                    return null;

                return new IncomeLiability(r);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same match as QueryLiabilityByItemGUID but returns every row. Empty input or any
        /// exception gives an empty array, never null; rows already converted before an exception
        /// are kept.
        /// </summary>
        public static IncomeLiability[] QueryLiabilitiesByItemGUID(DbSession dbSession, string guid)
        {
            List<IncomeLiability> rl = new List<IncomeLiability>();

            if (string.IsNullOrEmpty(guid))
            {
                return rl.ToArray();
            }

            try
            {
                DataTable t = dbSession.QueryDataTable(Liability.TABLE_NAME,
                    new string[] { Liability.COL_9_ITEMS },
                    new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                    new object[] { Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(guid)) + "%" },
                    new string[] { Liability.COL_D_CREATETIME });

                foreach (DataRow r in t.Rows)
                {
                    rl.Add(new IncomeLiability(r));
                }
                return rl.ToArray();
            }
            catch
            {
                return rl.ToArray();
            }
        }

        /// <summary>
        /// A single-day form: begin and end are the same date, no title filter is applied, and the
        /// optional expiry filter is passed on.
        /// </summary>
        public static IncomeLiability[] QueryLiabilityByDateBegin(DbSession dbSession, DateTime date, DateTime? expiryDate = null)
        {
            return QueryLiabilityByDateBeginTime(dbSession, date, date, "", expiryDate);
        }

        /// <summary>
        /// 起始日在 begin 至 end 之間的帳款(不分類別)；title 不為空時只取標題含 title 者，expiryDate 有值時只取到期日(DateEnd)為該日者
        /// </summary>
        public static IncomeLiability[] QueryLiabilityByDateBeginTime(DbSession dbSession, DateTime begin, DateTime end, string title, DateTime? expiryDate)
        {
            // The begin date is filtered as begin.Date <= DateBegin < end.Date + 1 day, so the end
            // day is covered in full whatever its time part; begin and end on the same day give a
            // 24-hour window.
            List<string> cols = new List<string>() { Liability.COL_3_DATEBEGIN, Liability.COL_3_DATEBEGIN };
            List<DbSession.WhereOp> ops = new List<DbSession.WhereOp>() { DbSession.WhereOp.GE, DbSession.WhereOp.LT };
            List<object> vals = new List<object>() { begin.Date, end.Date.AddDays(1) };
            if (!string.IsNullOrEmpty(title))
            {
                cols.Add(Liability.COL_2_TITLE);
                ops.Add(DbSession.WhereOp.LIKE);
                // The title filter is a contains match built with '%' on both sides.
                vals.Add("%" + title + "%");
            }
            // The expiry filter uses the same half-open one-day window on DateEnd.
            if (expiryDate.HasValue)
            {
                cols.AddRange(new string[] { Liability.COL_4_DATEEND, Liability.COL_4_DATEEND });
                ops.AddRange(new DbSession.WhereOp[] { DbSession.WhereOp.GE, DbSession.WhereOp.LT });
                vals.AddRange(new object[] { expiryDate.Value.Date, expiryDate.Value.Date.AddDays(1) });
            }

            try
            {
                DataTable t = dbSession.QueryDataTable(Liability.TABLE_NAME, cols.ToArray(), ops.ToArray(), vals.ToArray());

                List<IncomeLiability> lia = new List<IncomeLiability>();

                foreach (DataRow r in t.Rows)
                {
                    // A row that fails to convert is skipped without notice, so the result can be
                    // shorter than the table.
                    try
                    {
                        lia.Add(new IncomeLiability(r));
                    }
                    catch
                    { }
                }

                return lia.ToArray();
            }
            catch
            {
                // A failed query returns null rather than an empty array, so callers must check
                // for null.
                return null;
            }
        }

        /// <summary>
        /// Same half-open date window as the other overload, narrowed to one category number
        /// instead of title and expiry filters. Bad rows are skipped and a failed query returns
        /// null.
        /// </summary>
        public static IncomeLiability[] QueryLiabilityByDateBeginTime(DbSession dbSession, DateTime begin, DateTime end, int category)
        {
            DateTime tm1 = begin.Date;
            DateTime tm2 = end.Date.AddDays(1);

            try
            {
                DataTable t = dbSession.QueryDataTable(Liability.TABLE_NAME,
                    new string[] { Liability.COL_3_DATEBEGIN, Liability.COL_3_DATEBEGIN,Liability.COL_1_CATEGORY },
                    new DbSession.WhereOp[] { DbSession.WhereOp.GE, DbSession.WhereOp.LT, DbSession.WhereOp.EQ },
                    new object[] { tm1 ,tm2 ,category});

                List<IncomeLiability> lia = new List<IncomeLiability>();

                foreach (DataRow r in t.Rows)
                {
                    try
                    {
                        lia.Add(new IncomeLiability(r));
                    }
                    catch
                    { }
                }

                return lia.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the item stored with a new chargeable liability: the chargeable's guid and title,
        /// its charge method, its feature text as spec, and a token deadline.
        /// </summary>
        private IncomeLiabilityItem convertToItem(IChargeable chargeable, ChargeConfig config, DateTime begin)
        {
            IncomeLiabilityItem item = new IncomeLiabilityItem();

            item.Guid = chargeable.ChargeGUID;
            item.Title = chargeable.ChargeTitle(config);

            // A non-empty method on the config overrides the chargeable's own charge method.
            if (string.IsNullOrEmpty(config.Method))
            {
                item.ChargeMethod = chargeable.ChargeMethod(config);
            }
            else
            {
                item.ChargeMethod = config.Method;
            }

            item.TokenMethod = "回饋";
            // The deadline is the next cycle start after begin plus TokenLife months, kept as
            // yyyyMM. For example, a next start in month 11 with TokenLife 3 gives month 2 of the
            // following year.
            item.TokenDeadline = ChargeConfig.GetNextBegin(config.Cycle, begin)
                .AddMonths(config.TokenLife).ToString("yyyyMM");
            item.Spec = chargeable.ChargeFeature(config);

            return item;
        }

        #region 編碼與解碼

        /// <summary>
        /// Encodes the six item fields as UTF-8 Base64 joined by '^'. Because '^' is not in the
        /// Base64 alphabet, splitting on it is unambiguous. Every field must be non-null, since
        /// Encoding.GetBytes throws on a null string. The guid comes first so prefix LIKE queries
        /// can match it.
        /// </summary>
        public static string EncodeLiabilityItemArg(IncomeLiabilityItem item)
        {
            return
                Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(item.Guid)) + "^" +
                Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(item.Title)) + "^" +
                Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(item.ChargeMethod)) + "^" +
                Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(item.Spec)) + "^" +
                Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(item.TokenMethod)) + "^" +
                Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(item.TokenDeadline));
        }

        /// <summary>
        /// Reverses EncodeLiabilityItemArg. Null, empty, or fewer than four fields gives a fresh
        /// item. Four or five fields fill guid, title, method and spec and leave both token fields
        /// empty. Six or more also fill the token fields. A field that is not valid Base64 throws
        /// FormatException.
        /// </summary>
        public static IncomeLiabilityItem DecodeLiabilityItemArg(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return new IncomeLiabilityItem();
            }

            // The split keeps empty entries, so an encoded empty string still takes its own
            // position.
            string[] toks = arg.Split(new char[] { '^' });

            if (toks.Length < 4)
            {
                return new IncomeLiabilityItem();
            }

            IncomeLiabilityItem rl = new IncomeLiabilityItem();

            rl.Guid = UTF8Encoding.UTF8.GetString(Convert.FromBase64String(toks[0]));
            rl.Title = UTF8Encoding.UTF8.GetString(Convert.FromBase64String(toks[1]));
            rl.ChargeMethod = UTF8Encoding.UTF8.GetString(Convert.FromBase64String(toks[2]));
            rl.Spec = UTF8Encoding.UTF8.GetString(Convert.FromBase64String(toks[3]));

            if (toks.Length >= 6)
            {
                rl.TokenMethod = UTF8Encoding.UTF8.GetString(Convert.FromBase64String(toks[4]));
                rl.TokenDeadline = UTF8Encoding.UTF8.GetString(Convert.FromBase64String(toks[5]));
            }
            else
            {
                rl.TokenMethod = "";
                rl.TokenDeadline = "";
            }
            
            return rl;
        }

        #endregion

        /// <summary>
        /// Writes off a bill paid by check: it runs ReceiptBill with the check subject code, then
        /// records a CheckLiability for the check and queues a notice to the apartment or its
        /// owners. Success returns the receipt number. Any failure rolls back and returns null with
        /// the reason in message.
        /// </summary>
        public static string ReceiptBillByCheck(DbSession dbSession, string receipterGuid,
            string communityGuid, string communityName, string apartmentName,
            string checkOwner, string checkOwnerAccount, DateTime checkDate, string checkNumber, string checkBank,
            string payerName, IncomeBill receipt,
            MonthCycle billCycle, MonthCycle tokenCycle,
            IncomeBill.ForceReceiptType forceReceiptType, int realReceipt, DateTime receiptTime, out string message,
            string receipterTitle = null)
        {
            try
            {
                dbSession.TransactionBegin();

                // The check counts as temporary only when every liability on the bill is
                // OTHER_TEMPORARY; a bill with no liabilities also leaves it true.
                bool isTemporary = true;
                foreach (IncomeLiability p in receipt.Liabilities(dbSession))
                {
                    if (p.Category != LiabilityCategory.OTHER_TEMPORARY)
                    {
                        isTemporary = false;
                        break;
                    }
                }

                // ReceiptBill begins and commits its own transaction while this one is open. A
                // null return means it has already rolled back and left its reason in message,
                // which the throw below carries to the outer catch.
                string rpn = ReceiptBill(dbSession, receipterGuid,
                    communityGuid, communityName, apartmentName,
                    "LIABSUB-252",
                    payerName, receipt, forceReceiptType, realReceipt, receiptTime,
                    tokenCycle, out message, receipterTitle);

                if (rpn == null)
                    throw new Exception(message);

                // The check item takes the bill's guid, so the check record and the bill share an
                // identifier.
                CheckLiabilityItem checkItem = new CheckLiabilityItem();       // LIABSUB-238
                checkItem.Guid = receipt.BillGuid;
                checkItem.Number = checkNumber;
                checkItem.DrawerName = checkOwner;
                checkItem.DrawerAccount = checkOwnerAccount;
                checkItem.Bank = checkBank;

                // The check liability is stored after the write-off has succeeded, inside the
                // outer transaction.
                CheckLiability ckl = new CheckLiability(dbSession,receipterGuid,
                                                  receipt, billCycle, checkItem, 
                                                  realReceipt, receiptTime,checkDate,isTemporary);
                ckl.AddToDB(dbSession);

                // The default sender title combines a fixed role label with the receipter's
                // display name.
                if (receipterTitle == null)
                {
                    receipterTitle = "總幹事" + Liability.OwnerShowName(dbSession, receipterGuid);
                }

                // Message failures are swallowed so a failed notice cannot roll back a check
                // already recorded.
                try
                {
                    if (!string.IsNullOrEmpty(receipt.ApartmentGuid(dbSession)))
                    {
                        // When the bank text contains spaces, the second word is used for the
                        // apartment message; for example "012 X" gives "X". The per-owner messages
                        // below use the full text.
                        string[] gg = checkBank.Split(new char[] { ' ' });
                        string bkn = checkBank;
                        if (gg.Length > 1) { bkn = gg[1]; }
                        // The notice is scheduled three days before the check date and is tied to
                        // the check liability's guid.
                        MessageQueueAPI.AddMessageToApartment(
                            null,
                            communityName + "即時通",
                            "sender@notify.example",
                            receipterTitle,
                            communityGuid,
                            receipt.ApartmentGuid(dbSession),
                            7,
                            MessageApplication.BILL_CHECK_NOTIFY,
                            new string[] {
                            apartmentName + "住戶",
                            bkn,
                            checkOwner,
                            checkNumber,
                            checkDate.ToString("yyyy年MM月dd日")
                            }, //params
                            "", //image
                            ckl.LiabilityGUID,
                            checkDate.AddDays(-3)
                            );
                    }
                    else
                    {
                        // Owner guids starting with '*' are left out, and each remaining user is
                        // messaged by name.
                        List<string> useGuids = receipt.OwnerGuids(dbSession).Where(o => !o.StartsWith("*")).ToList();
                        DataTable dt = dbSession.QueryDataTable("User",
                            new string[] { "UserGUID", "FirstName", "LastName", "UserID" },
                            new string[] { "UserGUID" },
                            new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                            new object[] { useGuids });

                        List<MessageQueue2.MessageRequest> reqs = new List<MessageQueue2.MessageRequest>();
                        foreach (DataRow r in dt.Rows)
                        {
                            string userGuid = r["UserGUID"].ToString();
                            string firstName = r["FirstName"].ToString();
                            string lastName = r["LastName"].ToString();
                            string userId = r["UserID"].ToString();
                            string name = lastName + firstName;
                            // The name is last name then first name, with the user ID used when
                            // both are empty.
                            if (string.IsNullOrEmpty(name)) name = userId;

                            MessageQueue2.MessageRequest req = new MessageQueue2.MessageRequest
                            {
                                FromName = communityName + "即時通",
                                FromAddress = "sender@notify.example",
                                FromHandler = receipterTitle,
                                To = MessageQueue2.MessageRequest.ToUser(communityGuid, userGuid),
                                Proirity = 7,
                                Application = MessageApplication.BILL_CHECK_NOTIFY,
                                Params = new string[] {
                                name,
                                checkBank,
                                checkOwner,
                                checkNumber,
                                checkDate.ToString("yyyy年MM月dd日")
                                },
                                AttachGuid = "",
                                SourceGuid = ckl.LiabilityGUID,
                                SendTime = checkDate.AddDays(-3)
                            };
                            reqs.Add(req);
                        }

                        if (reqs.Count > 0)
                        {
                            MessageQueueAPI.AddMessagesToBatch(null, reqs);
                        }
                    }
                }
                catch (Exception)
                {
                }

                dbSession.TransactionCommit();

                return rpn;
            }
            catch (Exception ex)
            {
                // Also reached when ReceiptBill returned null; the message set here replaces the
                // one ReceiptBill gave with the same text carried by the exception.
                dbSession.TransactionRollback();

                message = ex.Message;
                return null;
            }
        }

        public static string ReceiptBill(DbSession dbSession, string receipterGuid,
            string communityGuid, string communityName, string apartmentName,
            string toSubjectGuid, string payerName, IncomeBill receipt,
            IncomeBill.ForceReceiptType forceReceiptType, int realReceipt, DateTime receiptTime, 
            MonthCycle tokenCycle, 
            out string message, string receipterTitle = null)
        {
            // A "{N}" placeholder in the payer name is replaced by the apartment name, or by the
            // owners' names joined with '、' when there is no apartment name.
            if (payerName.Contains("{N}"))
                payerName = payerName.Replace("{N}",
                    string.IsNullOrEmpty(apartmentName) ?
                    string.Join("、", receipt.OwnerNames(dbSession)) :
                    apartmentName);

            // Unless the write-off is forced, the receipt time must fall before the next midnight
            // of the server date and no earlier than day 1 of the month 36 months back. For
            // example, a server date in month M allows receipts from day 1 of M-36 up to the end
            // of today.
            if (forceReceiptType != IncomeBill.ForceReceiptType.Force)
            {
                DateTime dtNow = dbSession.ServerTime;
                DateTime dt = dtNow.Date;
                DateTime dtFirst = new DateTime(dt.Year, dt.Month, 1);
                if (receiptTime >= dt.AddDays(1))
                {
                    message = "收入日期不得大於今天 (" + dt.ToString("yyyy/MM/dd") + ")";
                    return null;
                }
                if (receiptTime < dtFirst.AddMonths(-36))
                {
                    message = "收入日期不得小於 (" + dtFirst.AddMonths(-36).ToString("yyyy/MM/dd") + ")";
                    return null;
                }
            }

            try
            {
                // Everything from here to the commit is one transaction; each rejection rolls back
                // before returning null.
                dbSession.TransactionBegin();

                // Re-reads the bill row by guid so that the paid check below uses the stored
                // state, not a stale copy held by the caller.
                DataRow checkBIllRow = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new DbSession.WhereOp[] { DbSession.WhereOp.EQ }, new object[] { receipt.BillGuid });
                if (checkBIllRow == null)
                {
                    message = "無效的帳單代碼: " + receipt.BillGuid;    // LIABSUB-86
                    dbSession.TransactionRollback();
                    return null;
                }

                // The fresh row is applied to the bill object before IsReceipt is tested.
                receipt.UpdateFromRow(checkBIllRow);                    // LIABSUB-86

                if (receipt.IsReceipt)
                {
                    message = "無法對已銷帳的帳單進行銷帳";    // LIABSUB-86
                    dbSession.TransactionRollback();
                    return null;
                }


                // receiptAmount sums cash by display title and receiptToken sums points by title
                // and method; both become the item lines of the receipt message.
                Dictionary<string, int> receiptAmount = new Dictionary<string, int>();
                Dictionary<string, int> receiptToken = new Dictionary<string, int>();

                // comments collects extra sentences for the receipt message; tokenComments is
                // filled alongside the token notes.
                List<string> comments = new List<string>();
                List<string> tokenComments = new List<string>();
                //一般為一個Liability，擁有回饋點數時，會計兩個Liability，所以要合併
                
                //delay的處理

                if (forceReceiptType == IncomeBill.ForceReceiptType.Delay)
                {
                    // A delayed write-off collects no cash, so any non-zero real receipt is
                    // rejected.
                    if (realReceipt != 0)
                    {
                        message = "指定併入下期管理費，但實收金額卻不等於 0";
                        dbSession.TransactionRollback();
                        return null;
                    }
                    // Clearing the subject makes the receipt number below come from the blank
                    // subject series, and the flows are posted to the blank subject.
                    toSubjectGuid = "";     // LIABSUB-181
                }

                //取得optseq
                string liaSeqNumber = IncomeBill.QueryLastestReceiptNumber(toSubjectGuid, dbSession, receiptTime);
                // When the receipt number starts with the other-income prefix, a citation number
                // is made by replacing its first character with "存".
                string citeNumber2 = null;
                if (liaSeqNumber.StartsWith(AssetFlow.RECEIPTNUMBER_INCOME_OTHER))
                {
                    //服務款的話，存入的順便給
                    citeNumber2 = "存" + liaSeqNumber.Substring(1);
                }

                //帳務

                string apartmentGuid = null;
                // Owner guids collected from the bill's liabilities, with no duplicates.
                // ownerGuids[0] is used later for the new discount, tax and carried-forward
                // liabilities.
                List<string> ownerGuids = new List<string>();

                // Liabilities paid with points are collected here and charged against the token
                // balance after the cash entries.
                List<ChargeTokenArgs> chargeTokens = new List<ChargeTokenArgs>();   // 特別處理 : 沖抵點數

                string overTitle = null;

                // Stays true only when every liability inspected has a zero Charge; such a bill is
                // numbered from the token series instead.
                bool isPureToken = true;

                // The sum of cash tokens on overcharge liabilities, reported in the message as a
                // subsidy or charge line.
                int overTokenAmount = 0;
                // Also re-reads each liability's receipt column. The loop stops at the first
                // liability already written off, and liabilities after that one are not counted
                // into the flags or owner list.
                foreach (IncomeLiability t in receipt.Liabilities(dbSession))
                {
                    if (t.Category == LiabilityCategory.INCOME_OVERCHARGE)
                    {
                        overTokenAmount += t.CashToken;
                    }

                    if (t.Charge != 0)
                        isPureToken = false;

                    // The apartment is taken from the first liability only; an empty string counts
                    // as set, so later liabilities only add owners.
                    if (apartmentGuid == null)
                    {
                        apartmentGuid = t.ApartmentGUID;
                        ownerGuids.Add(t.OwnerGUID);
                    }
                    else
                    {
                        if (!ownerGuids.Contains(t.OwnerGUID))
                            ownerGuids.Add(t.OwnerGUID);
                    }

                    // Reads the current receipt guid from the table instead of trusting the
                    // in-memory object, which may have been loaded before another write-off.
                    DataRow liab = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                        new string[] { Liability.COL_8_RECEIPT },
                        new string[] { Liability.COL_0_GUID },
                        new object[] { t.LiabilityGUID });

                    // The exception reaches the outer catch, which rolls back and returns this
                    // text as message.
                    if (liab == null)
                        throw new InvalidOperationException("Liability miss GUID");

                    t.ReceiptGUID = liab[Liability.COL_8_RECEIPT].ToString();
                    t._receipt = null;

                    // A non-empty receipt guid means this liability was written off already; its
                    // title is kept for the error message.
                    if (!string.IsNullOrEmpty(t.ReceiptGUID))
                    {
                        overTitle = t.ShowTitleWithNote;
                        break;
                    }
                }

                // A repeat write-off is refused unless forced; a forced one calls RefreshRepaid on
                // the bill and continues.
                if (overTitle != null)
                {
                    if (forceReceiptType != IncomeBill.ForceReceiptType.Force)
                    {
                        dbSession.TransactionRollback();
                        message = overTitle + "重複銷帳";
                        return null;
                    }
                    else
                    {
                        receipt.RefreshRepaid(dbSession);
                    }
                }

                // Past liabilities first, then current ones, which sets the order in which flows
                // are posted.
                List<IncomeLiability> lias = new List<IncomeLiability>();
                lias.AddRange(receipt.PastLiabilities(dbSession));
                lias.AddRange(receipt.CurrentLiabilities(dbSession));

                // A bill of points only gets a number from the token series, and its citation
                // always starts with "存".
                if (isPureToken)
                {
                    liaSeqNumber = IncomeBill.QueryLastestTokenNumber(dbSession, receiptTime);
                    citeNumber2 = "存" + liaSeqNumber.Substring(1);
                }
                else if (forceReceiptType != IncomeBill.ForceReceiptType.Delay)
                {
                    // Paying less than the total is allowed only for write-off codes starting with
                    // "1A" or "1N"; the liabilities are then replaced by the list RefreshShortage
                    // returns. Every other code refuses the shortage.
                    if (receipt.TotalCharge(dbSession) > realReceipt)
                    {
                        if (receipt.WriteOffCode.StartsWith("1A") || receipt.WriteOffCode.StartsWith("1N"))
                        {
                            lias = receipt.RefreshShortage(dbSession, realReceipt,receipterGuid);
                        }
                        else
                        {
                            message = "金額不足";
                            dbSession.TransactionRollback();
                            return null;
                        }
                    }
                    
                }

                // Token flows use the apartment, or the first owner when the apartment is empty.
                // With no liabilities, ownerGuids is empty, this index throws, and the outer catch
                // rolls back.
                string apartGuid = string.IsNullOrEmpty(apartmentGuid) ? ownerGuids[0] : apartmentGuid;
                // The first pass posts non-negative charges and tokens; refunds (negative charges)
                // are posted in the second pass, after all charges.
                foreach (IncomeLiability z in lias)
                {
                    if (z.Charge < 0)
                    {
                        //refund，不抵繳帳單的話，不做抵繳的任何處理
                        continue;
                    }

                    // Each AssetFlow moves the liability's amount from its category subject to the
                    // receiving subject, stamped with the receipt time and payer.
                    AssetFlow af = new AssetFlow();
                    af.CreatorGUID = receipterGuid;
                    af.SetLiability(z);
                    af.FromSubjectGUID = z.SubjectGuid;
                    af.ToSubjectGUID = toSubjectGuid;
                    af.UpdateTime = receiptTime;
                    af.CreateTime = receiptTime;
                    af.Owner = payerName;

                    int monthDiff;

                    // A receipt at least one month after the begin date is a late payment: normal
                    // items get the "補收" title prefix and monthDiff = -1. Unit-priced items skip
                    // the prefix; these are the ones with a '*' discount allowance outside
                    // OTHER_DISCOUNT and INCOME_CLEANING, and INCOME_MAINTAIN never counts as one.
                    if(receiptTime >= z.DateBegin.AddMonths(1))
                    {                        
                        if(!(z._allowDiscounts.StartsWith("*") && z.Category != LiabilityCategory.OTHER_DISCOUNT && z.Category != LiabilityCategory.INCOME_CLEANING) || z.Category == LiabilityCategory.INCOME_MAINTAIN)     // LIABSUB-178
                        {
                            af.Title = "補收" + z.ShowTitle;
                            monthDiff = -1;
                        }else
                        {
                            //單價銷帳「免收」(處理不了不同比例的減免?)
                            if(z.DateBegin.ToString("yyyy/MM") == receiptTime.ToString("yyyy/MM"))
                            {
                                int p = z.Title.IndexOf('月');
                                if(p >= 0)
                                {
                                    z.Title = receiptTime.ToString("yyyy年M月") + z.Title.Substring(p+1);
                                }
                                z.DateBegin = receiptTime;
                                z.DateEnd = receiptTime.AddDays(7);
                                z.CreateTime = receiptTime;
                                dbSession.Update(Liability.TABLE_NAME, 
                                    new string[] { Liability.COL_2_TITLE, Liability.COL_3_DATEBEGIN, Liability.COL_4_DATEEND, Liability.COL_D_CREATETIME },
                                    new object[] { z.Title, z.DateBegin, z.DateEnd, z.CreateTime },
                                    new string[] { Liability.COL_0_GUID },
                                    new object[] { z.LiabilityGUID });
                            }
                            // Unit-priced items keep their plain title and count as on time.
                            af.Title = z.ShowTitle;
                            monthDiff = 0;
                        }
                        
                    }
                    else if (receiptTime.Ticks+1000 < z.DateBegin.Ticks)
                    {
                        // A receipt more than 1000 ticks (0.1 ms) before the begin date is a
                        // payment in advance and takes the "預收" prefix with monthDiff = 1, except
                        // for unit-priced items. The tolerance keeps a receipt stamped at the
                        // begin instant from counting as early.
                        if (!(z._allowDiscounts.StartsWith("*") && z.Category != LiabilityCategory.OTHER_DISCOUNT && z.Category != LiabilityCategory.INCOME_CLEANING) || z.Category == LiabilityCategory.INCOME_MAINTAIN)
                        {
                            af.Title = "預收" + z.ShowTitle;
                            monthDiff = 1;
                        }
                        else
                        {
                            //單價銷帳「免收」(處理不了不同比例的減免?)
                            if (z.DateBegin.ToString("yyyy/MM") == receiptTime.ToString("yyyy/MM"))
                            {
                                // When an advance unit-priced item begins in the same year and
                                // month as the receipt, the text up to the first '月' is replaced
                                // by the receipt's "yyyy年M月", and the item is moved to the receipt
                                // time.
                                int p = z.Title.IndexOf('月');
                                if (p >= 0)
                                {
                                    z.Title = receiptTime.ToString("yyyy年M月") + z.Title.Substring(p + 1);
                                }
                                // The new begin, a seven-day end and the creation time are written
                                // to the table at once, inside the transaction.
                                z.DateBegin = receiptTime;
                                z.DateEnd = receiptTime.AddDays(7);
                                z.CreateTime = receiptTime;
                                dbSession.Update(Liability.TABLE_NAME,
                                    new string[] { Liability.COL_2_TITLE, Liability.COL_3_DATEBEGIN, Liability.COL_4_DATEEND, Liability.COL_D_CREATETIME },
                                    new object[] { z.Title, z.DateBegin, z.DateEnd, z.CreateTime },
                                    new string[] { Liability.COL_0_GUID },
                                    new object[] { z.LiabilityGUID });
                            }
                            af.Title = z.ShowTitle;
                            monthDiff = 0;
                        }
                    }else if(z.Category == LiabilityCategory.INCOME_OVERCHARGE)
                    {
                        //酌收的因為不一定會繳當月的，所以當補收
                        af.Title = "補收" + z.ShowTitle;
                        // An overcharge row inside the current window is still titled as a late
                        // collection, with monthDiff 0.
                        monthDiff = 0;
                    }
                    else
                    {
                        // Inside the window and not an overcharge: plain title, on time.
                        af.Title = z.ShowTitle;
                        monthDiff = 0;
                    }

                    // 服務點數的檢查
                    if (z.CashToken > 0)
                    {
                        // Positive points are credited as a token flow. Bought points are
                        // paid-type; overcharge adjustments and feedback are free-type. Feedback
                        // titles take a late or advance prefix from monthDiff.
                        TokenFlow.TokenType tokType;
                        string tokTitle, tokDes;
                        DateTime tokTime;
                        if (z.Category == LiabilityCategory.INCOME_TOKEN)
                        {
                            tokType = TokenFlow.TokenType.TOKEN_TYPE_PAID;
                            tokTitle = z.ShowTitleWithNote;
                            tokDes = z.ShowTitleWithNote + "，加購";
                            tokTime = receiptTime;
                        }
                        else if (z.Category == LiabilityCategory.INCOME_OVERCHARGE)
                        {
                            tokType = TokenFlow.TokenType.TOKEN_TYPE_FREE;
                            tokTitle = z.ShowTitleWithNote;
                            tokDes = z.ShowTitleWithNote + "，調整";
                            tokTime = receiptTime;
                        }
                        else
                        {
                            tokType = TokenFlow.TokenType.TOKEN_TYPE_FREE;
                            if(monthDiff < 0)
                            {
                                tokTitle = "補繳";
                            }else if(monthDiff > 0)
                            {
                                tokTitle = "預繳";
                            }
                            else
                            {
                                tokTitle = "";
                            }
                            tokTitle = tokTitle + z.ShowTitleWithNote + " 點數回饋";
                            tokDes = z.ShowTitleWithNote + "，點數回饋";
                            // Feedback points are credited at the later of the receipt time and
                            // the start of the token period that contains the begin date. For
                            // example, an advance receipt before that period starts is credited at
                            // the period start; with no period, at the receipt time.
                            MonthPeriod mp = tokenCycle.ComputePeriod(z.DateBegin);
                            if(mp == null)
                            {
                                tokTime = receiptTime;
                            }else
                            {
                                if (receiptTime > mp.Begin)
                                {
                                    tokTime = receiptTime;
                                }else
                                {
                                    tokTime = mp.Begin;
                                }
                            }
                        }


                        // The token flow carries the write-off's receipt number and the item's
                        // yyyyMM token deadline.
                        TokenFlow.CreateTokenFlow(dbSession, tokType, apartGuid,
                            tokTitle, liaSeqNumber, z.CashToken, z.Item.TokenDeadline, tokTime);
                    }

                    // 服務點數沖抵現金
                    if (z.CashToken < 0)    // LIABSUB-153
                    {
                        // Negative points mean the liability is paid with stored points;
                        // ChargeTokenArgs records them as a positive amount for later.
                        chargeTokens.Add(new ChargeTokenArgs(z));
                    }


                    // 現金帳務

                    af.Title2 = z.Item.Title;
                    // Every flow of this write-off shares one receipt number and, when set, one
                    // citation number.
                    af.ReceiptNumber = liaSeqNumber;
                    if (citeNumber2 != null)
                        af.CitationNumber2 = citeNumber2;

                    // Only positive charges post cash. A zero-charge liability gets token handling
                    // only and no AssetFlow.
                    if (z.Charge > 0)
                    {
                        // Under Delay the flow is posted with amount 0 and retitled as merged into
                        // the next period; its real amount is still added to the message under a
                        // "(已併入下期管理費)" key.
                        if (forceReceiptType == IncomeBill.ForceReceiptType.Delay)
                        {
                            af.Title2 = af.Title + (string.IsNullOrEmpty(af.Title2) ? "" : " " + af.Title2);
                            af.Title = "已併入下期管理費";
                            af.AddToDB(dbSession, 0);

                            string rtx = af.Title2 + " (已併入下期管理費)";
                            if (receiptAmount.ContainsKey(rtx))
                            {
                                receiptAmount[rtx] = receiptAmount[rtx] + z.Charge;
                            }
                            else
                            {
                                receiptAmount.Add(rtx, z.Charge);
                            }
                        }
                        else
                        {
                            // Normal case: the flow carries the charge, and the amounts are summed
                            // by display title, so two liabilities with the same title give one
                            // message line.
                            af.AddToDB(dbSession, z.Charge);

                            string rtn = af.Title;
                            if (receiptAmount.ContainsKey(rtn))
                            {
                                receiptAmount[rtn] = receiptAmount[rtn] + z.Charge;
                            }
                            else
                            {
                                receiptAmount.Add(rtn, z.Charge);
                            }
                        }
                    }

                }

                // The second pass posts only negative charges as refunds.
                foreach (IncomeLiability z in lias)
                {
                    if (z.Charge < 0)
                    {
                        AssetFlow af = new AssetFlow();
                        af.CreatorGUID = receipterGuid;
                        af.SetLiability(z);
                        af.FromSubjectGUID = z.SubjectGuid;
                        af.ToSubjectGUID = toSubjectGuid;
                        af.UpdateTime = receiptTime;
                        af.CreateTime = receiptTime;
                        af.Owner = payerName;

                        // Prepaid rows and titles already starting with "塗銷" keep their titles;
                        // other refunds get the "退" prefix on both the title and the item title.
                        if (z.Category == LiabilityCategory.OTHER_PREPAY)
                        {
                            af.Title = z.ShowTitle;
                            af.Title2 = z.Item.Title;
                        }
                        else
                        {
                            if (z.ShowTitle.StartsWith("塗銷"))
                            {
                                af.Title = z.ShowTitle;
                                af.Title2 = z.Item.Title;
                            }
                            else
                            {
                                af.Title = "退" + z.ShowTitle;
                                af.Title2 = "退" + z.Item.Title;
                            }
                        }
                        af.ReceiptNumber = liaSeqNumber;
                        if (citeNumber2 != null)
                            af.CitationNumber2 = citeNumber2;

                        // Under Delay, refunds are recorded with amount 0 like charges, and their
                        // negative amounts are summed under the merged key.
                        if (forceReceiptType == IncomeBill.ForceReceiptType.Delay)
                        {
                            af.Title2 = af.Title + (string.IsNullOrEmpty(af.Title2) ? "" : " " + af.Title2);
                            af.Title = "已併入下期管理費";
                            af.AddToDB(dbSession, 0);

                            string rtx = af.Title2 + " (已併入下期管理費)";
                            if (receiptAmount.ContainsKey(rtx))
                            {
                                receiptAmount[rtx] = receiptAmount[rtx] + z.Charge;
                            }
                            else
                            {
                                receiptAmount.Add(rtx, z.Charge);
                            }
                        }
                        else
                        {
                            af.AddToDB(dbSession, z.Charge);

                            string rtn = af.Title;
                            if (receiptAmount.ContainsKey(rtn))
                            {
                                receiptAmount[rtn] = receiptAmount[rtn] + z.Charge;
                            }
                            else
                            {
                                receiptAmount.Add(rtn, z.Charge);
                            }
                        }

                    }
                }

                // Each discount result becomes a new OTHER_DISCOUNT liability already tied to this
                // bill. ChargeName must contain a full-width colon: the part before it is the
                // liability title and the part after it the item title. Without the colon, sub[1]
                // throws and the whole write-off rolls back.
                foreach (DiscountResult dr in receipt.DiscountResults)
                {
                    string[] sub = dr.ChargeName.Split(new char[] { '：' });

                    // 同時刻建立Liability項目

                    IncomeLiabilityItem ili = new IncomeLiabilityItem();
                    // The empty guid keeps these rows from matching the item-guid prefix queries
                    // of any chargeable.
                    ili.Guid = "";
                    ili.Title = sub[1];
                    ili.ChargeMethod = dr.Key;
                    ili.TokenMethod = "回饋";
                    ili.TokenDeadline = dr.TokenDeadline.ToString("yyyyMM");
                    ili.Spec = "";

                    // Built with the first owner and the collected apartment, dated at the receipt
                    // time with an open-ended end.
                    IncomeLiability drli = new IncomeLiability(
                        receipterGuid,
                        LiabilityCategory.OTHER_DISCOUNT,
                        sub[0],
                        apartmentGuid,
                        ownerGuids[0],
                        ili,
                        dr.Charge,
                        dr.Token,
                        receiptTime, DbDateTime.INFINITE_TIME, false);
                    // Replaces the local-clock time the constructor set, so the row sorts with the
                    // write-off.
                    drli.CreateTime = receiptTime;

                    drli.ReceiptGUID = receipt.BillGuid;
                    // Inserted directly rather than through AddToDB, so no duplicate check or
                    // period test runs and IsPreview stays true on this object.
                    dbSession.Insert(Liability.TABLE_NAME, drli.columnNames, drli.values);

                    // A cash flow from the fixed discount subject is posted only for a non-zero
                    // discount amount; points are credited separately below.
                    if (dr.Charge != 0)
                    {
                        AssetFlow drc = new AssetFlow();
                        drc.CreatorGUID = receipterGuid;
                        drc.SetLiability(drli);
                        drc.FromSubjectGUID = "LIABSUB-253";
                        drc.ToSubjectGUID = toSubjectGuid;
                        drc.UpdateTime = receiptTime;
                        drc.CreateTime = receiptTime;
                        drc.Owner = payerName;
                        drc.Title = drli.Title;
                        drc.Title2 = drli.Item.Title;
                        drc.ReceiptNumber = liaSeqNumber;
                        if (citeNumber2 != null)
                            drc.CitationNumber2 = citeNumber2;

                        drc.AddToDB(dbSession, dr.Charge);

                        string rtn = drc.Title;
                        if (receiptAmount.ContainsKey(rtn))
                        {
                            receiptAmount[rtn] = receiptAmount[rtn] + dr.Charge;
                        }
                        else
                        {
                            receiptAmount.Add(rtn, dr.Charge);
                        }
                    }
                    // Discount points are credited as free-type at the receipt time, with the same
                    // yyyyMM deadline the item carries.
                    if (dr.Token != 0)
                    {
                        TokenFlow.CreateTokenFlow(dbSession, TokenFlow.TokenType.TOKEN_TYPE_FREE, apartGuid,
                            sub[0] + " 點數回饋", liaSeqNumber, dr.Token, ili.TokenDeadline, receiptTime);
                    }
                }

                // Each tax result becomes an OTHER_TAX liability tied to the bill, with the name
                // split on the full-width colon as for discounts. The cash flow is posted even
                // when the tax amount is zero.
                foreach (TaxResult tr in receipt.TaxResults)
                {
                    IncomeLiabilityItem ili = new IncomeLiabilityItem();
                    ili.Guid = "";
                    ili.Title = tr.Name.Split(new char[] { '：' })[1];
                    ili.ChargeMethod = tr.Key;
                    ili.TokenMethod = "";
                    ili.TokenDeadline = "";
                    ili.Spec = "";

                    IncomeLiability trli = new IncomeLiability(
                        receipterGuid,
                        LiabilityCategory.OTHER_TAX,
                        tr.Name.Split(new char[] { '：' })[0],
                        apartmentGuid,
                        ownerGuids[0],
                        ili,
                        tr.Charge,
                        0,
                        receiptTime, DbDateTime.INFINITE_TIME, false);
                    trli.CreateTime = receiptTime;

                    trli.ReceiptGUID = receipt.BillGuid;
                    dbSession.Insert(Liability.TABLE_NAME, trli.columnNames, trli.values);

                    AssetFlow trc = new AssetFlow();
                    trc.CreatorGUID = receipterGuid;
                    trc.SetLiability(trli);
                    trc.FromSubjectGUID = "LIABSUB-250";
                    trc.ToSubjectGUID = toSubjectGuid;
                    trc.UpdateTime = receiptTime;
                    trc.CreateTime = receiptTime;
                    trc.Owner = payerName;
                    trc.Title = trli.Title;
                    trc.Title2 = trli.Item.Title;
                    trc.ReceiptNumber = liaSeqNumber;
                    if (citeNumber2 != null)
                        trc.CitationNumber2 = citeNumber2;

                    // The tax amount is added to the message under the tax liability's title.
                    trc.AddToDB(dbSession, tr.Charge);

                    string rtn = trc.Title;
                    if (receiptAmount.ContainsKey(rtn))
                    {
                        receiptAmount[rtn] = receiptAmount[rtn] + tr.Charge;
                    }
                    else
                    {
                        receiptAmount.Add(rtn, tr.Charge);
                    }
                }

                // 處理服務點數銷帳轉現金(平常存起的服務點數，帳單結清時條不出來)
                foreach (ChargeTokenArgs args in chargeTokens)
                {
                    // Points owed are taken from the token balance of the apartment, or of the
                    // first owner when there is no apartment, after all cash entries are posted.
                    // The last argument tells ChargeToken whether this is a forced write-off.
                    TokenFlow.ChargeToken(dbSession, apartGuid, receiptTime,
                        args.type, args.cashToken, args.title, liaSeqNumber, forceReceiptType == IncomeBill.ForceReceiptType.Force);

                    // Token lines are keyed by title plus token method, for example "Fee，回饋", and
                    // summed per key.
                    string rtx = args.title + "，" + args.method;
                    if (receiptToken.ContainsKey(rtx))
                    {
                        receiptToken[rtx] = receiptToken[rtx] + args.cashToken;
                    }
                    else
                    {
                        receiptToken.Add(rtx, args.cashToken);
                    }
                }

                // Set when an unpaid prepaid liability is written off, which later adds a
                // remaining-balance sentence to the message.
                bool payPrepaid = false;
                int payPrepaidCharge = 0;
                // Groups delayed amounts by a key of the 3-digit category followed by the title;
                // each group becomes one carried-forward liability.
                Dictionary<string, DelayItem> delayItems = new Dictionary<string, DelayItem>();
                
                // The third pass stamps each still-unpaid liability with the bill guid and the
                // receipt time, the step that marks it written off.
                foreach (IncomeLiability z in lias)
                {
                    if (!z.IsReceipt)
                    {
                        if (z.Category == LiabilityCategory.OTHER_PREPAY)
                        {
                            payPrepaid = true;
                            payPrepaidCharge = z.Charge;
                        }
                        // A delayed liability is closed with charge 0 and its amount moves into
                        // the delay group. The row update and the in-memory change must agree,
                        // because later code reads z.Charge.
                        if (forceReceiptType == IncomeBill.ForceReceiptType.Delay)
                        {
                            //分離item
                            IncomeLiabilityItem n_tem = new IncomeLiabilityItem();
                            n_tem.Guid = z.Item.Guid;
                            n_tem.Title = string.IsNullOrEmpty(z.Item.Title) ? "未收" : z.Item.Title + " 未收";
                            n_tem.ChargeMethod = z.Item.ChargeMethod;
                            n_tem.TokenMethod = z.Item.TokenMethod;
                            n_tem.TokenDeadline = z.Item.TokenDeadline;
                            n_tem.Spec = z.Item.Spec;

                            dbSession.Update(Liability.TABLE_NAME,
                                        new string[] { Liability.COL_8_RECEIPT, Liability.COL_A_CHARGE,Liability.COL_D_CREATETIME },
                                        new object[] { receipt.BillGuid, 0,receiptTime },
                                        new string[] { Liability.COL_0_GUID },
                                        new object[] { z.LiabilityGUID });

                            // Zero amounts are not grouped, so a group exists only if some member
                            // had a non-zero charge.
                            if (z.Charge != 0)
                            {
                                // The category is padded to three digits so it can be cut off
                                // again later; category 7 with title "T" gives "007T".
                                string dtk = ((int)z.Category).ToString("D03") + z.Title;
                                if (delayItems.ContainsKey(dtk))
                                {
                                    delayItems[dtk].Append(z.Item.Title, z.Charge);
                                }
                                else
                                {
                                    DelayItem dli = new DelayItem();
                                    dli.Append(z.Item.Title, z.Charge);
                                    delayItems.Add(dtk, dli);
                                }

                                z.Charge = 0;
                            }                            
                        }
                        else
                        {
                            // Normal write-off: the bill guid and receipt time are set first. Then
                            // an open end date (after the year-9999 sentinel) is cut to day 1 of
                            // the month following the receipt, or following the begin month when
                            // the liability begins after the receipt. For example, a receipt in
                            // month M sets the end to day 1 of M+1.
                            dbSession.Update(Liability.TABLE_NAME,
                                new string[] { Liability.COL_8_RECEIPT, Liability.COL_D_CREATETIME },
                                new object[] { receipt.BillGuid,receiptTime },
                                new string[] { Liability.COL_0_GUID },
                                new object[] { z.LiabilityGUID });

                            if (z.DateBegin <= receiptTime)
                            {
                                dbSession.Update(Liability.TABLE_NAME,
                                    new string[] { Liability.COL_4_DATEEND },
                                    new object[] { new DateTime(receiptTime.Year, receiptTime.Month, 1).AddMonths(1) },
                                    new string[] { Liability.COL_0_GUID, Liability.COL_4_DATEEND },
                                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.GT },
                                    new object[] { z.LiabilityGUID, new DateTime(9999,1,1) });
                            }
                            else
                            {
                                dbSession.Update(Liability.TABLE_NAME,
                                    new string[] { Liability.COL_4_DATEEND },
                                    new object[] { new DateTime(z.DateBegin.Year, z.DateBegin.Month, 1).AddMonths(1) },
                                    new string[] { Liability.COL_0_GUID, Liability.COL_4_DATEEND },
                                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.GT },
                                    new object[] { z.LiabilityGUID, new DateTime(9999, 1, 1) });

                            }
                        }

                        // Keeps the in-memory object in line with the row, and drops the cached
                        // bill so Receipt reloads it.
                        z.ReceiptGUID = receipt.BillGuid;
                        z._receipt = null;
                    }
                }


                // A positive difference is an overpayment. Under Delay the branch runs whatever
                // the difference, to create the carried-forward liabilities.
                int overCharge = realReceipt - receipt.TotalCharge(dbSession);
                if (overCharge > 0 || forceReceiptType == IncomeBill.ForceReceiptType.Delay)
                {
                    // 處理溢收、短收相關


                    if (forceReceiptType == IncomeBill.ForceReceiptType.Delay)
                    {
                        // Each non-zero group becomes one new liability with the grouped category
                        // and title, dated at the receipt time and open-ended. Its item title
                        // lists the receipt day and the distinct notes joined with '、'.
                        foreach (string dtk in delayItems.Keys)
                        {
                            DelayItem dly = delayItems[dtk];
                            if (dly.amount == 0) continue;

                            // The first three characters of the key give the category back; the
                            // rest is the title.
                            int dtg = Convert.ToInt32(dtk.Substring(0, 3));
                            string dtn = dtk.Substring(3);

                            IncomeLiabilityItem li = new IncomeLiabilityItem();
                            li.Guid = receipt.BillGuid;
                            li.Title = receiptTime.ToString("M月d日未收") + string.Join("、", dly.notes);
                            li.ChargeMethod = "";
                            li.TokenMethod = "";
                            li.TokenDeadline = "";
                            li.Spec = "";

                            IncomeLiability dli = new IncomeLiability(receipterGuid, (LiabilityCategory)dtg, dtn,
                                apartmentGuid,
                                ownerGuids[0],
                                li, dly.amount, 0, receiptTime, DbDateTime.INFINITE_TIME, false);
                            // Goes through AddToDB, which opens its own transaction while this one
                            // is open and runs the period test before inserting.
                            dli.AddToDB(dbSession);
                        }
                    }
                    else
                    {
                        // The overpayment becomes an overcharge liability built from
                        // OverCharge(-overCharge). It is dated at the receipt time and inserted
                        // directly, with the receipt number as its item guid.
                        IncomeLiability order = new IncomeLiability(dbSession, receipterGuid,
                            new OverCharge(-overCharge), OverCharge.OVERCHARGE_CONFIG, receiptTime,
                            (overCharge < 0 ? receipt.Deadline : DbDateTime.INFINITE_TIME));

                        order.ApartmentGUID = apartmentGuid;
                        order.OwnerGUID = ownerGuids[0];
                        order.CreateTime = receiptTime;
                        order.Item.Guid = liaSeqNumber;
                        dbSession.Insert(Liability.TABLE_NAME, order.columnNames, order.values);

                        AssetFlow ord = new AssetFlow();
                        ord.CreatorGUID = receipterGuid;
                        ord.SetLiability(order);
                        ord.FromSubjectGUID = order.SubjectGuid;
                        ord.ToSubjectGUID = toSubjectGuid;
                        ord.UpdateTime = receiptTime;
                        ord.CreateTime = receiptTime;
                        ord.Owner = payerName;
                        ord.Title = order.ShowTitle;
                        ord.Title2 = order.Item.Title;
                        ord.ReceiptNumber = liaSeqNumber;
                        if (citeNumber2 != null)
                            ord.CitationNumber2 = citeNumber2;

                        // The flow amount is the negated liability charge, and the message line
                        // "實付差額" shows the positive overpayment.
                        ord.AddToDB(dbSession, -order.Charge);


                        string rtn = "實付差額";
                        if (receiptAmount.ContainsKey(rtn))
                        {
                            receiptAmount[rtn] = receiptAmount[rtn] + overCharge;
                        }
                        else
                        {
                            receiptAmount.Add(rtn, overCharge);
                        }
                    }
                }

                // Prepaid write-offs for an apartment add either the remaining prepaid balances or
                // a note that the balance is used up.
                if(payPrepaid && !string.IsNullOrEmpty(apartmentGuid))
                {
                    List<string> texts = PrepaidUtility.QueryPrepaidAmountTexts(dbSession, apartmentGuid, receiptTime);
                    if (texts.Count > 0)
                    {
                        comments.Add("貴戶剩餘" + string.Join("、", texts) + "。");
                    }
                    else
                    {
                        comments.Add("貴戶儲值額度已使用完畢。");
                    }
                }

                // 設定是否有贈點
                string feToken = receipt.FeedToken(dbSession);
                // Token notes are collected separately and later joined with '，' into one comment
                // sentence.
                List<string> tks = new List<string>();

                if (!string.IsNullOrEmpty(feToken))
                {
                    tks.Add("點數共" + feToken);
                }
                

                // 檢查點數有無用盡
                if (!string.IsNullOrEmpty(apartmentGuid))
                {
                    // The remaining balance is reported only when the bill moved points and has an
                    // apartment; a zero balance gets its own wording.
                    int clearedToken = receipt.TotalToken(dbSession);
                    if (clearedToken != 0)
                    {
                        int tok = TokenFlow.QueryApartmentTokenSum(dbSession, apartmentGuid, receiptTime);
                        if (tok == 0)
                        {
                            tks.Add("貴戶點數已使用完畢");
                            tokenComments.Add("貴戶點數已使用完畢");
                        }
                        else
                        {
                            tks.Add("貴戶點數剩餘 " + tok.ToString("N0") + " 點");
                            tokenComments.Add("貴戶點數剩餘 " + tok.ToString("N0") + " 點");
                        }
                    }
                }

                if (tks.Count > 0)
                {
                    comments.Add(string.Join("，", tks) ?? "");
                }

                // 處理點數使用限制
                List<string>_wfuGuids = new List<string>();
                // Releases frozen periodic grants. The grant codes come from non-zero token rows
                // that carry the frozen marker for this apartment. Each periodic grant with such a
                // code is released when no unpaid liability of the apartment starts at the grant's
                // creation time: its frozen amount becomes 0 and its description is rewritten.
                if (!string.IsNullOrEmpty(apartmentGuid))
                {
                    DataTable frozenTokens = dbSession.QueryDataTable(TokenFlow.TABLE_NAME,
                        new string[] { TokenFlow.COL_1_CODE },
                        new string[] { TokenFlow.COL_3_OWNER, TokenFlow.COL_5_RECEIPTNUMBER, TokenFlow.COL_6_AMOUNT },
                        new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.NE },
                        new object[] { apartmentGuid, "*(凍結點數)", 0 });

                    // Each code is listed once even when several frozen rows share it.
                    List<string> frozenCodes = new List<string>();
                    foreach (DataRow f in frozenTokens.Rows)
                    {
                        string code = f[0].ToString();
                        if (!frozenCodes.Contains(code))
                            frozenCodes.Add(code);
                    }

                    List<string> cTitles = new List<string>();

                    if (frozenCodes.Count > 0)
                    {
                        DataTable wfuTokens = dbSession.QueryDataTable(TokenFlow.TABLE_NAME,
                            new string[] { TokenFlow.COL_1_CODE, TokenFlow.COL_7_CREATETIME, TokenFlow.COL_8_DEADLINE, TokenFlow.COL_4_DESCRIPTION },
                            new string[] { TokenFlow.COL_1_CODE, TokenFlow.COL_5_RECEIPTNUMBER },
                            new DbSession.WhereOp[] { DbSession.WhereOp.IN, DbSession.WhereOp.EQ },
                            new object[] { frozenCodes, "*(定期發放)" });

                        foreach (DataRow r in wfuTokens.Rows)
                        {
                            DateTime tokBegin = Convert.ToDateTime(r[1]);
                            DateTime tokEnd = Convert.ToDateTime(r[2]);

                            // Counts unpaid liabilities for the apartment that begin exactly at
                            // the grant's creation time, excluding goods-style rows whose discount
                            // column is "*".
                            int cnt = dbSession.QueryScaleData(Liability.TABLE_NAME,
                                new string[] { 
                                    Liability.COL_3_DATEBEGIN, Liability.COL_8_RECEIPT, Liability.COL_6_APARTMENT,  Liability.COL_C_DISCOUNTS
                                },
                                new DbSession.WhereOp[] {
                                    DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.NE
                                },
                                new object[] {
                                    tokBegin, "", apartmentGuid, "*"
                                });

                            // Zero means nothing from that period is still owed, so the freeze on
                            // this grant is lifted.
                            if (cnt == 0)
                            {
                                string tokGuid = r[0].ToString();
                                _wfuGuids.Add(tokGuid);

                                string tokTitle = r[TokenFlow.COL_4_DESCRIPTION].ToString();
                                // Removes the four-character suffix "限制使用" so the rewritten
                                // description does not repeat it.
                                if (tokTitle.EndsWith("限制使用"))
                                {
                                    tokTitle = tokTitle.Substring(0, tokTitle.Length - 4);
                                }

                                // Only the frozen-marker rows of this code with a non-zero amount
                                // are zeroed, so running it again changes nothing.
                                dbSession.Update(TokenFlow.TABLE_NAME,
                                    new string[] { TokenFlow.COL_6_AMOUNT, TokenFlow.COL_4_DESCRIPTION },
                                    new object[] { 0, "自動解除" + tokTitle + "使用限制" },
                                    new string[] {
                                        TokenFlow.COL_1_CODE,
                                        TokenFlow.COL_5_RECEIPTNUMBER,
                                        TokenFlow.COL_6_AMOUNT
                                    },
                                    new DbSession.WhereOp[] {
                                        DbSession.WhereOp.EQ,
                                        DbSession.WhereOp.EQ,
                                        DbSession.WhereOp.NE
                                    },
                                    new object[] {
                                        tokGuid,
                                        "*(凍結點數)",
                                        0
                                    });

                                // Only grants whose deadline is still after the receipt time are
                                // named in the message; expired ones are released without mention.
                                if (tokEnd > receiptTime)
                                {
                                    cTitles.Add(tokTitle);
                                }
                            }
                        }
                    }

                    if (cTitles.Count > 0)
                    {
                        comments.Add(
                            "已解除貴戶" + string.Join("、", cTitles) + "使用限制");
                    }
                }

                // The commit comes before the messaging, and message failures below are swallowed,
                // so they never undo a completed write-off.
                dbSession.TransactionCommit();

                //訊息部分饒過try~catch
                try{
                   
                    //清除點數通知
                    MessageQueueAPI.DeleteMessagesToBatch(null, _wfuGuids);

                    // 送出推播訊息
                    // 4. 繳費成功通知訊息
                    if ((receiptAmount.Count + receiptToken.Count > 0) && !receipt.WriteOffCode.StartsWith("1Q"))    // 若為立帳則不用通知
                    {
                        // A notice goes out only when something was posted and the write-off code
                        // does not start with "1Q". It goes to the apartment when the bill has
                        // one, otherwise to each owner whose guid does not start with '*'.
                        if (receipterTitle == null)
                        {
                            receipterTitle = "總幹事" + Liability.OwnerShowName(dbSession, receipterGuid);
                        }
                        // The apartment notice is tied to the bill guid, the same source guid the
                        // per-owner requests use.
                        if (!string.IsNullOrEmpty(receipt.ApartmentGuid(dbSession)))
                        {
                            MessageQueueAPI.AddMessageToApartment(
                                null,
                                communityName + "即時通",
                                "sender@notify.example",
                                receipterTitle,
                                communityGuid,
                                receipt.ApartmentGuid(dbSession),
                                7,//優先等級
                                MessageApplication.BILL_RECEIPT_NOTIFY,
                                buildReceiptMessageParams(
                                    apartmentName + "住戶",
                                    receiptAmount, receiptToken, comments, realReceipt,
                                    receipt.TotalToken(dbSession), overTokenAmount, receipt.FeedToken(dbSession),
                                    toSubjectGuid, liaSeqNumber, receiptTime, communityName),
                                "",
                                receipt.BillGuid,   // LIABSUB-203
                                null
                                );
                        }
                        else
                        {
                            List<string> useGuids = receipt.OwnerGuids(dbSession).Where(o => !o.StartsWith("*")).ToList();
                            DataTable dt = dbSession.QueryDataTable("User",
                                new string[] { "UserGUID", "FirstName", "LastName", "UserID" },
                                new string[] { "UserGUID" },
                                new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                                new object[] { useGuids });

                            List<MessageQueue2.MessageRequest> reqs = new List<MessageQueue2.MessageRequest>();
                            foreach (DataRow r in dt.Rows)
                            {
                                string userGuid = r["UserGUID"].ToString();
                                string firstName = r["FirstName"].ToString();
                                string lastName = r["LastName"].ToString();
                                string userId = r["UserID"].ToString();
                                string name = lastName + firstName;
                                if (string.IsNullOrEmpty(name)) name = userId;

                                MessageQueue2.MessageRequest req = new MessageQueue2.MessageRequest
                                {
                                    FromName = communityName + "即時通",
                                    FromAddress = "sender@notify.example",
                                    FromHandler = receipterTitle,
                                    To = MessageQueue2.MessageRequest.ToUser(communityGuid, userGuid),
                                    Proirity = 7,
                                    Application = MessageApplication.BILL_RECEIPT_NOTIFY,
                                    Params = buildReceiptMessageParams(name,
                                    receiptAmount, receiptToken, comments, realReceipt,
                                    receipt.TotalToken(dbSession), overTokenAmount, receipt.FeedToken(dbSession),
                                    toSubjectGuid, liaSeqNumber, receiptTime, communityName),
                                    AttachGuid = "",
                                    SourceGuid = receipt.BillGuid
                                };
                                reqs.Add(req);
                            }

                            if (reqs.Count > 0)
                            {
                                MessageQueueAPI.AddMessagesToBatch(null, reqs);
                            }
                        }                    
                    }
                } 
                catch (Exception)
                {
                }

                // Success leaves message empty and returns the receipt number used on every flow.
                message = "";
                return liaSeqNumber;
            }
            catch (Exception ex)
            {
                // Any exception before the commit rolls back all flows, token changes and
                // liability updates made by this call.
                dbSession.TransactionRollback();

                message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes off every liability of a bill against prepaid funds in one transaction. It uses a
        /// blank-subject receipt number and posts each liability's full charge. There are no date
        /// limits, no check for an earlier write-off, and no notices.
        /// </summary>
        public static string ReceiptFromPrepaid(DbSession dbSession, IncomeBill receipt, string receipterGuid,DateTime receiptTime, string  payerName,out string message)
        {
            try
            {
                dbSession.TransactionBegin();

                //取得optseq
                string rpn = IncomeBill.QueryLastestReceiptNumber("", dbSession, receiptTime);
                // The citation number is always made here, by replacing the first character of the
                // receipt number with "存".
                string citeNumber2 = "存" + rpn.Substring(1);
                //帳務

                foreach (IncomeLiability z in receipt.Liabilities(dbSession))
                {
                    AssetFlow af = new AssetFlow();
                    af.CreatorGUID = receipterGuid;
                    af.SetLiability(z);
                    af.FromSubjectGUID = z.SubjectGuid;
                    af.ToSubjectGUID = "";
                    af.UpdateTime = receiptTime;
                    af.CreateTime = receiptTime;
                    af.Owner = payerName;
                    
                    // The raw Title is used, so a leading '*' marker stays in the flow title,
                    // unlike ReceiptBill which uses ShowTitle.
                    af.Title = z.Title;
                    af.Title2 = z.Item.Title;
                    af.ReceiptNumber = rpn;
                    af.CitationNumber2 = citeNumber2;
        
                    af.AddToDB(dbSession, z.Charge);
                    // Each liability is stamped with the bill guid and receipt time right after
                    // its flow, inside the same transaction.
                    dbSession.Update(Liability.TABLE_NAME,
                        new string[] { Liability.COL_8_RECEIPT, Liability.COL_D_CREATETIME },
                        new object[] { receipt.BillGuid,receiptTime },
                        new string[] { Liability.COL_0_GUID },
                        new object[] { z.LiabilityGUID });

                    z.ReceiptGUID = receipt.BillGuid;
                    z._receipt = null;
                }
                dbSession.TransactionCommit();
                message = "";
                return rpn;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds the six message parameters in order: the greeting head, the receipt time, the
        /// item lines, the total sentence, the comments, and the receipt number.
        /// </summary>
        private static string[] buildReceiptMessageParams(string head,
            Dictionary<string,int> receiptAmounts, Dictionary<string,int> receiptTokens,
            List<string> comments,
            int realReceipt, int realToken, int adjustToken, string feedToken, 
            string toSubjectGuid, 
            string receiptNumber, DateTime receiptTime, string communityName)
        {
            List<string> msgs = new List<string>();
            msgs.Add(head);
            // At exactly midnight, " 00時 00分" is removed so only the date shows.
            msgs.Add(receiptTime.ToString("yyyy年 MM月 dd日 HH時 mm分").Replace(" 00時 00分",""));

            List<string> items = new List<string>();
            foreach (string r in receiptAmounts.Keys)
            {
                items.Add("{I}" + r + " " + receiptAmounts[r].ToString("N0") + " 元{/I}");
            }
            foreach (string r in receiptTokens.Keys)
            {
                items.Add("{I}" + r + " " + receiptTokens[r].ToString("N0") + " 點{/I}");
            }

            // Overcharge points of 1 or more are a subsidy line; -1 or less is a charge line,
            // printed with its minus sign.
            if (adjustToken >= 1)
            {
                items.Add("{I}補貼 " + adjustToken.ToString("N0") + " 點{/I}");
            }
            else if (adjustToken <= -1)
            {
                items.Add("{I}酌收 " + adjustToken.ToString("N0") + " 點{/I}");
            }

            if (!string.IsNullOrEmpty(feedToken))
            {
                items.Add("{I}合計已" + feedToken + "{/I}");
            }

            msgs.Add(string.Join("", items));
            // With no cash, the total is the point count, or "免繳" when both are zero. Otherwise
            // the line shows the cash (worded as one check for the check subject), a refund for
            // negative cash, and any point count.
            if (realReceipt == 0)
            {
                if (realToken == 0)
                {
                    msgs.Add("共計 免繳。");
                }
                else
                {
                    msgs.Add("共計 " + realToken.ToString("N0") + " 點。");
                }
            }
            else
            {
                List<string> rpn = new List<string>();
                if (realReceipt >= 0)
                {
                    if (toSubjectGuid == "LIABSUB-252")
                        rpn.Add("共計 " + realReceipt.ToString("N0") + " 元支票一張");
                    else
                        rpn.Add("共計 " + realReceipt.ToString("N0") + " 元");
                }
                else
                {
                    rpn.Add("共退還 " + realReceipt.ToString("N0") + " 元");
                }

                if (realToken != 0)
                    rpn.Add(realToken.ToString("N0") + " 點");

                msgs.Add(string.Join("、", rpn) + "。");
            }

            // Comments are joined with the "{N}" marker; an empty string keeps the parameter count
            // fixed at six.
            if (comments.Count > 0)
            {
                msgs.Add("{N}" + string.Join("{N}", comments));
            }
            else
            {
                msgs.Add("");
            }

            msgs.Add(receiptNumber);
            return msgs.ToArray();
        }

        /// <summary>
        /// Builds a merge-to-next-month notice. Each dictionary value must be "unit;total", split
        /// on ';'; a value without ';' throws IndexOutOfRangeException. The time line uses the
        /// local clock and the lines end with the total and the sequence number.
        /// </summary>
        public static string[] buildMergeToNextMonthMessageParams(string head,
            Dictionary<string, string> liabilityCash, Dictionary<string, string> liabilityToken,
            string totalReceipt, string sequenceNumber)
        {
            List<string> msgs = new List<string>();
            msgs.Add(head);
            msgs.Add(DateTime.Now.ToString("yyyy年 MM月 dd日 HH時 mm分"));

            List<string> items = new List<string>();
            foreach (string c in liabilityCash.Keys)
            {
                string[] item = liabilityCash[c].Split(new char[]{ ';' });
                items.Add("{I}" + c + " " + item[0] + "/份，" + item[1] + " 元{/I}");
            }
            foreach (string c in liabilityToken.Keys)
            {
                string[] item = liabilityToken[c].Split(new char[] { ';' });
                items.Add("{I}" + c + " " + item[0] + "/份，" + item[1] + " 點{/I}");
            }

            msgs.Add(string.Join("", items));

            msgs.Add("計 " + totalReceipt);
            msgs.Add("訂單編號 " + sequenceNumber);
            return msgs.ToArray();
        }

        /// <summary>
        /// Creates and inserts an overcharge liability outside any write-off, using the same steps
        /// as ReceiptBill's overpayment branch but with no AssetFlow and no transaction of its own.
        /// The returned object still reports IsPreview as true.
        /// </summary>
        public static IncomeLiability MakeOverchargeLiability(DbSession dbSession, string creatorGuid, int charge, DateTime time, string apartmentGuid, string ownerGuid, string receiptNumber)
        {
            IncomeLiability order = new IncomeLiability(dbSession, creatorGuid,
                                    new OverCharge(-charge), OverCharge.OVERCHARGE_CONFIG, time,
                                    DbDateTime.INFINITE_TIME);

            order.ApartmentGUID = apartmentGuid;
            order.OwnerGUID = ownerGuid;
            order.CreateTime = time;
            order.Item.Guid = receiptNumber;
            dbSession.Insert(Liability.TABLE_NAME, order.columnNames, order.values);
            return order;
        }

        /// <summary>
        /// Sums Charge over the list; a null list gives 0.
        /// </summary>
        public static int ComputeTotalCharge(List<IncomeLiability> liabilities)
        {
            int t = 0;

            if (liabilities != null)
            {
                foreach (IncomeLiability r in liabilities)
                {
                    t += r.Charge;
                }
            }

            return t;
        }

        /// <summary>
        /// Splits a liability into a paid part and a shortfall. A new row copies its data with
        /// realReceipt as the charge, an empty discount allowance and no tokens. The original keeps
        /// the rest, with " 短收" added to its item title. For example, Charge 1000 and realReceipt
        /// 600 give a new row of 600 titled "… 應繳1000", and the original becomes 400.
        /// </summary>
        public static IncomeLiability ShortageLiability(DbSession dbSession, IncomeLiability liability, int realReceipt)
        {
            string newGuid = GuidString.New();

            IncomeLiabilityItem item = new IncomeLiabilityItem();
            item.Guid = liability.Item.Guid;
            item.Title = liability.Item.Title + " 應繳" + liability.Charge.ToString();
            item.Spec = liability.Item.Spec;
            item.ChargeMethod = liability.Item.ChargeMethod;
            item.TokenMethod = "";
            item.TokenDeadline = "";

            // Inserted by its own column list rather than columnNames/values; the order must still
            // match column for column.
            dbSession.Insert(Liability.TABLE_NAME,
                new string[] {
                        Liability.COL_0_GUID,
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
                        Liability.COL_E_ISLIVE
                },
                new object[] {
                        newGuid,
                        liability.Category,
                        liability.Title,
                        liability.DateBegin,
                        liability.DateEnd,
                        liability.CreatorGuid,
                        liability.ApartmentGUID,
                        liability.OwnerGUID,
                        liability.ReceiptGUID,
                        EncodeLiabilityItemArg(item),
                        realReceipt,
                        0,
                        "",
                        liability.CreateTime,
                        true
                    });

            // The original's item title, amount and in-memory state are changed only after the new
            // row is inserted.
            liability.Item.Title = liability.Item.Title + " 短收";
            liability.Charge = liability.Charge - realReceipt;
            dbSession.Update(Liability.TABLE_NAME,
                new string[] { Liability.COL_9_ITEMS, Liability.COL_A_CHARGE },
                new object[] { EncodeLiabilityItemArg(liability.Item), liability.Charge },
                new string[] { Liability.COL_0_GUID },
                new object[] { liability.LiabilityGUID });

            // Returns the new row read back from the table, so its IsPreview is false.
            return new IncomeLiability(dbSession, newGuid);
        }

        /// <summary>
        /// Generates every liability for a chargeable at begin: one per config whose cycle matches
        /// begin, found or created by MakeIncomeLiability, then the repeat liabilities. Null
        /// results and zero charges from the configs are dropped; repeat liabilities are added
        /// unfiltered.
        /// </summary>
        public static IncomeLiability[] CreateChargeableLiability(DbSession dbSession, string creatorGuid, IChargeable chargeable, DateTime begin, DateTime deadline, bool autoReshow)
        {
            List<IncomeLiability> rls = new List<IncomeLiability>();

            ChargeConfig[] cfs = chargeable.GetChargeConfig(dbSession, begin);

            foreach (ChargeConfig cf in cfs)
            {
                // Configs whose cycle does not include begin produce nothing for this date.
                if (ChargeConfig.CheckConfigCycle(cf, begin))
                {
                    IncomeLiability lia = IncomeLiability.MakeIncomeLiability(dbSession, creatorGuid,
                        chargeable, cf, begin, deadline, autoReshow);

                    if (lia != null)
                    {
                        if (lia.Charge != 0)
                            rls.Add(lia);
                    }
                }
            }

            rls.AddRange(RepeatLiabilities(dbSession, chargeable, begin, deadline, autoReshow));

            return rls.ToArray();
        }

        /// <summary>
        /// Sort order: begin date ascending, then category, then ShowTitle by culture-aware
        /// string.Compare. When all of these tie, the newer creation time comes first.
        /// </summary>
        public static int CompareByDate(IncomeLiability x, IncomeLiability y)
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
                    if (!x.ShowTitle.Equals(y.ShowTitle))
                        return string.Compare(x.ShowTitle, y.ShowTitle);
                    else
                    {
                        return DateTime.Compare(y.CreateTime, x.CreateTime);
                    }
                }
            }
        }

        /// <summary>
        /// Same tie-breakers as CompareByDate, but category is compared before begin date.
        /// </summary>
        public static int CompareByCategory(IncomeLiability x, IncomeLiability y)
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
                    if (!x.ShowTitle.Equals(y.ShowTitle))
                        return string.Compare(x.ShowTitle, y.ShowTitle);
                    else
                    {
                        return DateTime.Compare(y.CreateTime, x.CreateTime);
                    }
                }
            }
        }

        #region private class

        /// <summary>
        /// Holds what TokenFlow.ChargeToken needs for a liability paid with points: the token type,
        /// the method text, the display title and the positive point count.
        /// </summary>
        private class ChargeTokenArgs
        {
            public string method;
            public TokenFlow.TokenType type;
            public int cashToken;
            public string title;

            public ChargeTokenArgs(IncomeLiability liability)
            {
                // The type is chosen by the first match in this order: charge method containing
                // "回饋", then "加購", then the same two on the token method. With no match it stays
                // TOKEN_TYPE_BOTH.
                type = TokenFlow.TokenType.TOKEN_TYPE_BOTH;
                if(liability.Item.ChargeMethod.Contains("回饋"))
                {
                    type = TokenFlow.TokenType.TOKEN_TYPE_FREE;
                }else if(liability.Item.ChargeMethod.Contains("加購"))
                {
                    type = TokenFlow.TokenType.TOKEN_TYPE_PAID;
                }else if(liability.Item.TokenMethod.Contains("回饋"))
                {
                    type = TokenFlow.TokenType.TOKEN_TYPE_FREE;
                }else if(liability.Item.TokenMethod.Contains("加購"))
                {
                    type = TokenFlow.TokenType.TOKEN_TYPE_PAID;
                }

                method = liability.Item.TokenMethod;
                title = liability.ShowTitleWithNote;

                // Negated because only liabilities with negative CashToken are passed in, so
                // cashToken is the positive number of points owed.
                cashToken = -liability.CashToken;
            }
        }

        /// <summary>
        /// Collects one carry-forward group: the summed amount and the distinct non-empty item
        /// titles in first-seen order.
        /// </summary>
        private class DelayItem
        {
            public int amount = 0;
            public List<string> notes = new List<string>();

            /// <summary>
            /// Adds the charge even when the note is empty or already listed, so the amount covers
            /// every member of the group.
            /// </summary>
            public void Append(string note, int charge)
            {
                if (!string.IsNullOrEmpty(note))
                {
                    if (!notes.Contains(note))
                    {
                        notes.Add(note);
                    }
                }
                amount += charge;
            }
        }
        #endregion
    }
}
