/*
 * Maps rows of the ApartmentOwner table. Each row records which users occupy an apartment between
 * StartTime and EndTime, with their GUIDs kept as one semicolon-joined string plus an optional
 * deputy. Instances are either created fresh with a new GUID, which is written only by SaveToDB,
 * or filled from a DataRow through SetDR, and they keep the IDBExe that AreaOwners, Deputy and
 * SetDeputy use later. SaveToDB closes the apartment's active row and inserts this one as its
 * open-ended successor in a single transaction. ResetNowStartTime moves the boundary between the
 * latest row and the one before it. Most static queries treat a row as current when StartTime <=
 * now < EndTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLANO.DBStructure;
using System.Data;
using Sytetro.Database;
using Sytetro.GuidUtility;
using System.Data.SqlClient;
namespace CALLANO.Data.UserCore
{
    public class ApartmentOwner
    {
        /// <summary>
        /// The COL_ index order (0 to 5) matches the order of ColumnNames, Values and the value
        /// arrays passed to Insert in SaveToDB.
        /// </summary>
        public static readonly string TABLE_NAME = "ApartmentOwner";
        public static readonly string COL_0_APARTMENTOWNERGUID = "ApartmentOwnerGUID";
        public static readonly string COL_1_APARTMENTGUID = "ApartmentGUID";
        public static readonly string COL_2_AREAOWNERGUIDs = "AreaOwnerGUIDs";
        public static readonly string COL_3_STARTTIME = "StartTime";
        public static readonly string COL_4_ENDTIME = "EndTime";
        public static readonly string COL_5_DEPUTYGUID = "DeputyGuid";
        public string ApartmentOwnerGUID { get; private set; }
        public string ApartmentGUID = "";
        /// <summary>
        /// Persisted as a ';'-joined string, so ["a","b"] is stored as "a;b"; when read back, an
        /// empty column becomes a list holding one empty string.
        /// </summary>
        public List<string> AreaOwnerGUIDs = new List<string>();
        /// <summary>
        /// 占有者集合
        /// </summary>
        private User[] _AreaOwners = null;
        /// <summary>
        /// Loaded once, on first read, from AElement.GetAll&lt;User&gt; using AreaOwnerGUIDs. Later
        /// edits to that list are not reflected unless the setter assigns null, which makes the
        /// next read reload it.
        /// </summary>
        public User[] AreaOwners
        {
            get 
            {
                if (this._AreaOwners == null)
                {
                    this._AreaOwners = CALLANO.Data.ElementStructure.AElement.GetAll<User>(_dbexe, this.AreaOwnerGUIDs.ToArray());
                }
                return this._AreaOwners; 
            }
            set 
            {
                this._AreaOwners = value;
            }
        }
        /// <summary>
        /// 非住戶配偶之各戶代表人
        /// </summary>
        private string _DeputyGuid = "";
        /// <summary>
        /// A non-empty _DeputyGuid builds a new User on every read. Otherwise the first entry of
        /// AreaOwners is used, which may trigger its lazy load, and null is returned when the
        /// apartment has no owners.
        /// </summary>
        public User Deputy
        {
            get
            {
                if (!string.IsNullOrEmpty(this._DeputyGuid))
                    return new User(this._DeputyGuid, this._dbexe);
                else {
                    if(AreaOwners.Length>0)
                        return this.AreaOwners[0];
                    return null;
                }
            }
        }
        /// <summary>
        /// Updates only the DeputyGuid column of the row keyed by ApartmentOwnerGUID. The in-memory
        /// value changes only after the update returns without throwing; any exception gives false
        /// and leaves the field as it was.
        /// </summary>
        public bool SetDeputy(string UserGuid)
        {
            try
            {
                _dbexe.Update(TABLE_NAME
                    , new string[] { COL_5_DEPUTYGUID }
                    , new object[] { UserGuid }
                    , new string[] { COL_0_APARTMENTOWNERGUID }
                    , new object[] { this.ApartmentOwnerGUID });
                this._DeputyGuid = UserGuid;
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        /// <summary>
        /// Set by every constructor; SaveToDB and ResetNowStartTime work through the handle passed
        /// to them instead.
        /// </summary>
        private IDBExe _dbexe;
        /// <summary>
        /// Builds an unsaved record with a fresh GUID and no owners; SaveToDB overwrites the given
        /// start and end times.
        /// </summary>
        public ApartmentOwner(IDBExe DBExe, string ApartmentGUID, DateTime StrarTime, DateTime EndTime)
        {
            this._dbexe = DBExe;
            this.ApartmentOwnerGUID = GuidString.New();
            this.ApartmentGUID = ApartmentGUID;
            this.StartTime = StrarTime;
            this.EndTime = EndTime;
        }
        public ApartmentOwner(IDBExe DBExe, string ApartmentGUID, string[] OwnerGUIDArr, DateTime StrarTime, DateTime EndTime)
        {
            this._dbexe = DBExe;
            this.ApartmentOwnerGUID = GuidString.New();
            this.ApartmentGUID = ApartmentGUID;
            // A null array leaves the owner list empty rather than failing.
            if (OwnerGUIDArr != null)
            {
                this.AreaOwnerGUIDs.AddRange(OwnerGUIDArr);
            }
            this.StartTime = StrarTime;
            this.EndTime = EndTime;
        }
        /// <summary>
        /// Loads one row by its GUID and throws MissingFieldException when no row matches.
        /// </summary>
        public ApartmentOwner(IDBExe DBExe, string ApartmentOwnerGUID)
        {
            this._dbexe = DBExe;
            DataRow dr = DBExe.QuerySingleDataRow(TABLE_NAME
                , new string[] { COL_0_APARTMENTOWNERGUID }
                , new object[] { ApartmentOwnerGUID });
            if (dr == null)
            {
                throw new MissingFieldException("ApartmentOwner not found.");
            }
            this.SetDR(dr);
        }
        /// <summary>
        /// Wraps an existing row; every static query builds its results through this constructor.
        /// </summary>
        public ApartmentOwner(DataRow DR, IDBExe DBExe)
        {
            this._dbexe = DBExe;
            this.SetDR(DR);
        }
        public bool SaveToDB(IDBExe DBExe)
        {
            // All reads and writes below share one session so the close-and-insert pair commits or
            // rolls back together.
            DbSession dbSession = DBExe.ToSession();
            try
            {
                dbSession.TransactionBegin();
                //搜尋現住者的戶籍資料
                ApartmentOwner NowAprtOwner = ApartmentOwner.GetNowApartmentOwner(dbSession, DBExe, this.ApartmentGUID);
                if (NowAprtOwner != null)
                {
                    // Ending the current row at server time means it no longer satisfies EndTime >
                    // now, so afterwards only the newly inserted row is current for this
                    // apartment.
                    dbSession.Update(
                        TABLE_NAME
                        , new string[] { COL_4_ENDTIME }
                        , new object[] { DbDateTime.SERVER_NOW }
                        , new string[] { COL_0_APARTMENTOWNERGUID }
                        , new object[] { NowAprtOwner.ApartmentOwnerGUID }
                    );
                    // The in-memory StartTime comes from the local clock while the stored value is
                    // the server's time, so the two can differ slightly.
                    this.StartTime = DateTime.Now;
                    this.EndTime = DbDateTime.INFINITE_TIME;
                    dbSession.Insert(
                        TABLE_NAME
                        , this.ColumnNames
                        , new object[]{
                        this.ApartmentOwnerGUID
                        , this.ApartmentGUID
                        , string.Join(";",this.AreaOwnerGUIDs)
                        , DbDateTime.SERVER_NOW
                        , DbDateTime.INFINITE_TIME 
                        , this._DeputyGuid
                        }
                    );
                }
                else {
                    // With no current occupant, the row starts at EMPTY_TIME so it counts as
                    // active for any earlier target time queried through GetAll(targetTime).
                    this.StartTime = DbDateTime.EMPTY_TIME;
                    this.EndTime = DbDateTime.INFINITE_TIME;
                    dbSession.Insert(
                        TABLE_NAME
                        , this.ColumnNames
                        , new object[]{
                        this.ApartmentOwnerGUID
                        , this.ApartmentGUID
                        , string.Join(";",this.AreaOwnerGUIDs)
                        , DbDateTime.EMPTY_TIME
                        , DbDateTime.INFINITE_TIME
                        , this._DeputyGuid
                        }
                    );
                }
                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, update or insert rolls back both writes and reports
                // false.
                dbSession.TransactionRollback();
                return false;
            }
            return true;
        }
        /// <summary>
        /// 重新設定ApartmentOwner的啟始時間，ex:修正戶籍制度轉換的時候現住戶戶籍起始時間的問題
        /// </summary>
        public bool ResetNowStartTime(IDBExe DBExe, DateTime StartTime)
        {
            // Works on every row of this instance's ApartmentGUID, not necessarily this row. If a
            // previous row exists whose StartTime is later than the new value, it returns false.
            // Otherwise the previous row ends, and the latest row starts, at the given time, so
            // the two intervals meet. Example: previous starts at day 5; a new start of day 3
            // gives false, while day 8 sets previous.EndTime and latest.StartTime to day 8.
            DbSession dbSession = DBExe.ToSession();
            try
            {
                dbSession.TransactionBegin();
                // Rows are read through DBExe rather than the session. Sorting by EndTime
                // descending puts the open-ended INFINITE_TIME row first. With no rows at all,
                // First() throws, which ends in rollback and false.
                ApartmentOwner[] owners = ApartmentOwner.GetApartmentOwners(DBExe, ApartmentGUID).OrderByDescending(o => o.EndTime).ToArray();
                ApartmentOwner latest = owners.First();
                DateTime OldStartTime = latest.StartTime;
                if (owners.Count() > 1)
                {
                    // The second-latest row by EndTime is the one whose end must move to keep the
                    // intervals adjacent.
                    ApartmentOwner previous = owners.ElementAt(1);
                    if (previous.StartTime > StartTime)
                    {
                        List<string> names = new List<string>();
                        foreach (User u in previous.AreaOwners)
                        {
                            names.Add(u.FullName);
                        }
                        dbSession.TransactionRollback();
                        return false;
                    }
                    dbSession.Update(TABLE_NAME
                        , new string[] { COL_4_ENDTIME }
                        , new object[] { StartTime }
                        , new string[] { COL_0_APARTMENTOWNERGUID }
                        , new object[] { previous.ApartmentOwnerGUID });
                }
                dbSession.Update(TABLE_NAME
                    , new string[] { COL_3_STARTTIME }
                    , new object[] { StartTime }
                    , new string[] { COL_0_APARTMENTOWNERGUID }
                    , new object[] { latest.ApartmentOwnerGUID });
                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                return false;
            }
            return true;
        }
        /// <summary>
        /// 寫入屬性
        /// </summary>
        private void SetDR(DataRow dr)
        {
            // Reads the six columns by name. AreaOwnerGUIDs is rebuilt by splitting on ';', and
            // the deputy GUID goes to the private field rather than through SetDeputy.
            this.ApartmentOwnerGUID = dr[COL_0_APARTMENTOWNERGUID].ToString();
            this.ApartmentGUID = dr[COL_1_APARTMENTGUID].ToString();
            this.AreaOwnerGUIDs = new List<string>(dr[COL_2_AREAOWNERGUIDs].ToString().Split(';'));
            this.StartTime = Convert.ToDateTime(dr[COL_3_STARTTIME]);
            this.EndTime = Convert.ToDateTime(dr[COL_4_ENDTIME]);
            this._DeputyGuid = dr[COL_5_DEPUTYGUID].ToString();
        }
        private string[] ColumnNames
        {
            get
            {
                return new string[]{
                    COL_0_APARTMENTOWNERGUID
                    , COL_1_APARTMENTGUID
                    , COL_2_AREAOWNERGUIDs
                    , COL_3_STARTTIME 
                    , COL_4_ENDTIME
                    , COL_5_DEPUTYGUID
                };
            }
        }
        /// <summary>
        /// Same order as ColumnNames.
        /// </summary>
        private object[] Values
        {
            get
            {
                return new object[]{
                    this.ApartmentOwnerGUID
                    , this.ApartmentGUID
                    , string.Join( ";",this.AreaOwnerGUIDs)
                    , this.StartTime
                    , this.EndTime
                    , this._DeputyGuid
                };
            }
        }
        private static string SqlEscape(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; null
            // passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
        //--定型查詢--
        public static ApartmentOwner[] GetApartmentOwners(DbSession dbSession, IDBExe dbExe, string apartmentGuid, string containOwnerGuid)
        {
            // Without a session, one is created from dbExe, so the query then runs outside any
            // caller's transaction.
            if (dbSession == null)
            {
                dbSession = dbExe.ToSession();
            }
            List<ApartmentOwner> list = new List<ApartmentOwner>();
            // col, op and value are parallel lists: each filter adds one entry to all three at the
            // same index.
            List<string> col = new List<string>();
            List<DbSession.WhereOp> op = new List<DbSession.WhereOp>();
            List<object> value = new List<object>();
            // A null or empty argument adds no filter, so passing neither GUID returns every
            // current row.
            if (!string.IsNullOrEmpty(apartmentGuid))
            {
                col.Add(COL_1_APARTMENTGUID);
                op.Add(DbSession.WhereOp.EQ);
                value.Add(apartmentGuid);
            }
            if (!string.IsNullOrEmpty(containOwnerGuid))
            {
                // LIKE with surrounding % matches any row whose joined GUID string contains the
                // value as a substring, not just as a whole element.
                col.Add(COL_2_AREAOWNERGUIDs);
                op.Add(DbSession.WhereOp.LIKE);
                value.Add("%"+containOwnerGuid+"%");
            }
            // Two conditions, StartTime <= server now and EndTime > server now, select current
            // rows; a row whose EndTime equals now is already excluded.
            col.Add(COL_3_STARTTIME);
            col.Add(COL_4_ENDTIME);
            op.Add(DbSession.WhereOp.LE);
            op.Add(DbSession.WhereOp.GT);
            value.Add(DbDateTime.SERVER_NOW);
            value.Add(DbDateTime.SERVER_NOW);
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, col.ToArray(), op.ToArray(), value.ToArray());
            foreach (DataRow dr in dt.Rows)
            {
                list.Add(new ApartmentOwner(dr, dbExe));
            }
            return list.ToArray();
        }
        /// <summary>
        /// 檢查是否為該戶住戶
        /// </summary>
        public static bool CheckApartmentOwner(DbSession dbSession, string apartmentGuid, string containOwnerGuid)
        {
            // Applies the same filters as GetApartmentOwners but only counts rows. There is no
            // fallback when dbSession is null, and passing no GUIDs answers whether any current
            // row exists at all.
            List<string> col = new List<string>();
            List<DbSession.WhereOp> op = new List<DbSession.WhereOp>();
            List<object> value = new List<object>();
            if (!string.IsNullOrEmpty(apartmentGuid))
            {
                col.Add(COL_1_APARTMENTGUID);
                op.Add(DbSession.WhereOp.EQ);
                value.Add(apartmentGuid);
            }
            if (!string.IsNullOrEmpty(containOwnerGuid))
            {
                col.Add(COL_2_AREAOWNERGUIDs);
                op.Add(DbSession.WhereOp.LIKE);
                value.Add("%" + containOwnerGuid + "%");
            }
            col.Add(COL_3_STARTTIME);
            col.Add(COL_4_ENDTIME);
            op.Add(DbSession.WhereOp.LE);
            op.Add(DbSession.WhereOp.GT);
            value.Add(DbDateTime.SERVER_NOW);
            value.Add(DbDateTime.SERVER_NOW);
            int count = dbSession.QueryScaleData(TABLE_NAME, col.ToArray(), op.ToArray(), value.ToArray());
            return count>0;
        }
        /// <summary>
        /// 取得現在下所有住戶最後的戶籍資訊
        /// </summary>
        public static ApartmentOwner[] GetNowApartmentOwnersByOwner(DbSession dbSession, IDBExe dbExe, string areaOwnerGUID)
        {
            List<ApartmentOwner> APlist = new List<ApartmentOwner>();
            // A null or empty areaOwnerGUID applies no owner filter, so every current row is
            // returned, newest StartTime first.
            var nowAPs = GetApartmentOwners(dbSession, dbExe, null, areaOwnerGUID).OrderByDescending(cr => cr.StartTime).ToList();
            APlist.AddRange(nowAPs);
            return APlist.ToArray();
        }
        /// <summary>
        /// 取得現在下所有住戶最後的戶籍資訊
        /// </summary>
        public static Dictionary<string, ApartmentOwner[]> GetNowApartmentOwnersByOwners(DbSession dbSession, IDBExe dbExe, string[] areaOwnerGUIDs)
        {
            // An empty input returns an empty dictionary without querying.
            if (areaOwnerGUIDs.Length == 0) return new Dictionary<string, ApartmentOwner[]>();
            List<ApartmentOwner> APlist = new List<ApartmentOwner>();
            if (dbSession == null)
            {
                dbSession = dbExe.ToSession();
            }
            List<string> col = new List<string>();
            List<DbSession.WhereOp> op = new List<DbSession.WhereOp>();
            List<object> value = new List<object>();
            // Builds one LIKE clause per GUID joined by OR. For GUIDs a and b the condition is
            // (AreaOwnerGUIDs like '%a%' or AreaOwnerGUIDs like '%b%') and StartTime <= GETDATE()
            // and EndTime > GETDATE().
            string sql = "select * from " + TABLE_NAME + " where ";
            string oris = "";
            for (int i = 0; i < areaOwnerGUIDs.Length;i++ )
            {
                if (oris != "") oris += " or ";
                oris += COL_2_AREAOWNERGUIDs + " like '%" + SqlEscape(areaOwnerGUIDs[i]) + "%'";
            }
            sql += "(" + oris + ")  and "+COL_3_STARTTIME+" <= GETDATE() and "+COL_4_ENDTIME+" > GETDATE() ";
            DataTable xdt = dbSession.QueryDataTable(sql); 
            foreach (DataRow dr in xdt.Rows)
            {
                APlist.Add(new ApartmentOwner(dr, dbExe));
            }
            ApartmentOwner[] nowAPs = APlist.ToArray();
            // Newest StartTime first; every per-GUID array below keeps this order.
            nowAPs = nowAPs.OrderByDescending(cr => cr.StartTime).ToArray();
            APlist.AddRange(nowAPs);
            // 將查詢到的資料和參數比對，按照參數順序排序
            Dictionary<string, ApartmentOwner[]> output = new Dictionary<string, ApartmentOwner[]>();
            for (int i = 0; i < areaOwnerGUIDs.Length; i++)
            {
                List<ApartmentOwner> ownerList = new List<ApartmentOwner>(); 
                // Contains on the split list needs an exact element match, so rows that matched
                // the LIKE only through a substring are dropped here. A GUID with no match still
                // gets an empty array.
                ownerList.AddRange(nowAPs.Where(o => o.AreaOwnerGUIDs.Contains(areaOwnerGUIDs[i])).ToArray());
                // A GUID repeated in the input keeps only its first entry.
                if (!output.ContainsKey(areaOwnerGUIDs[i]))
                {
                    output.Add(areaOwnerGUIDs[i], ownerList.ToArray());
                }
            }
            return output;
        }
        /// <summary>
        /// 取得現在該戶的現住戶資料
        /// </summary>
        public static ApartmentOwner GetNowApartmentOwner(DbSession dbSession, IDBExe dbExe, string apartmentGuid)
        {
            ApartmentOwner ao = null;
            // Returns the current row with the latest StartTime, or null when none is current. A
            // null or empty apartmentGuid drops the apartment filter, so the newest current row of
            // any apartment comes back.
            ApartmentOwner[] nowAPs = ApartmentOwner.GetApartmentOwners(dbSession, dbExe, apartmentGuid, null).OrderByDescending(cr => cr.StartTime).ToArray();
            if (nowAPs.Length > 0)
            {
                ao = nowAPs[0];
            }
            return ao;
        }
        public static ApartmentOwner GetNowApartmentOwner(IDBExe dbExe, string apartmentGuid)
        {
            // Passing a null session makes GetApartmentOwners create its own.
            return ApartmentOwner.GetNowApartmentOwner(null, dbExe, apartmentGuid);
        }
        public static ApartmentOwner[] GetAll(IDBExe DBExe, DateTime targetTime)
        {
            List<ApartmentOwner> outList = new List<ApartmentOwner>();
            DataTable dt;
            // Selects rows active at targetTime (StartTime <= t < EndTime), written as "yyyy/MM/dd
            // HH:mm:ss.fff" literals, so the caller's clock is used rather than the server's.
            dt = DBExe.GetDataTable("SELECT * FROM " + TABLE_NAME +
                                                  " WHERE " + COL_4_ENDTIME + ">'" + targetTime.ToString("yyyy/MM/dd HH:mm:ss.fff") + 
                                                  "' AND " + COL_3_STARTTIME + "<='" + targetTime.ToString("yyyy/MM/dd HH:mm:ss.fff") + "'");
            foreach (DataRow dr in dt.Rows)
            {
                outList.Add(new ApartmentOwner(dr, DBExe));
            }
            return outList.ToArray();
        }
        public static ApartmentOwner[] GetApartmentOwners(IDBExe DBExe, string ApartmentGUID)
        {
            List<ApartmentOwner> outList = new List<ApartmentOwner>();
            // Returns past and current rows alike for one apartment, newest StartTime first.
            string sql = "Select * from " + TABLE_NAME
                                    + " where " + COL_1_APARTMENTGUID + " = '" + SqlEscape(ApartmentGUID) + "' order by StartTime desc";
            DataTable dt = DBExe.GetDataTable(sql);
            foreach (DataRow dr in dt.Rows)
            {
                outList.Add(new ApartmentOwner(dr, DBExe));
            }
            return outList.ToArray();
        }
        public static Dictionary<string, List<ApartmentOwner>> GetApartmentsOwners(IDBExe DBExe, string[] ApartmentGUIDs)
        {
            if (ApartmentGUIDs.Length == 0) return new Dictionary<string, List<ApartmentOwner>>();
            // Apartments with no rows are absent from the result. Each list follows the query's
            // row order, which is given StartTime as its ordering column.
            DataTable dt = DBExe.GetDataTable(TABLE_NAME
                    , null
                    , new string[] { COL_1_APARTMENTGUID }
                    , new IDBExe.WhereOp[] { IDBExe.WhereOp.IN }
                    , new object[] { ApartmentGUIDs }
                    , new string[] { COL_3_STARTTIME });
            Dictionary<string, List<ApartmentOwner>> output = new Dictionary<string, List<ApartmentOwner>>();
            foreach (DataRow dr in dt.Rows)
            {
                string ApartmentGUID = dr[COL_1_APARTMENTGUID].ToString();
                if(!output.ContainsKey(ApartmentGUID))
                {
                    output.Add(ApartmentGUID, new List<ApartmentOwner>());
                }
                output[ApartmentGUID].Add(new ApartmentOwner(dr, DBExe));
            }
            return output;
        }
       /// <summary>
       /// Returns only rows that ended before server now; the open-ended current row is excluded.
       /// </summary>
       public static ApartmentOwner[] GetApartmentLeaveOwners(IDBExe DBExe, string ApartmentGUID)
        {
            List<ApartmentOwner> outList = new List<ApartmentOwner>();
            DataTable dt = DBExe.GetDataTable(TABLE_NAME
                    , null
                    , new string[] { COL_1_APARTMENTGUID, COL_4_ENDTIME }
                    , new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.LT }
                    , new object[] { ApartmentGUID, DbDateTime.SERVER_NOW });
            foreach (DataRow dr in dt.Rows)
            {
                outList.Add(new ApartmentOwner(dr, DBExe));
            }
            return outList.ToArray();
        }
        public static ApartmentOwner[] GetNowApartmentOwners(IDBExe DBExe, string[] ApartmentGUIDs)
        {
            // Filters on EndTime alone, so rows whose StartTime lies in the future are included as
            // well.
            DataTable dt = DBExe.GetDataTable("select * from [" + TABLE_NAME + "] where " + COL_4_ENDTIME + " > getDate()  and " + COL_1_APARTMENTGUID + " in ('" + String.Join("','", ApartmentGUIDs.Select(g => SqlEscape(g))) + "')");
            List<ApartmentOwner> APlist = new List<ApartmentOwner>();
            foreach (DataRow dr in dt.Rows)
            {
                ApartmentOwner ap = new ApartmentOwner(dr, DBExe);
                APlist.Add(ap);
            }
            return APlist.ToArray();
        }
        public static ApartmentOwner[] GetAll(IDBExe DBExe)
        {
            // Every row in the table, with no time filter; GetLeaveOwner builds on this.
            DataTable dt = DBExe.GetDataTable("Select * from " + TABLE_NAME);
            List<ApartmentOwner> APlist = new List<ApartmentOwner>();
            foreach (DataRow dr in dt.Rows)
            {
                ApartmentOwner ap = new ApartmentOwner(dr, DBExe);
                APlist.Add(ap);
            }
            return APlist.ToArray();
        }
        /// <summary>
        /// Returns owner GUIDs for which every row listing them has ended, judged against the local
        /// clock. A flag starts from the first row seen and, once false, never turns true again.
        /// Example: an owner in one ended row and one open row ends with false and is left out.
        /// Rows with an empty owner column contribute an empty-string key.
        /// </summary>
        public static string[] GetLeaveOwner(IDBExe DBExe)
        {
            List<string> APlist = new List<string>();
            DateTime now = DateTime.Now;
            ApartmentOwner[] apartmentOwners = GetAll(DBExe);
            Dictionary<string, bool> dic = new Dictionary<string, bool>();
            foreach (ApartmentOwner ap in apartmentOwners)
            {
                foreach (string owner in ap.AreaOwnerGUIDs)
                {
                    if (dic.ContainsKey(owner))
                    {
                        if (dic[owner])
                        {
                            dic[owner] = ap.EndTime < now;
                        }
                    }
                    else
                    {
                        dic.Add(owner, ap.EndTime < now);
                    }
                }
            }
            foreach (string key in dic.Keys)
            {
                if (dic[key])
                {
                    APlist.Add(key);
                }
            }
            return APlist.ToArray();
        }
    }
}
