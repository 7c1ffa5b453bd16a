using Newtonsoft.Json;
using System;
using Sytetro.Database.DbProvider;
using Sytetro.EnumUtility;
using Sytetro.GuidUtility;
using Sytetro.Net.SocketUtility;
using Sytetro.Mode;
using welneTia.IotUtility;
using CALDERIX.Utility;

namespace Sytetro.MessageUtility
{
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
        public MessageQueueItem_Simple(int set_id, DateTime send_time)
        { this.ID = set_id; this.SendTime = send_time; }
    }
    #endregion 通知訊息 客戶端主動查詢
}
