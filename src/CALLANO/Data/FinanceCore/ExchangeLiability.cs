/*
 * Represents an exchange liability: a stored order to move an amount from one subject to another,
 * which is later settled into asset flows. An instance is built either from arguments or from a
 * row of the Liability table, and is saved with AddToDB. In that row the target subject and the
 * extra parameters share one column, packed by values and unpacked by setDataRow. Exchange settles
 * the order in one transaction and records the new citation number both in the row and on the
 * instance. Parameters by position control whether the source subject is closed and whether a new
 * deposit or time-deposit account with its own subject becomes the target.
 */
using System;
using System.Data;
using System.Collections.Generic;

using System.Text;

using Sytetro.Database;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// 兑换款
    /// </summary>
    public class ExchangeLiability : ILiability
    {
        /// <summary>
        /// 便捷构造函数
        /// </summary>
        /// <param name="fromSubjectGuid">来款方科目</param>
        /// <param name="toSubjectGuid">目标科目</param>
        /// <param name="amount">金额</param>
        /// <param name="paramStrings">补充参数</param>
        public ExchangeLiability(string creatorGuid, string title, string fromSubjectGuid, string toSubjectGuid, int amount, string[] paramStrings, DateTime begin, DateTime end)
        {
            // A fresh GUID and the current time are set here, so each instance built this way is a
            // new liability that has not been saved yet.
            LiabilityGUID = GuidString.New();
            CreateTime = DateTime.Now;
            this.Title = title;
            this.DateBegin = begin;
            this.DateEnd = end;
            this.FromSubjectGuid = fromSubjectGuid;
            this.ToSubjectGuid = toSubjectGuid;
            this.Amount = amount;
            // Params is copied into a new list, so later changes to the caller's array do not
            // reach it; a null array makes AddRange throw.
            this.Params = new List<string>();
            this.Params.AddRange(paramStrings);
            this.CreatorGuid = creatorGuid;
            // An empty citation number keeps IsExchanged false until Exchange succeeds.
            this.CitationNumber = "";
        }

        /// <summary>
        /// 从兑款单构造
        /// </summary>
        /// <param name="dbSession">数据库会话实例</param>
        /// <param name="liabilityGuid">兑款单唯一值</param>
        public ExchangeLiability(DbSession dbSession, string liabilityGuid)
        {
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new string[] { Liability.COL_0_GUID }, new object[] { liabilityGuid });
            setDataRow(row);
        }

        /// <summary>
        /// 从数据行对象构造
        /// </summary>
        /// <param name="row">含兑款单唯一值</param>
        public ExchangeLiability(DataRow row)
        {
            setDataRow(row);
        }

        /// <summary>
        /// 保存兑款单
        /// </summary>
        /// <param name="dbSession">数据库会话实例</param>
        public void AddToDB(DbSession dbSession)
        {
            dbSession.TransactionBegin();
            try
            {
                // The check on DateBegin runs before the insert, so if FinanceClosed.TestTime
                // throws, nothing is inserted and the transaction is rolled back.
                FinanceClosed.TestTime(dbSession, DateBegin);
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
        /// 设置兑款单参数
        /// </summary>
        /// <param name="row">兑款单数据行</param>
        private void setDataRow(DataRow row)
        {
            LiabilityGUID = row[Liability.COL_0_GUID].ToString();
            Title = row[Liability.COL_2_TITLE].ToString();
            DateBegin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
            DateEnd = Convert.ToDateTime(row[Liability.COL_4_DATEEND]);
            CreatorGuid = row[Liability.COL_5_CREATOR].ToString();
            FromSubjectGuid = row[Liability.COL_6_APARTMENT].ToString();
            CitationNumber = row[Liability.COL_8_RECEIPT].ToString();
            Amount = Convert.ToInt32(row[Liability.COL_A_CHARGE]);
            // The column holds the target subject GUID followed by Base64 parameters, joined with
            // ';'. For example "abc;MQ==" gives ToSubjectGuid "abc" and Params ["1"], and a value
            // with no ';' gives empty Params. Base64 text never contains ';', so a parameter with
            // ';' in it survives the split.
            string[] cStrings = row[Liability.COL_C_DISCOUNTS].ToString().Split(';');
            ToSubjectGuid = cStrings[0];
            Params = new List<string>();
            for (int i = 1; i < cStrings.Length; ++i)
            {
                Params.Add(Encoding.UTF8.GetString(Convert.FromBase64String(cStrings[i])));
            }
            CreateTime = Convert.ToDateTime(row[Liability.COL_D_CREATETIME]);
        }

        /// <summary>
        /// 存储兑款单的表格的列名集合
        /// </summary>
        /// <returns>返回此列名集合</returns>
        private string[] columnNames
        {
            get
            {
                // The order must match values entry for entry, because Insert pairs the two arrays
                // by position; both hold 15 entries.
                return new string[]
                {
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

        /// <summary>
        /// 兑款单的初始列值
        /// </summary>
        /// <returns>返回此初始列值</returns>
        protected virtual object[] values
        {
            get
            {
                // This is the encoding side of setDataRow. Each parameter is UTF-8 encoded and
                // then Base64 encoded, so ToSubjectGuid must not itself contain ';' or the round
                // trip will split it.
                List<string> cStrings = new List<string>();
                cStrings.Add(ToSubjectGuid);
                foreach (string s in Params)
                {
                    cStrings.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(s)));
                }
                return new object[]
                {
                    LiabilityGUID,
                    255,
                    Title,
                    DateBegin,
                    DateEnd,
                    CreatorGuid,
                    FromSubjectGuid,
                    "EXCHANGE",
                    CitationNumber,
                    "",
                    Amount,
                    0,
                    String.Join(";", cStrings.ToArray()),
                    CreateTime,
                    true
                };
            }
        }

        /// <summary>
        /// 兑款的唯一值
        /// </summary>
        public string LiabilityGUID { get; private set; }

        /// <summary>
        /// 标题。
        /// </summary>
        public string Title { get; protected set; }

        /// <summary>
        /// 来款方科目。
        /// </summary>
        public string FromSubjectGuid { get; private set; }

        /// <summary>
        /// 目标方科目。
        /// </summary>
        public string ToSubjectGuid { get; protected set; }

        /// <summary>
        /// 金额。总和，非单号。
        /// </summary>
        public int Amount { get; protected set; }

        /// <summary>
        /// 开始日期。
        /// </summary>
        public DateTime DateBegin { get; protected set; }

        /// <summary>
        /// 结束日期。单号产生的时间。
        /// </summary>
        public DateTime DateEnd { get; protected set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; protected set; }

        /// <summary>
        /// 创建人身份唯一值。
        /// </summary>
        public string CreatorGuid { get; protected set; }

        /// <summary>
        /// 单号。可为空。
        /// </summary>
        public string CitationNumber { get; protected set; }

        /// <summary>
        /// 补充参数
        /// </summary>
        public List<string> Params { get; set; }

        /// <summary>
        /// 是否在兑款后关闭科目。
        /// </summary>
        public bool IsCloseAfterExchange
        {
            get
            {
                // This reads the same flag that Exchange tests before it calls
                // Subject.CloseSubject: the first parameter equal to "1".
                if (Params.Count > 0)
                {
                    return Params[0] == "1";
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 是否已兑款。
        /// </summary>
        public bool IsExchanged
        {
            get
            {
                // This is true once a citation number exists, either loaded from the row or set
                // after a committed Exchange.
                return !String.IsNullOrEmpty(CitationNumber);
            }
        }

        /// <summary>
        /// 进行兑付。实际上是按照参数产生资金流水，科目流水。
        /// </summary>
        /// <param name="dbSession">数据库会话实例</param>
        /// <param name="exchangerGuid">操作者身份登陆实例的唯一值</param>
        /// <returns>返回此产生的单号</returns>
        public String Exchange(DbSession dbSession, String exchangerGuid, DateTime time)
        {
            try
            {
                dbSession.TransactionBegin();

                // The receipt column is re-read from the database rather than taken from
                // CitationNumber, so a stale instance cannot settle a liability that was already
                // settled elsewhere.
                DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new string[] { Liability.COL_8_RECEIPT }, new string[] { Liability.COL_0_GUID }, new object[] { LiabilityGUID });
                if (row == null)
                {
                    // When no row has this GUID, the method returns null and writes nothing.
                    dbSession.TransactionCommit();
                    return null;
                }
                else if (row[Liability.COL_8_RECEIPT].ToString().Length > 0)
                {
                    // An existing citation number is returned unchanged and no flows are written,
                    // so a repeated call adds nothing new.
                    dbSession.TransactionCommit();
                    return row[Liability.COL_8_RECEIPT].ToString();
                }

                // The number is fetched inside the transaction before any write, and it is used
                // for the flow and for the liability row.
                string citationNumber = Liability.QueryLastestProcessNumber(dbSession, AssetFlow.CITATIONNUMBER_EXCHANGE, time);

                if (Params.Count > 0 && Params[0] == "1")
                {
                    Subject.CloseSubject(dbSession, FromSubjectGuid, Amount, time);
                }

                string toSubjectGuid = ToSubjectGuid;
                // When the target is "-d", a new deposit account and an AssetDeposit subject are
                // created and used as the target. Params then must hold at least six entries: [1]
                // is the subject name, [2] the bank code (only its first space-separated token is
                // kept), [3] the account code, [4] the account name, [5] the comment, and [6] an
                // optional purpose that defaults to 1. Too few entries throw, and everything is
                // rolled back.
                if (ToSubjectGuid == "-d")
                {
                    String accountGuid = GuidString.New();
                    dbSession.Insert(DepositAccount.TABLE_NAME_S, new string[] {
                        BankAccount.COL_0_ACCOUNT_GUID,
                        BankAccount.COL_1_ACCOUNT_COMMENT,
                        BankAccount.COL_2_BANK_CODE,
                        BankAccount.COL_3_BANK_ACCOUNT_CODE,
                        BankAccount.COL_4_CREATE_TIME,
                        BankAccount.COL_5_ACCOUNTPURPOSE,
                        BankAccount.COL_6_IS_LIVE,
                        DepositAccount.COL_7_BANK_ACCOUNT_NAME
                    }, new object[] {
                        accountGuid,
                        Params[5],
                        Params[2].Split(' ')[0],
                        Params[3],
                        time,
                        Params.Count > 6 ? Convert.ToInt32(Params[6]) : 1,
                        true,
                        Params[4]
                    });

                    String subjectGuid = GuidString.New();
                    dbSession.Insert(Subject.TABLE_NAME, 
                        new string[] { 
                            Subject.COL_0_GUID, 
                            Subject.COL_1_ACCOUNT, 
                            Subject.COL_2_NAME, 
                            Subject.COL_3_CATEGORY, 
                            Subject.COL_5_UPDATETIME, 
                            Subject.COL_6_CREATETIME, 
                            Subject.COL_7_ISLIVE }, 
                        new object[] { subjectGuid, accountGuid, Params[1], SubjectCategory.AssetDeposit, time, time, true });
                    toSubjectGuid = subjectGuid;
                }
                else if (ToSubjectGuid == "-t")
                {
                    String accountGuid = GuidString.New();
                    dbSession.Insert(TimeDepositAccount.TABLE_NAME_S, new string[] {
                        BankAccount.COL_0_ACCOUNT_GUID,
                        BankAccount.COL_1_ACCOUNT_COMMENT,
                        BankAccount.COL_2_BANK_CODE,
                        BankAccount.COL_3_BANK_ACCOUNT_CODE,
                        BankAccount.COL_4_CREATE_TIME,
                        BankAccount.COL_5_ACCOUNTPURPOSE,
                        BankAccount.COL_6_IS_LIVE,
                        TimeDepositAccount.COL_7_TIME_BEGIN,
                        TimeDepositAccount.COL_8_TIME_END,
                        TimeDepositAccount.COL_9_BANK_INTEREST_RATE
                    }, new object[] {
                        accountGuid,
                        Params[6],
                        Params[2],
                        Params[3],
                        time,
                        Params.Count > 7 ? Convert.ToInt32(Params[7]) : 1,
                        true,
                        DateTime.Parse(Params[4]),
                        DateTime.Parse(Params[5]),
                        0
                    });

                    String subjectGuid = GuidString.New();
                    dbSession.Insert(Subject.TABLE_NAME,
                        new string[] { 
                            Subject.COL_0_GUID, 
                            Subject.COL_1_ACCOUNT, 
                            Subject.COL_2_NAME, 
                            Subject.COL_3_CATEGORY, 
                            Subject.COL_5_UPDATETIME, 
                            Subject.COL_6_CREATETIME, 
                            Subject.COL_7_ISLIVE },
                        new object[] { subjectGuid, accountGuid, Params[1], SubjectCategory.AssetTimeDeposit, time, time, true });
                    toSubjectGuid = subjectGuid;
                }

                // The flow uses toSubjectGuid, which may be the newly created subject, while
                // ToSubjectGuid on the instance still holds "-d" or "-t".
                AssetFlow assetFlow = new AssetFlow();
                assetFlow.CreatorGUID = exchangerGuid;
                assetFlow.SetLiability(this);
                assetFlow.FromSubjectGUID = FromSubjectGuid;
                assetFlow.ToSubjectGUID = toSubjectGuid;
                assetFlow.Owner = Params.Count == 1 ? Params[0] : "";
                assetFlow.Title = this.Title;
                assetFlow.Title2 = "";
                assetFlow.CreateTime = assetFlow.UpdateTime = time;
                assetFlow.ReceiptNumber = citationNumber;
                assetFlow.PasteNumber = "";
                assetFlow.CitationNumber2 = citationNumber;
                assetFlow.AddToDB(dbSession, Amount);

                // Storing the receipt marks the row as settled; DateEnd becomes the exchange time.
                dbSession.Update(Liability.TABLE_NAME,
                    new string[] { Liability.COL_4_DATEEND, Liability.COL_8_RECEIPT }, new object[] { 
                        time, 
                        citationNumber
                    },
                    new string[] { Liability.COL_0_GUID }, new object[] { LiabilityGUID });

                dbSession.TransactionCommit();

                // The instance fields change only after the commit, so a failed exchange leaves
                // this object as it was.
                CitationNumber = citationNumber;
                DateEnd = time;
                return citationNumber;
            }
            catch (Exception)
            {
                // Any failure, including a bad parameter index or a date that cannot be parsed,
                // undoes every insert and update from this call before the exception is passed on.
                dbSession.TransactionRollback();
                throw;
            }
        }

        /// <summary>
        /// 生成欠款凭证的凭证对账密码。
        /// </summary>
        /// <param name="liability">欠款实例引用</param>
        /// <returns>返回此凭证对账密码</returns>
        public static string ComupteWriteOffCode(ExchangeLiability liability)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // The code depends only on the GUID, so the same liability always yields the same
            // code.
            byte[] bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(liability.LiabilityGUID));
            // A 16-byte MD5 gives 24 Base64 characters ending in "=="; after the padding is
            // removed and the text is upper-cased, the first 11 characters follow "3", making a
            // 12-character code.
            return "3" + Convert.ToBase64String(bytes).Replace("=", "").ToUpper().Substring(0, 11);
        }
    }
}
