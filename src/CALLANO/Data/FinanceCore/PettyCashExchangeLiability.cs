/*
 * Liability that records a petty cash transfer from one subject to another. Its values array maps
 * the fields onto the Liability columns, using the owner and discount columns for the transfer's
 * own data. PettyCashExchange settles the record once: inside a transaction it creates the
 * matching AssetFlow, stamps the receipt number and end time on the liability row, and adjusts
 * citation markers on the asset flows named in Params.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public class PettyCashExchangeLiability : ExchangeLiability
    {
        public PettyCashExchangeLiability(string creatorGuid, string title, string fromSubjectGuid, string toSubjectGuid, int amount, string[] paramStrings, DateTime begin, DateTime end)
            : base(creatorGuid, title, fromSubjectGuid, toSubjectGuid, amount, paramStrings, begin, end)
        {
        }

        public PettyCashExchangeLiability(DbSession dbSession, string liabilityGuid)
            : base(dbSession, liabilityGuid)
        {
        }

        public PettyCashExchangeLiability(DataRow row)
            : base(row)
        {
        }

        /// <summary>
        /// Row values in Liability column order. The apartment column holds FromSubjectGuid and the
        /// owners column holds the literal EXCHANGE. The discounts column holds ToSubjectGuid
        /// followed by each Base64-encoded param, joined with ';', so a ';' inside a param cannot
        /// break the split.
        /// </summary>
        protected override object[] values
        {
            get
            {
                List<string> myParams = new List<string>();
                myParams.Add(ToSubjectGuid);
                foreach (string p in Params)
                {
                    myParams.Add(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(p)));
                }

                return new object[] { 
					LiabilityGUID, 
					(int)LiabilityCategory.PETTYCASH_EXCHANGE, 
					Title, DateBegin, DateEnd, 
					CreatorGuid, 
					FromSubjectGuid, 
					"EXCHANGE", 
					CitationNumber, 
					"", 
					Amount, 0, 
					string.Join(";", myParams.ToArray()),
					CreateTime, true };
            }
        }


        public string PettyCashExchange(DbSession dbSession, string exchangerGuid, DateTime time)
        {
            try
            {
                dbSession.TransactionBegin();
            
                DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new string[] { Liability.COL_8_RECEIPT },
                    new string[] { Liability.COL_0_GUID }, new object[] { LiabilityGUID });

                // The row is re-read inside the transaction. A missing row gives null, and an
                // existing receipt number is returned as is, so a repeated call does not create a
                // second asset flow.
                if (row == null) { dbSession.TransactionCommit(); return null; }
                if (row[Liability.COL_8_RECEIPT].ToString().Length > 0) { dbSession.TransactionCommit(); return row[Liability.COL_8_RECEIPT].ToString(); }

                string receiptNumber = Liability.QueryLastestProcessNumber(dbSession, AssetFlow.CITATIONNUMBER_EXCHANGE, time);

                AssetFlow assetFlow = new AssetFlow();
                assetFlow.CreatorGUID = exchangerGuid;
                assetFlow.SetLiability(this);
                assetFlow.FromSubjectGUID = FromSubjectGuid;
                assetFlow.ToSubjectGUID = ToSubjectGuid;
                // The owner is set only when there is exactly one param, with its trailing '#'
                // characters removed; otherwise it is left empty.
                assetFlow.Owner = Params.Count == 1 ? Params[0].TrimEnd('#') : "";
                assetFlow.Title = Title;
                assetFlow.Title2 = "";
                assetFlow.CreateTime = assetFlow.UpdateTime = time;
                assetFlow.ReceiptNumber = receiptNumber;
                assetFlow.PasteNumber = "";
                assetFlow.CitationNumber2 = receiptNumber;

                assetFlow.AddToDB(dbSession, Amount);

                dbSession.Update(Liability.TABLE_NAME, new string[] { Liability.COL_4_DATEEND, Liability.COL_8_RECEIPT },
                    new object[] { time, receiptNumber }, new string[] { Liability.COL_0_GUID }, new object[] { LiabilityGUID });

                // Removes the last character of the citation marker on every asset flow whose
                // marker equals one of the params; single quotes are doubled to keep the SQL
                // literal intact.
                dbSession.ExecuteSQL("UPDATE " + AssetFlow.TABLE_NAME +
                    " SET " + AssetFlow.COL_B_CITATED + " = SUBSTRING(" + AssetFlow.COL_B_CITATED + ", 1, { fn LENGTH(" + AssetFlow.COL_B_CITATED + ") } - 1) WHERE " +
                    AssetFlow.COL_B_CITATED + " IN ('" + string.Join("','", Params.Select(p => p == null ? p : p.Replace("'", "''"))) + "')");

                dbSession.TransactionCommit();

                // In-memory fields change only after commit, so a failure that rolls back leaves
                // this object unchanged.
                CitationNumber = receiptNumber;
                DateEnd = time;
                return receiptNumber;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                throw ex;
            }
        }
    }
}
