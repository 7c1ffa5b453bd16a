/*
 * Keeps a signed ledger of points per owner in the TokenFlow table. Each row is one movement:
 * positive rows are grants and negative rows are deductions, and each carries a type, a batch
 * code, a receipt number, a creation time and a deadline. CreateTokenFlow inserts a grant and then
 * uses it to cover earlier deductions that have an empty code. ChargeToken deducts from positive
 * batches in deadline order inside one transaction. DisposeTokenFlow zeroes a receipt's rows and,
 * when that receipt granted points, voids the batch and puts its deductions back into the
 * empty-code pool. The query methods sum Amount over open rows that exist and have not lapsed at a
 * given moment, and the listing methods add synthetic expiry rows and sort everything with
 * ApartmentTokenFlow.Compare.
 */
using CALLANO.Data.GoodsCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Sytetro.Database;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// Holds only static members and constants; every method works through the DbSession its caller
    /// passes in and keeps no state of its own between calls.
    /// </summary>
    public class TokenFlow
    {
        public const string TOKEN_DISPICH = "*(定期發放)";

        public const string TOKEN_FREEZE = "*(凍結點數)";

        /// <summary>
        /// Every query and write in this class targets this one table, and the COL_ fields below
        /// supply its column names to both the DbSession helpers and the hand-built SQL strings.
        /// </summary>
        public static readonly string TABLE_NAME = "TokenFlow";

        public static readonly string COL_0_GUID = "Guid";  // 義工點數GUID PK

        public static readonly string COL_1_CODE = "Code";  // 案場代碼 IX

        public static readonly string COL_2_TYPE = "Type";      // 義工點數類型

        public static readonly string COL_3_OWNER = "Owner";    // 住戶GUID

        public static readonly string COL_4_DESCRIPTION = "Description";    // 點數異動原因

        public static readonly string COL_5_RECEIPTNUMBER = "ReceiptNumber";  // 收據編號

        public static readonly string COL_6_AMOUNT = "Amount";  // 義工點數

        public static readonly string COL_7_CREATETIME = "CreateTime";    // 發放時間

        public static readonly string COL_8_DEADLINE = "Deadline";       // 逾期時間

        /// <summary>
        /// Every balance and listing query here filters on Closed = 0 (or false), and every insert
        /// in this class writes false, so rows are included until something outside these methods
        /// closes them.
        /// </summary>
        public static readonly string COL_9_CLOSED = "Closed";

        /// <summary>
        /// Stored in the Type column as its integer value and read back with Convert.ToInt32 plus a
        /// cast. FREE sorts before PAID when ChargeToken orders batches of equal deadline.
        /// </summary>
        public enum TokenType
        {
            TOKEN_TYPE_FREE = 0,
            TOKEN_TYPE_PAID = 1,
            TOKEN_TYPE_BOTH = 2,
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' literal in the
        /// concatenated SQL below; a null value becomes the empty string, so a null owner matches
        /// Owner = ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 建立義工點數異動
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="type"></param>
        /// <param name="owner"></param>
        /// <param name="description"></param>
        /// <param name="receiptNumber"></param>
        /// <param name="amount"></param>
        /// <param name="deadlineYM"></param>
        /// <param name="createTime"></param>
        public static void CreateTokenFlow(DbSession dbSession, TokenType type, string owner, string description, string receiptNumber, int amount, string deadlineYM, object createTime = null)
        {
            // 解析逾期時間
            DateTime deadline = DbDateTime.INFINITE_TIME;
            // deadlineYM is read as yyyyMM: the first four characters give the year and the next
            // two the month, and the deadline becomes midnight on the first day of that month.
            if (!string.IsNullOrEmpty(deadlineYM))
            {
                // Any parse failure (string too short, non-digits, or a month outside 1 to 12) is
                // caught, and the grant then never expires instead of the call failing.
                try
                {
                    int year = int.Parse(deadlineYM.Substring(0, 4));
                    int month = int.Parse(deadlineYM.Substring(4, 2));
                    deadline = new DateTime(year, month, 1);
                }
                catch (Exception)
                {
                    deadline = DbDateTime.INFINITE_TIME;
                }
            }

            // When an explicit createTime is given and the deadline is at or before it, the method
            // returns without writing anything, so a grant that would already be expired when it
            // is created is dropped. DateTime.CompareTo(object) needs createTime to be a DateTime.
            // A null createTime skips this check.
            if (createTime != null && deadline.CompareTo(createTime) <= 0)
            {
                return;
            }

            // 產生點數編號
            string code = receiptNumber.Substring(1).Replace("-", "") + (string.IsNullOrEmpty(deadlineYM) ? "" : deadlineYM.Substring(2));

            // The batch code is receiptNumber without its first character and without hyphens,
            // followed by deadlineYM from its third character on; for example, receipt "*AB-C1"
            // with no deadline gives "ABC1". receiptNumber must therefore be non-empty. This
            // method opens no transaction, so the insert and the offsetting updates below run in
            // whatever transaction the caller holds.
            dbSession.Insert(TABLE_NAME,
                new string[] {
                    COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                },
                new object[] {
                    GuidString.New(), code, type, owner, description, receiptNumber, amount, createTime == null ? DbDateTime.SERVER_NOW : createTime, deadline, false
                }
            );

            #region 若結存點數為負值，則補其餘點數扣除

            // 查出該住戶的義工點數流水
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] 
                {
                    COL_0_GUID, COL_2_TYPE, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT
                },
                new string[] { COL_1_CODE, COL_3_OWNER },
                new object[] { "", owner },
                new string[] { COL_7_CREATETIME });

            // dt holds this owner's rows whose Code is empty, oldest CreateTime first. These are
            // the deductions that ChargeToken writes past the end of the available batches and
            // that DisposeTokenFlow detaches from a voided batch. From here on, amount is the part
            // of the new grant still free to cover them.
            foreach (DataRow dr in dt.Rows)
            {
                // Once the grant is used up, the remaining debts are left for a later grant.
                if (amount == 0)
                {
                    break;
                }

                TokenType tmpType = (TokenType)Convert.ToInt32(dr[COL_2_TYPE]);

                // A debt is covered only by a grant of the same type, unless the debt row is
                // TOKEN_TYPE_BOTH, which a grant of any type may cover.
                if (tmpType != TokenType.TOKEN_TYPE_BOTH && tmpType != type)
                {
                    continue;
                }

                string guid = dr[COL_0_GUID].ToString();
                string tmpDescription = dr[COL_4_DESCRIPTION].ToString();

                // tmpAmount is the debt as a positive figure; an Amount of -30 gives 30. Partial
                // cover, with grant 20 and debt 30: a -20 row is written under the new code with
                // the debt's receipt number, the debt is rewritten to -(30 - 20) = -10 and stays
                // in the empty-code pool, and the loop ends. Full cover, with grant 50 and debt
                // 30: the debt row itself is moved into the new batch by replacing its code, type,
                // time and deadline, and 20 stays free for the next debt.
                int tmpAmount = -Convert.ToInt32(dr[COL_6_AMOUNT]);

                // 若該筆點數不足沖扣負值
                if (tmpAmount > amount)
                {
                    // 點數流水再記鍊一筆
                    dbSession.Insert(TABLE_NAME,
                        new string[] {
                            COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                        },
                        new object[] {
                            GuidString.New(), code, type, owner, "補扣" + description, dr[COL_5_RECEIPTNUMBER], -amount, createTime == null ? DbDateTime.SERVER_NOW : createTime, deadline, false
                        }
                    );

                    // 補扣
                    dbSession.Update(TABLE_NAME, new string[] { COL_6_AMOUNT },
                        new object[] { -(tmpAmount - amount) },
                        new string[] { COL_0_GUID },
                        new object[] { guid });

                    // The grant has been spent entirely on this debt, so there is nothing left for
                    // later rows.
                    break;
                }
                else
                {
                    // 流水金額移花接木
                    dbSession.Update(TABLE_NAME, new string[] { COL_1_CODE, COL_2_TYPE, COL_4_DESCRIPTION, COL_7_CREATETIME, COL_8_DEADLINE },
                        new object[] { code, type, "補扣" + tmpDescription, createTime == null ? DbDateTime.SERVER_NOW : createTime, deadline },
                        new string[] { COL_0_GUID },
                        new object[] { guid }
                        );

                    // 供補扣的點數還有
                    amount -= tmpAmount;
                }
            }
            #endregion
        }

        /// <summary>
        /// 作廢義工點數異動
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="receiptNumber"></param>
        public static void DisposeTokenFlow(DbSession dbSession, string receiptNumber, AjustLog ajustLog = null)
        {
            // Set only when this call allocates BackupData itself; only then does the method write
            // the log with AddToDB, and otherwise writing it is left to whoever supplied the
            // dictionary. A dictionary that already has a TokenFlow entry makes Dictionary.Add
            // throw before any transaction starts.
            bool ajustLogCreated = false;
            if (ajustLog != null)
            {
                if (ajustLog.BackupData == null)
                {
                    ajustLog.BackupData = new Dictionary<string, List<AjustLog.RowItem>>();
                    ajustLogCreated = true;
                }
                ajustLog.BackupData.Add(TABLE_NAME, new List<AjustLog.RowItem>());
            }
            try
            {
                // Everything from the backup queries to the log write runs in one transaction, and
                // any exception rolls it back and is rethrown.
                dbSession.TransactionBegin();

                if (ajustLog != null)
                {
                    // Takes a snapshot of Guid, Amount and Description for every non-zero row of
                    // the receipt before they are zeroed, so the log keeps what the rows held
                    // before voiding.
                    DataTable tmpDt = dbSession.QueryDataTable(TABLE_NAME,
                        new string[]
                        {
                            COL_0_GUID, COL_6_AMOUNT, COL_4_DESCRIPTION
                        },
                        new string[]
                        {
                            COL_5_RECEIPTNUMBER, COL_6_AMOUNT
                        },
                        new DbSession.WhereOp[]
                        {
                            DbSession.WhereOp.EQ, DbSession.WhereOp.NE
                        },
                        new object[]
                        {
                            receiptNumber, 0
                        });

                    foreach (DataRow dr in tmpDt.Rows)
                    {
                        ajustLog.BackupData[TABLE_NAME].Add(new AjustLog.RowItem(COL_0_GUID, dr[COL_0_GUID].ToString(), 
                                                            new string[] { COL_6_AMOUNT, COL_4_DESCRIPTION },
                                                            new object[] { dr[COL_6_AMOUNT], dr[COL_4_DESCRIPTION] }));
                    }
                }
                // 找出對沖最後一筆點數
                DataRow dr2 = dbSession.QuerySingleDataRow(TABLE_NAME,
                    new string[] {
                        COL_1_CODE, COL_4_DESCRIPTION
                    },
                    new string[] { COL_5_RECEIPTNUMBER, COL_6_AMOUNT },
                    new DbSession.WhereOp[]
                    {
                        DbSession.WhereOp.EQ, 
                        DbSession.WhereOp.GT
                    },
                    new object[] { receiptNumber, 0 });

                // dr2, read just before this, is a positive row of the receipt, that is, a grant,
                // and its Code names the batch to unwind. It has to be read before the zeroing
                // below, because once its Amount is 0 the "Amount > 0" condition no longer finds
                // it.
                DataTable dt = dbSession.QueryDataTable(TABLE_NAME,
                    new string[] { COL_5_RECEIPTNUMBER },
                    new object[] { receiptNumber });

                // Each row of the receipt gets Amount 0 and a "已作廢 / " prefix on its description.
                // The extra "Amount <> 0" condition skips rows that are already zero, so disposing
                // the same receipt again adds no second prefix.
                foreach (DataRow dr in dt.Rows)
                {
                    string oldDescription = dr[COL_4_DESCRIPTION].ToString();
                    dbSession.Update(TABLE_NAME,
                        new string[] { COL_6_AMOUNT, COL_4_DESCRIPTION },
                        new object[] { 0, "已作廢 / " + oldDescription },
                        new string[] { COL_0_GUID, COL_6_AMOUNT },
                        new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.NE },
                        new object[] { dr[COL_0_GUID], 0 });
                }

                #region 若點數對沖到負值，則須補充沖扣點數
                // No positive row means the receipt only held deductions, so zeroing them is the
                // whole job; the log is still written inside the transaction before it commits.
                if (dr2 == null)
                {
                    if (ajustLogCreated)
                    {
                        ajustLog.AddToDB(dbSession, null);
                    }
                    dbSession.TransactionCommit();
                    return;
                }

                // 供沖扣的義工點數代碼
                string code = dr2[COL_1_CODE].ToString();
                string description = dr2[COL_4_DESCRIPTION].ToString();

                // 查詢出該義工點數代碼下的所有點數流水
                if (ajustLog != null)
                {
                    // Snapshots every row of the batch, including Code and Deadline, because the
                    // two updates below change those columns as well.
                    DataTable tmpDt = dbSession.QueryDataTable(TABLE_NAME,
                        new string[]
                        {
                            COL_0_GUID, COL_1_CODE, COL_6_AMOUNT, COL_4_DESCRIPTION, COL_8_DEADLINE
                        },
                        new string[]
                        {
                            COL_1_CODE
                        },
                        new DbSession.WhereOp[]
                        {
                            DbSession.WhereOp.EQ
                        },
                        new object[]
                        {
                            code
                        });

                    foreach (DataRow dr in tmpDt.Rows)
                    {
                        ajustLog.BackupData[TABLE_NAME].Add(new AjustLog.RowItem(COL_0_GUID, dr[COL_0_GUID].ToString(),
                                                            new string[] { COL_1_CODE, COL_6_AMOUNT, COL_4_DESCRIPTION, COL_8_DEADLINE },
                                                            new object[] { dr[COL_1_CODE], dr[COL_6_AMOUNT], dr[COL_4_DESCRIPTION], dr[COL_8_DEADLINE] }));
                    }
                }
                // Rows of the batch with Amount 0 or more get Amount 0 and the grant's voided
                // description. This includes the grant row zeroed a moment ago, so its description
                // ends up with a single prefix.
                dbSession.Update(TABLE_NAME,
                    new string[]
                    {
                        COL_6_AMOUNT, COL_4_DESCRIPTION
                    },
                    new object[] { 0, "已作廢 / " + description },
                    new string[]
                    {
                        COL_1_CODE, COL_6_AMOUNT
                    },
                    new DbSession.WhereOp[]
                    {
                        DbSession.WhereOp.EQ, 
                        DbSession.WhereOp.GE
                    },
                    new object[]
                    {
                        code, 0
                    });

                // The rows still non-zero under this code are the deductions that had been drawn
                // from the batch. Clearing their Code and removing their deadline returns them to
                // the debt pool that CreateTokenFlow covers. Example: a grant of +100 under code K
                // with deductions -30 and -20 leaves the grant at 0 and two open debts of 30 and
                // 20.
                dbSession.Update(TABLE_NAME,
                    new string[]
                    {
                        COL_1_CODE, COL_8_DEADLINE
                    },
                    new object[] { "", DbDateTime.INFINITE_TIME },
                    new string[]
                    {
                        COL_1_CODE, COL_6_AMOUNT
                    },
                    new DbSession.WhereOp[]
                    {
                        DbSession.WhereOp.EQ,
                        DbSession.WhereOp.NE
                    },
                    new object[]
                    {
                        code, 0
                    });

                // The log is added through the same session before the commit, so a failure here
                // also undoes the voiding.
                if (ajustLogCreated)
                {
                    ajustLog.AddToDB(dbSession, null);
                }
                #endregion
                dbSession.TransactionCommit();
            }
            catch (Exception exception)
            {
                // Rolls back every write since TransactionBegin, including the log rows, and hands
                // the exception back to the caller.
                dbSession.TransactionRollback();
                throw exception;
            }
        }

        /// <summary>
        /// 查詢住戶持有義工點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="apartmentGuid"></param>
        /// <param name="time"></param>
        public static Dictionary<TokenType, int> QueryApartmentTokenMap(DbSession dbSession, string apartmentGuid, DateTime time)
        {
            Dictionary<TokenType, int> result = new Dictionary<TokenType, int>();

            // Sums Amount per Type for one owner over open rows created at or before time whose
            // deadline is strictly after it. The time is written as text with microseconds, so the
            // comparison depends on the database accepting that format. A grant with deadline D
            // stops counting exactly at D.
            string sql = "SELECT " + COL_2_TYPE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME + 
                         " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) + 
                         "' AND " + COL_7_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + 
                         "' AND " + COL_8_DEADLINE + ">'" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                         "' GROUP BY " + COL_2_TYPE;
            DataTable dt = dbSession.QuerySQL(sql);

            foreach (DataRow dr in dt.Rows)
            {
                TokenType type = (TokenType)Convert.ToInt32(dr[0]);
                int amount = Convert.ToInt32(dr[1]);
                // Types that net to zero are left out, so a missing key means a zero balance;
                // negative sums, which are debts larger than the grants, are kept.
                if (amount != 0)
                {
                    result.Add(type, amount);
                }
            }

            return result;
        }

        /// <summary>
        /// 查詢住戶持有義工點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="apartmentGuid"></param>
        /// <param name="time"></param>
        public static Dictionary<TokenType, string> QueryApartmentTokenMap2(DbSession dbSession, string apartmentGuid, DateTime time)
        {
            Dictionary<TokenType, string> result = new Dictionary<TokenType, string>();
            // Uses the same filter as QueryApartmentTokenMap but also counts the rows behind each
            // type, and packs both into "sum;count", for example "120;4". The dayAfter overload of
            // QueryApartmentTokenFlows splits this string back apart. A type whose sum is 0 is
            // dropped even if it has rows.
            string sql = "SELECT " + COL_2_TYPE + ",SUM(" + COL_6_AMOUNT + "),COUNT(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                         " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) +
                         "' AND " + COL_7_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                         "' AND " + COL_8_DEADLINE + ">'" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                         "' GROUP BY " + COL_2_TYPE;
            DataTable dt = dbSession.QuerySQL(sql);

            foreach (DataRow dr in dt.Rows)
            {
                TokenType type = (TokenType)Convert.ToInt32(dr[0]);
                int amount = Convert.ToInt32(dr[1]);
                int count = Convert.ToInt32(dr[2]);
                if (amount != 0 )
                {
                    result.Add(type, amount + ";" + count);
                }
            }

            return result;
        }

        /// <summary>
        /// 查詢住戶持有義工點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="apartmentGuid"></param>
        /// <param name="time"></param>
        public static int QueryApartmentTokenSum(DbSession dbSession, string apartmentGuid, DateTime time)
        {
            Dictionary<TokenType, int> result = new Dictionary<TokenType, int>();

            // Same grouped query as QueryApartmentTokenMap at the given time; the per-type sums
            // are then added into one figure.
            string sql = "SELECT " + COL_2_TYPE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                         " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) +
                         "' AND " + COL_7_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                         "' AND " + COL_8_DEADLINE + ">'" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                         "' GROUP BY " + COL_2_TYPE;
            DataTable dt = dbSession.QuerySQL(sql);

            foreach (DataRow dr in dt.Rows)
            {
                TokenType type = (TokenType)Convert.ToInt32(dr[0]);
                int amount = Convert.ToInt32(dr[1]);
                if (amount != 0)
                {
                    result.Add(type, amount);
                }
            }

            // Debts and credits of different types offset each other: FREE 50 and PAID -20 give
            // 30.
            int sum = 0;
            foreach (TokenType key in result.Keys)
            {
                sum += result[key];
            }

            return sum;
        }

        /// <summary>
        /// 查詢住戶持有義工點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="apartmentGuid"></param>
        public static int QueryApartmentTokenSum(DbSession dbSession, string apartmentGuid)
        {
            Dictionary<TokenType, int> result = new Dictionary<TokenType, int>();

            // Has no CreateTime or Deadline condition, so rows dated in the future and lapsed
            // batches both count toward the total.
            string sql = "SELECT " + COL_2_TYPE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                         " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) +
                         "' GROUP BY " + COL_2_TYPE;
            DataTable dt = dbSession.QuerySQL(sql);

            foreach (DataRow dr in dt.Rows)
            {
                TokenType type = (TokenType)Convert.ToInt32(dr[0]);
                int amount = Convert.ToInt32(dr[1]);
                if (amount != 0)
                {
                    result.Add(type, amount);
                }
            }

            int sum = 0;
            foreach (TokenType key in result.Keys)
            {
                sum += result[key];
            }

            return sum;
        }

        /// <summary>
        /// 查詢住戶持有義工點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="time"></param>
        /// <returns>住戶GUID, 加總值</returns>
        public static Dictionary<string, int> QueryApartmentsTokenSum(DbSession dbSession, DateTime time)
        {
            Dictionary<string, Dictionary<TokenType, int>> resultTemp = new Dictionary<string, Dictionary<TokenType, int>>();

            Dictionary<string, int> resultTemp2 = new Dictionary<string, int>();

            // 住戶GUID, 點數類型, 點數加總
            string sql = "SELECT " + COL_3_OWNER + "," + COL_2_TYPE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                 " WHERE " + COL_9_CLOSED + "=0 AND " + COL_7_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                 "' AND " + COL_8_DEADLINE + ">'" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                 "' GROUP BY " + COL_2_TYPE + "," + COL_3_OWNER;
            // Uses the same open, created, not-yet-lapsed filter for every owner at once, grouped
            // by type and owner, so each (owner, type) pair comes back as one row.
            DataTable tmpDt = dbSession.QuerySQL(sql);

            foreach (DataRow dr in tmpDt.Rows)
            {
                TokenType type = (TokenType)Convert.ToInt32(dr[1]);
                string apartmentGuid = dr[0].ToString();
                int amount = Convert.ToInt32(dr[2]);
                if (amount != 0)
                {
                    // resultTemp maps owner to a per-type sum. The GROUP BY yields each type once
                    // per owner, so the inner Add meets no key twice.
                    if (resultTemp.ContainsKey(apartmentGuid))
                    {
                        resultTemp[apartmentGuid].Add(type, amount);
                    }
                    else
                    {
                        Dictionary<TokenType, int> tmp = new Dictionary<TokenType, int>();
                        tmp.Add(type, amount);
                        resultTemp.Add(apartmentGuid, tmp);
                    }
                }
            }

            // Collapses each owner's per-type sums into one total. An owner whose every type nets
            // to zero does not appear in the result, and the caller should read a missing key as
            // 0.
            foreach (KeyValuePair<string, Dictionary<TokenType, int>> keyValue in resultTemp)
            {
                int sum = 0;
                foreach (TokenType key in keyValue.Value.Keys)
                {
                    sum += keyValue.Value[key];
                }

                if (resultTemp2.ContainsKey(keyValue.Key))
                {
                    resultTemp2[keyValue.Key] += sum;
                }
                else
                {
                    resultTemp2.Add(keyValue.Key, sum);
                }
            }

            return resultTemp2;
        }

        /// <summary>
        /// One line of a ledger listing: the batch code, receipt number, type, description, signed
        /// amount and the time it applies. Listings build these both from stored rows and as
        /// synthetic expiry or opening-balance lines.
        /// </summary>
        public class ApartmentTokenFlow
        {
            public string code;
            public string number;
            public TokenType type;
            public string description;
            public int amount;
            public DateTime time;

            /// <summary>
            /// Orders by time ascending; at equal times the larger amount comes first, so a +50
            /// grant is listed before a -20 deduction made at the same moment.
            /// </summary>
            public static int Compare(ApartmentTokenFlow x, ApartmentTokenFlow y)
            {
                int timeCompare = DateTime.Compare(x.time, y.time);
                if (timeCompare == 0)
                {
                    return y.amount - x.amount;
                }
                else
                {
                    return timeCompare;
                }
            }
        }

        /// <summary>
        /// 查詢住戶義工點數流水
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="apartmentGuid"></param>
        public static List<ApartmentTokenFlow> QueryApartmentTokenFlows(DbSession dbSession, string apartmentGuid, bool IsAll = false)
        {
            // The database server's clock is used as "now", so rows created later than the server
            // time are left out when IsAll is false.
            DateTime now = dbSession.ServerTime;

            List<ApartmentTokenFlow> result = new List<ApartmentTokenFlow>();

            DataTable dt = null;
            // IsAll only decides whether the three queries below require CreateTime <= now. None
            // of them filters on Deadline, so lapsed batches are still listed next to their expiry
            // line.
            if (!IsAll)
            {
                dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] 
                {
                    COL_1_CODE, COL_2_TYPE, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME
                },
                new string[] 
                {
                    COL_7_CREATETIME, COL_9_CLOSED, COL_3_OWNER
                },
                new DbSession.WhereOp[] 
                {
                    DbSession.WhereOp.LE, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ
                },
                new object[]
                {
                    now, false, apartmentGuid
                },
                new string[] { COL_7_CREATETIME, COL_8_DEADLINE, COL_6_AMOUNT + " DESC" });
            }
            else
            {
                dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] 
                {
                    COL_1_CODE, COL_2_TYPE, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME
                },
                new string[] 
                {
                    COL_9_CLOSED, COL_3_OWNER
                },
                new DbSession.WhereOp[] 
                {
                    DbSession.WhereOp.EQ, DbSession.WhereOp.EQ
                },
                new object[]
                {
                    false, apartmentGuid
                },
                new string[] { COL_7_CREATETIME, COL_8_DEADLINE, COL_6_AMOUNT + " DESC" });
            }

            // One entry per stored row, keeping its signed Amount, in CreateTime, Deadline,
            // Amount-descending order until the final sort.
            foreach (DataRow dr in dt.Rows)
            {
                ApartmentTokenFlow amount = new ApartmentTokenFlow();
                amount.type = (TokenType)Convert.ToInt32(dr[COL_2_TYPE]);
                amount.description = dr[COL_4_DESCRIPTION].ToString();
                amount.code = dr[COL_1_CODE].ToString();
                amount.number = dr[COL_5_RECEIPTNUMBER].ToString();
                amount.amount = Convert.ToInt32(dr[COL_6_AMOUNT]);
                amount.time = Convert.ToDateTime(dr[COL_7_CREATETIME]);
                result.Add(amount);
            }

            // 義工點數代碼與商品名稱對應, 每個義工點數代碼都有個服務, 這個是抓取其服務名稱
            // 查詢該住戶的義工點數流水資料
            DataTable ctnDT = null;
            // Collects the descriptions of this owner's positive rows grouped by Code, so each
            // batch's expiry line can be named after what granted it.
            if (!IsAll)
            {
                ctnDT = dbSession.QuerySQL("SELECT " + COL_1_CODE + "," + COL_4_DESCRIPTION +
                    " FROM " + TABLE_NAME + " WHERE " + COL_9_CLOSED + "=0 AND " + COL_7_CREATETIME + "<='" + now.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                        "' AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) + "' AND " + COL_6_AMOUNT + ">0");
            }
            else
            {
                ctnDT = dbSession.QuerySQL("SELECT " + COL_1_CODE + "," + COL_4_DESCRIPTION +
                                    " FROM " + TABLE_NAME + " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) + "' AND " + COL_6_AMOUNT + ">0");
            }


            // A code granted several times keeps every description, in row order, including
            // duplicates; ExtractCodeNames later merges them into one label.
            Dictionary<string, List<string>> ctnDictionary = new Dictionary<string, List<string>>();
            foreach (DataRow dr in ctnDT.Rows)
            {
                string key = dr[0].ToString();
                if (!ctnDictionary.ContainsKey(key))
                {
                    ctnDictionary.Add(key, new List<string>(new string[] { dr[1].ToString() }));
                }
                else
                {
                    ctnDictionary[key].Add(dr[1].ToString());
                }
            }

            // 過期點數
            DataTable dt2 = null;
            // Sums Amount per (Code, Type, Deadline) for the owner; whatever a batch still holds
            // is what lapses at its deadline.
            if (!IsAll)
            {
                dt2 = dbSession.QuerySQL("SELECT " + COL_1_CODE + "," + COL_2_TYPE + "," + COL_8_DEADLINE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                         " WHERE " + COL_9_CLOSED + "=0 AND " + COL_7_CREATETIME + "<='" + now.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                         "' AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) + "' GROUP BY " + COL_1_CODE + "," + COL_2_TYPE + "," + COL_8_DEADLINE + " ORDER BY " + COL_8_DEADLINE);
            }
            else
            {
                dt2 = dbSession.QuerySQL("SELECT " + COL_1_CODE + "," + COL_2_TYPE + "," + COL_8_DEADLINE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                         " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) + "' GROUP BY " + COL_1_CODE + "," + COL_2_TYPE + "," + COL_8_DEADLINE + " ORDER BY " + COL_8_DEADLINE);
            }

            foreach (DataRow dr in dt2.Rows)
            {
                string code = dr[COL_1_CODE].ToString();
                // The SUM column has no alias, so it is read by position.
                int amount = Convert.ToInt32(dr[3]);
                // Only groups with a positive remainder get an expiry line, whether or not the
                // deadline has already passed. A batch of +100 with -30 used gives a -70 line
                // dated at its Deadline, and a batch with DbDateTime.INFINITE_TIME gets a line at
                // that time.
                if (amount > 0)
                {
                    ApartmentTokenFlow flow = new ApartmentTokenFlow();
                    flow.type = (TokenType)Convert.ToInt32(dr[COL_2_TYPE]);
                    // Named after the batch's grant descriptions when any exist. Otherwise the
                    // text is fixed per type, and a TOKEN_TYPE_BOTH group matches no case, so its
                    // description stays null.
                    if (ctnDictionary.ContainsKey(code))
                    {
                        flow.description = "「" + ExtractCodeNames(ctnDictionary[code]) + "」到期";
                    }
                    else
                    {
                        switch (flow.type)
                        {
                            case TokenType.TOKEN_TYPE_FREE: flow.description = "回饋點數到期"; break;
                            case TokenType.TOKEN_TYPE_PAID: flow.description = "加購點數到期"; break;
                        }
                    }
                    flow.amount = -amount;
                    flow.code = code;
                    flow.number = "";
                    flow.time = Convert.ToDateTime(dr[COL_8_DEADLINE]);
                    result.Add(flow);
                }
            }

            // Merges the stored rows and the expiry lines into one timeline using
            // ApartmentTokenFlow.Compare.
            result.Sort(ApartmentTokenFlow.Compare);

            return result;
        }

        // dayAfter = 日曆查詢那一天
        public static List<ApartmentTokenFlow> QueryApartmentTokenFlows(DbSession dbSession, string apartmentGuid, DateTime dayAfter)
        {
            DateTime now = dbSession.ServerTime;

            List<ApartmentTokenFlow> result = new List<ApartmentTokenFlow>();

            // Picks up open rows of the owner created from dayAfter up to the server's current
            // time, both ends inclusive, ordered by CreateTime then Deadline.
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] 
                {
                    COL_1_CODE, COL_2_TYPE, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME
                },
                new string[] 
                {
                    COL_7_CREATETIME, COL_7_CREATETIME, COL_9_CLOSED, COL_3_OWNER
                },
                new DbSession.WhereOp[] 
                {
                    DbSession.WhereOp.LE, DbSession.WhereOp.GE, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ
                },
                new object[]
                {
                    now, dayAfter, false, apartmentGuid
                },
                new string[] { COL_7_CREATETIME, COL_8_DEADLINE });

            Dictionary<TokenType, int> countMap = new Dictionary<TokenType, int>();

            foreach (DataRow dr in dt.Rows)
            {
                ApartmentTokenFlow flow = new ApartmentTokenFlow();
                flow.type = (TokenType)Convert.ToInt32(dr[COL_2_TYPE]);
                flow.description = dr[COL_4_DESCRIPTION].ToString();
                flow.code = dr[COL_1_CODE].ToString();
                flow.number = dr[COL_5_RECEIPTNUMBER].ToString();
                flow.amount = Convert.ToInt32(dr[COL_6_AMOUNT]);
                flow.time = Convert.ToDateTime(dr[COL_7_CREATETIME]);
                result.Add(flow);
                if (countMap.ContainsKey(flow.type))
                {
                    countMap[flow.type] += flow.amount;
                }
                else
                {
                    countMap.Add(flow.type, flow.amount);
                }
            }

            #region 前一日結餘
            // The opening balance is QueryApartmentTokenMap2 taken at dayAfter: balances of rows
            // created by then whose deadline falls after it, summed across types together with
            // their row counts.
            Dictionary<TokenType, string> balanceMap = QueryApartmentTokenMap2(dbSession, apartmentGuid, dayAfter);
            int sum = 0;
            int count = 0;
            foreach (TokenType type in balanceMap.Keys)
            {
                string[] tmp = balanceMap[type].Split(';');
                sum += Int32.Parse(tmp[0]);
                count += Int32.Parse(tmp[1]);
            }
            // count is non-zero only when at least one type had a non-zero sum, so a zero balance
            // adds no summary line. The line is dated dayAfter, which makes Compare place it ahead
            // of every later movement.
            if (count > 0)
            {
                ApartmentTokenFlow flow = new ApartmentTokenFlow();
                flow.type = TokenType.TOKEN_TYPE_BOTH;
                flow.description = dayAfter.ToString("MM 月 dd 日") + " 前結餘";
                flow.code = "";
                flow.number = "*小結";
                flow.amount = sum;
                flow.time = dayAfter;
                result.Add(flow);
            }
            #endregion

            // 義工點數代碼與商品名稱對應, 這只是瑣碎資料
            // 查詢該住戶的義工點數流水資料
            DataTable dt2 = dbSession.QuerySQL("SELECT " + COL_1_CODE + "," + COL_4_DESCRIPTION
                + " FROM " + TABLE_NAME + " WHERE " + COL_9_CLOSED + "=0 AND " + COL_7_CREATETIME + "<='" + now.ToString("yyyy/MM/dd HH:mm:ss.ffffff")
                + "' AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) + "' AND " + COL_6_AMOUNT + ">0");
            // Unlike the other overload, only the first description found for each code is kept
            // and used as-is, without ExtractCodeNames.
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (DataRow dr in dt2.Rows)
            {
                string code = dr[0].ToString();
                if (!map.ContainsKey(code))
                {
                    map.Add(code, dr[1].ToString());
                }
            }

            // 過期點數
            DataTable dt3 = dbSession.QuerySQL("SELECT " + COL_1_CODE + "," + COL_2_TYPE + "," + COL_8_DEADLINE + ",SUM(" + COL_6_AMOUNT + ") FROM " + TABLE_NAME +
                     " WHERE " + COL_9_CLOSED + "=0 AND " + COL_7_CREATETIME + "<='" + now.ToString("yyyy/MM/dd HH:mm:ss.ffffff")
                     + "' AND " + COL_8_DEADLINE + ">'" + dayAfter.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "' AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid)
                     + "' GROUP BY " + COL_1_CODE + "," + COL_2_TYPE + "," + COL_8_DEADLINE + " ORDER BY " + COL_8_DEADLINE);
            // Only batches whose deadline lies after dayAfter get expiry lines. Batches that
            // lapsed earlier are already left out of the opening balance, because
            // QueryApartmentTokenMap2 requires Deadline > dayAfter.
            foreach (DataRow dr in dt3.Rows)
            {
                string code = dr[COL_1_CODE].ToString();
                int tmp = Convert.ToInt32(dr[3]);
                // As in the other overload, the line shows the batch's whole positive remainder as
                // a negative amount at its Deadline, including deadlines still in the future.
                if (tmp > 0)
                {
                    ApartmentTokenFlow flow = new ApartmentTokenFlow();
                    flow.type = (TokenType)Convert.ToInt32(dr[COL_2_TYPE]);
                    if (map.ContainsKey(code))
                    {
                        flow.description = "「" + map[code] + "」到期";
                    }
                    else
                    {
                        switch (flow.type)
                        {
                            case TokenType.TOKEN_TYPE_FREE: flow.description = "回饋點數到期"; break;
                            case TokenType.TOKEN_TYPE_PAID: flow.description = "加購點數到期"; break;
                        }
                    }
                    flow.amount = -tmp;
                    flow.code = code;
                    flow.number = "";
                    flow.time = Convert.ToDateTime(dr[COL_8_DEADLINE]);
                    result.Add(flow);
                }
            }

            // Sorting places the opening line, the stored movements and the expiry lines in time
            // order.
            result.Sort(ApartmentTokenFlow.Compare);

            return result;
        }


        /// <summary>
        /// 沖扣住戶義工點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="apartmentGuid"></param>
        /// <param name="time"></param>
        /// <param name="type"></param>
        /// <param name="charge"></param>
        /// <param name="description"></param>
        public static Dictionary<TokenType, int> ChargeToken(DbSession dbSession, string apartmentGuid, DateTime time, TokenType type, int charge, string description, string receiptNumber, bool force = false)
        {
            // Deductions are passed as positive numbers and written as negative rows; zero is
            // accepted.
            if (charge < 0)
            {
                throw new Exception("扣點數值不得小於零");
            }

            // Every deduction row carries this receipt number, which is what DisposeTokenFlow and
            // GetReservationAmount use to find the rows later.
            if (string.IsNullOrEmpty(receiptNumber))
            {
                throw new Exception("必須提供收據號碼");
            }

            Dictionary<TokenType, int> map = null;

            try
            {
                // The balance read and all inserts share one transaction, and any failure rolls
                // back every row written by this call.
                dbSession.TransactionBegin();

                // map starts as the per-type balance at time and is reduced as deductions are
                // made; the caller receives this reduced map as the remaining balance.
                map = QueryApartmentTokenMap(dbSession, apartmentGuid, time);

                // TOKEN_TYPE_BOTH draws from all types, and the check below is against the net
                // total across types.
                if (type == TokenType.TOKEN_TYPE_BOTH)
                {
                    int totalToken = 0;
                    foreach (TokenType key in map.Keys)
                    {
                        totalToken += map[key];
                    }

                    // Batches are consumed only when the net balance is positive; otherwise
                    // control goes to the else branch, which either writes a forced debt or
                    // throws.
                    if (totalToken > 0)
                    {
                        // A shortfall throws unless force is set. With force set, or with enough
                        // balance, control goes to the else branch that consumes the batches.
                        if (totalToken < charge && !force)
                        {
                            if (!force)
                            {
                                throw new Exception("點數不足");
                            }
                        }
                        else
                        {
                            // Candidate batches are the positive remainders per (Deadline, Type,
                            // Code), ordered by earliest deadline, then type, then code, so points
                            // that lapse soonest are used first. Empty-code debt rows group apart
                            // from the batches and drop out through the HAVING clause because
                            // their sums are negative.
                            DataTable dt = dbSession.QuerySQL("SELECT " + COL_8_DEADLINE + "," + COL_2_TYPE + "," + COL_1_CODE + ",SUM(" + COL_6_AMOUNT + ")" +
                                " FROM " + TABLE_NAME + " WHERE " + COL_9_CLOSED + "=0 AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) +
                                "' AND " + COL_7_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                                "' AND " + COL_8_DEADLINE + ">'" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                                "' GROUP BY " + COL_8_DEADLINE + "," + COL_2_TYPE + "," + COL_1_CODE + " having SUM(Amount)>0 ORDER BY " + COL_8_DEADLINE + "," + COL_2_TYPE + "," + COL_1_CODE);

                            // Worked example: a charge of 80 against a FREE batch holding 50 and a
                            // later PAID batch holding 100 writes -50 to the FREE batch (30 left),
                            // then -30 to the PAID batch, and stops at zero.
                            int restAmount = charge;
                            foreach (DataRow row in dt.Rows)
                            {
                                DateTime deadline = Convert.ToDateTime(row[0]);
                                TokenType tmpType = (TokenType)Convert.ToInt32(row[1]);
                                string code = row[2].ToString();
                                int amount = Convert.ToInt32(row[3]);
                                if (amount <= 0)
                                {
                                    continue;
                                }
                                int ansAmount = (amount < restAmount) ? amount : restAmount;
                                // The returned balance is adjusted per type. A FREE batch drawn
                                // while map has no FREE entry, because FREE netted to zero
                                // overall, is taken off the PAID entry if there is one.
                                if (map.ContainsKey(tmpType))
                                {
                                    map[tmpType] -= ansAmount;
                                }
                                else
                                {
                                    if (tmpType == TokenType.TOKEN_TYPE_FREE)
                                    {
                                        if (map.ContainsKey(TokenType.TOKEN_TYPE_PAID)) 
                                        {
                                            map[TokenType.TOKEN_TYPE_PAID] -= ansAmount;
                                        }
                                    }
                                }

                                // Each deduction copies the batch's code, type and deadline, so
                                // later grouped sums net it against that batch and
                                // DisposeTokenFlow can find it by code.
                                dbSession.Insert(TABLE_NAME, new string[] 
                                {
                                    COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                                },
                                new object[]
                                {
                                    GuidString.New(), code, tmpType, apartmentGuid, description, receiptNumber, -ansAmount, time, deadline, false
                                });
                                restAmount -= ansAmount;
                                if (restAmount == 0)
                                {
                                    break;
                                }
                            }

                            // Anything not covered by a batch, which can happen when force is set,
                            // becomes a TOKEN_TYPE_BOTH debt with an empty code and no deadline,
                            // for CreateTokenFlow to cover later; map is not reduced by this
                            // remainder.
                            if (restAmount > 0)
                            {
                                dbSession.Insert(TABLE_NAME, new string[] 
                                {
                                    COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                                },
                                new object[]
                                {
                                    GuidString.New(), "", TokenType.TOKEN_TYPE_BOTH, apartmentGuid, description, receiptNumber, -restAmount, time, DbDateTime.INFINITE_TIME, false
                                });
                            }
                        }
                    }
                    else
                    {
                        // With no positive net balance, force records the whole charge as one
                        // TOKEN_TYPE_BOTH debt; without force the call throws.
                        if (force)
                        {
                            dbSession.Insert(TABLE_NAME, new string[] 
                            {
                                COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                            },
                            new object[]
                            {
                                GuidString.New(), "", TokenType.TOKEN_TYPE_BOTH, apartmentGuid, description, receiptNumber, -charge, time, DbDateTime.INFINITE_TIME, false
                            });
                        }
                        else
                        {
                            throw new Exception("沒有可用點數");
                        }
                    }
                }
                else
                {
                    // A specific type can be charged only when map has an entry for it, which
                    // means that type's sum at time is non-zero.
                    if (map.ContainsKey(type))
                    {
                        int balance = map[type];
                        // When the type's balance is below the charge and force is not set, the
                        // call throws "點數不足" and the transaction is rolled back.
                        if (balance < charge && !force)
                        {
                            if (force)
                            {
                                dbSession.Insert(TABLE_NAME, new string[] 
                                {
                                    COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                                },
                                new object[]
                                {
                                    GuidString.New(), "", type, apartmentGuid, description, receiptNumber, balance - charge, time, DbDateTime.INFINITE_TIME, false
                                });
                            }
                            else
                            {
                                throw new Exception("點數不足");
                            }
                        }
                        else
                        {
                            // The returned balance for this type is reduced by the full charge up
                            // front, before any batch is touched.
                            map[type] -= charge;

                            // Same earliest-deadline-first selection as the BOTH path, but only
                            // batches of this type, and ordered by Deadline then Code.
                            DataTable dt = dbSession.QuerySQL("SELECT " + COL_8_DEADLINE + "," + COL_1_CODE + ",SUM(" + COL_6_AMOUNT + ")" +
                                " FROM " + TABLE_NAME + " WHERE " + COL_9_CLOSED + "=0 AND " + COL_2_TYPE + "=" + ((int)type).ToString() + " AND " + COL_3_OWNER + "='" + EscapeSql(apartmentGuid) +
                                "' AND " + COL_7_CREATETIME + "<='" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                                "' AND " + COL_8_DEADLINE + ">'" + time.ToString("yyyy/MM/dd HH:mm:ss.ffffff") +
                                "' GROUP BY " + COL_8_DEADLINE + "," + COL_1_CODE + " having SUM(Amount)>0 ORDER BY " + COL_8_DEADLINE + "," + COL_1_CODE);

                            // 沖扣點數
                            int restAmount = charge;
                            foreach (DataRow row in dt.Rows)
                            {
                                DateTime deadline = Convert.ToDateTime(row[0]);
                                string code = row[1].ToString();
                                int amount = Convert.ToInt32(row[2]);
                                if (amount > 0)
                                {
                                    int ansAmount = (amount < restAmount) ? amount : restAmount;
                                    dbSession.Insert(TABLE_NAME, new string[] 
                                    {
                                        COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                                    },
                                    new object[]
                                    {
                                        GuidString.New(), code, type, apartmentGuid, description, receiptNumber, -ansAmount, time, deadline, false
                                    });

                                    restAmount -= ansAmount;
                                    if (restAmount == 0)
                                    {
                                        break;
                                    }
                                }
                            }

                            // Any part not covered by this type's batches becomes a same-type debt
                            // with an empty code and no deadline, which a later grant of this type
                            // will cover.
                            if (restAmount > 0)
                            {
                                dbSession.Insert(TABLE_NAME, new string[] 
                                {
                                    COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                                },
                                new object[]
                                {
                                    GuidString.New(), "", type, apartmentGuid, description, receiptNumber, -restAmount, time, DbDateTime.INFINITE_TIME, false
                                });
                            }
                        }
                    }
                    else
                    {
                        // No entry means the type nets to zero or has no rows; force then writes
                        // the whole charge as a same-type debt.
                        if (force)
                        {
                            dbSession.Insert(TABLE_NAME, new string[] 
                            {
                                COL_0_GUID, COL_1_CODE, COL_2_TYPE, COL_3_OWNER, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME, COL_8_DEADLINE, COL_9_CLOSED
                            },
                            new object[]
                            {
                                GuidString.New(), "", type, apartmentGuid, description, receiptNumber, -charge, time, DbDateTime.INFINITE_TIME, false
                            });
                        }
                        else
                        {
                            throw new Exception("沒有可用點數");
                        }
                    }
                }

                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                // Undoes every insert made since TransactionBegin before handing the exception
                // back to the caller.
                dbSession.TransactionRollback();
                throw e;
            }

            return map;
        }

        #region [加購]扣點時比對實際扣點是否與紀錄相同
        /// <summary>
        /// 扣點時取得已扣金額
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="ReservationGUID"></param>
        /// <returns></returns>
        public static int GetReservationAmount(DbSession dbSession, string ReservationGUID)
        {
            // Reservation rows use "*" followed by the reservation GUID as their receipt number.
            // Every such row is summed regardless of Closed, time or deadline, so deductions make
            // the result negative.
            DataTable dt = dbSession.QuerySQL("SELECT SUM(" + COL_6_AMOUNT + ")" +
                                              " FROM " + TABLE_NAME + " WHERE " + COL_5_RECEIPTNUMBER + "='*" + EscapeSql(ReservationGUID) + "'");
            if (dt.Rows.Count == 1)
            {
                // SQL SUM over no matching rows returns a single NULL row, so this is the branch
                // that normally reports that nothing was charged for the reservation.
                if (!dt.Rows[0].IsNull(0))
                {
                    return Convert.ToInt32(dt.Rows[0][0]);
                }
                else
                {
                    throw new Exception("查無扣點紀錄");
                }
            }
            else
            {
                throw new Exception("查無扣點紀錄");
            }
        }

        /// <summary>
        /// 扣點時取得已扣點數
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="ReservationGUID"></param>
        /// <returns></returns>
        public static List<ApartmentTokenFlow> GetReservationApartmentToken(DbSession dbSession, string ReservationGUID)
        {
            // The server clock bounds CreateTime, so rows dated after it are left out of the
            // result.
            DateTime now = dbSession.ServerTime;

            List<ApartmentTokenFlow> result = new List<ApartmentTokenFlow>();

            // Lists the open rows of one reservation receipt in CreateTime, Deadline order. Unlike
            // the ledger listings, no expiry lines are added and the list is not re-sorted with
            // Compare.
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] 
                {
                    COL_1_CODE, COL_2_TYPE, COL_4_DESCRIPTION, COL_5_RECEIPTNUMBER, COL_6_AMOUNT, COL_7_CREATETIME
                },
                new string[] 
                {
                    COL_7_CREATETIME, COL_9_CLOSED, COL_5_RECEIPTNUMBER
                },
                new DbSession.WhereOp[] 
                {
                    DbSession.WhereOp.LE, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ
                },
                new object[]
                {
                    now, false, "*" + ReservationGUID
                },
                new string[] { COL_7_CREATETIME, COL_8_DEADLINE });

            foreach (DataRow dr in dt.Rows)
            {
                ApartmentTokenFlow amount = new ApartmentTokenFlow();
                amount.type = (TokenType)Convert.ToInt32(dr[COL_2_TYPE]);
                amount.description = dr[COL_4_DESCRIPTION].ToString();
                amount.code = dr[COL_1_CODE].ToString();
                amount.number = dr[COL_5_RECEIPTNUMBER].ToString();
                amount.amount = Convert.ToInt32(dr[COL_6_AMOUNT]);
                amount.time = Convert.ToDateTime(dr[COL_7_CREATETIME]);
                result.Add(amount);
            }

            return result;
        }
        #endregion
        /// <summary>
        /// 萃取義工點數代碼名稱列表中共通部分
        /// </summary>
        /// <param name="codeNames"></param>
        /// <returns></returns>
        public static string ExtractCodeNames(List<string> codeNames)
        {
            // Maps a template to its distinct values. The text between the first '(' and the first
            // ')' is the value, and the rest with "({0})" in its place is the key. A string
            // without such a pair uses the key "{0}" and the whole string as the value.
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>();
            foreach (string str in codeNames)
            {
                int start = str.IndexOf('(');
                int end = str.IndexOf(')');
                string key = "{0}";
                string value = str;
                // Proceeds only when '(' exists and the first ')' comes after it; if the ')' is
                // missing or comes earlier, the string is treated as having no bracketed part.
                if (!(start < 0 || end < start))
                {
                    key = str.Substring(0, start) + "({0})" + str.Substring(end + 1);
                    value = str.Substring(start + 1, end - start - 1);
                }

                // Repeated values under one template are stored once, so several grants with the
                // same description collapse into one name.
                if (map.ContainsKey(key))
                {
                    if (!map[key].Contains(value))
                    {
                        map[key].Add(value);
                    }
                }
                else
                {
                    map.Add(key, new List<string>(new string[] { value }));
                }
            }

            List<string> list = new List<string>();
            List<string> tmp = new List<string>(map.Keys);
            // Templates and their values are both sorted with the default string comparison, so
            // the output does not depend on the order of the input rows.
            tmp.Sort();
            foreach (string key in tmp)
            {
                map[key].Sort();
                string vals = string.Join("、", map[key]);
                // Example: "Yoga(Mon)" and "Yoga(Wed)" give "Yoga(Mon、Wed)". When the joined
                // values run past 15 characters, only the first value is kept, and "、..." is added
                // after it only when there is more than one template. The check is on the template
                // count, not on how many values were dropped.
                if (vals.Length > 15)
                {
                    if (map.Count > 1)
                    {
                        vals = map[key][0] + "、...";
                    }
                    else
                    {
                        vals = map[key][0];
                    }
                }
                list.Add(key.Replace("{0}", vals));
            }
            
            // The label for each template is joined with a full-width comma into the single name
            // shown in expiry lines.
            return string.Join("，", list);
        }
    }
}
