/*
 * Static helpers for liability records. They name the Liability table and its columns, turn a
 * charge cycle or a category into display text, and hand out the next serial receipt number for a
 * prefix and date. They also resolve an owner key to a display name. The number helpers read the
 * current maximum and return the next value without reserving it, so callers run them inside their
 * own transaction before they write that number.
 */
using System;
using System.Web.Script.Serialization;
using System.Data;
using CALLANO.Data.GoodsCore;
using Sytetro.Database;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore
{
    public class Liability
    {
        public static readonly string TABLE_NAME = "Liability";

        /// <summary>
        /// Column names in storage order; subclasses fill their values arrays in this same order,
        /// from GUID through the IsLive flag.
        /// </summary>
        public static readonly string COL_0_GUID = "LiabilityGuid";
        public static readonly string COL_1_CATEGORY = "Category";
        public static readonly string COL_2_TITLE = "Title";
        public static readonly string COL_3_DATEBEGIN = "DateBegin";
        public static readonly string COL_4_DATEEND = "DateEnd";
        public static readonly string COL_5_CREATOR = "Creator";
        public static readonly string COL_6_APARTMENT = "ApartmentGuid";
        public static readonly string COL_7_OWNERS = "OwnerGuids";
        public static readonly string COL_8_RECEIPT = "ReceiptGuid";
        public static readonly string COL_9_ITEMS = "Items";
        public static readonly string COL_A_CHARGE = "Charge";
        public static readonly string COL_B_CASHTOKEN = "CashToken";
        public static readonly string COL_C_DISCOUNTS = "Discounts";
        public static readonly string COL_D_CREATETIME = "CreateTime";
        // 刪除旗標
        public static readonly string COL_E_ISLIVE = "IsLive";


        /// <summary>
        /// Builds the period label for a cycle starting at begin. The end month is one month before
        /// the next cycle's start, and both ends are shifted by the cycle's offset. Example: a
        /// begin in November whose next cycle starts in February gives an end in January of the
        /// next year, so the two-year form is used.
        /// </summary>
        public static string CycleString(ChargeConfig config, DateTime begin)
        {
            DateTime end = ChargeConfig.GetNextBegin(config.Cycle, begin).AddMonths(-1);

            // 矯正應收表期間偏移
            int offset = ChargeConfig.GetOffset(config.Cycle);
            if (offset != 0)
            {
                begin = begin.AddMonths(offset);
                end = end.AddMonths(offset);
            }

            int year1 = begin.Year;
            int month1 = begin.Month;
            int year2 = end.Year;
            int month2 = end.Month;
            // Three label forms: spanning years, spanning months of one year, or a single month
            // when begin and end fall in the same month.
            if (year1 != year2)
            {
                return string.Format("{0}年{1}月-{2}年{3}月", year1, month1, year2, month2);
            }
            else
            {
                if (month1 != month2)
                {
                    return string.Format("{0}年{1}-{2}月", year1, month1, month2);
                }
                else
                {
                    return string.Format("{0}年{1}月", year1, month1);
                }


            }
        }

        /// <summary>
        /// Maps a category to its Chinese label. Categories with no case, such as OTHER_NONE and
        /// PETTYCASH_EXCHANGE, give an empty string. Labels are not unique: both maintenance
        /// categories give 維護保養費, and INCOME_OVERCHARGE and EXPENSE_BACK both give 退款.
        /// </summary>
        public static string CategoryString(LiabilityCategory category)
        {
            switch (category)
            {
                case LiabilityCategory.INCOME_MANAGEMENT: return "管理費";
                case LiabilityCategory.INCOME_CLEANING: return "清潔費";
                case LiabilityCategory.INCOME_MAINTAIN: return "維護保養費";
                case LiabilityCategory.INCOME_FRUCTUS: return "利息";
                case LiabilityCategory.INCOME_FEEDBACK: return "回饋金";
                case LiabilityCategory.INCOME_SPONSOR: return "贊助金";
                case LiabilityCategory.INCOME_USAGE: return "公設使用費";
                case LiabilityCategory.INCOME_RENT: return "租金";
                case LiabilityCategory.INCOME_GRANTS: return "補助款";
                case LiabilityCategory.INCOME_TOKEN: return "加購點數";
                case LiabilityCategory.INCOME_OVERCHARGE: return "退款";
                case LiabilityCategory.INCOME_OTHERS: return "其他費用";
                case LiabilityCategory.INCOME_BAR: return "餐飲服務";
                case LiabilityCategory.EXPENSE_PUBLIC: return "公共支出";
                case LiabilityCategory.EXPENSE_SERVICE: return "管理服務費";
                case LiabilityCategory.EXPENSE_MAINTAIN: return "維護保養費";
                case LiabilityCategory.EXPENSE_REPAIR: return "修繕費";
                case LiabilityCategory.EXPENSE_SUPPLY: return "公共設備耗材添購";
                case LiabilityCategory.EXPENSE_DEVICE: return "公共設備添購";
                case LiabilityCategory.EXPENSE_OFFICE: return "辦公設備添購";
                case LiabilityCategory.EXPENSE_NECESSARY: return "日用品及食品添購";
                case LiabilityCategory.EXPENSE_STATIONERY: return "文具用品添購";
                case LiabilityCategory.EXPENSE_CLEANING: return "清潔用品添購";
                case LiabilityCategory.EXPENSE_ADMIN: return "印刷費";
                case LiabilityCategory.EXPENSE_POSTAGE: return "郵資";
                case LiabilityCategory.EXPENSE_TRAFFIC: return "交通費";
                case LiabilityCategory.EXPENSE_RENT: return "租賃費";
                case LiabilityCategory.EXPENSE_INSURANCE: return "保險費";
                case LiabilityCategory.EXPENSE_LAWSUIT: return "律師費";
                case LiabilityCategory.EXPENSE_ACTIVITY: return "活動經費";
                case LiabilityCategory.EXPENSE_PAPER: return "訂閱費";
                case LiabilityCategory.EXPENSE_ATTENDANCE: return "會議出席費";
                case LiabilityCategory.EXPENSE_LABOR: return "勞務費";
                case LiabilityCategory.EXPENSE_DECORATE: return "裝潢布置費";
                case LiabilityCategory.EXPENSE_AWARD: return "獎金費";
                case LiabilityCategory.EXPENSE_BACK: return "退款";
                case LiabilityCategory.EXPENSE_HANDLING: return "手續費";
                case LiabilityCategory.EXPENSE_OTHERS: return "雜項";
                case LiabilityCategory.OTHER_TAX: return "稅金";
                case LiabilityCategory.OTHER_DEPOSIT_IN_TRANSIT: return "在途存款";
                case LiabilityCategory.OTHER_CHECK: return "待兌現";
                case LiabilityCategory.OTHER_DISCOUNT: return "折扣";
                case LiabilityCategory.OTHER_TEMPORARY: return "暫收款";
                case LiabilityCategory.OTHER_PREPAY: return "預付款";
            }

            return "";
        }

        /// <summary>
        /// Subject key derived from the enum's integer value, zero-padded to three digits, so value
        /// 7 gives LIABSUB-007; OTHER_NONE has no subject and gives an empty string.
        /// </summary>
        public static string CategorySubjectGUID(LiabilityCategory category)
        {
            if (category == LiabilityCategory.OTHER_NONE) return "";
            else return string.Format("LIABSUB-{0:000}", (int)category);
        }

        /// <summary>
        /// Next receipt number for a prefix and date in AssetFlow. It takes the string MAX of
        /// matching receipt numbers, parses the digits after the first hyphen, and adds one; if
        /// none match it starts at 00001. Example: a highest match ending in -00042 yields -00043.
        /// Five-digit zero padding keeps string order equal to numeric order.
        /// </summary>
        public static string QueryLastestProcessNumber(DbSession dbSession, string prefix, DateTime receiptTime)
        {
            DataRow row = dbSession.QuerySingleDataRow(AssetFlow.TABLE_NAME, new string[] { "MAX(" + AssetFlow.COL_5_RECEIPTNUMBER + ")" },
                new string[] { AssetFlow.COL_5_RECEIPTNUMBER }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                new object[] { prefix + QueryProcessNumberDateStr(receiptTime) + "%" });
            if (row.IsNull(0)) return string.Format(prefix + QueryProcessNumberDateStr(receiptTime) + "{0:00000}", 1);
            else
            {
                string str = row[0].ToString();
                int id = int.Parse(str.Substring(str.IndexOf("-") + 1));
                return string.Format(prefix + QueryProcessNumberDateStr(receiptTime) + "{0:00000}", id + 1);
            }
        }

        /// <summary>
        /// Date part of a serial number, which also sets how often the serial restarts. From
        /// GuidString.OpenDate onward it is per day (yyyyMMdd-), and before that per month
        /// (yyyyMM-), because the LIKE filter groups numbers by this part.
        /// </summary>
        public static string QueryProcessNumberDateStr(DateTime receiptTime)
        {
            if (receiptTime >= GuidString.OpenDate) return receiptTime.ToString("yyyyMMdd-");
            else return receiptTime.ToString("yyyyMM-");

        }

        /// <summary>
        /// Same numbering as QueryLastestProcessNumber, but over the receipt column of the
        /// Liability table, so the two sequences are counted separately.
        /// </summary>
        public static string QueryLastestCheckProcessNumber(DbSession dbSession, string prefix, DateTime receiptTime)
        {
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { "MAX(" + COL_8_RECEIPT + ")" },
                new string[] { COL_8_RECEIPT }, new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                new object[] { prefix + QueryProcessNumberDateStr(receiptTime) + "%" });

            if (row.IsNull(0)) return string.Format(prefix + QueryProcessNumberDateStr(receiptTime) + "{0:00000}", 1);
            else
            {
                string str = row[0].ToString();
                int id = int.Parse(str.Substring(str.IndexOf("-") + 1));
                return string.Format(prefix + QueryProcessNumberDateStr(receiptTime) + "{0:00000}", id + 1);
            }
        }

        /// <summary>
        /// Owner keys come in three forms. A leading '*' marks a literal name, which is returned
        /// without the star. The key "other" gives 其他. Anything else is treated as a user GUID; if
        /// no user row matches, the raw key is returned.
        /// </summary>
        public static string OwnerShowName(DbSession dbSession, string owner)
        {
            if (owner.StartsWith("*"))
                return owner.Substring(1);
            else if (owner == "other")
                return "其他";
            else
            {
                DataRow row = dbSession.QuerySingleDataRow("User", 
                    new string[] { "LastName", "FirstName" }, new string[] { "UserGUID" }, new object[] { owner });

                if (row == null)
                    return owner;
                else
                {
                    return ConvertToFullName(row["FirstName"].ToString(), row["LastName"].ToString());
                }
            }
        }

        /// <summary>
        /// Drops the period prefix up to and including the first '月' but keeps a leading 塗銷 marker,
        /// so 塗銷1-3月管理費 becomes 塗銷管理費. Titles without '月' are returned unchanged.
        /// </summary>
        public static string TitleWithoutPeriod(string title)
        {
            string header = "";
            if (title.StartsWith("塗銷")) header = "塗銷";

            int index = title.IndexOf('月');
            if (index >= 0) return header + title.Substring(index + 1);
            else return header + title;


        }

        /// <summary>
        /// A first name counts as foreign only when it is non-empty and has no OtherLetter
        /// characters; CJK ideographs are OtherLetter, so Latin names qualify and Chinese names do
        /// not.
        /// </summary>
        private static string ConvertToFullName(string firstName, string lastName)
        {
            string result = "";
            // 外文
            bool isForegin = true;
            if (string.IsNullOrEmpty(firstName)) isForegin = false;
            else
            {
                foreach (char c in firstName)
                {
                    if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.OtherLetter)
                    {
                        isForegin = false;
                        break;
                    }
                }
            }

            if (isForegin) result = firstName + " " + lastName;
            else
            {
                if (string.IsNullOrEmpty(firstName)) result = lastName;
                else if (firstName.Length + lastName.Length == 2) result = lastName + "　" + firstName;
                else result = lastName + firstName;
            }

            // Placeholder used only when both name parts are empty.
            if (result == "") result = "(無姓名)";
            return result;
        }
    }
}
