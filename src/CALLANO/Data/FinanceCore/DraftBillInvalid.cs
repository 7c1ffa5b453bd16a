/*
 * Voids a bill that has already been written off. It checks that the bill exists and is receipted
 * and not rejected, then totals the live asset flows of its receipt number by title. In one
 * transaction it zeroes and retires those flows, disposes the receipt's token flow and rewrites
 * the bill's write-off code to the reject state. After the commit, and only if notify is set, it
 * builds a restore message and queues it either to the apartment or to each owner. Errors while
 * notifying are swallowed, so they cannot undo a committed void.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytetro.Database;
using System.Data;
using Sytetro.MessageUtility;

namespace CALLANO.Data.FinanceCore {

    public partial class DraftBill {
        /// <summary>
        /// 作廢已銷帳的帳單(1B)：收款的資產流水與點數異動作廢，帳單改為作廢(1Z)，並通知住戶
        /// </summary>
        private static bool invalid(DbSession dbSession, string communityName, string communityGuid, string apartmentName, string toSubjectGuid, string billGuid, int receiptAmount, bool notify, out string message) {
            DataRow billRow = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new string[] { Bill.COL_0_GUID }, new Object[] { billGuid });
            if (billRow == null) {
                message = "帳單不存在。";
                return false;
            }
            IncomeBill bill = new IncomeBill(billRow);
            // Only receipted, non-rejected bills pass; anything else returns false with a message
            // and touches nothing.
            if (!bill.IsReceipt || bill.IsReject) {
                message = "無法作廢未銷帳的帳單。";
                return false;
            }
            // The receipt number is the key that ties together the bill's asset flows and token
            // flows below.
            string receiptNumber = bill.ReceiptNumber;
            //
            Dictionary<string, int> receiptAmounts = new Dictionary<string, int>();
            // Totals are read before the transaction zeroes the amounts, so the notification can
            // still report what was paid. For example, two live flows titled 管理費 of 1000 and 500
            // give receiptAmounts[管理費] = 1500.
            DataTable flows = dbSession.QueryDataTable(AssetFlow.TABLE_NAME, new string[] { AssetFlow.COL_5_RECEIPTNUMBER, AssetFlow.COL_E_ISLIVE }, new object[] { receiptNumber, true });
            foreach (DataRow r in flows.Rows) {
                string title = r[AssetFlow.COL_7_TITLE].ToString();
                // Going through double accepts decimal column values; Convert.ToInt32(double)
                // rounds to the nearest even integer, so 1000.5 becomes 1000 and 1001.5 becomes
                // 1002.
                int amount = Convert.ToInt32(Convert.ToDouble(r[AssetFlow.COL_4_AMOUNT]));
                receiptAmounts[title] = (receiptAmounts.ContainsKey(title) ? receiptAmounts[title] : 0) + amount;
            }
            try {
                dbSession.TransactionBegin();
                // The where clause matches only the receipt number, not IsLive, so every flow of
                // the receipt gets amount 0 and IsLive false.
                dbSession.Update(AssetFlow.TABLE_NAME, new string[] { AssetFlow.COL_4_AMOUNT, AssetFlow.COL_E_ISLIVE, AssetFlow.COL_C_UPDATETIME }, new object[] { 0, false, DbDateTime.SERVER_NOW },
                    new string[] { AssetFlow.COL_5_RECEIPTNUMBER }, new object[] { receiptNumber });
                // This runs on the same session inside the transaction, so a later failure rolls
                // it back together with the flow update.
                TokenFlow.DisposeTokenFlow(dbSession, receiptNumber);
                // The first two characters of the write-off code are replaced by "1" followed by
                // WRITEOFF_REJECT, and the rest is kept from index 2 onward; a code shorter than
                // two characters throws here and the whole void is rolled back.
                dbSession.Update(Bill.TABLE_NAME, new string[] { Bill.COL_2_WRITEOFF }, new object[] { "1" + WRITEOFF_REJECT + bill.WriteOffCode.Substring(2) },
                    new string[] { Bill.COL_0_GUID }, new object[] { billGuid });
                dbSession.TransactionCommit();
            }
            catch (Exception ex) {
                // Any failure in the three updates rolls all of them back and returns the
                // exception text as the message.
                dbSession.TransactionRollback();
                message = ex.Message;
                return false;
            }
            message = "";
            //
            //訊息部分饒過try~catch
            if (notify) {
                try {
                    string apartmentGuid = bill.ApartmentGuid(dbSession);
                    string receipterTitle = "總幹事" + Liability.OwnerShowName(dbSession, bill.ReceipterGuid);
                    // The summed receipt amounts are passed as the restored amounts, with an empty
                    // second dictionary and the receipt amount negated.
                    string[] msgParams = buildRestoreMessageParams(apartmentName + "住戶", receiptAmounts, new Dictionary<string, int>(),
                        BuildComment(dbSession, bill.Liabilities(dbSession), apartmentGuid),
                        -receiptAmount, bill.TotalToken(dbSession), "", toSubjectGuid, receiptNumber, communityName);
                    // A bill tied to an apartment gets one message to that apartment; otherwise
                    // each owner is messaged individually.
                    if (!string.IsNullOrEmpty(apartmentGuid)) {
                        MessageQueueAPI.AddMessageToApartment(null, communityName + "即時通", "sender@notify.example", receipterTitle,
                            communityGuid, apartmentGuid, 7, MessageApplication.BILL_INVALID_NOTIFY, msgParams, "", billGuid);
                    }
                    else {
                        // Owner guids starting with '*' get no message.
                        foreach (string userGuid in bill.OwnerGuids(dbSession).Where(o => !o.StartsWith("*"))) {
                            MessageQueueAPI.AddMessageToUser(null, communityName + "即時通", "sender@notify.example", receipterTitle,
                                communityGuid, userGuid, 7, MessageApplication.BILL_INVALID_NOTIFY, msgParams, "", billGuid);
                        }
                    }
                }
                catch (Exception) { }
            }
            // True means the void was committed, even if notifying failed.
            return true;
        }
    }
}
