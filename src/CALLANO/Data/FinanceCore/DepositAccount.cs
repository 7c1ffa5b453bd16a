/*
 * Stores deposit accounts in the AccountDeposit table, adding a bank account name column to the
 * base columns. Loading happens during construction: the base constructor calls initialAccount,
 * which fills the properties from the row with the given key or leaves the defaults. UpdateToDB
 * calls saveAccount, which updates the row when the key already exists and otherwise inserts a new
 * one. Purpose is written as the string form of its integer value and read back the same way, so
 * both directions must keep that format.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Sytetro.BankUtility;
using Sytetro.Database;

using Sytetro.GuidUtility;
using CALLANO.Data.GoodsCore;

namespace CALLANO.Data.FinanceCore
{
    public class DepositAccount : BankAccount
    {
        //variables
        public static readonly string TABLE_NAME_S = "AccountDeposit";
        public static readonly string COL_7_BANK_ACCOUNT_NAME = "BankAccountName";

        #region __________ Constructor __________

        /// <summary>
        /// Creates an unsaved account; AccountGuid stays null, so UpdateToDB writes nothing until a
        /// key is assigned.
        /// </summary>
        public DepositAccount(DbSession dbSession)
            : base(dbSession)
        {
        }

        /// <summary>
        /// Loads the row for accountGuid; if no row matches, the object keeps the defaults and
        /// AccountGuid stays null.
        /// </summary>
        public DepositAccount(DbSession dbSession, string accountGuid)
            : base(dbSession, accountGuid)
        {
        }

        protected override void initialAccount(DbSession dbSession, string accountGuid)
        {
            // Set here rather than in a constructor of this class because the base constructor
            // runs this method before any constructor body here.
            BankAccountName = "";

            if (!String.IsNullOrEmpty(accountGuid))
            {
                DataRow dataRow = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_ACCOUNT_GUID }, new object[] { accountGuid });
                // A missing row is not an error; the object simply stays in its default state.
                if (dataRow != null)
                {
                    this.AccountGuid = accountGuid;
                    this.AccountComment = dataRow[COL_1_ACCOUNT_COMMENT].ToString();
					this.BankCode = dataRow[COL_2_BANK_CODE].ToString();
                    this.BankAccountCode = dataRow[COL_3_BANK_ACCOUNT_CODE].ToString();
                    this.CreateTime = Convert.ToDateTime(dataRow[COL_4_CREATE_TIME]);
                    this.IsLive = Convert.ToBoolean(dataRow[COL_6_IS_LIVE]);
                    this.BankAccountName = dataRow[COL_7_BANK_ACCOUNT_NAME].ToString();

                    // An empty purpose column leaves None; otherwise the stored text is parsed as
                    // the enum's integer, e.g. "2" becomes (AccountPurpose)2, and non-numeric text
                    // makes Convert.ToInt32 throw.
                    Purpose = AccountPurpose.None;
                    string purpose = dataRow[COL_5_ACCOUNTPURPOSE].ToString();
                    if (!String.IsNullOrEmpty(purpose))
                    {
                        this.Purpose = (AccountPurpose)Convert.ToInt32(purpose);
                    }
                }

            }

        }        

        protected override void saveAccount(DbSession dbSession)
        {
            // Without a key there is nothing to match or insert, so no database call is made.
            if (String.IsNullOrEmpty(AccountGuid))
            {
            }
            else
            {
                // A positive result is taken to mean the row exists and is updated in place; the
                // key column is used only as the filter, never rewritten.
                int iCount = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_0_ACCOUNT_GUID }, new object[] { AccountGuid });
                if (iCount > 0)
                {
                    dbSession.Update(TABLE_NAME,
                                       new string[] { COL_1_ACCOUNT_COMMENT 
                                                            , COL_2_BANK_CODE
                                                            , COL_3_BANK_ACCOUNT_CODE 
                                                            , COL_4_CREATE_TIME 
                                                            , COL_5_ACCOUNTPURPOSE 
                                                            , COL_6_IS_LIVE 
                                                            , COL_7_BANK_ACCOUNT_NAME}, 
                                       new object[] { AccountComment 
                                                            , BankCode
                                                            , BankAccountCode
                                                            , CreateTime
                                                            , ((int)Purpose).ToString() 
                                                            , IsLive
                                                            , BankAccountName},
                                       new string[] { COL_0_ACCOUNT_GUID },
                                       new object[] { AccountGuid });
                }
                else
                {
                    // New rows always get the current time and are marked live, overwriting
                    // whatever the caller set on these two properties.
                    CreateTime = DateTime.Now;
                    IsLive = true;

                    dbSession.Insert(TABLE_NAME,
                                       new string[] { COL_0_ACCOUNT_GUID
                                                            , COL_1_ACCOUNT_COMMENT 
                                                            , COL_2_BANK_CODE
                                                            , COL_3_BANK_ACCOUNT_CODE 
                                                            , COL_4_CREATE_TIME 
                                                            , COL_5_ACCOUNTPURPOSE 
                                                            , COL_6_IS_LIVE 
                                                            , COL_7_BANK_ACCOUNT_NAME},
                                       new object[] { AccountGuid
                                                            , AccountComment 
                                                            , BankCode
                                                            , BankAccountCode
                                                            , CreateTime
                                                            , ((int)Purpose).ToString() 
                                                            , IsLive
                                                            , BankAccountName});
                }

            }
        }

        #endregion __________ Constructor __________

        #region __________ public property __________

        //表格名稱
        public override string TABLE_NAME
        {
            // Read by initialAccount and saveAccount through the base TABLE_NAME property.
            get { return TABLE_NAME_S; }
        }

        public string BankAccountName { get; set; }

        public string BankTel
        {
            // Always empty; no column backs this value.
            get { return ""; }
        }

        public string BankFax
        {
            // Always empty, like BankTel.
            get { return ""; }
        }

        #endregion __________ public property __________

    }
}
