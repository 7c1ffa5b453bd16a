/*
 * Loads and saves time-deposit accounts and tax rules through DbSession, and turns a set of income
 * liabilities into tax charges. TimeDepositAccount reads its row by account guid and writes it
 * back as an update or an insert, adding begin and end times and an annual rate to the base
 * account columns. Tax rules are ChargeConfig rows of category OTHER_TAX with a start and end
 * time; SetTax closes the current rule of a name and inserts a new one, and the GetTax and GetAll
 * lookups only return rows whose window covers the query time. To tax liabilities,
 * ComputeAvailableTaxs buckets them by tax and item, ComputeTaxResults prices each bucket, and
 * TaxResult.ComputeTotalCharge sums the results.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// 定期存款
    /// </summary>
    public class TimeDepositAccount : BankAccount
    {
        /// <summary>
        /// 定期存款
        /// </summary>
        /// <param name="dbSession"></param>
        public TimeDepositAccount(DbSession dbSession) : base(dbSession) { }

        /// <summary>
        /// 定期存款
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="accountGuid"></param>
        public TimeDepositAccount(DbSession dbSession, string accountGuid) : base(dbSession, accountGuid) { }

        /// <summary>
        /// 表格名稱
        /// </summary>
        public readonly static string TABLE_NAME_S = "AccountTimeDeposit";
        /// <summary>
        /// 表格名稱
        /// </summary>
        public override string TABLE_NAME { get { return TABLE_NAME_S; } }
        /// <summary>
        /// 開始時間
        /// </summary>
        public readonly static string COL_7_TIME_BEGIN = "TimeBegin";
        /// <summary>
        /// 結束時間
        /// </summary>
        public readonly static string COL_8_TIME_END = "TimeEnd";
        /// <summary>
        /// 年息
        /// </summary>
        public readonly static string COL_9_BANK_INTEREST_RATE = "InterestRate";

        /// <summary>
        /// 開始時間
        /// </summary>
        public DateTime TimeBegin { get; set; }
        /// <summary>
        /// 結束時間
        /// </summary>
        public DateTime TimeEnd { get; set; }
        /// <summary>
        /// 年息
        /// </summary>
        public double InterestRate { get; set; }

        /// <summary>
        /// 讀出銀行帳戶
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="accountGuid"></param>
        protected override void initialAccount(DbSession dbSession, string accountGuid) {
            // Defaults are set first, so an account with an empty guid, or one whose row is not
            // found, still has both times set to the current moment and a rate of zero.
            TimeBegin = DateTime.Now;
            TimeEnd = DateTime.Now;
            InterestRate = 0;
            if (!string.IsNullOrEmpty(accountGuid)) {
                // The row is matched on the account guid column alone; when no row comes back,
                // AccountGuid and the other base fields are left as they were.
                DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_ACCOUNT_GUID }, new object[] { accountGuid });
                if (row != null) {
                    AccountGuid = accountGuid;
                    AccountComment = row[COL_1_ACCOUNT_COMMENT].ToString();
                    BankCode = row[COL_2_BANK_CODE].ToString();
                    BankAccountCode = row[COL_3_BANK_ACCOUNT_CODE].ToString();
                    CreateTime = Convert.ToDateTime(row[COL_4_CREATE_TIME]);
                    // Column names come from the base class constants, so this table must carry
                    // the same first seven columns as the base account table plus the three
                    // time-deposit columns.
                    IsLive = Convert.ToBoolean(row[COL_6_IS_LIVE]);
                    TimeBegin = Convert.ToDateTime(row[COL_7_TIME_BEGIN]);
                    TimeEnd = Convert.ToDateTime(row[COL_8_TIME_END]);
                    InterestRate = Convert.ToDouble(row[COL_9_BANK_INTEREST_RATE]);
                    // Purpose is stored as the integer value of the enum written as text by
                    // saveAccount; an empty column leaves it at AccountPurpose.None.
                    Purpose = AccountPurpose.None;
                    string purpose = row[COL_5_ACCOUNTPURPOSE].ToString();
                    if (!string.IsNullOrEmpty(purpose)) {
                        Purpose = (AccountPurpose)Convert.ToInt32(purpose);
                    }
                }
            }
        }

        /// <summary>
        /// 儲存銀行帳戶
        /// </summary>
        /// <param name="dbSession"></param>
        protected override void saveAccount(DbSession dbSession) {
            if (string.IsNullOrEmpty(AccountGuid)) {
            } else {
                // The row count for this guid decides between update and insert, making the save
                // an upsert keyed on AccountGuid.
                int count = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_0_ACCOUNT_GUID }, new object[] { AccountGuid });
                if (count > 0) {
                    // The guid column is only used in the where clause here, so an existing row
                    // keeps its guid and only the nine data columns are rewritten.
                    dbSession.Update(TABLE_NAME,
                        new string[] { COL_1_ACCOUNT_COMMENT, COL_2_BANK_CODE, COL_3_BANK_ACCOUNT_CODE, COL_4_CREATE_TIME, COL_5_ACCOUNTPURPOSE, COL_6_IS_LIVE, COL_7_TIME_BEGIN, COL_8_TIME_END, COL_9_BANK_INTEREST_RATE },
                        new object[] { AccountComment, BankCode, BankAccountCode, CreateTime, ((int)Purpose).ToString(), IsLive, TimeBegin, TimeEnd, InterestRate },
                        new string[] { COL_0_ACCOUNT_GUID }, new object[] { AccountGuid });
                } else {
                    // On first insert CreateTime and IsLive are overwritten with the current time
                    // and true, whatever the caller had set on the object.
                    CreateTime = DateTime.Now;
                    IsLive = true;
                    dbSession.Insert(TABLE_NAME,
                        new string[] { COL_0_ACCOUNT_GUID, COL_1_ACCOUNT_COMMENT, COL_2_BANK_CODE, COL_3_BANK_ACCOUNT_CODE, COL_4_CREATE_TIME, COL_5_ACCOUNTPURPOSE, COL_6_IS_LIVE, COL_7_TIME_BEGIN, COL_8_TIME_END, COL_9_BANK_INTEREST_RATE },
                        new object[] { AccountGuid, AccountComment, BankCode, BankAccountCode, CreateTime, ((int)Purpose).ToString(), IsLive, TimeBegin, TimeEnd, InterestRate });
                }
            }
        }
    }

    /// <summary>
    /// 稅
    /// </summary>
    public class Tax
    {
        /// <summary>
        /// 稅
        /// </summary>
        /// <param name="name"></param>
        /// <param name="priceType"></param>
        /// <param name="price"></param>
        /// <param name="userLimit"></param>
        /// <param name="countLimit"></param>
        /// <param name="groupName"></param>
        /// <param name="autoWorkingAccept"></param>
        /// <param name="autoManualAccept"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public Tax(string name, PriceType priceType, double price , int userLimit, int countLimit, string groupName, bool autoWorkingAccept, bool autoManualAccept, DateTime startTime, DateTime endTime) {
            // A fresh guid is created, so a Tax built with this constructor always inserts a new
            // row when UpdateToDB runs, since no row has that guid yet.
            TaxGuid = Sytetro.GuidUtility.GuidString.New();
            Name = name;
            PriceType = priceType;
            Price = price;
            UserLimit = userLimit;
            CountLimit = countLimit;
            GroupName = groupName;
            AutoWorkingAccept = autoWorkingAccept;
            AutoManualAccept = autoManualAccept;
            StartTime = startTime;
            EndTime = endTime;
        }

        /// <summary>
        /// 稅
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="configGuid"></param>
        public Tax(DbSession dbSession, string configGuid) {
            // Loads one ChargeConfig row by guid and throws if it is missing or is not of category
            // OTHER_TAX, so callers get either a tax rule or an exception, never null.
            DataRow drow = dbSession.QuerySingleDataRow(ChargeConfig.TABLE_NAME, new string[] { ChargeConfig.COL_0_CONFIGGUID }, new object[] { configGuid });
            if (drow == null) {
                throw new Exception("ChargeConfig not found.");
            }
            if (Convert.ToInt32(drow[ChargeConfig.COL_1_CATEGORY]) != (int)LiabilityCategory.OTHER_TAX) {
                throw new Exception("Tax not found.");
            }
            TaxGuid = drow[ChargeConfig.COL_0_CONFIGGUID].ToString();
            Name = drow[ChargeConfig.COL_2_NAME].ToString();
            PriceType = (PriceType)Convert.ToInt32(drow[ChargeConfig.COL_3_PRICETYPE]);
            Price = Convert.ToDouble(drow[ChargeConfig.COL_4_PRICE]);
            int cycle = 1;
            // If the cycle text does not parse, TryParse sets cycle to 0, so the starting value of
            // 1 only survives a successful parse of "1"; CountLimit is then 0 and no bucket is
            // skipped for being too small.
            int.TryParse(drow[ChargeConfig.COL_A_CYCLE].ToString(), out cycle);
            CountLimit = cycle;
            int userLimit = 0;
            bool autoWorkingAccept = true;
            bool autoManualAccept = true;
            string group = "";
            // The discounts column holds either one field, the user limit, or four fields joined
            // by ';': group name, working flag, manual flag, user limit. For example "A;1;0;2"
            // gives group A, AutoWorkingAccept true, AutoManualAccept false and UserLimit 2.
            string[] cols = drow[ChargeConfig.COL_B_DISCOUNTS].ToString().Split(';');
            // A single field sets only the user limit; the group stays empty and both accept flags
            // stay true. Any count of fields other than one or four leaves all four at these
            // defaults.
            if (cols.Length == 1) {
                int.TryParse(cols[0], out userLimit);
            } else if (cols.Length == 4) {
                group = cols[0];
                autoWorkingAccept = cols[1] == "1";
                autoManualAccept = cols[2] == "1";
                int.TryParse(cols[3], out userLimit);
            }
            UserLimit = userLimit;
            GroupName = group;
            AutoWorkingAccept = autoWorkingAccept;
            AutoManualAccept = autoManualAccept;
            StartTime = Convert.ToDateTime(drow[ChargeConfig.COL_C_STARTTIME]);
            EndTime = Convert.ToDateTime(drow[ChargeConfig.COL_D_ENDTIME]);
        }

        /// <summary>
        /// 稅
        /// </summary>
        /// <param name="row"></param>
        public Tax(DataRow row) {
            // Same parsing as the guid constructor, but for a row already fetched; it does not
            // check the category, so callers must pass only OTHER_TAX rows.
            TaxGuid = row[ChargeConfig.COL_0_CONFIGGUID].ToString();
            Name = row[ChargeConfig.COL_2_NAME].ToString();
            PriceType = (PriceType)Convert.ToInt32(row[ChargeConfig.COL_3_PRICETYPE]);
            Price = Convert.ToDouble(row[ChargeConfig.COL_4_PRICE]);
            int cycle = 1;
            int.TryParse(row[ChargeConfig.COL_A_CYCLE].ToString(), out cycle);
            CountLimit = cycle;
            int userLimit = 0;
            bool autoWorkingAccept = true;
            bool autoManualAccept = true;
            string group = "";
            string[] cols = row[ChargeConfig.COL_B_DISCOUNTS].ToString().Split(';');
            if (cols.Length == 1) {
                int.TryParse(cols[0], out userLimit);
            } else if (cols.Length == 4) {
                group = cols[0];
                autoWorkingAccept = cols[1] == "1";
                autoManualAccept = cols[2] == "1";
                int.TryParse(cols[3], out userLimit);
            }
            UserLimit = userLimit;
            GroupName = group;
            AutoWorkingAccept = autoWorkingAccept;
            AutoManualAccept = autoManualAccept;
            StartTime = Convert.ToDateTime(row[ChargeConfig.COL_C_STARTTIME]);
            EndTime = Convert.ToDateTime(row[ChargeConfig.COL_D_ENDTIME]);
        }

        /// <summary>
        /// 儲存目前的稅設定
        /// </summary>
        /// <param name="dbSession"></param>
        public void UpdateToDB(DbSession dbSession) {
            // Upsert by TaxGuid: an existing row is updated in place and a missing one is
            // inserted.
            int count = dbSession.QueryScaleData(ChargeConfig.TABLE_NAME, new string[] { ChargeConfig.COL_0_CONFIGGUID }, new object[] { TaxGuid });
            if (count > 0) {
                // The category column is only written on insert, so an update never changes a
                // row's category; the price count and token columns are written as the fixed
                // values 1, NOTSET, 0, 1 and 0.
                dbSession.Update(ChargeConfig.TABLE_NAME,
                    new string[] { ChargeConfig.COL_2_NAME, ChargeConfig.COL_3_PRICETYPE, ChargeConfig.COL_4_PRICE, ChargeConfig.COL_5_PRICECOUNT, ChargeConfig.COL_6_TOKENTYPE, ChargeConfig.COL_7_TOKEN, ChargeConfig.COL_8_TOKENCOUNT, ChargeConfig.COL_9_TOKENLIFE, ChargeConfig.COL_A_CYCLE, ChargeConfig.COL_B_DISCOUNTS, ChargeConfig.COL_C_STARTTIME, ChargeConfig.COL_D_ENDTIME },
                    new object[] { Name, PriceType, Price, 1, PriceType.NOTSET, 0, 1, 0, CountLimit.ToString(), (GroupName + ';' + (AutoWorkingAccept ? '1' : '0') + ';' + (AutoManualAccept ? '1' : '0') + ';' + UserLimit.ToString()), StartTime, EndTime },
                    new string[] { ChargeConfig.COL_0_CONFIGGUID }, new object[] { TaxGuid });
            } else {
                dbSession.Insert(ChargeConfig.TABLE_NAME,
                    new string[] { ChargeConfig.COL_0_CONFIGGUID, ChargeConfig.COL_1_CATEGORY, ChargeConfig.COL_2_NAME, ChargeConfig.COL_3_PRICETYPE, ChargeConfig.COL_4_PRICE, ChargeConfig.COL_5_PRICECOUNT, ChargeConfig.COL_6_TOKENTYPE, ChargeConfig.COL_7_TOKEN, ChargeConfig.COL_8_TOKENCOUNT, ChargeConfig.COL_9_TOKENLIFE, ChargeConfig.COL_A_CYCLE, ChargeConfig.COL_B_DISCOUNTS, ChargeConfig.COL_C_STARTTIME, ChargeConfig.COL_D_ENDTIME },
                    new object[] { TaxGuid, LiabilityCategory.OTHER_TAX, Name, PriceType, Price, 1, PriceType.NOTSET, 0, 1, 0, CountLimit.ToString(), (GroupName + ';' + (AutoWorkingAccept ? '1' : '0') + ';' + (AutoManualAccept ? '1' : '0') + ';' + UserLimit.ToString()), StartTime, EndTime });
            }
        }

        /// <summary>
        /// 作廢
        /// </summary>
        /// <param name="dbSession"></param>
        public void DisposeToDB(DbSession dbSession) {
            // Setting the end one second in the past makes the row fail the EndTime >= now test
            // used by GetAll and GetTax, so the rule stops being current without deleting its row.
            EndTime = DateTime.Now.AddSeconds(-1);
            dbSession.Update(ChargeConfig.TABLE_NAME, new string[] { ChargeConfig.COL_D_ENDTIME }, new object[] { EndTime }, new string[] { ChargeConfig.COL_0_CONFIGGUID }, new object[] { TaxGuid });
        }

        /// <summary>
        /// Guid
        /// </summary>
        public string TaxGuid { get; private set; }

        /// <summary>
        /// 名稱
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 計價單位
        /// </summary>
        public PriceType PriceType { get; private set; }

        /// <summary>
        /// 費用
        /// </summary>
        public double Price { get; private set; }

        /// <summary>
        /// 起始日期
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// 終止日期
        /// </summary>
        public DateTime EndTime { get; private set; }

        /// <summary>
        /// 戶數限制
        /// </summary>
        public int UserLimit { get; private set; }

        /// <summary>
        /// 最低收費筆數，低於此數不課稅
        /// </summary>
        public int CountLimit { get; private set; }

        /// <summary>
        /// 群組
        /// </summary>
        public string GroupName { get; private set; }

        /// <summary>
        /// 工作會議自動收費
        /// </summary>
        public bool AutoWorkingAccept { get; private set; }

        /// <summary>
        /// 管理會議是否自動選取
        /// </summary>
        public bool AutoManualAccept { get; private set; }

        /// <summary>
        /// 稅金計算方式 課抵 x 元 / 課抵 x %
        /// </summary>
        public string TaxMethod {
            get {
                // SET shows a fixed amount in 元; the three per-count types show Price as a
                // percentage; any other type shows "--".
                switch (PriceType) {
                    case PriceType.SET: return string.Format("課抵 {0} 元", Price);
                    case PriceType.PERCOUNT_AC: return string.Format("課抵 {0} %", Price);
                    case PriceType.PERCOUNT:
                    case PriceType.PERCOUNT_DEC: return string.Format("課抵 {0} %", Price);
                }
                return "--";
            }
        }

        /// <summary>
        /// 計算稅金
        /// </summary>
        /// <param name="totalCharge"></param>
        /// <returns></returns>
        public int TaxCharge(int totalCharge) {
            // Price is a percentage for the per-count types and a flat amount for SET. With Price
            // 5 and totalCharge 1230 the raw value is 61.5: PERCOUNT rounds half away from zero to
            // 62, PERCOUNT_AC rounds up to 62, PERCOUNT_DEC rounds down to 61.
            switch(PriceType) {
                case PriceType.PERCOUNT: return Convert.ToInt32(Math.Round(Price * totalCharge/100 , 0, MidpointRounding.AwayFromZero));
                case PriceType.PERCOUNT_AC: {
                    // Round-up logic: the floor is kept when the raw value is already whole,
                    // otherwise one is added. With Price 5 and total 1200 the value is exactly 60
                    // and stays 60; with 1230 it is 61.5, the floor 61 differs, so 62 is returned.
                    decimal amount = (decimal)Math.Floor(Price * totalCharge/100);
                    if (((decimal)(Price * totalCharge / 100)).Equals(amount)) {
                        return Convert.ToInt32(amount);
                    } else {
                        return Convert.ToInt32(amount + 1);
                    }
                }
                case PriceType.PERCOUNT_DEC: return Convert.ToInt32(Math.Floor(Price * totalCharge / 100));
                // totalCharge is ignored for SET; Math.Round without a mode rounds halves to even,
                // so 100.5 gives 100; any other price type returns 0.
                case PriceType.SET: return (int)Math.Round(Price);
            }
            return 0;
        }

        /// <summary>
        /// 取得目前所有稅
        /// </summary>
        /// <param name="dbSession"></param>
        /// <returns></returns>
        public static List<Tax> GetAll(DbSession dbSession) {
            List<Tax> result = new List<Tax>();
            DateTime now = DateTime.Now;
            // Filters to OTHER_TAX rows whose StartTime <= now and EndTime >= now, so rules closed
            // by DisposeToDB or RemoveTax, and rules not yet started, are excluded.
            DataTable dtable = dbSession.QueryDataTable(ChargeConfig.TABLE_NAME, null,
                new string[] { ChargeConfig.COL_1_CATEGORY, ChargeConfig.COL_C_STARTTIME, ChargeConfig.COL_D_ENDTIME }, 
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GE },
                new object[] { (int)LiabilityCategory.OTHER_TAX, now, now }, new string[] { ChargeConfig.COL_2_NAME });
            foreach(DataRow row in dtable.Rows) {
                var tax = new Tax(row);
                result.Add(tax);
            }
            return result;
        }

        /// <summary>
        /// 設定稅，若type=PriceType.NOTSET則取消該項目
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public static Tax SetTax(DbSession dbSession, string name, PriceType type, double price, int userLimit, int countLimit, string groupName, bool autoWorkingAccept, bool autoManualAccept) {
            // The currently valid rule of this name is closed first, so after the call at most the
            // new rule is current for the name, unless other rows of the same name were also
            // valid.
            Tax oldConfig = GetTax(dbSession, name);
            if (oldConfig != null) {
                oldConfig.DisposeToDB(dbSession);
            }
            // NOTSET means cancel: the old rule is already closed and nothing new is written.
            if (type == PriceType.NOTSET) {
                return null;
            }
            // The new rule is valid from now with no end, using DateTime.MaxValue as its end time.
            Tax config = new Tax(name, type, price, userLimit, countLimit, groupName, autoWorkingAccept, autoManualAccept,DateTime.Now, DateTime.MaxValue);
            config.UpdateToDB(dbSession);
            return config;
        }

        /// <summary>
        /// 作廢指定的稅
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="guid"></param>
        public static void RemoveTax(DbSession dbSession, string guid) {
            // Same closing step as DisposeToDB, but by guid alone and without loading the rule; an
            // unknown guid updates no row.
            DateTime endTime = DateTime.Now.AddSeconds(-1);
            dbSession.Update(ChargeConfig.TABLE_NAME, new string[] { ChargeConfig.COL_D_ENDTIME }, new object[] { endTime }, new string[] { ChargeConfig.COL_0_CONFIGGUID }, new object[] { guid });
        }

        /// <summary>
        /// 取得指定時間有效的稅
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="name"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public static Tax GetTax(DbSession dbSession, string name, DateTime time) {
            // Matches category OTHER_TAX, the exact name, and a window with StartTime <= time <=
            // EndTime; returns null when no row matches.
            DataRow row = dbSession.QuerySingleDataRow(ChargeConfig.TABLE_NAME, null,
                new string[] { ChargeConfig.COL_1_CATEGORY, ChargeConfig.COL_2_NAME, ChargeConfig.COL_C_STARTTIME, ChargeConfig.COL_D_ENDTIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GE },
                new object[] { (int)LiabilityCategory.OTHER_TAX, name, time, time }, null);
            if (row != null) {
                return new Tax(row);
            }
            return null;
        }

        /// <summary>
        /// 取得目前有效的稅
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Tax GetTax(DbSession dbSession, string name) {
            return GetTax(dbSession, name, DateTime.Now);
        }

        /// <summary>
        /// 計算可用的稅清單
        /// </summary>
        /// <param name="liabilities"></param>
        /// <returns>稅Guid + 項目 | 稅Guid + 項目 , List&lt;IncomeLiability&gt;</returns>
        public static Dictionary<string, List<IncomeLiability>> ComputeAvailableTaxs(List<IncomeLiability> liabilities) {
            // Builds buckets keyed "taxGuid:itemKey"; a liability with several available tax guids
            // is added to one bucket per guid.
            var map = new Dictionary<string, List<IncomeLiability>>();
            foreach(var liability in liabilities) {
                var taxs = liability.AvailableTaxGuids;
                foreach(var tax in taxs) {
                    string skey;
                    // Items whose Spec starts with '#' get the spec appended in parentheses, so
                    // they form buckets separate from other items with the same title and
                    // category.
                    if (liability.Item.Spec.StartsWith("#")) {
                        // For example tax guid g1, title 管理費 and Spec "#2" give the key "g1:管理費" +
                        // category string + "(#2)".
                        skey = tax + ":" + liability.Item.Title + Liability.CategoryString(liability.Category) + "(" + liability.Item.Spec + ")";
                    } else {
                        skey = tax + ":" + liability.Item.Title + Liability.CategoryString(liability.Category);
                    }
                    List<IncomeLiability> ils;
                    if (map.ContainsKey(skey)) {
                        ils = map[skey];
                    } else {
                        ils = new List<IncomeLiability>();
                        map.Add(skey, ils);
                    }
                    ils.Add(liability);
                }
            }
            return map;
        }

        /// <summary>
        ///  算出稅的結果
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="map"></param>
        /// <returns></returns>
        public static List<TaxResult> ComputeTaxResults(DbSession dbSession, string apartmentGuid, Dictionary<string, List<IncomeLiability>> map, bool manual) {
            // Computes every bucket in the map by passing all of its keys as the selection to the
            // overload below.
            List<string> taxArgs = new List<string>();
            foreach (string skey in map.Keys) {
                taxArgs.Add(skey);
            }
            return ComputeTaxResults(dbSession, apartmentGuid, map, manual, taxArgs);
        }

        /// <summary>
        ///  算出稅的結果
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="map"></param>
        /// <param name="taxArgs">要計算的稅</param>
        /// <returns></returns>
        public static List<TaxResult> ComputeTaxResults(DbSession dbSession, string apartmentGuid, Dictionary<string, List<IncomeLiability>> map, bool manual, List<string> taxArgs) {
            var result = new List<TaxResult>();
            // An empty selection returns an empty list before any database read.
            if (taxArgs.Count == 0) {
                return result;
            }
            foreach (string skey in map.Keys) {
                if (!taxArgs.Contains(skey)) { //指定計算的稅
                    continue;
                }
                // The part before the first ':' is the tax guid; taxKey is the text up to the next
                // ':', which is the item part built by ComputeAvailableTaxs.
                string[] sp = skey.Split(':');
                string taxGuid = sp[0];
                string taxKey = sp[1];
                // One database read per selected bucket; it throws if the guid no longer names an
                // OTHER_TAX row, which aborts the whole computation.
                Tax tax = new Tax(dbSession, taxGuid);

                //是否依管理會議 工作會議作決定
                if (!manual) {
                    // When not manual, only taxes flagged AutoWorkingAccept are computed; in
                    // manual mode every selected tax is computed.
                    if (!tax.AutoWorkingAccept)
                        continue;
                }
                var ils = map[skey];
                // countCharge starts as the number of liabilities in the bucket; the CountLimit
                // test uses this full count, before the adjustment below.
                int countCharge = map[skey].Count;
                if(countCharge < tax.CountLimit ) { //低於設定的收費筆數則不需課稅
                    continue;
                }

                //計算委員戶數
                if(tax.UserLimit == 2) {
                    foreach(var il in map[skey]) {
                        if(!ChargeRelation2.IsApartmentInCommissar(dbSession, apartmentGuid, il.DateBegin)){
                            countCharge -= 1;
                        }
                    }
                    if(countCharge == 0) { //若皆非委員戶則略過稅金計算
                        continue;
                    }
                }

                //計算總收費額
                int totalCharge = 0;
                // The total sums every liability in the bucket, including any subtracted from
                // countCharge above; only the SET branch uses the reduced count.
                foreach (var il in map[skey]) {
                    totalCharge += il.Charge;
                }
                //要課稅的 TaxGuid + Key
                TaxResult tr = new TaxResult();
                // The group is scoped to the item key, so two taxes on the same item with the same
                // GroupName compete, while the same GroupName on different items does not.
                if (!string.IsNullOrEmpty(tax.GroupName)) {
                    tr.Group = taxKey + ":" + tax.GroupName;
                } else {
                    tr.Group = "";
                }
                tr.AutoCheck = tax.AutoManualAccept;
                tr.Key = skey;
                // The display title drops everything up to and including the first '月', so "3月管理費"
                // becomes "管理費"; a title without '月' is kept whole.
                string strTitle = ils[0].Title;
                int monthPos = strTitle.IndexOf('月');
                if (monthPos >= 0) {
                    strTitle = strTitle.Substring(monthPos + 1);
                }
                switch(tax.PriceType) {
                    case PriceType.PERCOUNT:
                    case PriceType.PERCOUNT_AC:
                    case PriceType.PERCOUNT_DEC:
                        // For Price 5 on a total of 1230 the name ends with " 1,230 元課抵 5 %" and
                        // the charge is computed from the total by TaxCharge.
                        tr.Name = strTitle + tax.Name + "：" + taxKey + string.Format(" {0:N0} 元", totalCharge) + tax.TaxMethod;
                        tr.Charge = tax.TaxCharge(totalCharge);
                        break;
                    case PriceType.SET:
                        tr.Name = strTitle + tax.Name + "：" + taxKey + tax.TaxMethod + " x" + countCharge.ToString() + "期" ;
                        // A SET tax is charged per counted period: Price 100 with countCharge 3
                        // gives 300. Any other price type leaves Name null and Charge 0, and the
                        // result is still added below.
                        tr.Charge = tax.TaxCharge(0) * countCharge;
                        break;
                }
                //避免同 Group 中有兩個稅金可以選，固重選只取高的
                if (!string.IsNullOrEmpty(tr.Group)) {
                    TaxResult removeTax = null;
                    // Only the first earlier result in the same group is compared. If it charges
                    // more, the new result is dropped; on a higher or equal new charge the old one
                    // is removed and the new one appended, so a tie keeps the later bucket.
                    foreach (TaxResult reg in result) {
                        if (tr.Group == reg.Group) {
                            if (reg.Charge > tr.Charge) {
                                removeTax = tr;
                            } else {
                                removeTax = reg;
                            }
                            break;
                        }
                    }
                    if(removeTax != null) {
                        if (removeTax != tr) {
                            result.Remove(removeTax);
                            result.Add(tr);
                        } else {
                            //放棄因為已經存在比它更大的項目
                        }
                    } else {
                        result.Add(tr);
                    }
                } else {
                    result.Add(tr);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// 稅的結果
    /// </summary>
    public class TaxResult
    {
        /// <summary>
        /// 類型
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// 群組
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// 稅的名稱
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 稅金
        /// </summary>
        public int Charge { get; set; }

        /// <summary>
        /// 工作會議是否自動選取
        /// </summary>
        public bool AutoCheck { get; set; }

        /// <summary>
        /// 加總 Charge
        /// </summary>
        /// <param name="taxs"></param>
        /// <returns></returns>
        public static int ComputeTotalCharge(List<TaxResult> taxs) {
            // A null list gives 0, as does an empty one.
            int totalCharge = 0;
            if (taxs != null) {
                foreach(var tax in taxs) {
                    totalCharge += tax.Charge;
                }
            }
            return totalCharge;
        }
    }
}
