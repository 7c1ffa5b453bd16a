/*
 * Models a row of the Subject table as an object and holds the fixed subject codes and titles that
 * the rest of the program compares against. An instance is either built fresh with a new GUID or
 * read from a DataRow, then written back through AddToDB. By its category it can be linked to a
 * deposit or time-deposit bank account. Static helpers read the AssetFlow table to compute a
 * balance as money moved in minus money moved out, and turn subject GUIDs into display titles.
 * Others seed the default subjects and run the close and move operations inside a DbSession
 * transaction, which rolls back and rethrows on any exception.
 */
using Sytetro.BankUtility;
using Sytetro.Database;
using Sytetro.GuidUtility;

using System;
using System.Collections.Generic;
using System.Data;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// Every instance method and static helper works through a DbSession the caller passes in. The
    /// class keeps no session of its own, so the caller decides which session and transaction each
    /// read and write belongs to.
    /// </summary>
    public class Subject
    {

        /// <summary>
        /// A new subject gets a fresh SubjectGUID from GuidString.New and an empty AccountGUID.
        /// CreateTime is taken at construction and UpdateTime keeps DateTime's default until set.
        /// Nothing reaches the database until AddToDB is called.
        /// </summary>
        public Subject()
        {
            SubjectGUID = GuidString.New();
        }

        /// <summary>
        /// Loads the one row whose SubjectGUID matches and copies its columns through setDataRow,
        /// so the fields reflect the stored row rather than the field initializers.
        /// </summary>
        public Subject(DbSession dbSession, string subjectGuid)
        {
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, 
                new string[] { COL_0_GUID }, new object[] { subjectGuid });

            setDataRow(row);
        }

        /// <summary>
        /// The static query helpers use this to wrap each row they return. The row must carry every
        /// column that setDataRow reads by name.
        /// </summary>
        public Subject(DataRow row)
        {
            setDataRow(row);
        }

        #region Value

        /// <summary>
        /// Fixed codes for the two built-in cash subjects. CreateDefaultSubjects seeds both of them
        /// with category 4.
        /// </summary>
        public static readonly string CASH_GUID = "COMMSUB-001";
        public static readonly string CASH_TITLE = "待存現金";

        public static readonly string PETTYCASH_GUID = "COMMSUB-002";
        public static readonly string PETTYCASH_TITLE = "零用金";

        // ---------------------------------------------
        // table name
        //
        public static readonly string TABLE_NAME = "Subject";

        // columns of <表：科目>
        //
        public static readonly string COL_0_GUID = "SubjectGUID";
        public static readonly string COL_1_ACCOUNT = "AccountGUID";
        public static readonly string COL_2_NAME = "Name";
        public static readonly string COL_3_CATEGORY = "Category";
        public static readonly string COL_5_UPDATETIME = "UpdateTime";
        public static readonly string COL_6_CREATETIME = "CreateTime";
        public static readonly string COL_7_ISLIVE = "IsLive";  //是否有效

        /// <summary>
        /// The income titles pair by name with the INCOME_*_GUID constants below.
        /// ConvertGuidToTitle returns them for the matching codes without touching the database.
        /// </summary>
        public static readonly string INCOME_MANAGEMENTFEE_TITLE = "管理費";
        public static readonly string INCOME_CLEANING_TITLE = "清潔費";
        public static readonly string INCOME_MAINTAIN_TITLE = "維修費";
        public static readonly string INCOME_FRUCTUS_TITLE = "利息";
        public static readonly string INCOME_FEEDBACK_TITLE = "回饋金";
        public static readonly string INCOME_SPONSOR_TITLE = "贊助金";
        public static readonly string INCOME_USAGE_TITLE = "公設使用費";
        public static readonly string INCOME_RENT_TITLE = "租金";
        public static readonly string INCOME_GRANTS_TITLE = "補助款";
        public static readonly string INCOME_TOKEN_TITLE = "加購點數";
        public static readonly string INCOME_OTHERS_TITLE = "雜項費";
        public static readonly string INCOME_BAR_TITLE = "餐飲服務";
        public static readonly string INCOME_OVERCHARGE_TITLE = "給付差額";

        /// <summary>
        /// Holds the same text as INCOME_BAR_TITLE. The two are told apart only by their GUIDs,
        /// LIABSUB-091 for income and LIABSUB-210 in the LIABSUB-2 group.
        /// </summary>
        public static readonly string OTHER_BAR_TITLE = "餐飲服務";

        public static readonly string PREPAY_TITLE = "住戶儲值";

        public static readonly string OTHER_TAX_TITLE = "稅金";

        public static readonly string DEPOSIT_IN_TRANSIT_TITLE = "在途存款";

        public static readonly string CHECKIN_TITLE = "支票";

        public static readonly string OTHER_DISCOUNT_TITLE = "折扣";

        public static readonly string OTHER_TEMPORARY_TITLE = "暫收款項";

        /// <summary>
        /// Every income code from LIABSUB-000 to LIABSUB-099 begins with INCOME_GUID_PREFIX. These
        /// codes are const, so ConvertGuidToTitle can use them as switch case labels.
        /// </summary>
        public const string INCOME_GUID_PREFIX = "LIABSUB-0";                   // 公共收入
        public const string INCOME_MANAGEMENTFEE_GUID = "LIABSUB-000";          // 管理費
        public const string INCOME_CLEANING_GUID = "LIABSUB-001";               // 清潔費
        public const string INCOME_MAINTAIN_GUID = "LIABSUB-002";               // 維修費 2015/11/16
        public const string INCOME_FRUCTUS_GUID = "LIABSUB-020";                // 利息
        public const string INCOME_FEEDBACK_GUID = "LIABSUB-030";               // 回饋金
        public const string INCOME_SPONSOR_GUID = "LIABSUB-040";                // 贊助金
        public const string INCOME_USAGE_GUID = "LIABSUB-050";                  // 公設使用費
        public const string INCOME_RENT_GUID = "LIABSUB-060";                   // 租金
        public const string INCOME_GRANTS_GUID = "LIABSUB-070";                 // 補助款
        public const string INCOME_TOKEN_GUID = "LIABSUB-080";                   // 加購點數
        public const string INCOME_OTHERS_GUID = "LIABSUB-090";                 // 雜項
        public const string INCOME_BAR_GUID = "LIABSUB-091";                     // 餐飲服務
        public const string INCOME_OVERCHARGE_GUID = "LIABSUB-099";              // 溢退

        /// <summary>
        /// Every expense code from LIABSUB-100 to LIABSUB-199 begins with EXPENSE_GUID_PREFIX,
        /// including LIABSUB-150, which is declared further down.
        /// </summary>
        public const string EXPENSE_GUID_PREFIX = "LIABSUB-1";                   // 公共支出 規格書上寫1xx
        public const string EXPENSE_PUBLIC_GUID = "LIABSUB-100";                 // 公共支出
        public const string EXPENSE_SERVICE_GUID = "LIABSUB-101";                // 管理服務費
        public const string EXPENSE_MAINTAIN_GUID = "LIABSUB-102";               // 維護保養費
        public const string EXPENSE_REPAIR_GUID = "LIABSUB-103";                 // 修繕費
        public const string EXPENSE_SUPPLY_GUID = "LIABSUB-104";                 // 公共設備耗材添購
        public const string EXPENSE_DEVICE_GUID = "LIABSUB-105";                 // 公共設備添購
        public const string EXPENSE_OFFICE_GUID = "LIABSUB-106";                 // 辦公設備添購
        public const string EXPENSE_NECESSARY_GUID = "LIABSUB-107";              // 日用品及食品添購
        public const string EXPENSE_STATIONERY_GUID = "LIABSUB-108";             // 文具用品添購
        public const string EXPENSE_CLEANING_GUID = "LIABSUB-109";               // 清潔用品添購
        public const string EXPENSE_ADMIN_GUID = "LIABSUB-110";                  // 印刷費
        public const string EXPENSE_POSTAGE_GUID = "LIABSUB-111";                // 郵資
        public const string EXPENSE_TRAFFIC_GUID = "LIABSUB-112";                // 交通費
        public const string EXPENSE_RENT_GUID = "LIABSUB-113";                   // 租賃費
        public const string EXPENSE_INSURANCE_GUID = "LIABSUB-114";              // 保險費
        public const string EXPENSE_LAWSUIT_GUID = "LIABSUB-115";                // 律師費
        public const string EXPENSE_ACTIVITY_GUID = "LIABSUB-116";               // 活動經費
        public const string EXPENSE_PAPER_GUID = "LIABSUB-117";                  // 訂閱費
        public const string EXPENSE_ATTENDANCE_GUID = "LIABSUB-118";             // 會議出席費
        public const string EXPENSE_LABOR_GUID = "LIABSUB-119";                  // 勞務費
        public const string EXPENSE_DECORATE_GUID = "LIABSUB-120";               // 裝潢布置費
        public const string EXPENSE_AWARD_GUID = "LIABSUB-121";                  // 獎金費
        public const string EXPENSE_BACK_GUID = "LIABSUB-180";                   // 退款
        public const string EXPENSE_HANDLING_GUID = "LIABSUB-190";               // 手續費
        public const string EXPENSE_OTHERS_GUID = "LIABSUB-199";                 // 雜項

        /// <summary>
        /// The expense titles are const and match the expense GUID constants one to one by name.
        /// </summary>
        public const string EXPENSE_PUBLIC_TITLE = "公共支出";
        public const string EXPENSE_SERVICE_TITLE = "管理服務費";
        public const string EXPENSE_MAINTAIN_TITLE = "維護保養費";
        public const string EXPENSE_REPAIR_TITLE = "修繕費";
        public const string EXPENSE_SUPPLY_TITLE = "公共設備耗材添購";
        public const string EXPENSE_DEVICE_TITLE = "公共設備添購";
        public const string EXPENSE_OFFICE_TITLE = "辦公設備添購";
        public const string EXPENSE_NECESSARY_TITLE = "日用品及食品添購";
        public const string EXPENSE_STATIONERY_TITLE = "文具用品添購";
        public const string EXPENSE_CLEANING_TITLE = "清潔用品添購";
        public const string EXPENSE_ADMIN_TITLE = "印刷費";
        public const string EXPENSE_POSTAGE_TITLE = "郵資";
        public const string EXPENSE_TRAFFIC_TITLE = "交通費";
        public const string EXPENSE_RENT_TITLE = "租賃費";
        public const string EXPENSE_INSURANCE_TITLE = "保險費";
        public const string EXPENSE_LAWSUIT_TITLE = "律師費";
        public const string EXPENSE_ACTIVITY_TITLE = "活動經費";
        public const string EXPENSE_PAPER_TITLE = "訂閱費";
        public const string EXPENSE_ATTENDANCE_TITLE = "會議出席費";
        public const string EXPENSE_LABOR_TITLE = "勞務費";
        public const string EXPENSE_DECORATE_TITLE = "裝潢布置費";
        public const string EXPENSE_AWARD_TITLE = "獎金費";
        public const string EXPENSE_BACK_TITLE = "退款";
        public const string EXPENSE_HANDLING_TITLE = "手續費";
        public const string EXPENSE_OTHERS_TITLE = "雜項";

        /// <summary>
        /// Codes in this group begin with LIABSUB-2. Their titles are the static readonly fields
        /// declared near the top of the region.
        /// </summary>
        public const string OTHER_GUID_PREFIX = "LIABSUB-2";                     // 其他 規格書上寫2xx
        public const string OTHER_BAR_GUID = "LIABSUB-210";                      // 餐飲服務
        public const string PREPAY_GUID = "LIABSUB-220";                         // 住戶儲值
        public const string OTHER_TAX_GUID = "LIABSUB-250";                      // 稅金
        public const string DEPOSIT_IN_TRANSIT_GUID = "LIABSUB-251";             // 在途存款
        public const string CHECKIN_GUID = "LIABSUB-252";                        // 支票
        public const string OTHER_DISCOUNT_GUID = "LIABSUB-253";                 // 折扣
        public const string OTHER_TEMPORARY_GUID = "LIABSUB-254";                // 暫收款項

        /// <summary>
        /// Declared apart from the other expense codes but still in the LIABSUB-1 range.
        /// CreateDefaultSubjects seeds it with category 2, like the rest of the expense group.
        /// </summary>
        public const string EXPENSE_REGULAR_RENT_GUID = "LIABSUB-150";     // 長期租賃費
        public const string EXPENSE_REGULAR_RENT_TITLE = "長期租賃費";


        // 科目後綴
        private readonly string[] _showNamePostfixs = new string[] {
            "", " (收入)", " (支出)", "", "", " (活存)", " (定存)", ""};
        #endregion

        #region properties
        /// <summary>
        /// Links the subject to a row in one of the bank account tables. It stays empty for
        /// subjects without an account, and GetSubjectAccount treats both empty and null as no
        /// link.
        /// </summary>
        public string AccountGUID = "";

        /// <summary>
        /// Stored exactly as given. A closed subject's name carries the -已結清 suffix that
        /// CloseSubject appends, which ConvertGuidToTitle strips again for display.
        /// </summary>
        public string Name;

        private SubjectCategory _category;
        /// <summary>
        /// Only the constructors assign it, so a subject keeps the identity it was created or
        /// loaded with. AddToDB writes it to the SubjectGUID column, which every lookup in this
        /// class matches on.
        /// </summary>
        public string SubjectGUID { get; private set; }

        /// <summary>
        /// Builds the display name by appending a suffix from _showNamePostfixs. The numeric
        /// category value picks the suffix, and the array has eight entries, covering values 0 to
        /// 7.
        /// </summary>
        public string ShowName
        {
            get
            {
                // For example, a subject named 管理費 with category value 1 shows as 管理費 (收入), and
                // value 5 adds (活存) instead. A category whose integer value lies outside 0 to 7
                // makes this index throw IndexOutOfRangeException.
                return Name + _showNamePostfixs[Convert.ToInt32(Category)];
            }
        }

        public SubjectCategory Category
        {
            get
            {
                return _category;
            }
            set
            {
                _category = value;
            }
        }

        /// <summary>
        /// Stays at DateTime.MinValue on a new subject unless the caller sets it, and AddToDB
        /// writes whatever value it holds.
        /// </summary>
        public DateTime UpdateTime;

        /// <summary>
        /// Set when the object is built. For loaded subjects, setDataRow replaces it with the
        /// stored value.
        /// </summary>
        public DateTime CreateTime = DateTime.Now;

        #endregion

        #region public methods

        /// <summary>
        /// Resolves the linked account by category. Only AssetDeposit and AssetTimeDeposit subjects
        /// map to an account type, and every other category returns null even when AccountGUID is
        /// set.
        /// </summary>
        public BankAccount GetSubjectAccount(DbSession dbSession)
        {
            // Subjects loaded with a NULL AccountGUID also return here, because setDataRow turns
            // DBNull into an empty string.
            if (string.IsNullOrEmpty(AccountGUID)) { return null; }

            switch (Category)
            {

                case SubjectCategory.AssetDeposit:
                    // Builds the account from the session by its GUID. The concrete type follows
                    // the category, matching the type checks in SetSubjectAccount.
                    return new DepositAccount(dbSession, AccountGUID);

                case SubjectCategory.AssetTimeDeposit:
                    return new TimeDepositAccount(dbSession, AccountGUID);

                default:
                    return null;
            }
        }

        /// <summary>
        /// The inverse of GetSubjectAccount: the account's runtime type must match the subject's
        /// category, or the method throws.
        /// </summary>
        public void SetSubjectAccount(BankAccount bankAccount)
        {
            // Cleared first so that a null argument unlinks the subject, and so that a mismatch
            // leaves AccountGUID null when the exception is thrown.
            AccountGUID = null;

            if (bankAccount == null) { return; }

            switch (Category)
            {
                case SubjectCategory.AssetDeposit:
                    if (bankAccount is DepositAccount)
                    {
                        AccountGUID = bankAccount.AccountGuid;
                        return;
                    }
                    break;

                case SubjectCategory.AssetTimeDeposit:
                    if (bankAccount is TimeDepositAccount)
                    {
                        AccountGUID = bankAccount.AccountGuid;
                        return;
                    }
                    break;
            }

            // Reached when a deposit category is paired with the wrong account type, and for every
            // other category. For example, a TimeDepositAccount passed to an AssetDeposit subject
            // breaks out of the switch and ends here with AccountGUID still null.
            throw new InvalidOperationException("SubjectAccount not match");
        }

        #endregion

        /// <summary>
        /// Writes the current fields as a new row, so calling it a second time on the same object
        /// inserts the same SubjectGUID again.
        /// </summary>
        public void AddToDB(DbSession dbSession)
        {
            // columnNames and values are paired by position, so the two arrays must stay in step.
            dbSession.Insert(TABLE_NAME, columnNames, values);
        }

        /// <summary>
        /// Copies a stored row into the fields by column name. IsLive is not read, so a loaded
        /// object says nothing about it. DBNull in a text column becomes an empty string, but
        /// DBNull in a date column makes Convert.ToDateTime throw InvalidCastException.
        /// </summary>
        private void setDataRow(DataRow row)
        {
            SubjectGUID = row["SubjectGUID"].ToString();
            AccountGUID = row["AccountGUID"].ToString();
            Name = row["Name"].ToString();
            // Category is stored as an integer and cast back to the enum without a range check,
            // and ShowName later uses that value as an array index.
            Category = (SubjectCategory)Convert.ToInt32(row["Category"]);
            UpdateTime = Convert.ToDateTime(row["UpdateTime"]);
            CreateTime = Convert.ToDateTime(row["CreateTime"]);
        }

        /// <summary>
        /// Must list the same columns in the same order as values. A new column has to be added to
        /// both at the same position.
        /// </summary>
        private string[] columnNames
        {
            get
            {
                return new string[] { COL_0_GUID, COL_1_ACCOUNT, COL_2_NAME, COL_3_CATEGORY, COL_5_UPDATETIME, COL_6_CREATETIME, COL_7_ISLIVE};
            }
        }

        private object[] values
        {
            get
            {
                // Category goes out as its integer value, the form that setDataRow and
                // GetCategorySubjects expect. IsLive is fixed at true for every row inserted this
                // way.
                return new object[] { SubjectGUID, AccountGUID, Name, Convert.ToInt32(Category), UpdateTime, CreateTime, true};
            }
        }

        #region static helpers

        /// <summary>
        /// Returns the live subjects whose category is in the given set, with each result row read
        /// into a Subject.
        /// </summary>
        public static Subject[] GetCategorySubjects(DbSession dbSession, SubjectCategory[] categories)
        {
            // The enum values are turned into ints to match the integer Category column, then
            // handed to the session as a single list value for that column.
            List<int> tempIntCategories = new List<int>();
            foreach (SubjectCategory tempCategory in categories)
            {
                tempIntCategories.Add(Convert.ToInt32(tempCategory));
            }
            DataTable data = dbSession.QueryDataTable(TABLE_NAME,
                new string[] { COL_7_ISLIVE, COL_3_CATEGORY },
                new object[] { true, tempIntCategories },
                new string[] { COL_3_CATEGORY, COL_2_NAME });
            // Rows are wrapped in the order the session returns them, with no further filtering
            // here.
            List<Subject> results = new List<Subject>();
            foreach (DataRow row in data.Rows)
            {
                results.Add(new Subject(row));
            }
            return results.ToArray();
        }

        /// <summary>
        /// Query <期間：科目 >
        /// </summary>
        /// <param name="subjectGuid"></param>
        /// <returns></returns>
        public static string ConvertGuidToTitle(DbSession dbSession, string subjectGuid)
        {
            // Maps a subject GUID to a display title. Built-in codes are answered from the
            // constants with no database access, and any other GUID is looked up by SubjectGUID in
            // the Subject table. An empty GUID returns the fixed title 其他.
            switch (subjectGuid)
            {
                case "":
                    return "其他";
                // Literal labels are used here because CASH_GUID and PETTYCASH_GUID are static
                // readonly, and C# accepts only constants as case labels.
                case "COMMSUB-001":
                    return Subject.CASH_TITLE;

                case "COMMSUB-002":
                    return Subject.PETTYCASH_TITLE;

                case Subject.INCOME_MANAGEMENTFEE_GUID:
                    return Subject.INCOME_MANAGEMENTFEE_TITLE;

                case Subject.INCOME_CLEANING_GUID:
                    return Subject.INCOME_CLEANING_TITLE;

                case Subject.INCOME_MAINTAIN_GUID:
                    return Subject.INCOME_MAINTAIN_TITLE;

                case Subject.INCOME_FRUCTUS_GUID:
                    return Subject.INCOME_FRUCTUS_TITLE;

                case Subject.INCOME_FEEDBACK_GUID:
                    return Subject.INCOME_FEEDBACK_TITLE;

                case Subject.INCOME_SPONSOR_GUID:
                    return Subject.INCOME_SPONSOR_TITLE;

                case Subject.INCOME_USAGE_GUID:
                    return Subject.INCOME_USAGE_TITLE;

                case Subject.INCOME_RENT_GUID:
                    return Subject.INCOME_RENT_TITLE;

                case Subject.INCOME_GRANTS_GUID:
                    return Subject.INCOME_GRANTS_TITLE;

                case Subject.INCOME_OTHERS_GUID:
                    return Subject.INCOME_OTHERS_TITLE;

                case Subject.INCOME_BAR_GUID:
                    return Subject.INCOME_BAR_TITLE;

                case Subject.INCOME_OVERCHARGE_GUID:
                    return Subject.INCOME_OVERCHARGE_TITLE;

                case Subject.EXPENSE_PUBLIC_GUID:
                    return Subject.EXPENSE_PUBLIC_TITLE;

                case Subject.EXPENSE_SERVICE_GUID:
                    return Subject.EXPENSE_SERVICE_TITLE;

                case Subject.EXPENSE_MAINTAIN_GUID:
                    return Subject.EXPENSE_MAINTAIN_TITLE;

                case Subject.EXPENSE_REPAIR_GUID:
                    return Subject.EXPENSE_REPAIR_TITLE;

                case Subject.EXPENSE_SUPPLY_GUID:
                    return Subject.EXPENSE_SUPPLY_TITLE;

                case Subject.EXPENSE_DEVICE_GUID:
                    return Subject.EXPENSE_DEVICE_TITLE;

                case Subject.EXPENSE_OFFICE_GUID:
                    return Subject.EXPENSE_OFFICE_TITLE;

                case Subject.EXPENSE_NECESSARY_GUID:
                    return Subject.EXPENSE_NECESSARY_TITLE;

                case Subject.EXPENSE_STATIONERY_GUID:
                    return Subject.EXPENSE_STATIONERY_TITLE;

                case Subject.EXPENSE_CLEANING_GUID:
                    return Subject.EXPENSE_CLEANING_TITLE;

                case Subject.EXPENSE_ADMIN_GUID:
                    return Subject.EXPENSE_ADMIN_TITLE;

                case Subject.EXPENSE_POSTAGE_GUID:
                    return Subject.EXPENSE_POSTAGE_TITLE;

                case Subject.EXPENSE_TRAFFIC_GUID:
                    return Subject.EXPENSE_TRAFFIC_TITLE;

                case Subject.EXPENSE_RENT_GUID:
                    return Subject.EXPENSE_RENT_TITLE;

                case Subject.EXPENSE_INSURANCE_GUID:
                    return Subject.EXPENSE_INSURANCE_TITLE;

                case Subject.EXPENSE_LAWSUIT_GUID:
                    return Subject.EXPENSE_LAWSUIT_TITLE;

                case Subject.EXPENSE_ACTIVITY_GUID:
                    return Subject.EXPENSE_ACTIVITY_TITLE;

                case Subject.EXPENSE_PAPER_GUID:
                    return Subject.EXPENSE_PAPER_TITLE;

                case Subject.EXPENSE_ATTENDANCE_GUID:
                    return Subject.EXPENSE_ATTENDANCE_TITLE;

                case Subject.EXPENSE_LABOR_GUID:
                    return Subject.EXPENSE_LABOR_TITLE;

                case Subject.EXPENSE_DECORATE_GUID:
                    return Subject.EXPENSE_DECORATE_TITLE;

                case Subject.EXPENSE_AWARD_GUID:
                    return Subject.EXPENSE_AWARD_TITLE;

                case Subject.EXPENSE_BACK_GUID:
                    return Subject.EXPENSE_BACK_TITLE;

                case Subject.EXPENSE_HANDLING_GUID:
                    return Subject.EXPENSE_HANDLING_TITLE;

                case Subject.EXPENSE_OTHERS_GUID:
                    return Subject.EXPENSE_OTHERS_TITLE;

                case Subject.EXPENSE_REGULAR_RENT_GUID:     // 規格 v2.1新增
                    return Subject.EXPENSE_REGULAR_RENT_TITLE;

                case Subject.PREPAY_GUID:
                    return Subject.PREPAY_TITLE;

                case Subject.OTHER_TAX_GUID:
                    return Subject.OTHER_TAX_TITLE;

                case Subject.DEPOSIT_IN_TRANSIT_GUID:
                    return Subject.DEPOSIT_IN_TRANSIT_TITLE;

                case Subject.CHECKIN_GUID:
                    return Subject.CHECKIN_TITLE;

                case Subject.OTHER_DISCOUNT_GUID:
                    return Subject.OTHER_DISCOUNT_TITLE;

                case Subject.OTHER_TEMPORARY_GUID:
                    return Subject.OTHER_TEMPORARY_TITLE;
                // Codes without a case here, such as user-defined subjects, need a session.
                // LIABSUB-080 and LIABSUB-210 also land here and are resolved from their stored
                // rows. Without a session the method throws instead of returning a title.
                default:

                    if (dbSession == null)
                        throw new Exception("Can't query subject GUID: " + subjectGuid);

                    // Query db for userdef subjects
                    DataRow userDefSubjectRow = dbSession.QuerySingleDataRow(
                        Subject.TABLE_NAME,
                        new string[] { COL_2_NAME },
                        new string[] { Subject.COL_0_GUID },
                        new object[] { subjectGuid });

                    // Only the Name column is requested, so index 0 of the row is the name.
                    if (userDefSubjectRow != null)
                    {
                        string userDefSubjectName = userDefSubjectRow[0].ToString();
                        // Strips the -已結清 suffix that CloseSubject appends, so a closed subject
                        // keeps its original title. The suffix is four characters long, so a
                        // stored name 租金-已結清 (length 6) is cut to its first 2 characters and comes
                        // back as 租金.
                        if (userDefSubjectName.EndsWith("-已結清"))
                        {
                            userDefSubjectName = userDefSubjectName.Substring(0, userDefSubjectName.Length - 4);
                        }
                        return userDefSubjectName;
                    }
                    else
                    {
                        // A GUID with no built-in case and no stored row is an error, not a blank
                        // title.
                        throw new Exception("Unknown subject GUID: " + subjectGuid);
                    }
            }
        }

        /// <summary>
        /// Query subject value
        /// </summary>
        /// <returns></returns>
        public double RealBalance(DbSession dbSession)
        {
            // Uses the overload without a date, so every AssetFlow row recorded for this subject
            // counts. The long result widens to double.
            return QuerySubjectBalance(dbSession, SubjectGUID);
        }


        /// <summary>
        /// Gives a subject's balance as of a date: the sum of AssetFlow amounts moved into it minus
        /// the sum moved out of it. Only flows whose CreateTime is at or before the date count,
        /// because both queries use LE on that column.
        /// </summary>
        public static long QuerySubjectBalance(DbSession dbSession, string guid, DateTime date)
        {
            // The outgoing side: rows in which this subject is the source.
            DataRow debitSumRow = dbSession.QuerySingleDataRow(
                AssetFlow.TABLE_NAME,
                new string[] { "SUM(" + AssetFlow.COL_4_AMOUNT + ")" },
                new string[] { AssetFlow.COL_1_FROM_SUBJECT_GUID, AssetFlow.COL_D_CREATETIME},
                new DbSession.WhereOp[] {DbSession.WhereOp.EQ, DbSession.WhereOp.LE },
                new object[] { guid, date});

            // 支出小於日期
            DataRow creditSumRow = dbSession.QuerySingleDataRow(
                AssetFlow.TABLE_NAME,
                new string[] { "SUM(" + AssetFlow.COL_4_AMOUNT + ")" },
                new string[] { AssetFlow.COL_2_TO_SUBJECT_GUID, AssetFlow.COL_D_CREATETIME},
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE },
                new object[] { guid, date});

            // SQL SUM yields NULL when no row matches. Each side therefore starts at 0 and is
            // overwritten only when its query returned a value.
            long debitSum = 0;
            long creditSum = 0;

            if (!debitSumRow.IsNull(0))
            {
                debitSum = Convert.ToInt64(debitSumRow[0]);
            }

            if (!creditSumRow.IsNull(0))
            {
                creditSum = Convert.ToInt64(creditSumRow[0]);
            }

            // For example, 800 moved in and 300 moved out up to the date gives 800 - 300 = 500. A
            // subject with only outgoing flows comes out negative.
            return creditSum - debitSum;
        }

        /// <summary>
        /// Query subject value
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static long QuerySubjectBalance(DbSession dbSession, string guid)
        {
            // Does the same computation as the dated overload with no time limit, so it covers
            // every flow recorded for the GUID. CloseSubject relies on this overload to check the
            // amount being closed.
            DataRow debitSumRow = dbSession.QuerySingleDataRow(
                AssetFlow.TABLE_NAME,
                new string[] { "SUM(" + AssetFlow.COL_4_AMOUNT + ")" },
                new string[] { AssetFlow.COL_1_FROM_SUBJECT_GUID },
                new object[] { guid });

            DataRow creditSumRow = dbSession.QuerySingleDataRow(
                AssetFlow.TABLE_NAME,
                new string[] { "SUM(" + AssetFlow.COL_4_AMOUNT + ")" },
                new string[] { AssetFlow.COL_2_TO_SUBJECT_GUID },
                new object[] { guid });

            // Missing sums count as zero here too, so a subject with no flows at all has a balance
            // of 0.
            long debitSum = 0;
            long creditSum = 0;

            if (!debitSumRow.IsNull(0))
            {
                debitSum = Convert.ToInt64(debitSumRow[0]);
            }

            if (!creditSumRow.IsNull(0))
            {
                creditSum = Convert.ToInt64(creditSumRow[0]);
            }

            return creditSum - debitSum;
        }

        #endregion

        /// <summary>
        /// Seeds the built-in subjects through raw SQL with fixed GUIDs, names, integer categories
        /// and IsLive set to 1. Only those four columns are written, so AccountGUID, UpdateTime and
        /// CreateTime get whatever the table itself supplies.
        /// </summary>
        public static void CreateDefaultSubjects(DbSession dbSession)
        {
            // Both cash subjects get category 4, for which ShowName adds no suffix.
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('COMMSUB-001', '待存現金', 4, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('COMMSUB-002', '零用金', 4, 1)");


            // The income codes get category 1, so ShowName adds (收入) to their names.
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-000', '管理費', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-001', '清潔費', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-002', '維修費', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-020', '利息', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-030', '回饋金', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-040', '贊助金', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-050', '公設使用費', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-060', '租金', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-070', '補助款', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-080', '加購點數', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-090', '雜項', 1, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-091', '餐飲服務', 1, 1)");
            // LIABSUB-099 is the one code in the income range seeded with category 0 rather than
            // 1, so its shown name has no suffix.
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-099', '給付差額', 0, 1)");

            // The expense codes get category 2, which ShowName displays with the (支出) suffix.
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-100', '公共支出', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-101', '管理服務費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-102', '維護保養費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-103', '修繕費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-104', '公共設備耗材添購', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-105', '公共設備添購', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-106', '辦公設備添購', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-107', '日用品及食品添購', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-108', '文具用品添購', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-109', '清潔用品添購', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-110', '印刷費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-111', '郵資', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-112', '交通費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-113', '租賃費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-114', '保險費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-115', '律師費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-116', '活動經費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-117', '訂閱費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-118', '會議出席費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-119', '勞務費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-120', '裝潢布置費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-121', '獎金費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-180', '退款', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-190', '手續費', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-199', '雜項', 2, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-150', '長期租賃費', 2, 1)");

            // The LIABSUB-2 group mixes categories 0 and 3. Its names are written here as literals
            // and are not taken from the title constants.
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-210', '餐飲服務', 0, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-220', '住戶儲值', 0, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-250', '稅金', 0, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-251', '在途存款', 3, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-252', '票據', 3, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-253', '折扣', 0, 1)");
            dbSession.ExecuteSQL("INSERT INTO Subject (SubjectGUID, Name, Category, IsLive) Values ('LIABSUB-254', '暫收款項', 0, 1)");

        }

        #region 社區轉民國 2015/10/28

        /// <summary>
        /// 結清科目
        /// </summary>
        /// <param name="dbSession">DB session</param>
        /// <param name="subjectGuid">科目GUID</param>
        /// <param name="amount">金額</param>
        /// <param name="time">時間</param>
        public static void CloseSubject(DbSession dbSession, string subjectGuid, int amount, DateTime time)
        {
            // Closes a subject in one transaction. It checks that the subject exists, is not
            // already closed and that its full balance equals amount. It then renames the subject
            // with the -已結清 suffix and marks its linked bank account as not live.
            try
            {
                // Everything after this point runs inside the transaction, so any exception below,
                // the validation ones included, reaches the rollback in the catch block.
                dbSession.TransactionBegin();

                // 查詢舊科目資訊
                DataRow oldSubjectDataRow = dbSession.QuerySingleDataRow(
                    Subject.TABLE_NAME,
                    new string[] { COL_1_ACCOUNT, COL_2_NAME, COL_3_CATEGORY },
                    new string[] { COL_0_GUID },
                    new object[] { subjectGuid });

                // A missing row stops the close before any write takes place.
                if (oldSubjectDataRow == null) { throw new Exception("Unknown Subject GUID: " + subjectGuid); }

                string subjectName = oldSubjectDataRow[COL_2_NAME].ToString();
                // The balance is taken over all flows no matter what time is given. The time
                // argument only stamps UpdateTime on the renamed row.
                long closeSubjectAmount = Subject.QuerySubjectBalance(dbSession, subjectGuid);

                // The name suffix serves as the closed flag, and checking it here keeps a subject
                // from being closed twice.
                if (subjectName.EndsWith("-已結清")) { throw new Exception("科目已經結清，無法完成調度"); }

                // The amount must match exactly: closing 1000 on a subject whose flows net to 999
                // throws, and nothing is changed.
                if (closeSubjectAmount != amount) { throw new Exception("轉出科目金額與結清金額不同，無法完成調度"); }

                // 切換科目名稱成 "舊科目-已清結"
                dbSession.Update(Subject.TABLE_NAME,
                    new string[] { COL_2_NAME, Subject.COL_5_UPDATETIME },
                    new object[] { subjectName + "-已結清", time },
                    new string[] { COL_0_GUID },
                    new object[] { subjectGuid });


                // 切換科目的帳戶的帳戶狀態
                SubjectCategory account_category = (SubjectCategory)Convert.ToInt32(oldSubjectDataRow[COL_3_CATEGORY]);

                // Only deposit and time-deposit subjects have an account row to flag. Other
                // categories skip the switch, and the rename alone marks them as closed.
                switch (account_category)
                {
                    case SubjectCategory.AssetDeposit:
                        dbSession.Update(DepositAccount.TABLE_NAME_S,
                            new string[] { BankAccount.COL_6_IS_LIVE },
                            new object[] { false },
                            new string[] { BankAccount.COL_0_ACCOUNT_GUID },
                            new object[] { oldSubjectDataRow[COL_1_ACCOUNT] });
                        break;

                    case SubjectCategory.AssetTimeDeposit:
                        dbSession.Update(TimeDepositAccount.TABLE_NAME_S,
                            new string[] { BankAccount.COL_6_IS_LIVE },
                            new object[] { false },
                            new string[] { BankAccount.COL_0_ACCOUNT_GUID },
                            new object[] { oldSubjectDataRow[COL_1_ACCOUNT] });
                        break;
                }

                // Commits the rename and the account change together.
                dbSession.TransactionCommit();
            }
            catch (Exception error)
            {
                // Undoes any partial update, then rethrows the same exception to the caller.
                dbSession.TransactionRollback();
                throw error;
            }
        }

        /// <summary>
        /// [第二版]社區轉民國金轉金科目 2015/11/30
        ///
        ///     PS: 改動點如下：
        ///         (1) 讀取科目獨特性
        ///         (2) 刪除轉出科目
        ///         (3) 金流表交易對象改成轉入會計科目
        /// </summary>
        /// <param name="dbSession">DB session</param>
        /// <param name="from_subjectGuid">轉出科目GUID</param>
        /// <param name="to_subjectGuid">轉入科目GUID</param>
        public static void ShiftSubjectContent_ForCenter(DbSession dbSession, string from_subjectGuid, string to_subjectGuid)
        {
            // Checked before the transaction opens, so this case throws with nothing to roll back.
            if (from_subjectGuid.Equals(to_subjectGuid)) { throw new Exception("錯誤，選取到相同的科目。"); }

            // Moves an AssetCenter subject to a new GUID. The target may have no flows and no
            // Subject row. Every AssetFlow reference to the source is repointed to the target, the
            // source row is copied under the new GUID, and the old row is deleted, all in one
            // transaction.
            try
            {
                DataRow fromSubject = null;

                // Step 1> 交易啟動
                dbSession.TransactionBegin();

                // Step 2> 查詢目的科目是否已有轉出金流記錄
                int countNumber = dbSession.QueryScaleData(
                    AssetFlow.TABLE_NAME,
                    new string[] { AssetFlow.COL_1_FROM_SUBJECT_GUID },
                    new object[] { to_subjectGuid });

                // The scalar that QueryScaleData returns for the source column is compared with
                // zero. Anything above zero means the target already appears in flows, and the
                // move is refused.
                if (countNumber > 0) { throw new Exception("錯誤，目標科目已有金流紀錄。"); }

                // Step 3> 查詢目的科目是否已有轉入金流記錄
                countNumber = dbSession.QueryScaleData(
                    AssetFlow.TABLE_NAME,
                    new string[] { AssetFlow.COL_2_TO_SUBJECT_GUID },
                    new object[] { to_subjectGuid });

                // The same check on the receiving column, so neither flow column may reference the
                // target yet.
                if (countNumber > 0) { throw new Exception("錯誤，目標科目已有金流紀錄。"); }


                // Step 4> 查詢所有相關科目
                List<string> subjectGuids = new List<string>();
                // Both GUIDs are fetched in one IN query, so the checks below can tell which of
                // them already exist.
                subjectGuids.Add(from_subjectGuid);
                subjectGuids.Add(to_subjectGuid);

                DataTable subjectResult = dbSession.QueryDataTable(
                    Subject.TABLE_NAME,
                    new string[] { Subject.COL_0_GUID },
                    new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                    new object[] { subjectGuids });

                // 先建字典表

                // 2015/12/10 (1) 讀取科目獨特性
                Dictionary<string, int> tempSubjectDictionary = new Dictionary<string, int>();

                // Builds a map from GUID to category and keeps the source row for copying later.
                // Dictionary.Add throws if the query returns the same GUID twice, and the
                // transaction is then rolled back.
                foreach (DataRow row in subjectResult.Rows)
                {
                    string tempSubjectGuid = row[Subject.COL_0_GUID].ToString();

                    tempSubjectDictionary.Add(tempSubjectGuid, Convert.ToInt32(row[Subject.COL_3_CATEGORY]));

                    if (tempSubjectGuid.Equals(from_subjectGuid))
                    {
                        fromSubject = row;
                    }
                }

                // The source must exist and have category AssetCenter. Any other category is
                // refused before anything is written.
                if (tempSubjectDictionary.ContainsKey(from_subjectGuid))
                {
                    if (SubjectCategory.AssetCenter != (SubjectCategory)tempSubjectDictionary[from_subjectGuid])
                    {
                        throw new Exception("錯誤，來源科目類型錯誤：" + from_subjectGuid);
                    }
                }
                else { throw new Exception("錯誤，找不到指定的來源科目：" + from_subjectGuid); }

                // The target must not exist yet, because its row is about to be created from the
                // source row.
                if (tempSubjectDictionary.ContainsKey(to_subjectGuid))
                {
                    throw new Exception("錯誤，目標科目已存在：" + to_subjectGuid);
                }


                // Step 5> 更新金流
                dbSession.Update(
                    AssetFlow.TABLE_NAME,
                    new string[] { AssetFlow.COL_1_FROM_SUBJECT_GUID },
                    new object[] { to_subjectGuid },
                    new string[] { AssetFlow.COL_1_FROM_SUBJECT_GUID },
                    new object[] { from_subjectGuid });

                // (3) 金流表交易對象改成轉入會計科目
                dbSession.Update(
                    AssetFlow.TABLE_NAME,
                    new string[] { AssetFlow.COL_2_TO_SUBJECT_GUID },
                    new object[] { to_subjectGuid },
                    new string[] { AssetFlow.COL_2_TO_SUBJECT_GUID },
                    new object[] { from_subjectGuid });

                // Step 8> 複製舊科目至新科目
                fromSubject[COL_0_GUID] = to_subjectGuid;
                // The source row is reused with only its GUID changed, so name, category, account
                // link and dates all carry over to the new subject. It is inserted before the old
                // row is deleted.
                dbSession.Insert(Subject.TABLE_NAME, fromSubject);
                

                // Step 9> 刪除舊科目.
                dbSession.Delete(
                   Subject.TABLE_NAME,
                   new string[] { Subject.COL_0_GUID },
                   new object[] { from_subjectGuid });

                // Commits the flow updates, the insert and the delete together. A failure at any
                // earlier step is rolled back in the catch block.
                dbSession.TransactionCommit();
            }
            catch (Exception error)
            {
                // Undoes every change made since TransactionBegin, then passes the exception to
                // the caller.
                dbSession.TransactionRollback();
                throw error;
            }
        }


        /// <summary>
        /// [v1.1] Query query public fund subjects 2015/10/29
        /// </summary>
        /// <param name="dbSession">DB session</param>
        /// <param name="createTime">The created time of subjects</param>
        /// <returns>科目們</returns>
        public static Subject[] QueryPublickFundSubject(DbSession dbSession, DateTime createTime)
        {
            // Collects the subjects tied to public-fund bank accounts created at or before
            // createTime, looking in both the deposit and the time-deposit tables.
            List<Subject> results = new List<Subject>();
            List<string> accountGuids = new List<string>();

            // Step 1> Query deposit bank account, get accountGuids
            DataTable depositResults = dbSession.QueryDataTable(
                DepositAccount.TABLE_NAME_S,
                new string[] { BankAccount.COL_0_ACCOUNT_GUID },
                new string[] { BankAccount.COL_5_ACCOUNTPURPOSE, BankAccount.COL_4_CREATE_TIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE },
                new object[] { (int)(AccountPurpose.PublicFund), createTime });

            // Account GUIDs from both tables go into one list, which feeds the IN filter in step
            // 3.
            foreach (DataRow row in depositResults.Rows)
            {
                accountGuids.Add(row[BankAccount.COL_0_ACCOUNT_GUID].ToString());
            }

            // Step 2> Query time deposit bank account, get accountGuids
            DataTable timeDepositResults = dbSession.QueryDataTable(
                TimeDepositAccount.TABLE_NAME_S,
                new string[] { BankAccount.COL_0_ACCOUNT_GUID },
                new string[] { BankAccount.COL_5_ACCOUNTPURPOSE, BankAccount.COL_4_CREATE_TIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE },
                new object[] { (int)(AccountPurpose.PublicFund), createTime });

            // The time-deposit table is filtered on the same BankAccount column names, so its
            // accounts enter the list the same way.
            foreach (DataRow row in timeDepositResults.Rows)
            {
                accountGuids.Add(row[BankAccount.COL_0_ACCOUNT_GUID].ToString());
            }

            // Step 3> Query subject where AccountGUID in accountGuids
            DataTable subjectResult = dbSession.QueryDataTable(
                TABLE_NAME,
                new string[] { COL_1_ACCOUNT },
                new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                new object[] { accountGuids });

            // Subjects are matched only by AccountGUID, with no filter on IsLive, on their own
            // dates or on the account's live flag. Subjects renamed by CloseSubject are therefore
            // returned as well.
            foreach (DataRow row in subjectResult.Rows)
            {
                results.Add(new Subject(row));
            }

            return results.ToArray();
        }
        #endregion
    }
}
