/*
 * Maps one row of the GuestReservationLog table to an object that records a reservation event, who
 * performed it and which guest it concerns. SetDR reads a row by filling the public fields from
 * columns of the same name, then sets the event code and the live flag itself. For writing,
 * ColumnNames and Values give the base element the matching columns and values, paired by
 * position. The static lookups build SQL text with quotes doubled by EscapeSql, keep only rows
 * with IsLive=1 and wrap each row in a new instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Sytetro.EnumUtility;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;

namespace CALLANO.Data.GuestCore
{
    /// <summary>
    /// 預約裡面每一個狀態的Log
    /// </summary>
    public class GuestReservationLog : AElement
    {
        #region 元數據

        public static readonly string TABLE_NAME = "GuestReservationLog";
        public static readonly string COL_0_GuestReservationLogGUID = "GuestReservationLogGUID";
        public static readonly string COL_1_GuestReservationGUID = "GuestReservationGUID";
        public static readonly string COL_2_ActionUserGUID = "ActionUserGUID";
        public static readonly string COL_3_GuestGUID = "GuestGUID";
        public static readonly string COL_4_LogEvent = "LogEvent";
        public static readonly string COL_5_Description = "Description";
        public static readonly string COL_6_CreateTime = "CreateTime";
        public static readonly string COL_7_IsLive = "IsLive";
        /// <summary>
        /// Alias for the inherited element GUID, so the log's key column and ElementGUID always
        /// hold the same value.
        /// </summary>
        public string GuestReservationLogGUID
        {
            get
            {
                return this.ElementGUID;
            }
            set
            {
                this.ElementGUID = value;
            }
        }
        /// <summary>
        /// 該預約GUID
        /// </summary>
        public string GuestReservationGUID;

        /// <summary>
        /// 做此動作的account Guid
        /// </summary>
        public string ActionUserGUID;

        /// <summary>
        /// 訪客GUID
        /// </summary>
        public string GuestGuid;

        /// <summary>
        /// Holds the event as its integer code, which is what SetDR reads and Values writes; for
        /// example Cancel is stored as 4.
        /// </summary>
        private int _LogEvent;
        /// <summary>
        /// 訪客狀態
        /// </summary>
        public GuestReservationLogEvent LogEvent
        {
            get
            {
                return (GuestReservationLogEvent)_LogEvent;
            }
            set
            {
                _LogEvent = (int)value;
            }
        }
        /// <summary>
        ///  訪客狀態字串
        /// </summary>
        public string LogEventString
        {
            get
            {
                // Returns the Description attribute text of the current event, for example Arrival
                // gives 預約抵達.
                return EnumDescription.GetDescription<DescriptionAttribute>(LogEvent);
            }
        }
        /// <summary>
        /// This table not enough column to describe the description of the log, so I add one more column
        /// </summary>
        public string Description;
        #endregion
        #region 建構子
        public GuestReservationLog(IDBExe dbexe) :
            base(dbexe)
        {
        
        }

        /// <summary>
        /// Builds the log from a query row through the base element; each static lookup below uses
        /// this constructor for every row it returns.
        /// </summary>
        public GuestReservationLog(DataRow DR, IDBExe dbexe)
            : base(DR, dbexe)
        { 
        
        }

        public GuestReservationLog(string GuestReservationLogGUID, IDBExe dbexe)
            : base(GuestReservationLogGUID, dbexe)
        { 
        }
        #endregion
        #region 解譯data row 變成物件
        public override void SetDR(DataRow dr)
        {
            // Only public instance fields are listed here, so _LogEvent and IsLive are set
            // separately after the loop.
            var fields = typeof(GuestReservationLog).
                GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var f in fields)
            {
                // Each field is read from the column with the field's own name and converted to
                // the field's type; a field with no such column makes the DataRow indexer throw.
                f.SetValue(this, Convert.ChangeType(dr[f.Name], f.FieldType));
            }
            _LogEvent = Convert.ToInt32(dr[COL_4_LogEvent]);
            // The value passes through its string form, so a boolean column reading "True" or
            // "False" converts, while text such as "1" makes ToBoolean throw.
            this.IsLive = Convert.ToBoolean(dr[COL_7_IsLive].ToString());

        }

        public override void SetDR(IElement ie)
        {
            // The cast throws if the element passed in is not a GuestReservationLog.
            GuestReservationLog rlog = (GuestReservationLog)ie;

            // Non-public fields are included so that _LogEvent is copied along with the public
            // fields.
            var fields = rlog.GetType().
                GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            foreach (var f in fields)
            {
                f.SetValue(this, f.GetValue(rlog));
            }
        }
        #endregion
        #region 實作抽象方法
        public override string ElementTitle
        {
            get { return this.ElementGUID; }
        }

        public override string ElementType
        {
            get { return this.ToString(); }
        }

        public override string TableName
        {
            get { return TABLE_NAME; }
        }

        protected override string[] ColumnNames
        {
            get
            {
                // The order here must match Values entry for entry, since each column name pairs
                // with the value at the same index.
                return new string[]
                { 
                    COL_0_GuestReservationLogGUID,
                    COL_1_GuestReservationGUID,
                    COL_2_ActionUserGUID,
                    COL_3_GuestGUID,
                    COL_4_LogEvent,
                    COL_5_Description,
                    COL_6_CreateTime,
                    COL_7_IsLive
                };
            }
        }

        protected override object[] Values
        {
            get {
                // Writes the raw _LogEvent integer rather than the enum; CreateTime and IsLive are
                // not declared in this class and come from the base element.
                return new object[] 
                {
                    GuestReservationLogGUID,
                    GuestReservationGUID,
                    ActionUserGUID,
                    GuestGuid,
                    _LogEvent,
                    Description,
                    CreateTime,
                    IsLive
                };
            }
        }
        #endregion
        #region 一些靜態方法
        /// <summary>
        /// Get a set of logs by guest reservation guid
        /// </summary>
        /// <param name="guid">guest reservation guid</param>
        /// <param name="status">status</param>
        public static GuestReservationLog[] getLogByGuestReservationGUID(string guid, GuestReservationLogEvent status, IDBExe dbexe)
        {
            List<GuestReservationLog> logs = new List<GuestReservationLog>();
            // The event code is matched with equality, so only logs of exactly that event come
            // back; for Arrival the filter becomes LogEvent=2.
            var dt = dbexe.GetDataTable(string.Format(
                "select * from {0} where {1} = '{2}' and {3}={4} and IsLive=1",
                TABLE_NAME,
                COL_1_GuestReservationGUID,
                EscapeSql(guid),
                COL_4_LogEvent,
                (int)status));
            foreach (DataRow dr in dt.Rows)
            {
                logs.Add(new GuestReservationLog(dr, dbexe));
            }
            return logs.ToArray();
        }
        /// <summary>
        /// Get a set of logs by guest reservation guids
        /// </summary>
        /// <param name="guidArr">guest reservation guids</param>
        /// <param name="status">status</param>
        public static GuestReservationLog[] getLogByGuestReservationGUIDs(string[] guidArr, GuestReservationLogEvent status, IDBExe dbexe)
        {
            List<GuestReservationLog> logs = new List<GuestReservationLog>();
            // Each GUID is escaped and joined with quote-comma-quote, so inside the format's
            // ('{2}') the list a and b becomes ('a','b').
            string guids = string.Join("','", guidArr.Select(EscapeSql));
            var dt = dbexe.GetDataTable(string.Format(
                "select * from {0} where {1} in ('{2}') and {3}={4} and IsLive=1",
                TABLE_NAME,
                COL_1_GuestReservationGUID,
                guids,
                COL_4_LogEvent,
                (int)status));
            foreach (DataRow dr in dt.Rows)
            {
                logs.Add(new GuestReservationLog(dr, dbexe));
            }
            return logs.ToArray();
        }
        /// <summary>
        /// Get a specific log by guest guid
        /// </summary>
        /// <returns>return null if not found</returns>
        public static GuestReservationLog getLogByGuestGUID(string guid, IDBExe dbexe)
        {
            // No ORDER BY is given, so when several live logs share the guest GUID, the one
            // returned is whichever row the database lists first.
            var dt = dbexe.GetDataTable(string.Format(
                "select * from {0} where {1} = '{2}' and IsLive=1",
                TABLE_NAME,
                COL_3_GuestGUID,
                EscapeSql(guid)));
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            else
            {
                return new GuestReservationLog(dt.Rows[0], dbexe);
            }
        }

        private static string EscapeSql(string value)
        {
            // Doubling single quotes keeps a value inside its SQL string literal, for example
            // O'Neil becomes O''Neil; null passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
    }
}
