/*
 * Reads and writes charge configuration rows in one table, with one property per column. Rows are
 * versioned by time: a row is active while StartTime <= time < EndTime, and SetConfig retires the
 * matching active row by moving its EndTime to one second ago before it inserts a replacement that
 * starts now. Discount and tax ids share one column as two semicolon-joined lists separated by
 * '@'. The private text fields hold that stored form: the first constructor fills them from the
 * lists, the row constructors split them into lists, and UpdateToDB writes them back. Cycle
 * strings map months to the characters 1-9 and A-C, optionally followed by a comma and a signed
 * offset, which CheckConfigCycle, GetNextBegin and GetOffset read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Sytetro.Database;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore
{
    public partial class ChargeConfig
    {
        /// <summary>
        /// Column names used in every query below; TaxGuids has no column of its own and is stored
        /// inside the DiscountGuids column after an '@'.
        /// </summary>
        public static readonly string TABLE_NAME = "ChargeConfig";
        public static readonly string COL_0_CONFIGGUID = "ConfigGuid";
        public static readonly string COL_1_CATEGORY = "Category";
        public static readonly string COL_2_NAME = "Name";
        public static readonly string COL_3_PRICETYPE = "PriceType";
        public static readonly string COL_4_PRICE = "Price";
        public static readonly string COL_5_PRICECOUNT = "PriceCount";
        public static readonly string COL_6_TOKENTYPE = "TokenType";
        public static readonly string COL_7_TOKEN = "Token";
        public static readonly string COL_8_TOKENCOUNT = "TokenCount";
        public static readonly string COL_9_TOKENLIFE = "TokenLife";
        public static readonly string COL_A_CYCLE = "Cycle";
        public static readonly string COL_B_DISCOUNTS = "DiscountGuids";
        public static readonly string COL_C_STARTTIME = "StartTime";
        public static readonly string COL_D_ENDTIME = "EndTime";
        public static readonly string COL_E_METHOD = "Method";


        public string ConfigGuid { get; private set; }
        public LiabilityCategory Category { get; private set; }
        public string Name { get; private set; }
        public PriceType PriceType { get; private set; }
        public decimal Price { get; private set; }
        public int PriceCount { get; private set; }
        public PriceType TokenType { get; private set; }
        public decimal Token { get; private set; }
        public int TokenCount { get; private set; }
        public int TokenLife { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public string Cycle { get; private set; }
        public List<string> DiscountGuids { get; private set; }
        public List<string> TaxGuids { get; private set; }
        public string Method { get; private set; }

        /// <summary>
        /// Position i holds the cycle character for month i+1, so January is '1', October is 'A'
        /// and December is 'C'.
        /// </summary>
        private static readonly char[] CYCLE_INDEXS = new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C' };

        /// <summary>
        /// Builds a new, unsaved config with a fresh ConfigGuid; the double amounts become decimal,
        /// and a null id array gives an empty list rather than a null one.
        /// </summary>
        public ChargeConfig(LiabilityCategory category, string name, PriceType priceType, double price, int priceCount, PriceType tokenType, double token, int tokenCount, int tokenLife, string cycle, DateTime startTime, DateTime endTime,
            string[] discountGuids, string[] taxGuids, string method)
        {
            this.ConfigGuid = GuidString.New();
            this.Category = category;
            this.Name = name;
            this.PriceType = priceType;
            this.Price = Convert.ToDecimal(price);
            this.PriceCount = priceCount;
            this.TokenType = tokenType;
            this.Token = Convert.ToDecimal(token);
            this.TokenCount = tokenCount;
            this.TokenLife = tokenLife;
            this.Cycle = cycle;
            this.StartTime = startTime;
            this.EndTime = endTime;
            this.Method = method;
            this.DiscountGuids = new List<string>();
            if (discountGuids != null)
            {
                this.DiscountGuids.AddRange(discountGuids);
            }
            this.TaxGuids = new List<string>();
            if (taxGuids != null)
            {
                this.TaxGuids.AddRange(taxGuids);
            }
            // Produces the joined text that UpdateToDB writes; the row constructors fill the same
            // fields straight from the stored column instead.
            this.encodeOptionGuids();
        }

        /// <summary>
        /// Stored text forms of the two id lists, kept apart from the lists because UpdateToDB
        /// writes these strings, not the lists.
        /// </summary>
        private string _discountGuids = null;
        private string _taxGuids = null;

        /// <summary>
        /// Loads one row by ConfigGuid and throws MissingFieldException when no row matches; the
        /// column mapping is the same as in the DataRow constructor.
        /// </summary>
        public ChargeConfig(DbSession dbSession, string configGuid)
        {
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_CONFIGGUID }, new object[] { configGuid });
            if (row == null)
            {
                throw new System.MissingFieldException("ChargeConfig not found.");
            }
            this.ConfigGuid = row[COL_0_CONFIGGUID].ToString();
            this.Category = (LiabilityCategory)Convert.ToInt32(row[COL_1_CATEGORY]);
            this.Name = row[COL_2_NAME].ToString();
            this.PriceType = (PriceType)Convert.ToInt32(row[COL_3_PRICETYPE]);
            this.Price = Convert.ToDecimal(row[COL_4_PRICE]);
            this.PriceCount = Convert.ToInt32(row[COL_5_PRICECOUNT]);
            this.TokenType = (PriceType)Convert.ToInt32(row[COL_6_TOKENTYPE]);
            this.Token = Convert.ToDecimal(row[COL_7_TOKEN]);
            this.TokenCount = Convert.ToInt32(row[COL_8_TOKENCOUNT]);
            this.TokenLife = Convert.ToInt32(row[COL_9_TOKENLIFE]);
            this.Cycle = row[COL_A_CYCLE].ToString();
            Method = row[COL_E_METHOD].ToString();
            // "d1;d2@t1" splits into discount text "d1;d2" and tax text "t1"; text without '@' is
            // one piece, so all of it is discount ids and tax is empty, and text with two or more
            // '@' also lands in the else branch whole.
            var args = row[COL_B_DISCOUNTS].ToString().Split('@');
            if (args.Length == 2)
            {
                _discountGuids = args[0];
                _taxGuids = args[1];
            }
            else
            {
                _discountGuids = row[COL_B_DISCOUNTS].ToString();
                _taxGuids = "";
            }
            // Must run after both text fields are set, because it splits each one and a null field
            // would fail there.
            this.decodeOptionGuids();
            this.StartTime = Convert.ToDateTime(row[COL_C_STARTTIME]);
            this.EndTime = Convert.ToDateTime(row[COL_D_ENDTIME]);
        }

        /// <summary>
        /// Maps an already fetched row with no query of its own; GetAll and GetConfig use it for
        /// each row of their result tables.
        /// </summary>
        public ChargeConfig(DataRow row)
        {
            this.ConfigGuid = row[COL_0_CONFIGGUID].ToString();
            this.Category = (LiabilityCategory)Convert.ToInt32(row[COL_1_CATEGORY]);
            this.Name = row[COL_2_NAME].ToString();
            this.PriceType = (PriceType)Convert.ToInt32(row[COL_3_PRICETYPE]);
            this.Price = Convert.ToDecimal(row[COL_4_PRICE]);
            this.PriceCount = Convert.ToInt32(row[COL_5_PRICECOUNT]);
            this.TokenType = (PriceType)Convert.ToInt32(row[COL_6_TOKENTYPE]);
            this.Token = Convert.ToDecimal(row[COL_7_TOKEN]);
            this.TokenCount = Convert.ToInt32(row[COL_8_TOKENCOUNT]);
            this.TokenLife = Convert.ToInt32(row[COL_9_TOKENLIFE]);
            this.Cycle = row[COL_A_CYCLE].ToString();
            Method = row[COL_E_METHOD].ToString();
            var args = row[COL_B_DISCOUNTS].ToString().Split('@');
            if (args.Length == 2)
            {
                _discountGuids = args[0];
                _taxGuids = args[1];
            }
            else
            {
                _discountGuids = row[COL_B_DISCOUNTS].ToString();
                _taxGuids = "";
            }
            this.decodeOptionGuids();
            this.StartTime = Convert.ToDateTime(row[COL_C_STARTTIME]);
            this.EndTime = Convert.ToDateTime(row[COL_D_ENDTIME]);
        }

        /// <summary>
        /// Works as an upsert keyed on ConfigGuid: a positive row count updates every other column,
        /// otherwise a full row is inserted with the same values.
        /// </summary>
        public void UpdateToDB(DbSession dbSession)
        {
            int count = dbSession.QueryScaleData(TABLE_NAME,
                new string[] { COL_0_CONFIGGUID },
                new object[] { this.ConfigGuid });
            // In both branches the id column gets the discount text alone when tax text is empty,
            // and "discount@tax" otherwise, which is the form the row constructors parse back.
            if (count > 0)
            {
                dbSession.Update(TABLE_NAME,
                    new string[]
                    {
                        COL_1_CATEGORY,
                        COL_2_NAME,
                        COL_3_PRICETYPE,
                        COL_4_PRICE,
                        COL_5_PRICECOUNT,
                        COL_6_TOKENTYPE,
                        COL_7_TOKEN,
                        COL_8_TOKENCOUNT,
                        COL_9_TOKENLIFE,
                        COL_A_CYCLE,
                        COL_B_DISCOUNTS,
                        COL_C_STARTTIME,
                        COL_D_ENDTIME,
                        COL_E_METHOD
                    },
                    new object[]
                    {
                        this.Category,
                        this.Name,
                        PriceType,
                        Price,
                        PriceCount,
                        TokenType,
                        Token,
                        TokenCount,
                        TokenLife,
                        Cycle,
                        (string.IsNullOrEmpty(_taxGuids) ? _discountGuids : (_discountGuids + "@" + _taxGuids)),
                        StartTime,
                        EndTime,
                        Method
                    },
                    new string[] { COL_0_CONFIGGUID },
                    new object[] { this.ConfigGuid }
                    );
            }
            else
            {
                dbSession.Insert(TABLE_NAME,
                    new string[]
                    {
                        COL_0_CONFIGGUID,
                        COL_1_CATEGORY,
                        COL_2_NAME,
                        COL_3_PRICETYPE,
                        COL_4_PRICE,
                        COL_5_PRICECOUNT,
                        COL_6_TOKENTYPE,
                        COL_7_TOKEN,
                        COL_8_TOKENCOUNT,
                        COL_9_TOKENLIFE,
                        COL_A_CYCLE,
                        COL_B_DISCOUNTS,
                        COL_C_STARTTIME,
                        COL_D_ENDTIME,
                        COL_E_METHOD
                    },
                    new object[]
                    {
                        this.ConfigGuid,
                        this.Category,
                        this.Name,
                        PriceType,
                        Price,
                        PriceCount,
                        TokenType,
                        Token,
                        TokenCount,
                        TokenLife,
                        Cycle,
                        (string.IsNullOrEmpty(_taxGuids) ? _discountGuids : (_discountGuids + "@" + _taxGuids)),
                        StartTime,
                        EndTime,
                        Method
                    }
                    );
            }
        }

        /// <summary>
        /// Retires a row instead of deleting it: setting EndTime one second before now drops the
        /// row out of every lookup that requires EndTime &gt; now, while it stays visible to
        /// lookups at earlier times.
        /// </summary>
        public void DisposeToDB(DbSession dbSession)
        {
            this.EndTime = System.DateTime.Now.AddSeconds(-1);
            dbSession.Update(TABLE_NAME, new string[] { COL_D_ENDTIME }, new object[] { EndTime }, new string[] { COL_0_CONFIGGUID }, new object[] { this.ConfigGuid });
        }

        /// <summary>
        /// Joins with ';', so ["d1","d2"] becomes "d1;d2" and an empty list becomes "".
        /// </summary>
        private void encodeOptionGuids()
        {
            _discountGuids = (DiscountGuids == null) ? "" : String.Join(";", DiscountGuids);
            _taxGuids = (TaxGuids == null) ? "" : String.Join(";", TaxGuids);
        }

        /// <summary>
        /// Empty entries are removed, so "" gives an empty list and "d1;;d2" gives two ids.
        /// </summary>
        private void decodeOptionGuids()
        {
            var items = this._discountGuids.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            this.DiscountGuids = new List<string>();
            this.DiscountGuids.AddRange(items);
            items = this._taxGuids.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            this.TaxGuids = new List<string>();
            this.TaxGuids.AddRange(items);
        }

        /// <summary>
        /// Returns every row of the category active at this moment; the category is compared as its
        /// integer value.
        /// </summary>
        public static List<ChargeConfig> GetAll(DbSession dbSession, LiabilityCategory category)
        {
            List<ChargeConfig> configs = new List<ChargeConfig>();
            DateTime nowTime = System.DateTime.Now;
            DataTable table = dbSession.QueryDataTable(TABLE_NAME, null, new string[] { COL_1_CATEGORY, COL_C_STARTTIME, COL_D_ENDTIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                new object[] { (int)category, nowTime, nowTime });
            foreach (DataRow row in table.Rows)
            {
                ChargeConfig config = new ChargeConfig(row);
                configs.Add(config);
            }
            return configs;
        }

        /// <summary>
        /// Replaces the config by retiring the first active row whose name equals name exactly;
        /// rows named "name@..." that GetConfig also returns are passed over.
        /// </summary>
        public static ChargeConfig SetConfig(DbSession dbSession, LiabilityCategory category, string name, PriceType priceType, double price, int priceCount, PriceType tokenType, double token, int tokenCount, int tokenLife, string cycle, string[] discountGuids, string[] taxGuids)
        {
            var configs = GetConfig(dbSession, category, name);
            ChargeConfig old = null;
            foreach (var c in configs)
            {
                if (c.Name.Equals(name))
                {
                    old = c;
                    break;
                }
            }
            if (old != null)
            {
                old.DisposeToDB(dbSession);
            }
            // A NOTSET price type makes this call act as a removal: the old row is already retired
            // and nothing new is written.
            if (priceType == PriceType.NOTSET)
            {
                return null;
            }
            // With no earlier row the new one starts at DbDateTime.EMPTY_TIME, otherwise now, so
            // times before the change still resolve to the retired row; every new row ends at
            // DbDateTime.INFINITE_TIME and has an empty Method.
            DateTime starttime = (old == null) ? DbDateTime.EMPTY_TIME : System.DateTime.Now;
            ChargeConfig config = new ChargeConfig(category, name, priceType, price, priceCount, tokenType, token, tokenCount, tokenLife, cycle, starttime, DbDateTime.INFINITE_TIME, discountGuids, taxGuids, "");
            config.UpdateToDB(dbSession);
            return config;
        }

        /// <summary>
        /// Same lookup as SetConfig, but only retires the exact-name match and writes no
        /// replacement.
        /// </summary>
        public static void RemoveConfig(DbSession dbSession, LiabilityCategory category, string name)
        {
            var configs = GetConfig(dbSession, category, name);
            ChargeConfig old = null;
            foreach (var c in configs)
            {
                if (c.Name.Equals(name))
                {
                    old = c;
                    break;
                }
            }
            if (old != null)
            {
                old.DisposeToDB(dbSession);
            }
        }

        /// <summary>
        /// Selects rows with StartTime &lt;= time and EndTime &gt; time, so a row retired at one
        /// second before T is already excluded at T.
        /// </summary>
        public static ChargeConfig[] GetConfig(DbSession dbSession, LiabilityCategory category, DateTime time)
        {
            List<ChargeConfig> configs = new List<ChargeConfig>();
            DataTable table = dbSession.QueryDataTable(TABLE_NAME, null, new string[] { COL_1_CATEGORY, COL_C_STARTTIME, COL_D_ENDTIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                new object[] { (int)category, time, time });
            foreach (DataRow row in table.Rows)
            {
                configs.Add(new ChargeConfig(row));
            }

            return configs.ToArray();
        }

        /// <summary>
        /// Uses the current time as the point at which rows must be active.
        /// </summary>
        public static ChargeConfig[] GetConfig(DbSession dbSession, LiabilityCategory category, string name)
        {
            return GetConfig(dbSession, category, name, DateTime.Now);
        }

        /// <summary>
        /// 指定時間有效的收費設定：名稱為 name 或 name@標題[@類別] 者；name 為 null 時沒有設定
        /// </summary>
        public static ChargeConfig[] GetConfig(DbSession dbSession, LiabilityCategory category, string name, DateTime time)
        {
            if (name == null)
            {
                return new ChargeConfig[0];
            }
            // For name "Fee" this keeps "Fee" and "Fee@Title" but not "FeeX", because the prefix
            // must be followed by '@'.
            return GetConfig(dbSession, category, time).Where(c => c.Name == name || c.Name.StartsWith(name + "@")).ToArray();
        }

        /// <summary>
        /// Builds an unsaved placeholder with NOTSET price and token types, zero amounts, a cycle
        /// taken from the nearest stored config, equal start and end times, and its ConfigGuid
        /// cleared to null.
        /// </summary>
        public static ChargeConfig FakeConfig(DbSession dbSession, LiabilityCategory category, string name)
        {
            ChargeConfig c = new ChargeConfig(category, name, 
                PriceType.NOTSET, 0, 1,
                PriceType.NOTSET, 0, 1, 0,
                GetNearestConfigCycle(dbSession, category),
                DateTime.Now, DateTime.Now,
                null, null, "");
            c.ConfigGuid = null;
            return c;
        }

        /// <summary>
        /// Only the part before a comma counts: for "369C,-5" and a begin in June, '6' is found and
        /// the result is true; an empty cycle is always false.
        /// </summary>
        public static bool CheckConfigCycle(ChargeConfig config, DateTime begin)
        {
            string cycle = config.Cycle;
            var items = cycle.Split(',');
            if (items.Length > 1)
            {
                cycle = items[0];
            }
            if (String.IsNullOrEmpty(cycle))
            {
                return false;
            }
            if (cycle.IndexOf(MonthToCycleIndex(begin.Month)) == -1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first day of the month after the cycle month matching begin, wrapping to the
        /// following year when that day is not later than begin.
        /// </summary>
        public static DateTime GetNextBegin(string cycle, DateTime begin)
        {
            var items = cycle.Split(',');
            if (items.Length > 1)
            {
                cycle = items[0];
            }
            // An empty cycle, one ending in '*', or a begin month absent from the cycle each give
            // the first day of the month after begin.
            if (String.IsNullOrEmpty(cycle))
            {
                DateTime tmp = new DateTime(begin.Year, begin.Month, 1);
                return tmp.AddMonths(1);
            }
            if (cycle.EndsWith("*"))
            {
                DateTime tmp = new DateTime(begin.Year, begin.Month, 1);
                return tmp.AddMonths(1);
            }
            int fromIndex = cycle.IndexOf(MonthToCycleIndex(begin.Month));
            if (fromIndex == -1)
            {
                DateTime tmp = new DateTime(begin.Year, begin.Month, 1);
                return tmp.AddMonths(1);
            }
            // For "147A" and a begin in April, '4' is at index 1 and the next character '7' gives
            // the first of July in the same year; a begin in October reaches 'A' at the last
            // index, wraps to '1', and since the first of January of that year is earlier than
            // begin, a year is added.
            int lastMonth = CycleIndexToMonth(cycle[(fromIndex + 1) % cycle.Length]);
            DateTime tmpTime = new DateTime(begin.Year, lastMonth, 1);
            if (tmpTime <= begin)
            {
                tmpTime = tmpTime.AddYears(1);
            }
            return tmpTime;
        }

        /// <summary>
        /// Reads the part after the first comma as a sign character followed by digits: ",-5" gives
        /// -5, ",+3" gives 3, any first character other than '-' gives a positive value, and no
        /// comma gives 0; non-numeric digits make Convert.ToInt32 throw.
        /// </summary>
        public static int GetOffset(string cycle)
        {
            var items = cycle.Split(',');
            if(items.Length > 1)
            {
                string modifier = items[1];
                char flag = modifier[0];
                int offset = Convert.ToInt32(modifier.Substring(1));
                if(modifier[0] == '-')
                {
                    offset = -offset;
                }
                return offset;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the cycle of the row with the latest StartTime in the category whether or not
        /// that row is still active, then tries the INCOME_MANAGEMENT category the same way, and
        /// finally falls back to all twelve months.
        /// </summary>
        public static string GetNearestConfigCycle(DbSession dbSession, LiabilityCategory category)
        {
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_A_CYCLE },
                new string[] { COL_1_CATEGORY }, new DbSession.WhereOp[] { DbSession.WhereOp.EQ 
            }, new object[] { (int)category }, new string[] { COL_C_STARTTIME + " DESC" });
            if (row != null)
            {
                return row[COL_A_CYCLE].ToString();
            }
            row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_A_CYCLE },
                new string[] { COL_1_CATEGORY }, new DbSession.WhereOp[] { DbSession.WhereOp.EQ
            }, new object[] { LiabilityCategory.INCOME_MANAGEMENT }, new string[] { COL_C_STARTTIME + " DESC" });
            if (row != null)
            {
                return row[COL_A_CYCLE].ToString();
            }
            else
            {
                return "123456789ABC";
            }
        }

        /// <summary>
        /// Month 1 gives '1' and month 10 gives 'A'; a value outside 1 to 12 throws instead of
        /// indexing past the table.
        /// </summary>
        public static char MonthToCycleIndex(int month)
        {
            if (month < 1 || month > 12)
            {
                throw new ArgumentOutOfRangeException("Month must between 1 to 12");
            }
            return CYCLE_INDEXS[month - 1];
        }

        /// <summary>
        /// Inverse of MonthToCycleIndex by linear search: 'C' gives 12, while a character not in
        /// the table, such as lowercase 'a' or '*', throws.
        /// </summary>
        public static int CycleIndexToMonth(char cycle)
        {
            for (int i = 0; i < 12; i++)
            {
                if (CYCLE_INDEXS[i] == cycle)
                {
                    return i + 1;
                }
            }
            throw new ArgumentOutOfRangeException("Can't convert Cycle Index to Month");
        }
    }
}
