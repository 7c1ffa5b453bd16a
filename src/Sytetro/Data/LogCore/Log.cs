/*
 * Maps rows of the LogRecord table to Log elements that record which User did which Event to what
 * Target, optionally caused by a Trigger, with a URL, an IP and a note. The constructors copy GUID
 * and type from the given elements, and AddLog builds one and stores it through AddToDB. SetDR
 * fills a Log back from a DataRow or from another Log. The static Get methods build SELECT text by
 * string concatenation, escaping quotes with EscapeSql or Replace, and turn each returned row into
 * a Log through the parameterless constructor followed by SetDR. ColumnNames and Values supply
 * matching column and value lists for writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using Sytetro.Database;

namespace Sytetro.Data.LogCore
{
    public class Log : AElement
    {
        /// <summary>
        /// Shared by TableName and every query built below.
        /// </summary>
        private static String _TableName = "LogRecord";

        public String UserGUID, UserType;
        /// <summary>
        /// Default to empty, so when Target is null these stay "" rather than null; both
        /// constructors overwrite them only when a Target is given.
        /// </summary>
        public String TargetGUID = "", TargetType = "";
        public String Event;
        public String TriggerGUID = "", TriggerType = "";
        public String LogUrl = "";
        public String IP = "";
        public String Annotation = "";
        /// <summary>
        /// Alias for ElementGUID: reading or setting it reads or sets the base GUID, so the two can
        /// never differ.
        /// </summary>
        public String LogGUID { get { return this.ElementGUID; }
            set { this.ElementGUID = value; }
        }
        public Log()
            : base()
        { }
        public Log(IDBExe dbexe)
            : base(dbexe)
        { }
        public Log(String LogGUID, IDBExe dbexe)
            : base(LogGUID, dbexe)
        { }
        public Log(DataRow dr, IDBExe dbexe)
            : base(dr, dbexe)
        { }
        /// <summary>
        /// A null User or Trigger stores empty GUID and type strings, and a null or empty
        /// Annotation becomes "". LogUrl and IP are stored as passed, null included.
        /// </summary>
        public Log(IElement User, IElement Target, String Event, IElement Trigger, String LogUrl, String IP, String Annotation, IDBExe dbexe)
            : base(dbexe)
        {
            this.LogGUID = this.ElementGUID;
            
            if (User != null)
            {
                this.UserGUID = User.ElementGUID;
                this.UserType = User.ElementType;
            }
            else
            {
                this.UserGUID = "";
                this.UserType = "";
            }

            if (Trigger != null)
            {
                this.TriggerGUID = Trigger.ElementGUID;
                this.TriggerType = Trigger.ElementType;
            }
            else
            {
                this.TriggerGUID = "";
                this.TriggerType = "";
            }
            this.Event = Event;
            this.LogUrl = LogUrl;
            this.IP = IP;
            if (Target != null)
            {
                this.TargetGUID = Target.ElementGUID;
                this.TargetType = Target.ElementType;
            }
            if (String.IsNullOrEmpty(Annotation))
                Annotation = "";
            this.Annotation = Annotation;
        }
        /// <summary>
        /// Shorter form with no Trigger, URL or annotation. Unlike the constructor above, it reads
        /// User directly, so User must not be null.
        /// </summary>
        public Log(IElement User, IElement Target, String Event, String IP, IDBExe dbexe)
            : base(dbexe)
        {
            this.LogGUID = this.ElementGUID;
            this.UserGUID = User.ElementGUID;
            this.UserType = User.ElementType;
            this.TriggerGUID = "";
            this.TriggerType = "";
            this.Event = Event;
            this.LogUrl = "";
            this.IP = IP;
            if (Target != null)
            {
                this.TargetGUID = Target.ElementGUID;
                this.TargetType = Target.ElementType;
            }
            this.Annotation = "";
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a SQL string literal, e.g. O'Neil
        /// becomes O''Neil; null becomes an empty string.
        /// </summary>
        private static String EscapeSql(String value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        #region AElement
        /// <summary>
        /// Each column is read by name, so a missing column throws from the DataRow indexer. Text
        /// columns holding DBNull become "" through ToString, while CreateTime and IsLive go
        /// through Convert, which throws on DBNull.
        /// </summary>
        public override void SetDR(DataRow dr)
        {
            try
            {
                this.LogGUID = dr["LogGUID"].ToString();
                this.UserGUID = dr["UserGUID"].ToString();
                this.UserType = dr["UserType"].ToString();
                this.TargetGUID = dr["TargetGUID"].ToString();
                this.TargetType = dr["TargetType"].ToString();
                this.Event = dr["Event"].ToString();
                this.TriggerGUID = dr["TriggerGUID"].ToString();
                this.TriggerType = dr["TriggerType"].ToString();
                this.CreateTime = Convert.ToDateTime(dr["CreateTime"]);
                this.LogUrl = dr["LogUrl"].ToString();
                this.IP = dr["IP"].ToString();
                this.Annotation = dr["Annotation"].ToString();
                this.IsLive = Convert.ToBoolean(dr["IsLive"]);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Copies from another Log by reflection over public fields, so the String fields declared
        /// here are copied but the LogGUID property is not. An argument that is not a Log fails the
        /// cast with InvalidCastException.
        /// </summary>
        public override void SetDR(IElement ie)
        {
            Log l = (Log)ie;
            System.Reflection.FieldInfo[] infos = l.GetType().GetFields();
            foreach (System.Reflection.FieldInfo info in infos)
            {
                info.SetValue(this, info.GetValue(l));
            }
        }

        public override string ElementTitle
        {
            get
            {
                return this.Event; 
            }
        }

        public override string ElementType
        {
            get {
                return this.ToString();
            }
        }
        
        public override String TableName
        {
            get { return _TableName; }
        }

        /// <summary>
        /// Thirteen names in the same order as the entries of Values, so name i pairs with value i;
        /// adding or moving a column means changing both arrays at the same position.
        /// </summary>
        protected override string[] ColumnNames
        {
            get {
                String[] columnNames = new String[] { 
                        "LogGUID", "UserGUID", "UserType", "TargetGUID", "TargetType", "Event", 
                        "TriggerGUID", "TriggerType", "CreateTime", "LogUrl", "IP", "Annotation", "IsLive"
                    };
                return columnNames;
            }
        }

        protected override object[] Values
        {
            get {
                // CreateTime is sent as text in yyyy/MM/dd HH:mm:ss, the same format the period
                // queries compare against, and IsLive as the text True or False.
                object[] values = new object[] {
                    this.LogGUID, this.UserGUID, this.UserType, this.TargetGUID, this.TargetType, this.Event,
                    this.TriggerGUID, this.TriggerType, this.CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), this.LogUrl, this.IP, this.Annotation, this.IsLive.ToString()
                };
                return values;
            }
        }

        #endregion

        #region GetEvents

        /// <summary>
        /// Returns every live log for one target, newest first. Target must not be null; its GUID
        /// and type are quote-escaped with Replace.
        /// </summary>
        public static Log[] GetTargetEvents(IElement Target, IDBExe dbexe)
        {
            String cmdText = "Select * from [" + _TableName + "] where TargetGUID ='" + Target.ElementGUID.Replace("'","''")
                            + "' and TargetType ='" + Target.ElementType.Replace("'","''") + "' and IsLive=1 order by CreateTime desc;";
            DataTable dt = dbexe.GetDataTable(cmdText);
            List<Log> LogEvents = new List<Log>();
            foreach (DataRow dr in dt.Rows)
            {
                Log l = new Log();
                l.SetDR(dr);
                LogEvents.Add(l);
            }
            return LogEvents.ToArray();
        }

        /// <summary>
        /// Wraps the single GUID in an array so that it shares the query and the empty check of the
        /// array form.
        /// </summary>
        public static Log[] GetTargetEvents(String TargetGUID, String TargetType, String Event, IDBExe dbexe)
        { 
            return GetTargetEvents(new String[]{TargetGUID}, TargetType, Event, dbexe);
        }

        public static Log[] GetTargetEvents(String[] TargetGUIDArr, String TargetType, String Event, IDBExe dbexe)
        {
            List<Log> LogEvents = new List<Log>();
            // Without this return, an empty array would build TargetGUID in (''), which matches
            // rows whose TargetGUID is empty, such as logs written with a null Target.
            if (TargetGUIDArr.Length == 0)
                return LogEvents.ToArray();

            // Event goes into an in list holding only that one value, so it works as an equality
            // test.
            String cmdText = "Select * from [" + _TableName + "] where TargetGUID in ('" + String.Join("','", TargetGUIDArr.Select(g => EscapeSql(g)))
                            + "') and TargetType ='" + TargetType.Replace("'","''") + "' and Event in ('" + Event.Replace("'","''")
                            + "') and IsLive=1 order by CreateTime desc;";
            DataTable dt = dbexe.GetDataTable(cmdText);
            foreach (DataRow dr in dt.Rows)
            {
                Log l = new Log();
                l.SetDR(dr);
                LogEvents.Add(l);
            }
            return LogEvents.ToArray();
        }

        public static Log[] GetTargetEvents(IElement Target, String Event, IDBExe dbexe)
        {
            return GetTargetEvents(Target.ElementGUID, Target.ElementType, Event, dbexe);
        }

		#endregion
		#region Periods

		public static Log[] GetTypePeriodLogs(String serch_event, DateTime begin, DateTime end, IDBExe dbexe)
        {
            // BETWEEN includes both ends, so a row stamped exactly at end is returned. The dates
            // are sent as yyyy/MM/dd HH:mm:ss text, and IsLive is compared with the string '1'.
            DataTable dt = dbexe.GetDataTable("SELECT * FROM " + _TableName + " WHERE (IsLive = '1') AND ([Event] = '" + EscapeSql(serch_event) + "') AND (CreateTime BETWEEN '" + begin.ToString("yyyy/MM/dd HH:mm:ss") + "' AND '" + end.ToString("yyyy/MM/dd HH:mm:ss") + "') ORDER BY CreateTime DESC");
            List<Log> LogEvents = new List<Log>();
            foreach (DataRow dr in dt.Rows)
            {
                Log l = new Log();
                l.SetDR(dr);
                LogEvents.Add(l);
            }
            // Results are ordered again in memory, newest first, using the CreateTime that SetDR
            // read.
            var sortedResult = from L in LogEvents orderby L.CreateTime descending select L;
            return sortedResult.ToArray();
        }

		public static Log[] GetUserPeriodLogs(IElement user, DateTime begin, DateTime end, IDBExe dbexe)
        {
            // Same period filter as GetTypePeriodLogs, keyed on the user's GUID and type instead
            // of on the event.
            DataTable dt = dbexe.GetDataTable("SELECT * FROM " + _TableName + " WHERE (IsLive = '1') AND (UserGUID = '" + EscapeSql(user.ElementGUID) + "') AND (UserType = '" + EscapeSql(user.ElementType) + "') AND (CreateTime BETWEEN '" + begin.ToString("yyyy/MM/dd HH:mm:ss") + "' AND '" + end.ToString("yyyy/MM/dd HH:mm:ss") + "') ORDER BY CreateTime DESC");
            List<Log> LogEvents = new List<Log>();
            foreach (DataRow dr in dt.Rows)
            {
                Log l = new Log();
                l.SetDR(dr);
                LogEvents.Add(l);
            }
            var sortedResult = from L in LogEvents orderby L.CreateTime descending select L;
            return sortedResult.ToArray();
        }


        #endregion

        #region GetUserEvent

        /// <summary>
        /// This overload and the ones below wrap single values in one-element arrays and pass count
        /// -1 for no limit. All of them end in the array form that builds the query.
        /// </summary>
        public static Log[] GetUserEvents(String UserGUID, String UserType, String Event, IDBExe dbexe)
        {
            return GetUserEvents(new String[] { UserGUID }, UserType, new String[] { Event }, -1, dbexe);
        }

        public static Log[] GetUserEvents(String UserGUID, String UserType, String[] Events, int count, IDBExe dbexe, DateTime? afterDate = null)
        {
            return GetUserEvents(new String[] { UserGUID }, UserType, Events, count, dbexe, afterDate);
        }

        public static Log[] GetUserEvents(String UserGUID, String UserType, String[] Events, IDBExe dbexe)
        {
            return GetUserEvents(new String[] { UserGUID }, UserType, Events, -1, dbexe);
        }

        public static Log[] GetUserEvents(String[] UserGUIDs, String UserType, String[] Events, IDBExe dbexe, DateTime? afterDate = null)
        {
            return GetUserEvents(UserGUIDs, UserType, Events, -1, dbexe, afterDate);
        }

        public static Log[] GetUserEvents(String[] UserGUIDs, String UserType, String[] Events, int count, IDBExe dbexe, DateTime? afterDate = null)
        {
            // An empty Events or UserGUIDs array joins to an empty string and gives in (''), which
            // matches only rows whose column is empty; there is no early return here.
            String EventString = String.Join("','", Events.Select(e => EscapeSql(e)));
            String UserGUIDString = String.Join("','", UserGUIDs.Select(g => EscapeSql(g)));
            String cutCount = "*";
            // Only a positive count adds a row limit. For example, count 5 gives Select Top 5 *
            // and, with the descending order, returns the five newest rows; 0 or -1 leaves Select
            // * and returns every match.
            if (count > 0) {
                cutCount = "Top " + count.ToString() + " * ";
            }
            String CreateTimeCondition = "";
            // Only the date part of afterDate is used, and > compares against that day's midnight,
            // so an afterDate of 15:30 still returns rows from earlier that same day.
            if (afterDate != null) {
                DateTime after = (DateTime)afterDate;
                CreateTimeCondition = " and CreateTime > '" + after.ToString("yyyy/MM/dd") + "'";
            }
            String cmdText = "Select " + cutCount + " from [" + _TableName + "] where UserGUID in ('" + UserGUIDString + "') and UserType ='" + UserType.Replace("'", "''")
                            + "' and Event in ('" + EventString + "') and IsLive=1" + CreateTimeCondition + " order by CreateTime desc;";
            DataTable dt = dbexe.GetDataTable(cmdText);
            List<Log> LogEvents = new List<Log>();
            foreach (DataRow dr in dt.Rows)
            {
                Log l = new Log();
                l.SetDR(dr);
                LogEvents.Add(l);
            }
            return LogEvents.ToArray();
        }

        public static Log[] GetUserEvents(IElement[] User, String[] Event, IDBExe dbexe, DateTime? afterDate = null)
        {
            // Returns at once on empty input, so no UserGUID in ('') query is built.
            if (User.Length == 0)
                return new Log[0];

            String[] idArr = new String[User.Length];
            for (int i = 0; i < User.Length; i++)
            {
                idArr[i] = User[i].ElementGUID;
            }
            // Every user is matched under the first element's ElementType, so rows are found only
            // for users stored under that type.
            return GetUserEvents(idArr, User[0].ElementType, Event, dbexe, afterDate);
        }

        public static Log[] GetUserEvents(IElement User, String[] Event, IDBExe dbexe) { 
            return GetUserEvents(User.ElementGUID, User.ElementType, Event, dbexe);
        }

        #endregion

        /// <summary>
        /// Filters an already loaded array in memory, with no database call. It uses ordinal,
        /// case-sensitive string equality and keeps the input order.
        /// </summary>
        public static Log[] GetEventLogs(String LogEvent, Log[] Logs)
        {
            IEnumerable<Log> query = Logs.Where(L => L.Event == LogEvent);
            return query.ToArray();
        }

        /// <summary>
        /// Any exception from AddToDB is caught and dropped, so the Log is returned whether or not
        /// it was written.
        /// </summary>
        public static Log AddLog(IElement User, IElement Target, String Event, IElement Trigger, String LogUrl, String IP, String Annotation, IDBExe dbexe)
        {
            Log log = new Log(User, Target, Event, Trigger, LogUrl, IP, Annotation, dbexe);
            try
            {
                log.AddToDB();
            }
            catch (Exception)
            { }
            return log;
        }

        /// <summary>
        /// Same as above, except that the Log is built with a null IDBExe and the write goes
        /// through dbSession. Exceptions are dropped in the same way.
        /// </summary>
        public static Log AddLog(IElement User, IElement Target, String Event, IElement Trigger, String LogUrl, String IP, String Annotation, DbSession dbSession)
        {
            Log log = new Log(User, Target, Event, Trigger, LogUrl, IP, Annotation, null);
            try
            {
                log.AddToDB(dbSession);
            }
            catch (Exception)
            { }
            return log;
        }
    }
}
