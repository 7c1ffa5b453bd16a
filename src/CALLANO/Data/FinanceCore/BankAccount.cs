/*
 * Holds the shared fields of a bank account row and leaves loading and saving to subclasses
 * through initialAccount and saveAccount, which the constructors and UpdateToDB call. Each
 * constructor resets every property to a default and then hands the session and key to
 * initialAccount, so a subclass starts from defaults before it fills anything in. Lookups of the
 * linked subject and of bank names are cached on the instance: the subject key from its first
 * request, the bank item until BankCode changes.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Sytetro.BankUtility;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public abstract class BankAccount
    {
        //variables
        public static readonly string COL_0_ACCOUNT_GUID = "AccountGUID";
        public static readonly string COL_1_ACCOUNT_COMMENT = "AccountComment";
        public static readonly string COL_2_BANK_CODE = "BankCode";
        public static readonly string COL_3_BANK_ACCOUNT_CODE = "BankAccountCode";
        public static readonly string COL_4_CREATE_TIME = "CreateTime";
        public static readonly string COL_5_ACCOUNTPURPOSE = "AccountPurpose";
        public static readonly string COL_6_IS_LIVE = "IsLive";

        #region __________ Constructor __________

        //表格名稱
        public abstract string TABLE_NAME { get; }

        /// <summary>
        /// Called from the base constructors, so it runs before any subclass constructor body; a
        /// null or empty key means a new, unloaded account.
        /// </summary>
        protected abstract void initialAccount(DbSession dbSession, string accountGuid);

        protected abstract void saveAccount(DbSession dbSession);

        public BankAccount(DbSession dbSession)       
        {
            this.AccountGuid = null;
            this.AccountComment = "";
            this.BankCode = "";
            this.BankAccountCode = "";
            this.CreateTime = DateTime.Now;
            this.IsLive = false;

            this.Purpose = AccountPurpose.None;
            // Passing null keeps the defaults above as the state of a new account.
            this.initialAccount(dbSession, null);
            
        }

        public BankAccount(DbSession dbSession, string accountGuid)
        {
            this.AccountGuid = null;
            this.AccountComment = "";
            this.BankCode = "";
            this.BankAccountCode = "";
            this.CreateTime = DateTime.Now;
            this.IsLive = false;

            this.Purpose = AccountPurpose.None;
            this.initialAccount(dbSession, accountGuid);
        }

        /// <summary>
        /// Persists through the subclass, which decides whether this inserts or updates.
        /// </summary>
        public void UpdateToDB(DbSession dbSession)
        {
            this.saveAccount(dbSession);
        }        

        #endregion __________ Constructor __________

        #region __________ public property __________

        //帳戶guid
        public string AccountGuid { get; set; }
        /// <summary>
        /// "n/a" means the lookup has not run yet, while "" means it ran and found no live subject.
        /// </summary>
        private string _subjectGuid = "n/a";

        public string SubjectGuid(DbSession dbSession)
        {
            if (_subjectGuid.Equals("n/a"))
            {
                // Finds the live Subject row whose AccountGUID column equals this account's key;
                // after the first call the result is kept for the lifetime of the object.
                DataRow row = dbSession.QuerySingleDataRow("Subject", new string[] { "SubjectGUID" }, new string[] { COL_0_ACCOUNT_GUID, "IsLive" }, new object[] { AccountGuid, true });
                if (row != null)
                {
                    _subjectGuid = row["SubjectGUID"].ToString();
                }
                else
                {
                    _subjectGuid = "";
                }
            }

            return _subjectGuid;
        }

        public double AccountBalance(DbSession dbSession)
        {
            string subjectGuid = this.SubjectGuid(dbSession);

            // -1 signals that no live subject is linked, so callers can tell it apart from a
            // balance returned by the subject query.
            if (String.IsNullOrEmpty(subjectGuid))
                return -1;

            return Subject.QuerySubjectBalance(dbSession, subjectGuid);            
        }

        public string AccountComment { get; set; }

        public string BankCode { get; set; }

        /// <summary>
        /// Cached bank lookup shared by BankName1 and BankName2.
        /// </summary>
        private BankName.Item _bankItem;
        public string BankName1
        {
            get
            {
                if (_bankItem == null)
                {
                    _bankItem = BankName.QueryBankNames(BankCode);
                }
                else
                {
                    // Re-queries only when BankCode changed since the last lookup, e.g. an item
                    // cached for code "A" while BankCode is now "B".
                    if (!_bankItem.Code.Equals(BankCode))
                    {
                        _bankItem = BankName.QueryBankNames(BankCode);
                    }
                }

                return _bankItem.Name1;
            }
        }

        public string BankName2
        {
            get
            {
                if (_bankItem == null)
                {
                    _bankItem = BankName.QueryBankNames(BankCode);
                }
                else
                {
                    // Same refresh rule as BankName1, so either property can fill the shared cache
                    // first.
                    if (!_bankItem.Code.Equals(BankCode))
                    {
                        _bankItem = BankName.QueryBankNames(BankCode);
                    }
                }

                return _bankItem.Name2;
            }
        }

        public string BankAccountCode { get; set; }

        public DateTime CreateTime { get; set; }

        public AccountPurpose Purpose { get; set; }

        public bool IsLive { get; set; }



        #endregion __________ public property __________

    }
}
