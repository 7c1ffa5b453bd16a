/*
 * Models one notification row in a shared Notification table, plus the event codes, titles and
 * text patterns used to display it. An instance is built in one of three ways: empty for JSON,
 * from caller values for a new insert (fresh GUID, arguments joined with ';'), or from a DataRow
 * or a GUID lookup. AddToDB, DeleteToDB and QueryNotificationAfter read and write that table
 * through an IDBExe, and each falls back to MessageDB.NewDbExe() when none is passed. Arguments
 * are held as one ';'-joined string and split again on access, so an argument that contains ';'
 * comes back as several. The nested NotifyData turns a raw ';'-separated message or a Notification
 * into a title, description and button index for display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using CALLANO.DBStructure;
using Sytetro.Database.DbProvider;
using Sytetro.GuidUtility;

namespace Sytetro.Net.NotificationUtility
{
    /// <summary>
    /// Notification IPC with IOPipe
    /// </summary>
    public class Notification
    {
        #region PUBLIC CONSTANT VARIABLES
        /// <summary>
        /// Used for rebuild welneTia JsonAgentService.exe which supports APIs that the Smart can get and send notifications.
        /// </summary>
        public static readonly int SUBSERVICE_DISCONNECT_MILLI_SECONDS = 1500;
        
        /// <summary>
        /// Used for rebuild welneTia EventService.exe which is the notification-centric server that will receive and send notifications.
        /// </summary>
        public static readonly string SERVICE_SERVER_NAME = "welneTia Notification Server";

        /// <summary>
        /// Used for rebuild welneTia EventService.exe which is the notification-centric server that will receive and send notifications.
        /// </summary>            
        public static readonly string SERVICE_END_MESSAGE = "END_MESSAGE_LOOP";

        /// <summary>
        /// for dispatch checking. All types of EVENT NAMEs.
        /// </summary>
        public static readonly string[] EVENTS_ALL = 
        { 
            EVENT_NOTICE,
            EVENT_VOTE,
            EVENT_TODO,
            EVENT_TODO_PRO,
            EVENT_GUARD,
            EVENT_SECURITY,
            EVENT_FACILITY,
            EVENT_FACILITY_RES,
            EVENT_RESIDENT,
            EVENT_POST,
            EVENT_GUEST,
            EVENT_FINANCE,
            EVENT_PACKAGE,
            EVENT_GAS,
            EVENT_REPAIR,
            EVENT_REPAIR_PRO,
            EVENT_CALENDAR,
            EVENT_GOODS,
            EVENT_MOVABLELOAN,
            EVENT_NEWNOTIFY,
        };

        /// <summary>
        /// for dispatch checking. Only this set of EVENT NAMEs will be aware.
        /// </summary>
        public static readonly string[] EVENTS_AVAILABLE =
        { 
            EVENT_NOTICE,
            EVENT_TODO,
            EVENT_TODO_PRO,
            EVENT_RESIDENT,
            EVENT_REPAIR,
            EVENT_REPAIR_PRO,
            EVENT_CALENDAR,
            EVENT_NEWNOTIFY,
        }; 
        #endregion

        #region PUBLIC TABLE CONSTANTS      
        //與Welnetia共用資料Table
        public static readonly string TABLE_NAME = "Notification";
        /// <summary>
        /// The digit in each COL_ name matches the column's position in the array that AddToDB
        /// inserts.
        /// </summary>
        public static readonly string COL_0_NOTIFICATIONGUID = "NotificationGUID";
        public static readonly string COL_1_COMMUNITYGUID = "CommunityGUID";
        public static readonly string COL_2_EVENT = "EventCode";
        public static readonly string COL_3_ARGUMENTS = "Arguments";
        public static readonly string COL_4_CREATETIME = "CreateTime";
        public static readonly string COL_5_RELEASETIME = "ReleaseTime";
        public static readonly string COL_6_SOURCEGUID = "SourceGUID";
        /// <summary>
        /// Stored as an integer through BoolToInt: 1 for live, 0 once DeleteToDB has run. Every
        /// lookup and query filters on 1, so a deleted row stays in the table but is no longer
        /// found.
        /// </summary>
        public static readonly string COL_7_ISLIVE = "IsLive";
        #endregion

        #region PRIVATE VARIABLES
        private string _notificationGUID;
        private string _communityGUID;
        private string _eventCode;
        /// <summary>
        /// Holds every argument as one ';'-joined string; the Arguments property splits and joins
        /// it.
        /// </summary>
        private string _arguments;      
        private DateTime _createTime;
        private DateTime _releaseTime;
        private string _sourceGUID;
        /// <summary>
        /// Every constructor and FromDataRow set this to true, and only the IsNew setter changes
        /// it.
        /// </summary>
        private bool _isNew; 
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// specifically for Json
        /// </summary>
        public Notification()
        {
            // Fields start as empty strings rather than null, so the Arguments getter returns a
            // one-element array holding "" instead of throwing.
            _notificationGUID = "";
            _communityGUID = "";
            _eventCode = "";
            _arguments = "";
            _createTime = DateTime.Now;
            _releaseTime = DateTime.Now;
            _sourceGUID = "";
            _isNew = true;
        }

        /// <summary>
        /// for new to DB
        /// </summary>        
        public Notification(string communityGuid, string eventCode, string[] arguments, DateTime createTime, DateTime releaseTime, string sourceGuid)
        {
            // A GUID is generated here, so each new instance carries its own key before AddToDB is
            // called.
            _notificationGUID = GuidString.New();
            _communityGUID = communityGuid;
            _eventCode = eventCode;
            // For example {"A","B"} is stored as "A;B". A null array makes string.Join throw
            // ArgumentNullException.
            _arguments = string.Join(";", arguments);
            _createTime = createTime;
            _releaseTime = releaseTime;
            _sourceGUID = sourceGuid;
            _isNew = true;
        }

        /// <summary>
        /// for reading a notification
        /// </summary>        
        public Notification(string guid, IDBExe msgDB = null)
        {
            if (msgDB == null)
            {
                msgDB = MessageDB.NewDbExe();
            }
            // Matches on both the GUID and IsLive = 1, so a notification that DeleteToDB has
            // marked not live is not found by this lookup.
            DataRow row = msgDB.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_NOTIFICATIONGUID, COL_7_ISLIVE }, new object[] { guid, BoolToInt(true) });
            FromDataRow(row);
        }

        /// <summary>
        /// for reading a notification
        /// </summary>
        /// <param name="row"></param>
        public Notification(DataRow row)
        {
            FromDataRow(row);
        }

        /// <summary>
        /// Reads each column by name rather than by position. The two time columns go through
        /// Convert.ToDateTime, so they must hold values convertible to DateTime.
        /// </summary>
        private void FromDataRow(DataRow row)
        {
            _notificationGUID = row[COL_0_NOTIFICATIONGUID].ToString();
            _communityGUID = row[COL_1_COMMUNITYGUID].ToString();
            _eventCode = row[COL_2_EVENT].ToString();
            _arguments = row[COL_3_ARGUMENTS].ToString();
            _createTime = Convert.ToDateTime(row[COL_4_CREATETIME]);
            _releaseTime = Convert.ToDateTime(row[COL_5_RELEASETIME]);
            _sourceGUID = row[COL_6_SOURCEGUID].ToString();
            // No column stores this flag, so every row read back is marked new whatever happened
            // to it before.
            _isNew = true; 
        }
        #endregion

        #region PUBLIC METHODs
        /// <summary>
        /// adds the notification to DB
        /// </summary>
        public void AddToDB(IDBExe msgDB = null)
        {
            if (msgDB == null)
            {
                msgDB = MessageDB.NewDbExe();
            }
            // Writes all eight columns, with values matched to names by position and IsLive set to
            // 1. The GUID is the one fixed at construction, so a second call on the same instance
            // inserts the same GUID again.
            msgDB.Insert(TABLE_NAME,
                new string[] { COL_0_NOTIFICATIONGUID, COL_1_COMMUNITYGUID, COL_2_EVENT, COL_3_ARGUMENTS, COL_4_CREATETIME, COL_5_RELEASETIME, COL_6_SOURCEGUID, COL_7_ISLIVE },
                new object[] { _notificationGUID, _communityGUID, _eventCode, _arguments, _createTime, _releaseTime, _sourceGUID, BoolToInt(true) });
        }

        /// <summary>
        /// id logical deleting the notification in DB
        /// </summary>
        /// <param name="msgDB"></param>
        public void DeleteToDB(IDBExe msgDB = null)
        {
            if (msgDB == null)
            {
                msgDB = MessageDB.NewDbExe();
            }
            // Logical delete: only IsLive is set to 0 on the row with this GUID, and the row stays
            // in the table.
            msgDB.Update(TABLE_NAME, new string[] { COL_7_ISLIVE }, new object[] { BoolToInt(false) }, new string[] { COL_0_NOTIFICATIONGUID }, new object[] { _notificationGUID });
        }

        /// <summary>
        /// Returns live notifications of one community whose ReleaseTime falls in the half-open
        /// window from timeAfter up to timeAfter plus durationHour hours. Each row becomes a
        /// Notification with IsNew set to true.
        /// </summary>
        public static List<Notification> QueryNotificationAfter(string communityGuid, DateTime timeAfter, int durationHour, IDBExe msgDB = null)
        {
            if (msgDB == null)
            {
                msgDB = MessageDB.NewDbExe();
            }

            // For example, timeAfter 10:00 with durationHour 3 gives 13:00; a row released at
            // exactly 13:00 is excluded because the upper bound uses LT. A negative durationHour
            // puts the end before the start, so no row can match.
            DateTime timeBefore = timeAfter.AddHours(durationHour);
            // The column, operator and value arrays are paired by position; ReleaseTime appears
            // twice, once for the GE lower bound and once for the LT upper bound.
            DataTable table = msgDB.GetDataTable(TABLE_NAME,
                new string[] { "*" },
                new string[] { COL_1_COMMUNITYGUID, COL_5_RELEASETIME, COL_5_RELEASETIME, COL_7_ISLIVE },
                new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.GE, IDBExe.WhereOp.LT, IDBExe.WhereOp.EQ },
                new object[] { communityGuid, timeAfter, timeBefore, BoolToInt(true) },
                new string[] { COL_5_RELEASETIME });

            List<Notification> result = new List<Notification>();
            foreach (DataRow row in table.Rows)
            {
                result.Add(new Notification(row));
            }
            return result;
        }

        /// <summary>
        /// return notification guid after added record
        /// </summary>        
        public static string AddNotify(string communityGuid, string serialNumber, string eventCode, string[] arguments, DateTime createTime, DateTime releaseTime, string sourceGuid, IDBExe msgDB = null)
        {
            if (msgDB == null)
            {
                msgDB = MessageDB.NewDbExe();
            }
            Notification notify = new Notification(communityGuid, eventCode, arguments, createTime, releaseTime, sourceGuid);
            notify.AddToDB(msgDB);
            // The GUID is wrapped into a string array by splitting it on ';'.
            NotificationReadLog.AddLog(notify.NotificationGUID.Split(';'), communityGuid, serialNumber, NotificationReadLog.ReadStatus.Read, msgDB);
            return notify._notificationGUID;
        }
        #endregion

        #region PUBLIC PROPERTIES
        /// <summary>
        /// 通知識別碼
        /// </summary>
        [JsonProperty("NotificationGUID")]
        public string NotificationGUID
        {
            get
            {
                // The GUID is generated lazily: an instance that reaches this getter without one
                // gets a new GUID here, and later reads return that same value.
                if (string.IsNullOrEmpty(_notificationGUID))
                {
                    _notificationGUID = GuidString.New();
                }
                return _notificationGUID;
            }
            set { _notificationGUID = value; }
        }

        /// <summary>
        /// 社區識別碼
        /// </summary>
        [JsonProperty("CommunityGUID")]
        public string CommunityGUID
        {
            get { return _communityGUID; }
            set { _communityGUID = value; }
        }
        
        /// <summary>
        /// 事件名稱
        /// </summary>
        [JsonProperty("EventCode")]
        public string EventCode
        {
            get { return _eventCode; }
            set { _eventCode = value; }
        }

        /// <summary>
        /// 引數 (可能為0-多個)
        /// </summary>
        [JsonProperty("Arguments")]
        public string[] Arguments
        {
            get
            {
                // Split always returns at least one element, so an empty field gives {""}, while
                // "a;b" gives {"a","b"}.
                return _arguments.Split(';');
            }
            set
            {
                // A null value makes string.Join throw, so this setter never stores null.
                _arguments = string.Join(";", value);
            }
        }

        /// <summary>
        /// 事件產生時間 (Server 時間)
        /// </summary>
        [JsonProperty("CreateTime")]
        public DateTime CreateTime
        {
            get { return _createTime; }
            // Json.NET still fills a property with a private setter when it carries JsonProperty,
            // so this value survives deserialization.
            private set { _createTime = value; }
        }

        /// <summary>
        /// 公告開始時間 (Client 時間)
        /// </summary>
        [JsonProperty("ReleaseTime")]
        public DateTime ReleaseTime
        {
            get { return _releaseTime; }
            private set { _releaseTime = value; }
        }

        /// <summary>
        /// 來源編號 (AccConsGUID/FuncTransGUID/FacResGUID/ApplyId)
        /// </summary>
        [JsonProperty("SourceGUID")]
        public string SourceGUID
        {
            get { return _sourceGUID; }
            set { _sourceGUID = value; }
        }

        /// <summary>
        /// 是否為新通知
        /// </summary>
        [JsonProperty("IsNew")]
        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        } 
        #endregion


        #region  PUBLIC EVENT CONSTANTS

        //公告事件
        public const string EVENT_NOTICE = "NOTICE";
        public const string TITLE_NOTICE = "公告";
        /// <summary>
        /// In every PATTERN_ constant, the placeholders {0}, {1} and so on are filled by
        /// getDescription with the arguments in order; "新公告：{0}" with {"X"} becomes "新公告：X".
        /// </summary>
        public const string PATTERN_NOTICE = "新公告：{0}";

        //意見調查事件
        public const string EVENT_VOTE = "VOTE";
        public const string TITLE_VOTE = "意見調查";
        /// <summary>
        /// An empty pattern makes getDescription return "" whatever arguments are given; several
        /// events below use one.
        /// </summary>
        public const string PATTERN_VOTE = "";

        //交辦事項事件
        public const string EVENT_TODO = "TODO";
        public const string TITLE_TODO = "待辦事項";
        public const string PATTERN_TODO = "{0} 提出交辦事項：{1}";

        //交辦事項事件
        public const string EVENT_TODO_PRO = "TODO_PRO";
        public const string TITLE_TODO_PRO = "待辦事項";
        /// <summary>
        /// The "\n" puts the second and third arguments on a new line.
        /// </summary>
        public const string PATTERN_TODO_PRO = "任務交辦單號：{0}\n{1}：{2}";

        //值班人員事件
        public const string EVENT_GUARD = "GUARD";
        public const string TITLE_GUARD = "值班人員";
        public const string PATTERN_GUARD = "";

        //安全事件
        public const string EVENT_SECURITY = "SECURITY";
        public const string TITLE_SECURITY = "安全";
        public const string PATTERN_SECURITY = "";

        //公設事件
        public const string EVENT_FACILITY = "FACILITY";
        public const string TITLE_FACILITY = "公設";
        public const string PATTERN_FACILITY = "";

        //公設預約事件
        public const string EVENT_FACILITY_RES = "FACILITY_RES";
        public const string TITLE_FACILITY_RES = "公設";
        public const string PATTERN_FACILITY_RES = "";

        //住戶卡片事件
        public const string EVENT_RESIDENT = "RESIDENT";
        public const string TITLE_RESIDENT = "住戶卡片";
        public const string PATTERN_RESIDENT = "{0} {1} 已遷出，待刪除住戶卡";

        //郵件包裹事件
        public const string EVENT_POST = "POST";
        public const string TITLE_POST = "郵件包裹";
        public const string PATTERN_POST = "";

        //訪客事件
        public const string EVENT_GUEST = "GUEST";
        public const string TITLE_GUEST = "訪客";
        public const string PATTERN_GUEST = "";

        //財務事件
        public const string EVENT_FINANCE = "FINANCE";
        public const string TITLE_FINANCE = "財務";
        public const string PATTERN_FINANCE = "";

        //寄放物品
        public const string EVENT_PACKAGE = "PACKAGE";
        public const string TITLE_PACKAGE = "寄放物品";
        public const string PATTERN_PACKAGE = "";

        //瓦斯登記事件
        public const string EVENT_GAS = "GAS";
        public const string TITLE_GAS = "瓦斯登記";
        public const string PATTERN_GAS = "";

        //報修事件
        public const string EVENT_REPAIR = "REPAIR";
        public const string TITLE_REPAIR = "報修";
        public const string PATTERN_REPAIR = "{0} {1} 提出 {2}";

        //報修事件
        public const string EVENT_REPAIR_PRO = "REPAIR_PRO";
        public const string TITLE_REPAIR_PRO = "報修";
        public const string PATTERN_REPAIR_PRO = "住戶反映單號：{0}\n{1}：{2}";

        //行事曆事件
        public const string EVENT_CALENDAR = "CALENDAR";
        public const string TITLE_CALENDAR = "行事曆";
        public const string PATTERN_CALENDAR = "{0} {1}";

        //商品/維修物料事件
        public const string EVENT_GOODS = "GOODS";
        public const string TITLE_GOODS = "商品";
        public const string PATTERN_GOODS = "";

        //動產租借（Admin Web）
        public const string EVENT_MOVABLELOAN = "MOVABLELOAN";
        public const string TITLE_MOVABLELOAN = "物品借用";
        public const string PATTERN_MOVABLELOAN = "";

        //通知中心（一般化通知）
        public const string EVENT_NEWNOTIFY = "NEWNOTIFY";
        public const string TITLE_NEWNOTIFY = "新的通知";
        public const string PATTERN_NEWNOTIFY = "{0} {1}";

        //空間警報
        public const string EVENT_HOMECHECK = "HOMECHECK";
        public const string TITLE_HOMECHECK = "住戶空間警報";
        /// <summary>
        /// Only the fourth argument is shown; with fewer than four arguments the literal "{3}"
        /// stays in the text.
        /// </summary>
        public const string PATTERN_HOMECHECK = "{3}";

        //default
        public const string TITLE_DEFAULT = null;
        /// <summary>
        /// getEventPattern returns this for any code it does not list, and getDescription then
        /// returns it unchanged, since it has no placeholders.
        /// </summary>
        public const string PATTERN_DEFAULT = "ERROR DEFAULT PATTERN";

        #endregion

        #region PUBLIC METHODs

        /// <summary>
        /// 取得通知類型事件標題(中文版)
        /// </summary>
        /// <param name="eventCode"></param>
        /// <returns></returns>
        public static string getNotificationText(string eventCode)
        {
            // The match is exact and case-sensitive; a null or unknown code matches no case and
            // falls through to TITLE_DEFAULT.
            switch (eventCode)
            {
                case EVENT_NOTICE:
                    return TITLE_NOTICE;
                case EVENT_TODO:
                    return TITLE_TODO;
                case EVENT_TODO_PRO:
                    return TITLE_TODO_PRO;
                case EVENT_GUARD:
                    return TITLE_GUARD;
                case EVENT_SECURITY:
                    return TITLE_SECURITY;
                case EVENT_FACILITY:
                    return TITLE_FACILITY;
                case EVENT_RESIDENT:
                    return TITLE_RESIDENT;
                case EVENT_POST:
                    return TITLE_POST;
                case EVENT_GUEST:
                    return TITLE_GUEST;
                case EVENT_FINANCE:
                    return TITLE_FINANCE;
                case EVENT_PACKAGE:
                    return TITLE_PACKAGE;
                case EVENT_GAS:
                    return TITLE_GAS;
                case EVENT_REPAIR:
                    return TITLE_REPAIR;
                case EVENT_REPAIR_PRO:
                    return TITLE_REPAIR_PRO;
                case EVENT_CALENDAR:
                    return TITLE_CALENDAR;
                case EVENT_GOODS:
                    return TITLE_GOODS;
                case EVENT_MOVABLELOAN:
                    return TITLE_MOVABLELOAN;
                case EVENT_VOTE:
                    return TITLE_VOTE;
                case EVENT_FACILITY_RES:
                    return TITLE_FACILITY_RES;
                case EVENT_NEWNOTIFY:
                    return TITLE_NEWNOTIFY;
            }
            return TITLE_DEFAULT;
        }

        /// <summary>
        /// 取得通知類型事件敘述
        /// </summary>
        /// <param name="eventCode"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public static string getDescription(string eventCode, string[] arguments)
        {
            // Works by plain text replacement rather than string.Format, so braces inside values
            // cause no error. Arguments beyond the pattern's placeholders are ignored, and
            // placeholders with no argument stay as they are. For example, "{0} {1}" with
            // {"10:00","Meeting"} becomes "10:00 Meeting".
            string pattern = getEventPattern(eventCode);
            // A null arguments array throws here.
            int max = arguments.Length;
            for (int i = 0; i < max; ++i)
            {
                string insertName = "{" + i.ToString() + "}";
                string insertValue = arguments[i];
                // Replace changes every copy of the placeholder, and the replacements run in
                // order. So a value containing "{1}" put in for {0} is itself replaced in the next
                // pass: {"{1}","x"} on "{0} {1}" gives "x x".
                pattern = pattern.Replace(insertName, insertValue);
            }
            return pattern;
        }
        #endregion

        #region PRIVATE METHODs
        /// <summary>
        /// Covers the same codes as getNotificationText plus EVENT_HOMECHECK.
        /// </summary>
        private static string getEventPattern(string eventCode)
        {
            switch (eventCode)
            {
                case EVENT_NOTICE: return PATTERN_NOTICE;
                case EVENT_VOTE: return PATTERN_VOTE;
                case EVENT_TODO: return PATTERN_TODO;
                case EVENT_TODO_PRO: return PATTERN_TODO_PRO;
                case EVENT_GUARD: return PATTERN_GUARD;
                case EVENT_SECURITY: return PATTERN_SECURITY;
                case EVENT_FACILITY: return PATTERN_FACILITY;
                case EVENT_FACILITY_RES: return PATTERN_FACILITY_RES;
                case EVENT_RESIDENT: return PATTERN_RESIDENT;
                case EVENT_POST: return PATTERN_POST;
                case EVENT_GUEST: return PATTERN_GUEST;
                case EVENT_FINANCE: return PATTERN_FINANCE;
                case EVENT_PACKAGE: return PATTERN_PACKAGE;
                case EVENT_GAS: return PATTERN_GAS;
                case EVENT_REPAIR: return PATTERN_REPAIR;
                case EVENT_REPAIR_PRO: return PATTERN_REPAIR_PRO;
                case EVENT_CALENDAR: return PATTERN_CALENDAR;
                case EVENT_GOODS: return PATTERN_GOODS;
                case EVENT_MOVABLELOAN: return PATTERN_MOVABLELOAN;
                case EVENT_NEWNOTIFY: return PATTERN_NEWNOTIFY;
                case EVENT_HOMECHECK: return PATTERN_HOMECHECK;
            }
            return PATTERN_DEFAULT;
        }

        /// <summary>
        /// 計算推播時間
        /// </summary>
        /// <param name="eventCode"></param>
        /// <param name="EventTime"></param>
        /// <returns></returns>
        public static DateTime getReleaseTime(string eventCode, DateTime EventTime)
        {
            // Moves the event time by a fixed number of minutes per code: CALENDAR is 30 minutes
            // earlier (14:00 becomes 13:30), FACILITY_RES is 15 minutes later, and every other
            // code is unchanged.
            int timeOffset = 0;
            switch (eventCode)
            {
                case EVENT_CALENDAR: timeOffset = -30;
                    break;
                case EVENT_FACILITY_RES: timeOffset = 15;
                    break;
            }
            return EventTime.AddMinutes(timeOffset);
        }

        #region UTILITIEs
        /// <summary>
        /// Turns the live flag into the 1 or 0 stored in the IsLive column.
        /// </summary>
        private static int BoolToInt(bool b)
        {
            return b ? 1 : 0;
        }
        #endregion
        #endregion


        /// <summary>
        /// 執行通知前所必須的資訊
        /// </summary>
        public class NotifyData
        {
            /// <summary>
            /// Used only while the message constructor runs, to ask for the button index.
            /// </summary>
            private ButtonAdapter Adapter;
            public string EventCode;
            public string EventCodeString;
            public string[] Arguments; // 引數
            public string Description;
            public DateTime CaptureTime;
            public DateTime ReleaseTime;
            /// <summary>
            /// Either a value from the adapter or, when there is no adapter, BUTTON_INDEX_NULL.
            /// </summary>
            public int ButtonIndex;
            public bool IsNew;
            /// <summary>
            /// Both constructors set this to "".
            /// </summary>
            public string ExtDescription;

            /// <summary>
            /// The message is expected as "EVENT;arg1;arg2…", with the event code first.
            /// </summary>
            public NotifyData(ButtonAdapter adapter, string message)
            {
                Adapter = adapter;
                // RemoveEmptyEntries drops empty segments, so "NOTICE;;x" yields the arguments
                // {"x"} and later arguments shift position. An empty message leaves temp empty,
                // and temp[0] then throws IndexOutOfRangeException.
                string[] temp = message.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                EventCode = temp[0];            // 事件名稱
                EventCodeString = getNotificationText(EventCode);    // 事件名稱(字串)
                if (Adapter != null)
                {
                    ButtonIndex = Adapter.OnButtonIndexRequested(EventCode); // 取得連動事件代號
                }
                else
                {
                    ButtonIndex = Notification.BUTTON_INDEX_NULL;
                }
                // With only an event code, Arguments is empty and Description stays "", instead of
                // showing the raw pattern.
                if (temp.Length > 1)
                {
                    // 引數陣列
                    int n = temp.Length - 1;
                    Arguments = new string[n];
                    if (n > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            Arguments[i] = temp[i + 1];
                        }
                    }
                    Description = getDescription(EventCode, Arguments); // 事件敘述
                }
                else
                {
                    Arguments = new string[0];
                    Description = "";
                }

                // Both times come from the moment this object is built, not from the message.
                ReleaseTime = CaptureTime = DateTime.Now; // 通知時間
                IsNew = true; // 新通知
                ExtDescription = "";
            }

            /// <summary>
            /// Copies the code, arguments, times and IsNew from an existing Notification instead of
            /// parsing a string.
            /// </summary>
            public NotifyData(Notification notify)
            {
                Adapter = null;

                EventCode = notify.EventCode;            // 事件名稱
                EventCodeString = getNotificationText(EventCode);    // 事件名稱(字串)
                if (Adapter != null)
                {
                    ButtonIndex = Adapter.OnButtonIndexRequested(EventCode); // 取得連動事件代號
                }
                else
                {
                    // The adapter is null on this path, so the index is always BUTTON_INDEX_NULL.
                    ButtonIndex = Notification.BUTTON_INDEX_NULL;
                }
                // Tests the raw joined string, so an empty argument field gives an empty array
                // here rather than the {""} the Arguments getter would return.
                if (notify._arguments.Length > 0)
                {
                    // 引數陣列
                    Arguments = notify.Arguments;
                    Description = getDescription(EventCode, Arguments); // 事件敘述
                }
                else
                {
                    Arguments = new string[0];
                    Description = "";
                }

                ReleaseTime = notify.ReleaseTime;
                CaptureTime = notify.CreateTime;
                IsNew = notify.IsNew; // 新通知
                ExtDescription = "";
            }
        }

        /// <summary>
        /// return the button index that is associated with current event
        /// -1 = 公告
        /// -2 = 值班人員
        /// -3 = 行事曆
        /// -99 = this event is not between all buttons
        /// </summary>
        public const int BUTTON_INDEX_NOTICE = -1;
        /// <summary>
        /// Negative sentinel values that NotifyData stores in ButtonIndex; -99 means no button is
        /// linked.
        /// </summary>
        public const int BUTTON_INDEX_GUARD = -2;
        public const int BUTTON_INDEX_CALENDAR = -3;
        public const int BUTTON_INDEX_NULL = -99;
    }
}
