/*
 * Holds the shared message records and the database table and column names for the notification
 * queue. MessageRequest is filled by callers and sent for registration; its To field is a
 * recipient string built by the To* helpers. MessageResponse is the record read back from the
 * queue, and its CommunityGuid property parses the same recipient strings to recover the
 * community. MessageQueue2Backup lists the column names of a second table. The two
 * MessageQueueItem classes are dashboard items that users query themselves.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Sytetro.EnumUtility;
using Sytetro.GuidUtility;
using Sytetro.Net.SocketUtility;
using Sytetro.Mode;
using welneTia.IotUtility;
using CALDERIX.Utility;

namespace Sytetro.MessageUtility
{
    /// <summary>
    /// 訊息佇列(MessageDB)：由MessageQueueAPI送往伺服器登記，MessageOutbox依MessageID取出發送
    /// </summary>
    public class MessageQueue2
    {
        /// <summary>
        /// The COL_ constants hold the column names of the table named by TABLE_NAME. The digit or
        /// letter after COL_ only orders them, and no 9 entry is defined.
        /// </summary>
        public static readonly string TABLE_NAME = "MessageQueue2";
        public static readonly string COL_0_AUTOID = "MessageID";
        public static readonly string COL_1_FROMNAME = "MsgFromName";
        public static readonly string COL_2_FROMADDR = "MsgFromAddr";
        public static readonly string COL_3_FROMHANDLER = "MsgFromHandler";
        public static readonly string COL_4_TO = "MsgTo";
        public static readonly string COL_5_HASH = "Hash";
        public static readonly string COL_6_PROIRITY = "Proirity";
        public static readonly string COL_7_SENDTIME = "SendTime";
        public static readonly string COL_8_DEADLINE = "Deadline";
        public static readonly string COL_A_APPLICATION = "MsgApplication";
        public static readonly string COL_B_PARAMS = "MsgParams";
        public static readonly string COL_C_ATTACH = "MsgAttach";
        public static readonly string COL_D_SOURCE = "MsgGuid";
        public static readonly string COL_E_ERRORS = "Errors";

        /// <summary>
        /// 發送結果(存於MessageOutbox.IsSent)
        /// </summary>
        public enum MessageSentResult
        {
            /// <summary>
            /// Each member has an explicit number, so values already stored as integers keep their
            /// meaning only while these numbers stay unchanged.
            /// </summary>
            NotSend = 0,
            Sent = 1,
            Fail = 2,
            Confirm = 3,
            Delete = 4,
            MergeSend = 5,
            MergeSent = 6,
            Unknow = 7
        }

        /// <summary>
        /// 登記一則訊息
        /// </summary>
        public class MessageRequest
        {
            public string FromName;
            public string FromAddress;
            public string FromHandler;
            /// <summary>
            /// 收件對象，由To*()產生
            /// </summary>
            public string To;
            public int Proirity;
            /// <summary>
            /// The initializer reads the local clock when the request is constructed, not when it
            /// is sent.
            /// </summary>
            public DateTime SendTime = DateTime.Now;
            /// <summary>
            /// By default a request has no deadline: it is set to the database's infinite-time
            /// marker.
            /// </summary>
            public DateTime Deadline = DbDateTime.INFINITE_TIME;
            public MessageApplication Application = MessageApplication.NONE;
            /// <summary>
            /// The empty default means Params serializes as "[]" unless a caller replaces it.
            /// </summary>
            public string[] Params = new string[0];
            public string AttachGuid;
            public string SourceGuid;

            /// <summary>
            /// Each To* helper prefixes a one-letter kind and a colon, and two-part forms join
            /// their parts with a comma; for example ToMail("a@b") gives "e:a@b".
            /// MessageResponse.CommunityGuid depends on this layout.
            /// </summary>
            public static string ToMail(string mail)
            {
                return "e:" + mail;
            }

            public static string ToMobile(string mobile)
            {
                return "m:" + mobile;
            }

            public static string ToUser(string userGuid)
            {
                return "u:" + userGuid;
            }

            /// <summary>
            /// ToUser("c1", "u1") gives "u:c1,u1". The one-argument overload gives "u:u1", which
            /// has no community part.
            /// </summary>
            public static string ToUser(string communityGuid, string userGuid)
            {
                return "u:" + communityGuid + "," + userGuid;
            }

            public static string ToApartment(string communityGuid, string apartmentGuid)
            {
                return "a:" + communityGuid + "," + apartmentGuid;
            }

            /// <summary>
            /// The mode is appended as decimal text, so ToCommunity("c1", 3) gives "c:c1,3".
            /// </summary>
            public static string ToCommunity(string communityGuid, int mode)
            {
                return "c:" + communityGuid + "," + mode.ToString();
            }

            public static string ToManager(string communityGuid)
            {
                return "p:" + communityGuid;
            }
        }

        /// <summary>
        /// 自佇列取出的一則訊息
        /// </summary>
        public class MessageResponse
        {
            public int ID;
            public string FromName;
            public string FromAddress;
            public string FromHandler;
            public string To;
            public int Proirity;
            public DateTime SendTime;
            public MessageApplication Application;
            public string[] Params;
            public string AttachGuid;
            public string SourceGuid;
            /// <summary>
            /// Starts as an empty list, so callers can append errors without a null check.
            /// </summary>
            public List<string> ErrorMessages = new List<string>();

            /// <summary>
            /// 收件對象所屬社區(To為 "u:", "a:", "c:", "p:" 形式時)，否則為""
            /// </summary>
            public string CommunityGuid
            {
                get
                {
                    // This rejects null and empty values, values of two characters or fewer such
                    // as "u:", values with no colon in the second position, and kinds other than
                    // u, a, c and p. For example, "e:a@b" and "m:0912" both return "".
                    if (string.IsNullOrEmpty(To) || To.Length <= 2 || To[1] != ':' || "uacp".IndexOf(To[0]) < 0)
                    {
                        return "";
                    }
                    string[] items = To.Substring(2).Split(',');
                    // A "u:" value with only one part is the single-user form, with no community.
                    // For example, "u:u1" splits into ["u1"] and returns "".
                    if (To[0] == 'u' && items.Length < 2)
                    {
                        return "";
                    }
                    // The first comma-separated part is the community. "u:c1,u1", "a:c1,x",
                    // "c:c1,3" and "p:c1" all return "c1".
                    return items[0];
                }
            }
        }
    }

    /// <summary>
    /// Uses the same column names as MessageQueue2, except that the first constant is called
    /// COL_0_ID and DecodeToNumber takes the place of Errors.
    /// </summary>
    public class MessageQueue2Backup
    {
        public static readonly string TABLE_NAME = "MessageQueue2Backup";
        public static readonly string COL_0_ID = "MessageID";
        public static readonly string COL_1_FROMNAME = "MsgFromName";
        public static readonly string COL_2_FROMADDR = "MsgFromAddr";
        public static readonly string COL_3_FROMHANDLER = "MsgFromHandler";
        public static readonly string COL_4_TO = "MsgTo";
        public static readonly string COL_5_HASH = "Hash";
        public static readonly string COL_6_PROIRITY = "Proirity";
        public static readonly string COL_7_SENDTIME = "SendTime";
        public static readonly string COL_8_DEADLINE = "Deadline";
        public static readonly string COL_A_APPLICATION = "MsgApplication";
        public static readonly string COL_B_PARAMS = "MsgParams";
        public static readonly string COL_C_ATTACH = "MsgAttach";
        public static readonly string COL_D_SOURCE = "MsgGuid";
        public static readonly string COL_E_DECODETONUMBER = "DecodeToNumber";
    }

    #region 通知訊息 客戶端主動查詢
    /// <summary>
    /// 通知訊息顯示於使用者儀表板，使用者主動查詢
    /// </summary>
    public class MessageQueueItem
    {
        public int ID;
        public string Title;
        public string Content;
        public string MsgType;
        public DateTime SendTime;

        /// <summary>
        /// Copies each argument into the field of the same meaning. It does no checking, so null
        /// strings are kept as null.
        /// </summary>
        public MessageQueueItem(int set_id, string set_title, string set_content, string set_type, DateTime send_time)
        {
            this.ID = set_id;
            this.Title = set_title;
            this.SendTime = send_time;
            this.Content = set_content;
            this.MsgType = set_type;
        }
    }

    /// <summary>
    /// 通知訊息顯示於使用者儀表板，使用者主動查詢;但查詢時，提供該使用者「角色類別」
    /// </summary>
    public class MessageQueueItem_Simple
    {
        public int ID;
        public DateTime SendTime;
        /// <summary>
        /// Carries only the ID and the send time, with no title, content or type.
        /// </summary>
        public MessageQueueItem_Simple(int set_id, DateTime send_time)
        { this.ID = set_id; this.SendTime = send_time; }
    }
    #endregion 通知訊息 客戶端主動查詢
}
