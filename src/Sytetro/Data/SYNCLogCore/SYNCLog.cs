/*
 * Defines SYNCLog, a record of one synchronisation or schema-check outcome for a community, and
 * its SYNCLogState flags. The flags combine an outcome bit (Success or Fail) with a kind bit (SYNC
 * or MSSQLSchema). A log is built from values, from a DataRow or by copying another element.
 * ColumnNames and Values supply index-aligned columns and values to the AElement base. The static
 * queries read live rows of the same table, either grouped per community or filtered to one
 * community.
 */
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Sytetro.Database.DbProvider;
using System;
using Sytetro.EnumUtility;
using System.ComponentModel;

/// <summary>
/// Composite members are sums of one outcome bit and one kind bit, so they can be bit-tested:
/// SYNCSuccess = 1 + 4 = 5, SYNCFail = 2 + 4 = 6, MSSQLSchemaSuccess = 1 + 8 = 9, MSSQLSchemaFail =
/// 2 + 8 = 10.
/// </summary>
[Flags]
public enum SYNCLogState
{
    [Description("None")]
    None = 0,

    [Description("成功")]
    Success = 1,

    [Description("失敗")]
    Fail = 2,

    [Description("資料同步")]
    SYNC = 4,

    [Description("結構異動")]
    MSSQLSchema = 8,


    [Description("同步成功")]
    SYNCSuccess = SYNCLogState.Success + SYNCLogState.SYNC,

    [Description("同步失敗")]
    SYNCFail = SYNCLogState.Fail + SYNCLogState.SYNC,

    [Description("結構正確")]
    MSSQLSchemaSuccess = SYNCLogState.Success + SYNCLogState.MSSQLSchema,


    [Description("結構錯誤")]
    MSSQLSchemaFail = SYNCLogState.Fail + SYNCLogState.MSSQLSchema


}

namespace Sytetro.Data.SYNCLogCore
{

    public class SYNCLog : AElement
    {
        /// <summary>
        /// These names are used as SQL column names. The public fields CommunityGUID, IP and Msg
        /// must share their names with these columns, because SetDR(DataRow) looks up the row by
        /// field name.
        /// </summary>
        public static readonly string TABLE_NAME = "SYNCLog";
        public static readonly string COL_0_SYNCLogGUID = "SYNCLogGUID";
        public static readonly string COL_1_CommunityGUID = "CommunityGUID";
        public static readonly string COL_2_IP = "IP";
        public static readonly string COL_3_State = "State";
        public static readonly string COL_4_Msg = "Msg";
        public static readonly string COL_5_CreateTime = "CreateTime";
        public static readonly string COL_6_IsLive = "IsLive";

        /// <summary>
        /// State is kept in a private field, so the public-field loop in SetDR(DataRow) does not
        /// touch it. That method sets it separately from COL_3_State.
        /// </summary>
        private SYNCLogState _State;

        public string SYNCLogGUID { get { return this.ElementGUID; } set { this.ElementGUID = value; } }
        public SYNCLogState State { get { return _State; } set { _State = value; } }

        /// <summary>
        /// Each public instance field returned by reflection is read from the DataRow under its own
        /// name. Adding a public field therefore requires a matching column in every row passed to
        /// SetDR.
        /// </summary>
        public string CommunityGUID = "";
        public string IP = "";
        public string Msg = "";


        public SYNCLog(IDBExe dbexe)
            : base(dbexe)
        {

        }
        public SYNCLog(DataRow DR, IDBExe dbexe) : base(DR, dbexe)
        {

        }

        public SYNCLog(string SYNCLogGUID, IDBExe dbexe) : base(SYNCLogGUID, dbexe)
        {

        }


        /// <summary>
        /// The base constructor receives the caller's dbexe even when it is null. Only afterwards
        /// is DBexe replaced with a fresh CentralDB executor.
        /// </summary>
        public SYNCLog(string CommunityGUID, string IP, SYNCLogState State, string Msg, IDBExe dbexe = null) : base(dbexe)
        {
            if (null == dbexe)
            {
                this.DBexe = CentralDB.NewDbExe();
            }
            this.CommunityGUID = CommunityGUID;
            this.IP = IP;
            this.State = State;
            this.Msg = Msg;
        }



        /// <summary>
        /// Each public instance field is filled by converting the column of the same name to the
        /// field's type.
        /// </summary>
        public override void SetDR(DataRow dr)
        {
            var FLs = typeof(SYNCLog).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var FL in FLs)
            {
                FL.SetValue(this, Convert.ChangeType(dr[FL.Name], FL.FieldType));
            }
            // The column value is unboxed directly as the enum, so it must hold the int the enum
            // is based on. For example, a stored 6 becomes SYNCFail.
            this._State= (SYNCLogState) dr[COL_3_State];
            // IsLive is parsed from the value's text form. A boolean column gives "True" or
            // "False", which Convert.ToBoolean accepts.
            this.IsLive = Convert.ToBoolean(dr[COL_6_IsLive].ToString());
        }

        /// <summary>
        /// The cast throws if ie is not a SYNCLog. Public and non-public fields of the source's
        /// runtime type, including _State, are copied by reference.
        /// </summary>
        public override void SetDR(IElement ie)
        {
            var SYNCLog = (SYNCLog)ie;
            var FLs = SYNCLog.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var FL in FLs)
            {
                FL.SetValue(this, FL.GetValue(SYNCLog));
            }
        }

        public override string ElementTitle
        {
            get
            {

                return this.SYNCLogGUID;
            }
        }

        public override string ElementType
        {
            get
            {
                return this.ToString();
            }
        }

        public override string TableName
        {
            get
            {
                return SYNCLog.TABLE_NAME;
            }
        }

        /// <summary>
        /// Position i here must match position i in Values.
        /// </summary>
        protected override string[] ColumnNames
        {
            get
            {
                return new string[] {  COL_0_SYNCLogGUID
                               ,COL_1_CommunityGUID
                               ,COL_2_IP 
                               ,COL_3_State 
                               ,COL_4_Msg 
                               ,COL_5_CreateTime
                               ,COL_6_IsLive
                     };
            }
        }

        /// <summary>
        /// Same order as ColumnNames. State is passed as the enum value itself.
        /// </summary>
        protected override object[] Values
        {
            get
            {
                return new object[]    { SYNCLogGUID
                               ,CommunityGUID
                               ,IP
                               ,State
                               ,Msg
                               ,CreateTime
                               ,IsLive
                     };
            }
        }

        /// <summary>
        /// 狀態字串
        /// </summary>
        public string StateString
        {
            get
            {
                // For a composite value such as 6, this returns the Description of the matching
                // composite member, SYNCFail.
                return EnumDescription.GetDescription<DescriptionAttribute>(State);
            }
        }

        public override void  AddToDB()
        {
            //避免聯線不穩，有時會寫入logs發生SqlError;
            try
            {
                // Any exception is swallowed, so a failed write leaves no row and gives the caller
                // no signal.
                this.AddToDB(this.DBexe);
            }
            catch
            { 
            }
       
        }

        /// <summary>
        /// 取得社區的最新同步日期
        /// </summary>
        /// <param name="DBexe"></param>
        /// <returns></returns>
        public static Dictionary<string, DateTime> GetLastDateTime(IDBExe DBexe)
        {
            var result = new Dictionary<string, DateTime>();
            // One row per community with its latest live CreateTime. Grouping keeps the keys
            // unique, so Add does not hit a duplicate key.
            string sql = "SELECT " + COL_1_CommunityGUID + ", MAX(" + COL_5_CreateTime + ") AS " + COL_5_CreateTime + " FROM " + SYNCLog.TABLE_NAME + " where IsLive=1 Group BY   " + COL_1_CommunityGUID;
            DataTable dt = DBexe.GetDataTable(sql);
            foreach (DataRow dr in dt.Rows)
            {
                result.Add(dr[COL_1_CommunityGUID].ToString(), Convert.ToDateTime(dr[COL_5_CreateTime]));

            }
            return result;
        }

        /// <summary>
        /// 取得社區最新同步失敗日期
        /// </summary>
        /// <param name="DBexe"></param>
        /// <returns></returns>
        public static Dictionary<string, DateTime> GetLastFailDateTime(IDBExe DBexe)
        {
            var result = new Dictionary<string, DateTime>();
            // State & 2 = 2 keeps any row with the Fail bit set: Fail (2), SYNCFail (6) or
            // MSSQLSchemaFail (10).
            string sql = "SELECT " + COL_1_CommunityGUID + ", MAX(" + COL_5_CreateTime + ") AS " + COL_5_CreateTime + " FROM " + SYNCLog.TABLE_NAME + " where IsLive=1  and (State & 2 = 2) Group BY   " + COL_1_CommunityGUID;
            DataTable dt = DBexe.GetDataTable(sql);
            foreach (DataRow dr in dt.Rows)
            {
                result.Add(dr[COL_1_CommunityGUID].ToString(), Convert.ToDateTime(dr[COL_5_CreateTime]));

            }
            return result;
        }

        /// <summary>
        /// 取得依照社區分類後的狀態資料,Days 為取得幾日前資料
        /// </summary>
        /// <param name="CommUnityGUID"></param>
        /// <param name="DBexe"></param>
        /// <param name="Days"></param>
        /// <returns></returns>
        public static SYNCLog[] GetLogsByCommunity(string CommUnityGUID, IDBExe DBexe,int Days=0)
        {

            // DateTime.Today is midnight, so Days = 0 keeps today's rows and Days = 3 reaches back
            // to midnight three days earlier.
            DateTime StartLimit = DateTime.Today.AddDays(-Days);//依日期篩選資料

            var result = new List<SYNCLog>();
            // Single quotes are doubled so the value stays inside the SQL string literal. A null
            // GUID becomes an empty string.
            string safeCommunityGUID = (CommUnityGUID ?? "").Replace("'", "''");
            string sql = "SELECT * FROM " + SYNCLog.TABLE_NAME + " where " + COL_1_CommunityGUID + "='"+ safeCommunityGUID  +"' and "+ COL_5_CreateTime+">='"+StartLimit.ToString("yyyy/MM/dd") +"' and IsLive=1";
            DataTable dt = DBexe.GetDataTable(sql);
            foreach (DataRow dr in dt.Rows)
            {           
                // Each row is wrapped in a SYNCLog that shares the caller's DBexe.
                result.Add(new SYNCLog(dr,DBexe));
           
            }
            return result.ToArray();
        }

    }
}
