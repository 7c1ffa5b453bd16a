/*
 * Hands out queued messages one recipient at a time and records how each send went, using the
 * MessageOutbox table, where each row pairs a queued message ID with one recipient mail and name
 * and a send status. NextMessage2 takes the highest-priority pending row, loads the matching
 * message from the MessageQueue2 table, marks the row sent in a transaction and returns recipient
 * and message together. SetResult records a later outcome for an ID and mail pair, and one
 * overload also copies it into MessageOutboxBackup. ClearMessage removes finished rows at most
 * once per day. The isDebug flag switches which status values are read and written.
 */
namespace Sytetro.MessageUtility {
    using Newtonsoft.Json;
    using System;
    using System.Data;

    using Sytetro.Database;
    using Sytetro.Database.DbProvider;

    /// <summary>
    /// The numeric prefixes on the column constants line up with those in MessageOutboxBackup,
    /// which has no column 3 because the backup table keeps no priority.
    /// </summary>
    public class MessageOutbox {
        public static readonly string TABLE_NAME = "MessageOutbox";

        public static readonly string COL_0_ID = "MessageID";

        public static readonly string COL_1_MAIL = "Mail";

        public static readonly string COL_2_NAME = "Name";

        public static readonly string COL_3_PROIRITY = "Proirity";

        public static readonly string COL_4_SENDTIME = "SendTime";

        public static readonly string COL_5_ISSENT = "IsSent";

        public static readonly string COL_6_ERROR = "Error";

        /// <summary>
        /// Calendar date of the last ClearMessage run in this process; the MinValue start makes the
        /// first call run the deletes.
        /// </summary>
        private static DateTime _clearDate = DateTime.MinValue;

        /// <summary>
        /// Joins one outbox recipient with the full message read from MessageQueue2, as returned by
        /// NextMessage2.
        /// </summary>
        public class MessageResponse2 {

            public string Name;

            public string Mail;

            public MessageQueue2.MessageResponse Response;
        }

        public static MessageResponse2 NextMessage2(DbSession dbSession, bool isDebug) {
            // Only the first pending row is taken, ordered by priority descending and then by send
            // time; pending means NotSend, or MergeSend in debug. This read happens before the
            // transaction begins.
            DataRow drMessageOutbox = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_ID, COL_1_MAIL, COL_2_NAME },
                                        new string[] { COL_5_ISSENT }, new DbSession.WhereOp[1], new object[] { isDebug ? MessageQueue2.MessageSentResult.MergeSend : MessageQueue2.MessageSentResult.NotSend },
                                        new string[] { $"{COL_3_PROIRITY} DESC", COL_4_SENDTIME});

            try {
               
                dbSession.TransactionBegin();

                // With no pending row, the empty transaction is committed and null is returned to
                // the caller.
                if (drMessageOutbox != null) {
                    int id = Convert.ToInt32 (drMessageOutbox[COL_0_ID]);
                    // The outbox MessageID is matched against the queue's AutoID column.
                    DataRow drMessage = dbSession.QuerySingleDataRow(MessageQueue2.TABLE_NAME,
                                                new string[] { MessageQueue2.COL_1_FROMNAME,
                                                               MessageQueue2.COL_2_FROMADDR,
                                                               MessageQueue2.COL_3_FROMHANDLER,
                                                               MessageQueue2.COL_4_TO,
                                                               MessageQueue2.COL_6_PROIRITY,
                                                               MessageQueue2.COL_7_SENDTIME,
                                                               MessageQueue2.COL_A_APPLICATION,
                                                               MessageQueue2.COL_B_PARAMS,
                                                               MessageQueue2.COL_C_ATTACH,
                                                               MessageQueue2.COL_D_SOURCE,
                                                               MessageQueue2.COL_E_ERRORS },
                                                new string[] { MessageQueue2.COL_0_AUTOID },
                                                new object[] { id });

                    if (drMessage != null) {
                        MessageQueue2.MessageResponse response = new MessageQueue2.MessageResponse();
                        response.ID = id;
                        response.FromName = drMessage[MessageQueue2.COL_1_FROMNAME].ToString();
                        response.FromAddress = drMessage[MessageQueue2.COL_2_FROMADDR].ToString();
                        // A null handler becomes an empty string, while the other text columns go
                        // through ToString directly.
                        response.FromHandler = drMessage.IsNull (MessageQueue2.COL_3_FROMHANDLER) ? "" : drMessage[MessageQueue2.COL_3_FROMHANDLER].ToString();
                        response.To = drMessage[MessageQueue2.COL_4_TO].ToString();
                        response.Proirity = Convert.ToInt32 (drMessage[MessageQueue2.COL_6_PROIRITY]);
                        response.SendTime = Convert.ToDateTime(drMessage[MessageQueue2.COL_7_SENDTIME]);
                        response.Application = (MessageApplication)Enum.ToObject(typeof(MessageApplication), drMessage[MessageQueue2.COL_A_APPLICATION]);
                        // Params are stored as a JSON array of strings.
                        response.Params = JsonConvert.DeserializeObject<string[]>(drMessage[MessageQueue2.COL_B_PARAMS].ToString());
                        response.AttachGuid = drMessage[MessageQueue2.COL_C_ATTACH].ToString();
                        response.SourceGuid = drMessage[MessageQueue2.COL_D_SOURCE].ToString();
                        response.ErrorMessages.Clear();

                        string mail = drMessageOutbox[COL_1_MAIL].ToString();
                        string name = drMessageOutbox[COL_2_NAME].ToString();
                        // The update matches both ID and mail, so other recipients of the same
                        // message stay pending and are returned by later calls.
                        SetResult(dbSession, id, mail, isDebug ? MessageQueue2.MessageSentResult.MergeSent : MessageQueue2.MessageSentResult.Sent, "", isDebug);

                        dbSession.TransactionCommit();
                        return new MessageResponse2 { Name = name, Mail = mail, Response = response };
                    }

                    // When the queue row is gone, every still-pending outbox row with this ID is
                    // marked Fail (Unknow in debug) with an error text holding the ID, whatever
                    // its mail. The pending status in the condition keeps rows already handled
                    // unchanged.
                    dbSession.Update (TABLE_NAME, new string[] { COL_5_ISSENT, COL_6_ERROR },
                                                  new object[] { isDebug ? MessageQueue2.MessageSentResult.Unknow : MessageQueue2.MessageSentResult.Fail, "訊息已遺失 (ID = " + id.ToString() + ")" },
                                                  new string[] { COL_0_ID, COL_5_ISSENT },
                                                  new object[] { id, isDebug ? MessageQueue2.MessageSentResult.MergeSend : MessageQueue2.MessageSentResult.NotSend });
                    dbSession.TransactionCommit();
                    // These rows are no longer pending, so the recursive call moves on to the next
                    // candidate. Each run of consecutive lost messages adds one level of
                    // recursion.
                    return NextMessage2(dbSession, isDebug);

                }

                dbSession.TransactionCommit();
                return null;

            } catch (Exception ex) {

                // Any failure, including in SetResult, undoes the status change, so the row stays
                // pending, and the exception goes to the caller.
                dbSession.TransactionRollback();
                throw ex;
            }
        }

        /// <summary>
        /// Does nothing on a second call within the same calendar day, as judged by the local
        /// clock.
        /// </summary>
        public static void ClearMessage(DbSession dbSession, bool isDebug) {
            DateTime now = DateTime.Now;
            DateTime dateOfNow = now.Date;

            if (!_clearDate.Equals (dateOfNow)) {
                // The date is stored before the deletes, so if a delete throws, the work is not
                // retried until the next day.
                _clearDate = dateOfNow;

                // A null session is replaced by a new one from MessageDB.
                if (dbSession == null) {
                    dbSession = MessageDB.NewSession();
                }

                // Removes every row whose status is Confirm (Delete in debug), whatever its send
                // time.
                dbSession.Delete (TABLE_NAME, new string[] { COL_5_ISSENT }, new object[] { isDebug ? MessageQueue2.MessageSentResult.Delete : MessageQueue2.MessageSentResult.Confirm });

                // Today is midnight, so a call at 15:00 gives a cutoff of 00:00 fourteen days
                // earlier, and rows at or before that moment with the same status are matched.
                DateTime twoWeeksAgo = DateTime.Today.AddDays(-14);
                dbSession.Delete(TABLE_NAME, new string[] { COL_4_SENDTIME, COL_5_ISSENT }, 
                                             new DbSession.WhereOp[] { DbSession.WhereOp.LE, DbSession.WhereOp.EQ },
                                             new object[] { twoWeeksAgo, isDebug ? MessageQueue2.MessageSentResult.Delete : MessageQueue2.MessageSentResult.Confirm });
            }
        }

        /// <summary>
        /// Stamps the row for this ID and mail with the database server's current time, the result
        /// and the message text. NextMessage2 calls it inside its own transaction.
        /// </summary>
        public static void SetResult (DbSession dbSession, int id, string mail, MessageQueue2.MessageSentResult result, string message, bool isDebug) {

            dbSession.Update (TABLE_NAME, new string[] { COL_4_SENDTIME, COL_5_ISSENT, COL_6_ERROR },
                                          new object[] { DbDateTime.SERVER_NOW, result, message },
                                          new string[] { COL_0_ID, COL_1_MAIL }, 
                                          new object[] { id, mail });
        }

        /// <summary>
        /// Records the result in MessageOutbox and then makes the backup table hold the same values
        /// for this ID and mail. The outcome of the backup step is reported through backupMessage.
        /// </summary>
        public static void SetResult (DbSession dbSession, int id, string mail, string name, MessageQueue2.MessageSentResult result, string message, out string backupMessage) {

            // This outbox update runs before the backup transaction begins, so an exception here
            // reaches the caller and no backup is tried.
            dbSession.Update(TABLE_NAME, new string[] { COL_4_SENDTIME, COL_5_ISSENT, COL_6_ERROR },
                                         new object[] { DbDateTime.SERVER_NOW, result, message },
                                         new string[] { COL_0_ID, COL_1_MAIL }, 
                                         new object[] { id, mail });


            try {
                dbSession.TransactionBegin();

                // A count of zero for this ID and mail pair means no backup row exists yet, so one
                // is inserted; otherwise the existing row is overwritten.
                int count = dbSession.QueryScaleData(MessageOutboxBackup.TABLE_NAME, new string[] { MessageOutboxBackup.COL_0_ID, MessageOutboxBackup.COL_1_MAIL }, 
                                                                                     new object[] { id, mail });
                if (count == 0) {
                    dbSession.Insert(MessageOutboxBackup.TABLE_NAME, new string[] { MessageOutboxBackup.COL_0_ID, MessageOutboxBackup.COL_1_MAIL, MessageOutboxBackup.COL_2_NAME, MessageOutboxBackup.COL_4_SENDTIME, MessageOutboxBackup.COL_5_ISSENT, MessageOutboxBackup.COL_6_ERROR },
                                                                 new object[] { id, mail, name, DbDateTime.SERVER_NOW, result, message });

                } else {
                    dbSession.Update(MessageOutboxBackup.TABLE_NAME, new string[] { MessageOutboxBackup.COL_1_MAIL, MessageOutboxBackup.COL_2_NAME, MessageOutboxBackup.COL_4_SENDTIME, MessageOutboxBackup.COL_5_ISSENT, MessageOutboxBackup.COL_6_ERROR },
                                                                 new object[] { mail, name, DbDateTime.SERVER_NOW, result, message },
                                                                 new string[] { MessageOutboxBackup.COL_0_ID, MessageOutboxBackup.COL_1_MAIL }, 
                                                                 new object[] { id, mail });
                }
                dbSession.TransactionCommit();
                backupMessage = id.ToString() + "," + mail + " OK";

            } catch (Exception ex) {

                // A backup failure rolls back only the backup step, because the outbox update has
                // already run. The error goes into backupMessage instead of being thrown.
                dbSession.TransactionRollback();
                backupMessage = id.ToString() + "," + mail + " fail(" + ex.Message + ")";
            }
        }
    }

    /// <summary>
    /// Column names of the backup table that SetResult writes, matching MessageOutbox apart from
    /// priority.
    /// </summary>
    public class MessageOutboxBackup {

        public static readonly string TABLE_NAME = "MessageOutboxBackup";

        public static readonly string COL_0_ID = "MessageID";

        public static readonly string COL_1_MAIL = "Mail";

        public static readonly string COL_2_NAME = "Name";

        public static readonly string COL_4_SENDTIME = "SendTime";

        public static readonly string COL_5_ISSENT = "IsSent";

        public static readonly string COL_6_ERROR = "Error";
    }
}
