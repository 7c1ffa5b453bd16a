/*
 * Records events in a mail item's history as rows of the MailLog table, alongside enums for the
 * event codes, mail states and reasons. A MailLog holds the GUIDs of its mail and its acting user,
 * and loads the Mail and User objects from them through its own IDBExe only when they are first
 * read. SetDR reads rows back by reflection, and ColumnNames and Values write them by position.
 * The static helpers query the table by mail, user, time span or event code and wrap each row in a
 * new MailLog; one overload filters an in-memory array instead.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using CALLANO.Data.UserCore;
using System.Reflection;
using Sytetro.Data.EnumTypeCore;
using CALLANO.Data.ImageDataCore;

namespace CALLANO.Data.MailCore
{
    /// <summary>
    /// Codes are grouped by tens, and sub-events share their parent's tens digit: Notify 40 with 41
    /// to 46, Receive 30 with CancelReceive 31, Print 90 with 91 to 93, and InDelivery 100 with
    /// Forward 101. GetEventMailLogs relies on this grouping when it is given a round code.
    /// </summary>
    public enum MailLogEvent
    {
        IntoMailbox = 10,
        ModifyAddress = 20,
        Receive = 30,
        Notify = 40,        // 通知
        Notify_Phone = 41,  // 電話通知
        Notify_EMail = 42,  // Email通知
        Notify_SMS = 43,    // 簡訊通知
        Notify_CALDERIX = 44,    // 機上盒通知
        Notify_Person = 45, // 當面通知
        Notify_App = 46,    // App通知
        WaitToTurnBack = 50,
        TurnBack = 60,
        PrintTurnBack = 70,  // 回條單列印
        CancelWaitToTurnBack = 80,  // 退取消
        Print = 90,
        Notify_Print = 91,
        Sign_Print = 92,
        TurnbackList_Print = 93,    // 退件明細單
        InDelivery = 100,
        Forward = 101,  // 轉寄
        CancelReceive = 31 // 取消領取
    }

    /// <summary>
    /// Each value here reuses a MailLogEvent code, so an int cast between the two enums lines up
    /// for the codes declared here; codes such as 31, 46, 70, 80, 90 to 92 and 101 have no entry.
    /// </summary>
    public enum MailLogEventZHTW
    {
        收件 = 10,
        收件資料變更 = 20,
        領取 = 30,

        通知 = 40,
        電話通知 = 41,
        Email通知 = 42,
        簡訊通知 = 43,
        機上盒通知 = 44,
        當面通知 = 45,
        待退件 = 50,
        退回 = 60,
        
        退件清單列印 = 93,
        配送中 = 100
    };

    public enum MailCancelReceiveReason
    {
        WrongRegister = 1,
        WrongReceive = 2
    }

    public enum MailState
    {
        InMailbox = 1,
        Received = 2,
        WaitToTurnBack = 3,
        TurnBack = 4,
        Forward = 5
    }

    public enum MailTurnbackReason
    {
        Nobody = 1,
        Overdue = 2,
        Move_Out = 3,
        Deny_Receive = 4,
        Re_Accept = 5
    }

    public class MailLog : AElement
    {
        /// <summary>
        /// 信件日誌編號
        /// </summary>
        public string MailLogGUID { get { return this.ElementGUID; } set { this.ElementGUID = value; } }

        /// <summary>
        /// 信件編號
        /// </summary>
        public string TargetMailGUID = "";

        /// <summary>
        /// Cache for TargetMail, replaced only through the setter, so assigning TargetMailGUID
        /// directly after a load leaves the earlier Mail cached.
        /// </summary>
        Mail _TargetMail = null;

        /// <summary>
        /// 信件物件
        /// </summary>
        public Mail TargetMail
        {
            get
            {
                // Loads and caches on first access; when the GUID is empty nothing is cached, so
                // each read checks again and returns null.
                if (_TargetMail == null)
                {
                    if (string.IsNullOrEmpty(TargetMailGUID))
                    {
                        _TargetMail = null;
                    }
                    else
                    {
                        _TargetMail = new Mail(TargetMailGUID, this.DBexe);
                    }
                }

                return _TargetMail;
            }
            set
            {
                // Keeps TargetMailGUID in step with the object, and a null value clears it to
                // empty.
                _TargetMail = value;

                if (_TargetMail == null)
                {
                    TargetMailGUID = "";
                }
                else
                {
                    TargetMailGUID = value.MailGUID;
                }
            }
        }

        /// <summary>
        /// 操作者編號
        /// </summary>
        public string ActionUserGUID;

        User _ActionUser = null;

        /// <summary>
        /// 操作者
        /// </summary>
        public User ActionUser
        {
            get
            {
                if (_ActionUser == null)
                {
                    if (string.IsNullOrEmpty(ActionUserGUID))
                    {
                        _ActionUser = null;
                    }
                    else
                    {
                        _ActionUser = new User(ActionUserGUID, this.DBexe);
                    }
                }

                return _ActionUser;
            }
            // A null value clears the cache but leaves ActionUserGUID as it was, so the getter
            // later reloads that same user. A user created under 30 seconds ago is dropped: one
            // created 10 s ago gives 10 < 30, so the cache and the GUID both become empty. One
            // created 45 s ago is kept, and its UserGUID is stored.
            set
            {
                _ActionUser = value;

                if (value != null)
                {
                    if ((DateTime.Now - value.CreateTime).TotalSeconds < 30)
                        _ActionUser = null;

                    if (_ActionUser == null)
                    {
                        ActionUserGUID = "";
                    }
                    else
                    {
                        ActionUserGUID = value.UserGUID;
                    }
                }
            }
        }

        /// <summary>
        /// 事件
        /// </summary>
        MailLogEvent _Event;
        public MailLogEvent Event
        {
            get { return _Event; }
            set { this._Event = value; }
        }
        /// <summary>
        /// 描述
        /// </summary>
        public string Description = "";

        public MailLog(IDBExe dbexe) : base(dbexe) { }
        /// <summary>
        /// SqlAccess會使用的建構式
        /// </summary>
        /// <param name="MailLogGUID">信件日誌編號</param>
        /// <param name="dbexe"></param>
        public MailLog(string MailLogGUID, IDBExe dbexe) : base(MailLogGUID, dbexe) { }
        /// <summary>
        /// 這個應該is給SQLAccess 用的才對...
        /// </summary>
        /// <param name="DR">傳入單筆資料</param>
        public MailLog(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        /// <summary>
        /// 將欄位寫到對應屬性
        /// </summary>
        /// <param name="dr">傳入單筆需要的欄位資料</param>
        public override void SetDR(DataRow dr)
        {
            // Copies every public instance field, inherited ones included, from the column of the
            // same name. A missing column makes the DataRow indexer throw, and so does SetValue
            // when a column's value cannot go into the field, such as DBNull into a string.
            var FI = typeof(MailLog).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var FInfo in FI)
                FInfo.SetValue(this, dr[FInfo.Name]);

            this.IsLive = Convert.ToBoolean(dr["IsLive"]);
            // Event is a property, so reflection skipped it; stored text such as "43" parses to
            // Notify_SMS, and Enum.Parse also accepts a number that has no member.
            Event = (MailLogEvent)Enum.Parse(typeof(MailLogEvent), dr["MailLogEvent"].ToString());
            this.IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
        }

        /// <summary>
        /// 傳入繼承自 IElement 的物件並複製其欄位值
        /// </summary>
        /// <param name="ie">傳入繼承自 IElement 物件</param>
        public override void SetDR(IElement ie)
        {
            MailLog ML = ((MailLog)ie);
            // The cast throws InvalidCastException unless ie is a MailLog. Only public fields are
            // copied, so this object keeps its own cached Mail and User, and those are not taken
            // from ie.
            var FI = ML.GetType().GetFields();
            foreach (var FInfo in FI)
            {
                FInfo.SetValue(this, FInfo.GetValue(ML));
            }
            this.TargetMailGUID = ML.TargetMailGUID;
            this.ActionUserGUID = ML.ActionUserGUID;
            // Event sits in a private field behind a property, which GetFields does not return, so
            // it is copied by hand.
            this.Event = ML.Event;
        }

        #region override 覆寫的屬性
        /// <summary>
        /// 標題
        /// </summary>
        public override string ElementTitle { get { return this.ElementGUID; } }
        /// <summary>
        /// SystemName (System/SubjectName/ElementType)
        /// </summary>
        public override string ElementType { get { return this.GetType().ToString(); } }

        /// <summary>
        /// 要使用的TableName
        /// </summary>
        public override string TableName
        {
            get { return "MailLog"; }
        }

        /// <summary>
        /// 欄位名稱
        /// </summary>
        protected override string[] ColumnNames
        {
            get
            {
                // Each entry pairs by index with Values, so a new column needs its value at the
                // same index there.
                string[] arrStr = {
                "MailLogGUID",
                "TargetMailGUID",
                "ActionUserGUID",
                "MailLogEvent",
                "Description",
                "CreateTime",
                "IsLive"
                };
                return arrStr;
            }
        }

        /// <summary>
        /// 欄位內容 使用上要對應到  ColumnNames ...
        /// </summary>
        protected override object[] Values
        {
            get
            {
                // Reading ActionUser here can load the user from the database. The event is stored
                // as its numeric code, so Receive gives "30". IsLive is always written as "1",
                // whatever the property holds.
                string[] arrVal = {
                     MailLogGUID,
                     TargetMailGUID,
                     ActionUser != null ? ActionUser.UserGUID : "",
                    ((int)Event).ToString(),
                     Description,
                     CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    "1"
                };
                return arrVal;
            }
        }
        #endregion

        #region 靜態函式庫

        /// <summary>
        /// 取得信件的所有日誌
        /// </summary>
        /// <param name="mail"></param>
        /// <param name="dbexe"></param>
        /// <returns></returns>
        public static MailLog[] GetAllMailLogByMail(Mail mail, IDBExe dbexe)
        {
            // Returns the live logs of one mail, oldest first; a null mail throws
            // NullReferenceException on mail.MailGUID.
            DataTable DT = dbexe.GetDataTable(
                "MailLog",
                new string[] { "TargetMailGUID", "IsLive" },
                new string[] { mail.MailGUID, "1" },
                new string[] { "CreateTime" }
                );
            var list = new List<MailLog>();
            foreach (DataRow dr in DT.Rows)
            {
                list.Add(new MailLog(dr, dbexe));
            }
            return list.ToArray();
        }
        public static MailLog[] GetAllMailLogByMails(Mail[] mailArr, IDBExe dbexe)
        {
            // Null GUIDs become empty, single quotes are doubled for the SQL literal, and
            // duplicates are dropped, so mails a, a and b give IN ('a','b'). An empty array still
            // gives IN ('').
            List<string> mailGuids = mailArr.Select(o => (o.MailGUID ?? "").Replace("'", "''")).Distinct().ToList();

            DataTable DT = dbexe.GetDataTable("select * from [MailLog] where TargetMailGUID in ('" + string.Join("','", mailGuids) + "') and IsLive=1 ORDER BY CreateTime");
            var list = new List<MailLog>();
            foreach (DataRow dr in DT.Rows)
            {
                list.Add(new MailLog(dr, dbexe));
            }
            return list.ToArray();
        }

        /// <summary>
        /// 取得使用者單日工作量
        /// </summary>
        /// <param name="userGUID">使用者編號</param>
        /// <param name="begin">起始時間 (年月日時分秒)</param>
        /// <param name="end">結束時間 (年月日時分秒) 請用是小於型塞時間 避免到下日期 例如 date='2016/06/29 23:59:59'</param>
        /// <param name="dbexe">資料庫傳遞物件</param>
        /// <returns></returns>
        public static MailLog[] GetUserPeriodMailLogs(string userGUID, DateTime begin, DateTime end, IDBExe dbexe)
        {
            // BETWEEN includes both ends, so an end of 23:59:59 covers the whole last day without
            // reaching the next. There is no ORDER BY, so the database decides the row order.
            string SQL = "SELECT * FROM MailLog WHERE (IsLive = '1') AND (ActionUserGUID = '" + (userGUID ?? "").Replace("'", "''") + "') AND (CreateTime BETWEEN '" + begin.ToString("yyyy/MM/dd HH:mm:ss") + "' AND '" + end.ToString("yyyy/MM/dd HH:mm:ss") + "')";
            var DT = dbexe.GetDataTable(SQL);
            var list = new List<MailLog>();
            foreach (DataRow dr in DT.Rows)
            {
                list.Add(new MailLog(dr, dbexe));
            }
            return list.ToArray();
        }

        public static MailLog[] GetAllPeriodMailLogs(DateTime begin, DateTime end, IDBExe dbexe)
        {
            string SQL = "SELECT * FROM MailLog WHERE (IsLive = '1') AND (CreateTime BETWEEN '" + begin.ToString("yyyy/MM/dd HH:mm:ss") + "' AND '" + end.ToString("yyyy/MM/dd HH:mm:ss") + "')";
            var DT= dbexe.GetDataTable(SQL);
            var list = new List<MailLog>();
            foreach (DataRow dr in DT.Rows)
            {
                list.Add(new MailLog(dr, dbexe));
            }
            return list.ToArray();
        }

        /// <summary>
        /// 取得對應的MailLog
        /// </summary>
        /// <param name="logEvent">事件</param>
        /// <param name="logs">信件日誌陣列</param>
        /// <returns></returns>
        public static MailLog[] GetEventMailLogs(MailLogEvent logEvent, MailLog[] logs)
        {
            // A round code, a multiple of 10, matches its whole tens group, because integer
            // division drops the unit digit: 46 / 10 * 10 = 40, so Notify takes 40 to 46. Any
            // other code matches exactly, so Notify_SMS 43 returns only the 43 logs.
            var list = logs.Where(ML => ((int)logEvent % 10 == 0 && ((int)ML.Event / 10) * 10 == (int)logEvent) || ((int)logEvent % 10 != 0 && ML.Event == logEvent));
            return list.ToArray();
        }

        /// <summary>
        /// 取得對應區間的MailLog
        /// </summary>
        /// <param name="logEvents">事件陣列</param>
        /// <param name="end">結束時間</param>
        /// <param name="begin">起始時間</param>
        /// <param name="dbexe">資料庫</param>
        /// <returns></returns>
        public static MailLog[] GetEventMailLogs(MailLogEvent[] logEvents, DateTime? begin, DateTime? end, IDBExe dbexe)
        {
            // Both bounds give an inclusive BETWEEN, a single bound gives >= or <=, and no bounds
            // add no time filter at all.
            string COMMAND = "";
            if (begin != null && end != null)
            {
                COMMAND = " AND (CreateTime BETWEEN '" + ((DateTime)begin).ToString("yyyy/MM/dd HH:mm:ss") + "' AND '" + ((DateTime)end).ToString("yyyy/MM/dd HH:mm:ss") + "') ";
            }
            else if (begin != null && end == null)
            {
                COMMAND = " AND (CreateTime >= '" + ((DateTime)begin).ToString("yyyy/MM/dd HH:mm:ss") + "') ";
            }
            else if (begin == null && end != null)
            {
                COMMAND = " AND (CreateTime <= '" + ((DateTime)end).ToString("yyyy/MM/dd HH:mm:ss") + "') ";
            }
            // Codes go in as quoted numbers, so {Receive, TurnBack} gives IN ('30','60'). Only the
            // listed codes match, with no tens grouping.
            string SQL = "SELECT * FROM MailLog WHERE (IsLive = '1') AND (MailLogEvent IN ('" + string.Join("','", logEvents.Select(E => (int)E)) + "')) " + COMMAND;
            var DT = dbexe.GetDataTable(SQL);
            var list = new List<MailLog>();
            foreach (DataRow dr in DT.Rows)
            {
                list.Add(new MailLog(dr, dbexe));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Six codes (10, 30, 31, 50, 80, 60) in a shared static array, typed to fit the event list
        /// of the database GetEventMailLogs overload.
        /// </summary>
        public static MailLogEvent[] MailStateEvents = { 
                      MailLogEvent.IntoMailbox,
                      MailLogEvent.Receive,
                      MailLogEvent.CancelReceive,
                      MailLogEvent.WaitToTurnBack,
                      MailLogEvent.CancelWaitToTurnBack,
                      MailLogEvent.TurnBack
        };

        #endregion
    }
}
