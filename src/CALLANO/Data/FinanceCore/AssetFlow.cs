/*
 * Loads, stores and reports ledger movements of an amount from one subject to another in the
 * AssetFlow table, with an optional link to a liability record. Instances are filled from a
 * DataRow by setDataRow, whether they come from a GUID lookup or from the query methods. New rows
 * are written through AddToDB inside a transaction. The static report methods prepend an unsaved
 * opening-balance row built from amount sums before a start date. The remaining statics issue the
 * next running number for paste and citation numbers by reading the current MAX of a string column
 * and adding one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Sytetro.Database;
using Sytetro.GuidUtility;
namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// One instance mirrors one AssetFlow row. Most fields are public and copied straight from or
    /// to the table's columns, while Amount and the liability link can only be changed through the
    /// methods below.
    /// </summary>
    public class AssetFlow
    {
        /// <summary>
        /// Receipt-number prefixes: the bare string is the family prefix and each variant adds one
        /// letter to it; they are used only as constants here and are never parsed in this class.
        /// </summary>
        public readonly static string RECEIPTNUMBER_INCOME = "收";
        public readonly static string RECEIPTNUMBER_INCOME_CASH = "收A";
        public readonly static string RECEIPTNUMBER_INCOME_CHECK = "收B";
        public readonly static string RECEIPTNUMBER_INCOME_DEPOSIT = "收C";
        public readonly static string RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT = "收D";
        public readonly static string RECEIPTNUMBER_INCOME_DEPOSIT_IN_TRANSIT_TEMP = "收DT";
        public readonly static string RECEIPTNUMBER_INCOME_OTHER = "收Z";
        public readonly static string RECEIPTNUMBER_INCOME_ALLTOKEN = "收K";

        /// <summary>
        /// Expense receipt prefixes, built the same way as the income ones: a family string plus
        /// one letter.
        /// </summary>
        public readonly static string RECEIPTNUMBER_EXPENSE = "支";
        public readonly static string RECEIPTNUMBER_EXPENSE_CHECK = "支B";
        public readonly static string RECEIPTNUMBER_EXPENSE_DEPOSIT = "支D";
        public readonly static string RECEIPTNUMBER_EXPENSE_PETTYCASH = "支E";
        public readonly static string RECEIPTNUMBER_EXPENSE_OTHER = "支Z";
 

        /// <summary>
        /// Paste-number prefixes. AcceptPastedNumbers builds its numbers from the same leading
        /// string followed by a group key and a five-digit counter.
        /// </summary>
        public readonly static string PASTENUMBER_PREFIX = "憑";
        public readonly static string PASTENUMBER_INCOME_CASH = "憑A";
        public readonly static string PASTENUMBER_INCOME_CHECK = "憑B";
        public readonly static string PASTENUMBER_INCOME_DEPOSIT = "憑C";
        public readonly static string PASTENUMBER_INCOME_DEPOSIT_IN_TRANSIT = "憑D";
        public readonly static string PASTENUMBER_INCOME_OTHER = "憑Z";
        public readonly static string PASTENUMBER_INCOME_ALLTOKEN = "憑K";

        /// <summary>
        /// The only expense entry among the paste prefixes; it shares its trailing letter with the
        /// petty-cash expense receipt prefix.
        /// </summary>
        public readonly static string PASTENUMBER_EXPENSE_PETTYCASH = "憑E";

        /// <summary>
        /// Citation-number prefixes. QueryLastestCitationNumber appends a period and "-NNNNN" to
        /// whichever prefix it is given.
        /// </summary>
        public readonly static string CITATIONNUMBER_INCOME = "存";
        public readonly static string CITATIONNUMBER_INCOME_CITATION_CASH = "存A";
        public readonly static string CITATIONNUMBER_INCOME_CITATION_CHECK = "存B";
        public readonly static string CITATIONNUMBER_INCOME_CITATION_DEPOSIT = "存C";
        public readonly static string CITATIONNUMBER_INCOME_CITATION_DEPOSIT_IN_TRANSIT = "存D";
        public readonly static string CITATIONNUMBER_INCOME_CITATION_OTHER = "存Z";
        public readonly static string CITATIONNUMBER_INCOME_CITATION_ALLTOKEN = "存K";

        /// <summary>
        /// Expense citation prefixes; here the letters A and B mean something other than what they
        /// mean in the income citation prefixes above.
        /// </summary>
        public readonly static string CITATIONNUMBER_EXPENSE = "提";
        public readonly static string CITATIONNUMBER_EXPENSE_CITATION_PETTYCASH = "提A";
        public readonly static string CITATIONNUMBER_EXPENSE_CITATION_CHECK = "提B";

        /// <summary>
        /// Citation prefix for exchange movements; it uses its own leading character rather than
        /// either citation family string.
        /// </summary>
        public readonly static string CITATIONNUMBER_EXCHANGE = "轉X";

        /// <summary>
        /// Labels for check handling: a family string plus one extra character each. Nothing in
        /// this class reads them.
        /// </summary>
        public readonly static string CHECK_PROCESS = "票";
        public readonly static string CHECK_PROCESS_CASHED = "票兌";
        public readonly static string CHECK_PROCESS_UNCASHED = "票退";
        public readonly static string CHECK_PROCESS_BACK = "票還";
        public readonly static string CHECK_PROCESS_COLLECT = "票轉";

        /// <summary>
        /// Table and column names. The COL_ numbering fixes the order that columnNames, values and
        /// the insert arrays in AddToDB must all follow. COL_8_NOTE holds Title2 and COL_B_CITATED
        /// holds CitationNumber2.
        /// </summary>
        public readonly static string TABLE_NAME = "AssetFlow";
        public readonly static string COL_0_GUID = "AssetFlowGUID";
        public readonly static string COL_1_FROM_SUBJECT_GUID = "FromSubjectGUID";
        public readonly static string COL_2_TO_SUBJECT_GUID = "ToSubjectGUID";
        public readonly static string COL_3_LIABILITY = "LiabilityGUID";
        public readonly static string COL_4_AMOUNT = "Amount";
        public readonly static string COL_5_RECEIPTNUMBER = "ReceiptNumber";
        public readonly static string COL_6_OWNER = "Owner";
        public readonly static string COL_7_TITLE = "Title";
        public readonly static string COL_8_NOTE = "Note";
        public readonly static string COL_9_CREATOR = "CreatorGUID";
        public readonly static string COL_A_PASTED = "PasteNumber";
        public readonly static string COL_B_CITATED = "CitationNumber2";
        public readonly static string COL_C_UPDATETIME = "UpdateTime";
        public readonly static string COL_D_CREATETIME = "CreateTime";
        public readonly static string COL_E_ISLIVE = "IsLive";

        /// <summary>
        /// Builds an unsaved flow with a fresh GUID. Both times are set to DateTime.MinValue, which
        /// AddToDB treats as "not set" and replaces with the server's current time.
        /// </summary>
        public AssetFlow()
        {
            // The GUID is created here, so it already exists before AddToDB, and every new
            // AssetFlow() gets a different one. The report methods rely on this for their
            // synthetic balance rows.
            this.AssetFlowGUID = GuidString.New();
            this.CreateTime = DateTime.MinValue;
            this.UpdateTime = DateTime.MinValue;
        }

        /// <summary>
        /// Loads one row by its GUID and copies every column through setDataRow. Any exception from
        /// QuerySingleDataRow or from reading the row reaches the caller.
        /// </summary>
        public AssetFlow(DbSession dbSession, string assetFlowGuid)
        {

            DataRow data = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_GUID }, new object[]{assetFlowGuid});
            setDataRow(data);
        }

        /// <summary>
        /// Wraps a row that is already queried; the query methods use this for every result row.
        /// The row must contain all the columns that setDataRow reads.
        /// </summary>
        public AssetFlow(DataRow row)
        {
            setDataRow(row);
        }

        /// <summary>
        /// The setter is private, so only the constructors and setDataRow can change the identity,
        /// and the insert uses exactly this value.
        /// </summary>
        public string AssetFlowGUID
        {
            get;
            private set;
        }

        /// <summary>
        /// An empty string means the flow has no source subject; this is the form AddToDB
        /// normalises to and the report methods use for their balance rows.
        /// </summary>
        public string FromSubjectGUID = "";
        /// <summary>
        /// Each call builds a new Subject from the database, so the result is not cached. It
        /// returns null when no source GUID is set.
        /// </summary>
        public Subject FromSubject(DbSession dbSession)
        {
            return (!string.IsNullOrEmpty(FromSubjectGUID) ? new Subject(dbSession, FromSubjectGUID) : null);
        }
        /// <summary>
        /// Hands the current FromSubjectGUID to Subject.QuerySubjectBalance; this flow's own Amount
        /// plays no part in the result.
        /// </summary>
        public double FromSubjectBalance2(DbSession dbSession)
        {
            return Subject.QuerySubjectBalance(dbSession, FromSubjectGUID);
        }
        /// <summary>
        /// Used as a display name, including by the report overload with an end date when a row has
        /// no title.
        /// </summary>
        public string FromSubjectName(DbSession dbSession)
        {
            Subject subject = FromSubject(dbSession);
            // When there is no source subject, a fixed fallback label is returned instead of null,
            // so callers can always display the result.
            return (subject != null ? subject.ShowName : "其他");
        }

        /// <summary>
        /// Counterpart to FromSubjectGUID; an empty string means no destination subject.
        /// </summary>
        public string ToSubjectGUID = "";
        public Subject ToSubject(DbSession dbSession)
        {
            return (!string.IsNullOrEmpty(ToSubjectGUID) ? new Subject(dbSession, ToSubjectGUID) : null);
        }
        public double ToSubjectBalance2(DbSession dbSession)
        {
            return Subject.QuerySubjectBalance(dbSession, ToSubjectGUID);
        }
        /// <summary>
        /// Same lookup and the same fallback label as FromSubjectName, but for the destination
        /// side.
        /// </summary>
        public string ToSubjectName(DbSession dbSession)
        {
            Subject subject = ToSubject(dbSession);
            return (subject != null ? subject.ShowName : "其他");
        }

        /// <summary>
        /// The stored form is one type digit followed by the liability's own GUID, for example "3"
        /// plus the GUID for a CheckLiability. This exact string goes into the LiabilityGUID
        /// column.
        /// </summary>
        private string _liabilityGUID = "";
        /// <summary>
        /// Cache for GetLiability. setDataRow clears it and SetLiability fills it, so it follows
        /// the most recent load or set.
        /// </summary>
        private ILiability _liability = null;
        /// <summary>
        /// Decodes _liabilityGUID: the first character picks the class (1 income, 2 expense, 3
        /// check, 4 deposit in transit, 8 petty-cash exchange, 9 exchange) and the rest is handed
        /// to that class's constructor. The result is cached on the first successful lookup.
        /// </summary>
        public ILiability GetLiability(DbSession dbSession)
        {
            // If a cached object exists it is returned at once, even if the dbSession passed in
            // now is a different one.
            if (_liability != null) return _liability;
            // An empty code means no liability. The early return also keeps the [0] index below
            // from running on an empty string.
            if (string.IsNullOrEmpty(_liabilityGUID))
            {
                _liability = null;
                return null;
            }
            else if (_liabilityGUID[0] == '1')
            {
                // Substring(1) removes the type digit, so "1abc" loads the IncomeLiability with
                // GUID "abc".
                string guid = _liabilityGUID.Substring(1);
                _liability = new IncomeLiability(dbSession, guid);
            }
            else if (_liabilityGUID[0] == '2')
            {
                string guid = _liabilityGUID.Substring(1);
                _liability = new ExpenseLiability(dbSession, guid);
            }
            else if (_liabilityGUID[0] == '3')
            {
                string guid = _liabilityGUID.Substring(1);
                _liability = new CheckLiability(dbSession, guid);
            }
            else if (_liabilityGUID[0] == '4')
            {
                string guid = _liabilityGUID.Substring(1);
                _liability = new DepositInTransitLiability(dbSession, guid);
            }
            else if (_liabilityGUID[0] == '8')
            {
                string guid = _liabilityGUID.Substring(1);
                _liability = new PettyCashExchangeLiability(dbSession, guid);
            }
            else if (_liabilityGUID[0] == '9')
            {
                string guid = _liabilityGUID.Substring(1);
                _liability = new ExchangeLiability(dbSession, guid);
            }
            else
            {
                // An unknown leading character gives null, and the stored code is left as it is.
                _liability = null;
            }
            return _liability;
        }
        /// <summary>
        /// Encodes the reverse of GetLiability: the digit that matches the runtime type is put in
        /// front of the liability's GUID, and the object is cached. Digits 5 to 7 are never
        /// produced.
        /// </summary>
        public void SetLiability(ILiability value)
        {
            // Derived types must be tested before their base types. The chain uses "is", so the
            // first class in the chain that matches wins.
            if (value is IncomeLiability)
            {
                IncomeLiability t = value as IncomeLiability;
                this._liabilityGUID = "1" + t.LiabilityGUID;
                this._liability = t;
            }
            else if (value is ExpenseLiability)
            {
                ExpenseLiability t = value as ExpenseLiability;
                this._liabilityGUID = "2" + t.LiabilityGUID;
                this._liability = t;
            }
            else if (value is CheckLiability)
            {
                CheckLiability t = value as CheckLiability;
                this._liabilityGUID = "3" + t.LiabilityGUID;
                this._liability = t;
            }
            else if (value is DepositInTransitLiability)
            {
                DepositInTransitLiability t = value as DepositInTransitLiability;
                this._liabilityGUID = "4" + t.LiabilityGUID;
                this._liability = t;
            }
            else if (value is PettyCashExchangeLiability)
            {
                PettyCashExchangeLiability t = value as PettyCashExchangeLiability;
                this._liabilityGUID = "8" + t.LiabilityGUID;
                this._liability = t;
            }
            else if (value is ExchangeLiability)
            {
                ExchangeLiability t = value as ExchangeLiability;
                this._liabilityGUID = "9" + t.LiabilityGUID;
                this._liability = t;
            }
            else
            {
                // For null or any other ILiability type only the code is cleared; _liability is
                // not assigned in this branch.
                this._liabilityGUID = "";
            }
        }

        /// <summary>
        /// The backing field is written directly by AddToDB, by setDataRow and by the report
        /// methods, which is why Amount itself has no setter.
        /// </summary>
        private double _amount;
        public double Amount {
            get {
                return _amount;
            }
        }

        public string ReceiptNumber = "";
        public string Owner = "";
        public string Title = "";
        /// <summary>
        /// Title2 is read from and written to the Note column (COL_8_NOTE).
        /// </summary>
        public string Title2 = "";
        public string CreatorGUID = "";
        public string PasteNumber = "";
        /// <summary>
        /// CitationNumber2 maps to the CitationNumber2 column. QueryLastestCitationNumber issues
        /// its values.
        /// </summary>
        public string CitationNumber2 = "";
        /// <summary>
        /// Default(DateTime) equals DateTime.MinValue, so a flow created with object initialisers
        /// still counts as "time not set" in AddToDB.
        /// </summary>
        public DateTime UpdateTime;
        public DateTime CreateTime;

        /// <summary>
        /// Copies every column except IsLive into the object. A DBNull in Amount or in either time
        /// column makes the Convert calls throw, whereas text columns become "".
        /// </summary>
        private void setDataRow(DataRow row)
        {
            this.AssetFlowGUID = row[COL_0_GUID].ToString();
            this.FromSubjectGUID = row[COL_1_FROM_SUBJECT_GUID].ToString();
            this.ToSubjectGUID = row[COL_2_TO_SUBJECT_GUID].ToString();
            this._liabilityGUID = row[COL_3_LIABILITY].ToString();
            // Clears the cache so that GetLiability decodes the newly loaded code instead of
            // returning an object left from earlier.
            this._liability = null;
            this._amount = Convert.ToDouble(row[COL_4_AMOUNT]);
            this.ReceiptNumber = row[COL_5_RECEIPTNUMBER].ToString();
            this.Owner = row[COL_6_OWNER].ToString();
            this.Title = row[COL_7_TITLE].ToString();
            this.Title2 = row[COL_8_NOTE].ToString();
            this.CreatorGUID = row[COL_9_CREATOR].ToString();
            this.PasteNumber = row[COL_A_PASTED].ToString();
            this.CitationNumber2 = row[COL_B_CITATED].ToString();
            this.UpdateTime = Convert.ToDateTime(row[COL_C_UPDATETIME]);
            this.CreateTime = Convert.ToDateTime(row[COL_D_CREATETIME]);
        }

        /// <summary>
        /// Column order for inserts. Each call returns a new array whose index i must match index i
        /// of values and of the arrays built in AddToDB.
        /// </summary>
        private string[] columnNames
        {
            get
            {
                return new string[] { COL_0_GUID, COL_1_FROM_SUBJECT_GUID, COL_2_TO_SUBJECT_GUID, COL_3_LIABILITY, COL_4_AMOUNT, COL_5_RECEIPTNUMBER, COL_6_OWNER, COL_7_TITLE, COL_8_NOTE, COL_9_CREATOR, COL_A_PASTED, COL_B_CITATED, COL_C_UPDATETIME, COL_D_CREATETIME, COL_E_ISLIVE };
            }
        }
        /// <summary>
        /// Values in the same order as columnNames. The last entry is always true, so anything
        /// written from it is marked live.
        /// </summary>
        private object[] values
        {
            get
            {
                // Passes _liabilityGUID in its encoded form, the type digit plus the GUID, not the
                // liability object.
                return new object[] { AssetFlowGUID, FromSubjectGUID, ToSubjectGUID, _liabilityGUID, Amount, ReceiptNumber, Owner, Title, Title2, CreatorGUID, PasteNumber, CitationNumber2, UpdateTime, CreateTime, true };
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' literal in the SQL
        /// strings below. Null is passed on as null and so concatenates as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Inserts this flow as a new live row using the amount passed in. All steps run in one
        /// transaction, and any exception rolls it back and is rethrown.
        /// </summary>
        public void AddToDB(DbSession dbSession, double amount)
        {
            try
            {
                dbSession.TransactionBegin();
                // The closed-period check runs only when a real CreateTime was set. Rows that will
                // be stamped with the server time skip it.
                if (this.CreateTime > DateTime.MinValue)
                {
                    FinanceClosed.TestTime(dbSession, this.CreateTime );
                }
                // Turns null subject GUIDs into "" so the row stores an empty string in the
                // subject columns.
                if (string.IsNullOrEmpty(FromSubjectGUID))
                {
                    FromSubjectGUID = "";
                }
                if (string.IsNullOrEmpty(ToSubjectGUID))
                {
                    ToSubjectGUID = "";
                }


                // The amount is stored on the object before the sign test, so after the call
                // Amount keeps the caller's sign even when the row was flipped.
                this._amount = amount;

                // A negative amount is stored as a positive amount in the opposite direction. For
                // example, -50 from A to B is written as 50 from B to A, so stored amounts are
                // never negative.
                if (this._amount < 0)
                {
                    // From and To are swapped in this array and -Amount is used. The other
                    // positions must still follow the order of columnNames.
                    dbSession.Insert(TABLE_NAME, columnNames, new object[] { AssetFlowGUID, ToSubjectGUID, FromSubjectGUID, _liabilityGUID, -Amount, ReceiptNumber, Owner, Title, Title2, CreatorGUID, PasteNumber, CitationNumber2, (UpdateTime == DateTime.MinValue ? (object)DbDateTime.SERVER_NOW : UpdateTime), (CreateTime == DateTime.MinValue ? (object)DbDateTime.SERVER_NOW : CreateTime), true });
                }
                else
                {
                    // Non-negative amounts, zero included, are written as given. Either time that
                    // is still MinValue is replaced by DbDateTime.SERVER_NOW.
                    dbSession.Insert(TABLE_NAME, columnNames, new object[] { AssetFlowGUID, FromSubjectGUID, ToSubjectGUID, _liabilityGUID, Amount, ReceiptNumber, Owner, Title, Title2, CreatorGUID, PasteNumber, CitationNumber2, (UpdateTime == DateTime.MinValue ? (object)DbDateTime.SERVER_NOW : UpdateTime), (CreateTime == DateTime.MinValue ?  (object)DbDateTime.SERVER_NOW : CreateTime), true });
                }

                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                // The rollback runs before the rethrow, so a failed insert or period check leaves
                // nothing behind from this call.
                dbSession.TransactionRollback();
                throw ex;
            }

        }

        /// <summary>
        /// Lists every live flow in which the subject is either the source or the destination. Rows
        /// are ordered by CreateTime, then ReceiptNumber, then Title. No balance row is added.
        /// </summary>
        public static AssetFlow[] GetSubjectFlows(DbSession dbSession, string subjectGUID)
        {
            // A flow whose source and destination are both this subject matches the OR once, so it
            // appears only once.
            DataTable dt = dbSession.QuerySQL("SELECT * FROM AssetFlow WHERE IsLive = '1' AND (FromSubjectGUID = '" + EscapeSql(subjectGUID) + "' OR ToSubjectGUID = '" + EscapeSql(subjectGUID) + "') ORDER BY CreateTime," + COL_5_RECEIPTNUMBER + ", " + COL_7_TITLE);
            List<AssetFlow> assetFlows = new List<AssetFlow>();
            foreach (DataRow row in dt.Rows)
            {
                assetFlows.Add(new AssetFlow(row));
            }
            return assetFlows.ToArray();
        }

        /// <summary>
        /// Builds a subject ledger from begin onward, led by an unsaved opening-balance row. When
        /// the subject has 100 rows or fewer in total, begin is moved back to start so the whole
        /// history is listed.
        /// </summary>
        public static AssetFlow[] GetSubjectReportFlows(DbSession dbSession, string  subjectGUID, DateTime start, DateTime begin)
        {

            // Counts every row that touches the subject, with no IsLive or date filter. Only the
            // first row of the result is read.
            DataTable dt1 = dbSession.QuerySQL("SELECT COUNT(*) FROM " + TABLE_NAME + " WHERE " + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' OR " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "'");
            int count = 0;
            foreach (DataRow row in dt1.Rows)
            {
                if (!row.IsNull(0))
                {
                    count = Convert.ToInt32(row[0]);
                }
                break;
            }
            // Example: with 80 rows the report starts at start and the balance row covers
            // everything before start. With 150 rows the caller's begin stays in force.
            if (count <= 100)
            {
                begin = start;
            }
            // Two sums of Amount before begin: dt3 adds up what left the subject and dt4 adds up
            // what came in. begin is written as yyyyMMdd, so its time of day is dropped.
            DataTable dt3 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "'");
            DataTable dt4 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "'");
            int value3 = 0;
            foreach (DataRow row in dt3.Rows)
            {
                if (!row.IsNull(0))
                {
                    // Each SUM is turned into an int. A NULL sum, which occurs when no rows match,
                    // stays 0.
                    value3 = Convert.ToInt32(row[0]);
                }
                break;
            }
            int value4 = 0;
            foreach (DataRow row in dt4.Rows)
            {
                if (!row.IsNull(0))
                {
                    value4 = Convert.ToInt32(row[0]);
                }
                break;
            }

            List<AssetFlow> assetFlows = new List<AssetFlow>();

            // The opening balance is incoming minus outgoing. For example, 500 in and 200 out
            // gives 300, and 100 in and 400 out gives -300.
            int sum = value4 - value3;
            if (sum != 0)
            {
                // The balance row comes from the default constructor, so it has a new GUID and is
                // never saved here. It is placed first in the returned array.
                AssetFlow flow = new AssetFlow();
                flow.CreateTime = begin;
                flow.UpdateTime = begin;
                // The title format depends on whether begin equals start. It always begins with
                // "*", which marks the row as synthetic.
                if (begin.Equals(start))
                {
                    flow.Title = "*開帳 (" + begin.ToString("yyyy/MM/dd") + ") 前結餘";
                }
                else
                {
                    flow.Title = "*" + begin.ToString("yyyy/MM/dd") + " 前結餘";
                }
                flow.Owner = "";
                // A positive balance becomes an inflow into the subject. A negative one becomes an
                // outflow from it with the amount negated, so 300 and -300 both show an Amount of
                // 300.
                if (sum > 0)
                {
                    flow.FromSubjectGUID = "";
                    flow.ToSubjectGUID = subjectGUID;
                    flow._amount = sum;
                }
                else
                {
                    flow.FromSubjectGUID = subjectGUID;
                    flow.ToSubjectGUID = "";
                    flow._amount = -sum;
                }
                assetFlows.Add(flow);
            }




            // The live rows from begin onward, using the same ordering as GetSubjectFlows, are
            // appended after the optional balance row.
            DataTable dt = dbSession.QuerySQL("SELECT * FROM " + TABLE_NAME + " WHERE " + COL_E_ISLIVE + "='1' AND " + COL_D_CREATETIME + ">='" + begin.ToString("yyyyMMdd") + "' AND (" + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' OR " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "') ORDER BY " + COL_D_CREATETIME + "," + COL_5_RECEIPTNUMBER + "," + COL_7_TITLE);
            foreach (DataRow row in dt.Rows)
            {
                assetFlows.Add(new AssetFlow(row));
            }
            return assetFlows.ToArray();
        }
        /// <summary>
        /// Same balance row and listing as the overload without an end date, but begin is never
        /// replaced by start and rows are limited to CreateTime &gt;= begin and CreateTime &lt;
        /// end, both compared on the yyyyMMdd date.
        /// </summary>
        public static AssetFlow[] GetSubjectReportFlows(DbSession dbSession, string subjectGUID, DateTime start, DateTime begin, DateTime end)
        {
            // The same pair of sums before begin, with no count check first.
            DataTable dt3 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "'");
            DataTable dt4 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "'");
            int value3 = 0;
            foreach (DataRow row in dt3.Rows)
            {
                if (!row.IsNull(0))
                {
                    value3 = Convert.ToInt32(row[0]);
                }
                break;
            }
            int value4 = 0;
            foreach (DataRow row in dt4.Rows)
            {
                if (!row.IsNull(0))
                {
                    value4 = Convert.ToInt32(row[0]);
                }
                break;
            }

            List<AssetFlow> assetFlows = new List<AssetFlow>();

            int sum = value4 - value3;
            if (sum != 0)
            {
                AssetFlow flow = new AssetFlow();
                flow.CreateTime = begin;
                flow.UpdateTime = begin;
                if (begin.Equals(start))
                {
                    flow.Title = "*開帳 (" + begin.ToString("yyyy/MM/dd") + ") 前結餘";
                }
                else
                {
                    flow.Title = "*" + begin.ToString("yyyy/MM/dd") + " 前結餘";
                }
                flow.Owner = "";
                if (sum > 0)
                {
                    flow.FromSubjectGUID = "";
                    flow.ToSubjectGUID = subjectGUID;
                    flow._amount = sum;
                }
                else
                {
                    flow.FromSubjectGUID = subjectGUID;
                    flow.ToSubjectGUID = "";
                    flow._amount = -sum;
                }
                assetFlows.Add(flow);
            }

            // The end date is exclusive: a row created on the date of end is left out.
            DataTable dt = dbSession.QuerySQL("SELECT * FROM " + TABLE_NAME + " WHERE " + COL_E_ISLIVE + "='1' AND " + COL_D_CREATETIME + ">='" + begin.ToString("yyyyMMdd") + "' AND " + COL_D_CREATETIME + "<'" + end.ToString("yyyyMMdd") + "' AND (" + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' OR " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "') ORDER BY " + COL_D_CREATETIME + "," + COL_5_RECEIPTNUMBER + "," + COL_7_TITLE);
            foreach (DataRow row in dt.Rows)
            {
                AssetFlow flow = new AssetFlow(row);
                // A row with no title gets a display name instead: the other side's subject name,
                // or the fallback label when that side is empty. One Subject lookup is made per
                // such row.
                if (string.IsNullOrEmpty(flow.Title))
                {
                    flow.Title = flow.FromSubjectGUID == subjectGUID ? flow.ToSubjectName(dbSession) : flow.FromSubjectName(dbSession);
                }
                // Owner "0" is shown as "-". Only this overload rewrites Owner or Title on loaded
                // rows.
                if (flow.Owner == "0")
                {
                    flow.Owner = "-";
                }
                assetFlows.Add(flow);
            }

            return assetFlows.ToArray();
        }

        /// <summary>
        /// Same as the overload without an end date, but every query also requires the Title to
        /// contain containTitle. That includes the 100-row count, so the switch to start depends on
        /// how many titles match.
        /// </summary>
        public static AssetFlow[] GetSubjectReportFlows(DbSession dbSession, string subjectGUID, string containTitle, DateTime start, DateTime begin)
        {
            // containTitle is quote-escaped but inserted into LIKE '%...%' as written, so any % or
            // _ in it acts as a wildcard.
            DataTable dt1 = dbSession.QuerySQL("SELECT COUNT(*) FROM " + TABLE_NAME + " WHERE (" + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' OR " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "') AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%'");
            int count = 0;
            foreach (DataRow row in dt1.Rows)
            {
                if (!row.IsNull(0))
                {
                    count = Convert.ToInt32(row[0]);
                }
                break;
            }
            // Example: if only 30 rows match the title, the report starts at start even when the
            // subject as a whole has far more rows.
            if (count <= 100)
            {
                begin = start;
            }
            DataTable dt3 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%'");
            DataTable dt4 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%'");
            int value3 = 0;
            foreach (DataRow row in dt3.Rows)
            {
                if (!row.IsNull(0))
                {
                    value3 = Convert.ToInt32(row[0]);
                }
                break;
            }
            int value4 = 0;
            foreach (DataRow row in dt4.Rows)
            {
                if (!row.IsNull(0))
                {
                    value4 = Convert.ToInt32(row[0]);
                }
                break;
            }

            List<AssetFlow> assetFlows = new List<AssetFlow>();

            int sum = value4 - value3;
            if (sum != 0)
            {
                AssetFlow flow = new AssetFlow();
                flow.CreateTime = begin;
                flow.UpdateTime = begin;
                if (begin.Equals(start))
                {
                    flow.Title = "*開帳 (" + begin.ToString("yyyy/MM/dd") + ") 前結餘";
                }
                else
                {
                    flow.Title = "*" + begin.ToString("yyyy/MM/dd") + " 前結餘";
                }
                flow.Owner = "";
                if (sum > 0)
                {
                    flow.FromSubjectGUID = "";
                    flow.ToSubjectGUID = subjectGUID;
                    flow._amount = sum;
                }
                else
                {
                    flow.FromSubjectGUID = subjectGUID;
                    flow.ToSubjectGUID = "";
                    flow._amount = -sum;
                }
                assetFlows.Add(flow);
            }




            // The balance row, if any, comes first, followed by the live matching rows from begin
            // onward. Loaded rows are not given titles or Owner rewrites here.
            DataTable dt = dbSession.QuerySQL("SELECT * FROM " + TABLE_NAME + " WHERE " + COL_E_ISLIVE + "='1' AND " + COL_D_CREATETIME + ">='" + begin.ToString("yyyyMMdd") + "' AND (" + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' OR " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "') AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%' ORDER BY " + COL_D_CREATETIME + "," + COL_5_RECEIPTNUMBER + "," + COL_7_TITLE);
            foreach (DataRow row in dt.Rows)
            {
                assetFlows.Add(new AssetFlow(row));
            }
            return assetFlows.ToArray();
        }
        /// <summary>
        /// Title-filtered range report: the balance before begin and the rows in [begin, end), both
        /// limited to titles that contain containTitle, with no count check and no row rewriting.
        /// </summary>
        public static AssetFlow[] GetSubjectReportFlows(DbSession dbSession, string subjectGUID, string containTitle, DateTime start, DateTime begin, DateTime end)
        {
            DataTable dt3 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%'");
            DataTable dt4 = dbSession.QuerySQL("SELECT SUM(" + COL_4_AMOUNT + ") FROM " + TABLE_NAME + " WHERE " + COL_D_CREATETIME + "<'" + begin.ToString("yyyyMMdd") + "' AND " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%'");
            int value3 = 0;
            foreach (DataRow row in dt3.Rows)
            {
                if (!row.IsNull(0))
                {
                    value3 = Convert.ToInt32(row[0]);
                }
                break;
            }
            int value4 = 0;
            foreach (DataRow row in dt4.Rows)
            {
                if (!row.IsNull(0))
                {
                    value4 = Convert.ToInt32(row[0]);
                }
                break;
            }

            List<AssetFlow> assetFlows = new List<AssetFlow>();

            int sum = value4 - value3;
            if (sum != 0)
            {
                AssetFlow flow = new AssetFlow();
                flow.CreateTime = begin;
                flow.UpdateTime = begin;
                if (begin.Equals(start))
                {
                    flow.Title = "*開帳 (" + begin.ToString("yyyy/MM/dd") + ") 前結餘";
                }
                else
                {
                    flow.Title = "*" + begin.ToString("yyyy/MM/dd") + " 前結餘";
                }
                flow.Owner = "";
                if (sum > 0)
                {
                    flow.FromSubjectGUID = "";
                    flow.ToSubjectGUID = subjectGUID;
                    flow._amount = sum;
                }
                else
                {
                    flow.FromSubjectGUID = subjectGUID;
                    flow.ToSubjectGUID = "";
                    flow._amount = -sum;
                }
                assetFlows.Add(flow);
            }

            // Same range limits as the end-date overload, plus the title LIKE filter.
            DataTable dt = dbSession.QuerySQL("SELECT * FROM " + TABLE_NAME + " WHERE " + COL_E_ISLIVE + "='1' AND " + COL_D_CREATETIME + ">='" + begin.ToString("yyyyMMdd") + "' AND " + COL_D_CREATETIME + "<'" + end.ToString("yyyyMMdd") + "' AND (" + COL_1_FROM_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "' OR " + COL_2_TO_SUBJECT_GUID + "='" + EscapeSql(subjectGUID) + "') AND " + COL_7_TITLE + " LIKE '%" + EscapeSql(containTitle) + "%' ORDER BY " + COL_D_CREATETIME + "," + COL_5_RECEIPTNUMBER + "," + COL_7_TITLE);
            foreach (DataRow row in dt.Rows)
            {
                assetFlows.Add(new AssetFlow(row));
            }

            return assetFlows.ToArray();
        }

        /// <summary>
        /// Filters live flows by sets of source and destination subjects. A null array means that
        /// side is not filtered. Results are ordered by CreateTime.
        /// </summary>
        public static AssetFlow[] GetSubjectFlows(DbSession dbSession, Subject[] fromSubjects, Subject[] toSubjects)
        {
            // An empty array, as opposed to null, means no subject can match, so an empty result
            // is returned without a query.
            if ((fromSubjects != null && fromSubjects.Length == 0) ||
                (toSubjects != null && toSubjects.Length == 0))
            {
                return new AssetFlow[0];
            }

            List<string> columns = new List<string>();
            List<object> compares = new List<object>();

            // The first condition requires IsLive to be true; the subject conditions follow as
            // matching column/value pairs.
            columns.Add(COL_E_ISLIVE);
            compares.Add(true);

            // The GUIDs are handed over as a lazy sequence that is not turned into a list.
            // QueryDataTable decides how a sequence value is matched.
            if (fromSubjects != null)
            {
                var froms = fromSubjects.Select(subject => subject.SubjectGUID);
                columns.Add(COL_1_FROM_SUBJECT_GUID);
                compares.Add(froms);
            }
            if (toSubjects != null)
            {
                var tos = toSubjects.Select(subject => subject.SubjectGUID);
                columns.Add(COL_2_TO_SUBJECT_GUID);
                compares.Add(tos);
            }

            // The last argument orders the results by CreateTime.
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, columns.ToArray(), compares.ToArray(), new[] { COL_D_CREATETIME });

            List<AssetFlow> assetFlows = new List<AssetFlow>();
            foreach (DataRow row in dt.Rows)
            {
                assetFlows.Add(new AssetFlow(row));
            }
            return assetFlows.ToArray();
        }
        /// <summary>
        /// Live flows with beginTime &lt;= CreateTime &lt; endTime. The lower bound is inclusive
        /// and the upper bound exclusive, and the row order is left to the query.
        /// </summary>
        public static AssetFlow[] GetTimedFlows(DbSession dbSession, DateTime beginTime, DateTime endTime)
        {
            // The three column names, operators and values line up by index. CreateTime appears
            // twice so that it can take both the GE and the LT bound.
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, null
                                                  , new string[] { COL_E_ISLIVE, COL_D_CREATETIME, COL_D_CREATETIME }
                                                  , new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.GE, DbSession.WhereOp.LT }
                                                  , new object[] { 1, beginTime, endTime }
                                                  , null);
            List<AssetFlow> assetFlows = new List<AssetFlow>();
            foreach (DataRow row in dt.Rows)
            {
                assetFlows.Add(new AssetFlow(row));
            }
            return assetFlows.ToArray();
        }

        /// <summary>
        /// 取得指定負債項目的款項流向
        /// </summary>
        /// <param name="dbSession">DB</param>
        /// <param name="liabilityGUIDs">指定負債項目</param>
        /// <returns></returns>
        public static AssetFlow[] GetLiabilityFlows(DbSession dbSession, string[] liabilityGUIDs)
        {
            // Null returns an empty array at once without a query.
            if (liabilityGUIDs == null)
            {
                return new AssetFlow[0];
            }

            // The values are compared with the stored LiabilityGUID column, which holds the
            // encoded form written by SetLiability. Callers must therefore pass the type digit
            // plus the GUID, not the bare GUID.
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, new string[]{COL_E_ISLIVE, COL_3_LIABILITY}, new object[]{true, liabilityGUIDs});
           
            List<AssetFlow> flows = new List<AssetFlow>();
            foreach (DataRow row in dt.Rows)
            {
                flows.Add(new AssetFlow(row));
            }
            return flows.ToArray();
        }

        /// <summary>
        /// 傳入需憑貼的票號並憑貼
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="receiptNumbers">收入單的票號</param>
        /// <returns>回傳憑貼號與已憑貼票號的字典</returns>
        public static Dictionary<string, List<string>> AcceptPastedNumbers(DbSession dbSession, string[] receiptNumbers)
        {
            // Everything, including the duplicate check, the number allocation and the updates,
            // runs in one transaction. Any exception rolls it all back and is rethrown.
            try
            {
                dbSession.TransactionBegin();

                //檢查不包含已憑貼項目
                int count = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_5_RECEIPTNUMBER, COL_A_PASTED }
                                                               , new[] { DbSession.WhereOp.IN, DbSession.WhereOp.NE }
                                                               , new object[] { receiptNumbers, "" });
                // If any of the given receipt numbers already has a non-empty PasteNumber, the
                // whole call fails before anything is written.
                if (count > 0)
                {
                    throw new Exception("包含已憑貼的收入項目");
                }

                // Ordering
                Dictionary<string, List<string>> groupReceiptNumbers = new Dictionary<string, List<string>>();
                foreach (var receiptNumber in receiptNumbers)
                {
                    // The group key is Substring(1, IndexOf('-')), which runs from the second
                    // character up to and including the hyphen. For "XAB-7" it is "AB-". A number
                    // without a hyphen gives a length of -1 and throws.
                    string p = receiptNumber.Substring(1, receiptNumber.IndexOf('-'));
                    if (groupReceiptNumbers.ContainsKey(p))
                    {
                        groupReceiptNumbers[p].Add(receiptNumber);
                    }
                    else
                    {
                        groupReceiptNumbers.Add(p, new List<string>(new[] { receiptNumber }));
                    }
                }

                Dictionary<string, List<string>> resultPastedNumbers = new Dictionary<string, List<string>>();

                // Each group gets its own paste number, and every receipt in the group receives
                // that same number. The result maps each paste number to the receipts it was
                // written to.
                foreach (var ps in groupReceiptNumbers.Keys)
                {
                    string prefixPasted;

                    //憑貼號
                    var dt = dbSession.QuerySingleDataRow(TABLE_NAME
                                                        , new[] { "MAX(" + COL_A_PASTED + ")" }
                                                        , new[] { COL_A_PASTED }
                                                        , new[] { DbSession.WhereOp.LIKE }, new[] { "憑" + ps + "%" });
                    //決定新憑貼號
                    if (dt.IsNull(0))
                    {
                        // The first number of a group is counter 1, zero-padded to five digits.
                        // For the key "AB-" that is the paste prefix, then "AB-", then "00001".
                        prefixPasted = string.Format("憑" + ps + "{0:00000}", 1);
                    }
                    else
                    {
                        // The counter is MAX(PasteNumber) as a string, so zero-padding keeps
                        // string order the same as number order up to 99999.
                        string pasted = dt[0].ToString();
                        // The part after the one-character prefix and the key is parsed. For a
                        // stored number of prefix + "AB-00041" that is 41, so the next number uses
                        // 42.
                        int p = int.Parse(pasted.Substring(1 + ps.Length));
                        prefixPasted = string.Format("憑" + ps + "{0:00000}", p + 1);
                    }

                    //寫入憑貼號
                    dbSession.Update(TABLE_NAME
                                , new[] { COL_A_PASTED, COL_C_UPDATETIME }
                                , new object[] { prefixPasted, DbDateTime.SERVER_NOW }
                                , new[] { COL_5_RECEIPTNUMBER }
                                , new[] { DbSession.WhereOp.IN }
                                , new object[] { groupReceiptNumbers[ps] });

                    // The keys are the paste numbers just written. Two groups cannot collide,
                    // because each group's key is part of its own number.
                    resultPastedNumbers.Add(prefixPasted, groupReceiptNumbers[ps]);
                }
                // The commit happens only after every group has been numbered and updated.
                dbSession.TransactionCommit();
                return resultPastedNumbers;
            }
            catch (Exception ex)
            {
                // The rollback covers every group that was already written in this call.
                dbSession.TransactionRollback();
                throw ex;
            }
        }
        /// <summary>
        /// 取得憑貼號
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="prefix">憑貼號前綴</param>
        /// <param name="receiptTime"></param>
        /// <returns>回傳憑貼號</returns>
        public static string QueryLastestPastedNumber(DbSession dbSession, string prefix, DateTime? receiptTime = null)
        {
            // Without a receiptTime the current local time is used to pick the date part of the
            // number.
            DateTime target = DateTime.Now;
            if (receiptTime.HasValue)
            {
                target = receiptTime.Value;
            }
            //憑貼號
            var dt = dbSession.QuerySingleDataRow(TABLE_NAME
                                                , new[] { "MAX(" + COL_A_PASTED + ")" }
                                                , new[] { COL_A_PASTED }
                                                , new[] { DbSession.WhereOp.LIKE }, new[] { prefix + QueryPastedNumberDateStr(target) + "%" });
            //決定新憑貼號
            if (dt.IsNull(0))
            {
                // When nothing matches prefix + date + "%", the first number for that date is
                // returned, for example the prefix, then the date plus "-", then "00001". Nothing
                // is written.
                return string.Format(prefix + QueryPastedNumberDateStr(target) + "{0:00000}", 1);
            }
            else
            {
                // The number following the first "-" is parsed. MAX works on strings, so
                // five-digit zero padding keeps it the numeric highest within one date part.
                string pasted = dt[0].ToString();
                // Example: a stored value ending in "-00007" gives 7, so the returned number ends
                // in "-00008".
                int p = int.Parse(pasted.Substring(pasted.IndexOf("-") + 1));
                return string.Format(prefix + QueryPastedNumberDateStr(target) + "{0:00000}", p + 1);
            }
        }
        /// <summary>
        /// Gives the date part of a paste number: "yyyyMMdd-" from the GuidString.OpenDate cutoff
        /// onward and "yyyyMM-" before it. The result always ends in a hyphen.
        /// </summary>
        public static string QueryPastedNumberDateStr(DateTime time)
        {
            // The comparison is on the argument's time, unlike the citation overloads below, which
            // compare DateTime.Today.
            if (time >= GuidString.OpenDate)
            {
                return time.ToString("yyyyMMdd-");
            }
            else
            {
                return time.ToString("yyyyMM-");
            }
        }

        /// <summary>
        /// The period format is chosen by comparing today, not the date passed in, with
        /// GuidString.OpenDate. The given date is then formatted as yyyyMMdd or yyyyMM to match.
        /// </summary>
        public static string QueryLastestCitationNumber(DbSession dbSession, string prefix, DateTime date)
        {
            if (DateTime.Today >= GuidString.OpenDate)
            {
                return QueryLastestCitationNumber(dbSession, prefix, date.ToString("yyyyMMdd"));
            }
            else
            {
                return QueryLastestCitationNumber(dbSession, prefix, date.ToString("yyyyMM"));
            }
        }

        /// <summary>
        /// Same as the date overload, with the current time as the date.
        /// </summary>
        public static string QueryLastestCitationNumber(DbSession dbSession, string prefix)
        {
            DateTime date = DateTime.Now;
            if (DateTime.Today >= GuidString.OpenDate)
            {
                return QueryLastestCitationNumber(dbSession, prefix, date.ToString("yyyyMMdd"));
            }
            else
            {
                return QueryLastestCitationNumber(dbSession, prefix, date.ToString("yyyyMM"));
            }
        }

        /// <summary>
        /// Returns the next citation number for prefix + period, in the form prefix + period + "-"
        /// + five digits. It only reads, so calling it twice without saving a row returns the same
        /// number.
        /// </summary>
        public static string QueryLastestCitationNumber(DbSession dbSession, string prefix, string period)
        {
            //存提號
            var dt = dbSession.QuerySingleDataRow(TABLE_NAME
                                                , new[] { "MAX(" + COL_B_CITATED + ")" }
                                                , new[] { COL_B_CITATED }
                                                , new[] { DbSession.WhereOp.LIKE }, new[] { prefix + period + "-%" });
            // When no citation number matches the prefix and period, the result is counter 1, so
            // it ends in "-00001".
            if (dt.IsNull(0))
            {
                return string.Format(prefix + period + "-{0:00000}", 1);
            }
            else
            {
                string citated = dt[0].ToString();
                int i;
                // The offset of the counter assumes the period has 8 characters, plus the hyphen,
                // when today is on or after OpenDate, and 6 characters otherwise. So the period
                // passed in must follow today's format.
                if (DateTime.Today >= GuidString.OpenDate)
                {
                    // With the prefix "提A" (length 2) the counter starts at index 11, that is 2
                    // for the prefix, 8 for the period and 1 for the hyphen, and exactly 5 digits
                    // are parsed.
                    i = int.Parse(citated.Substring(9 + prefix.Length, 5));
                }
                else
                {
                    // The offset for a 6-character period: prefix length + 6 + 1.
                    i = int.Parse(citated.Substring(7 + prefix.Length, 5));

                }
                return string.Format(prefix + period + "-{0:00000}", i + 1);
            }
        }
    }
}
