/*
 * Maps a property-manager record to the PropertyManager table and adds static lookups for who
 * currently manages a community. Instances are filled either through the base constructors or
 * through SetDR, which copies each public field from a column of the same name. They are written
 * back through the ColumnNames and Values arrays. Work status comes from comparing WorkEndDate
 * with the clock, and the linked User is loaded on first access and then cached. The community
 * lookup matches two databases in memory: user GUIDs come from CommunityUserStatus in one, and
 * manager rows come from the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using Sytetro.Database;

namespace CALLANO.Data.UserCore {
    public class PropertyManager : AElement {
        public PropertyManager(IDBExe dbexe) : base(dbexe) { }

        public PropertyManager(string PropertyManagerGUID, IDBExe dbexe) : base(PropertyManagerGUID, dbexe) { }

        public PropertyManager(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public string PropertyManagerGUID {
            get { return ElementGUID; }

            set { ElementGUID = value; }
        }

        public DateTime WorkBeginDate;

        /// <summary>
        /// True once the current time passes WorkEndDate, so the default DateTime.MaxValue keeps it
        /// false. Setting true stores today's midnight, which the getter sees as ended at once
        /// (except at the instant of midnight itself). Setting false restores MaxValue.
        /// </summary>
        public bool IsWorkEnd {
            get {
                return DateTime.Now > WorkEndDate ? true : false;
            }
            set {
                if (value)
                    WorkEndDate = DateTime.Today;
                else
                    WorkEndDate = DateTime.MaxValue;
            }
        }

        public string UserGUID;

        public string IDNumber = "";

        public string LicenseNumber = "";

        public DateTime WorkEndDate = DateTime.MaxValue;

        private User _user = null;

        /// <summary>
        /// Loaded through getElement on first read and cached in _user; a later change to UserGUID
        /// does not reload it.
        /// </summary>
        public User User {
            get {
                if (_user == null) {
                    _user = getElement<User>(UserGUID, DBexe);
                }
                return _user;
            }
        }

        /// <summary>
        /// Falls back to the same fixed title ElementTitle returns when LicenseNumber is null or
        /// empty. Setting Position writes LicenseNumber, so both properties share one stored value.
        /// </summary>
        public string Position {
            get {
                if (string.IsNullOrEmpty(LicenseNumber))
                    return "管理人員";
                else
                    return LicenseNumber;
            }
            set {
                LicenseNumber = value;
            }
        }

        public override string ElementType { get { return this.GetType().ToString(); } }
        private static string _TableName = "PropertyManager";

        public override string TableName {
            get { return _TableName; }
        }

        /// <summary>
        /// Entries line up by position with Values, so a new column needs its value at the same
        /// index in both arrays.
        /// </summary>
        protected override string[] ColumnNames {
            get {
                return new string[] { 
                "PropertyManagerGUID",
                "UserGUID",
                "IDNumber",
                "LicenseNumber",
                "WorkBeginDate",
                "WorkEndDate",
                "CreateTime",
                "IsLive" };
            }
        }
        /// <summary>
        /// The three dates are sent as yyyy/MM/dd HH:mm:ss strings and IsLive as its bool text, not
        /// as typed values.
        /// </summary>
        protected override object[] Values {
            get {
                return new object[] { 
                ElementGUID,
                UserGUID,
                IDNumber, 
                LicenseNumber, 
                WorkBeginDate.ToString("yyyy/MM/dd HH:mm:ss"), 
                WorkEndDate.ToString("yyyy/MM/dd HH:mm:ss"), 
                CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), 
                IsLive.ToString() };
            }
        }

        /// <summary>
        /// Reads dr by the name of each public field of PropertyManager, so every such field needs
        /// a same-named column or the row indexer throws. A DBNull column value is not converted,
        /// so SetValue fails on it for these string and DateTime fields.
        /// </summary>
        public override void SetDR(DataRow dr) {
            FieldInfo[] FIs = typeof(PropertyManager).GetFields();
            foreach (FieldInfo FI in FIs) FI.SetValue(this, dr[FI.Name]);
            IsLive = Convert.ToBoolean(dr["IsLive"]);
        }

        /// <summary>
        /// Copies only public fields from ie, which must be a PropertyManager or the cast throws.
        /// The private _user cache is not copied, so this instance loads its own User on first
        /// access.
        /// </summary>
        public override void SetDR(IElement ie) {
            PropertyManager Resident = (PropertyManager)ie;
            var typeOfTarget = Resident.GetType();
            FieldInfo[] FIs = typeOfTarget.GetFields();
            foreach (FieldInfo FI in FIs) {
                FI.SetValue(this, FI.GetValue(Resident));
            }
        }

        //取得該區所有管理人員
        public static List<string> getAllPropertyManagerUserGuidsByCommunityUserStatus(IDBExe dbexe, string communityGUID, IDBExe commDbExe, bool isSkipSellingAgents = true) {
            // Same selection as getAllPropertyManagerByCommunityUserStatus, reduced to UserGUID in
            // that order; a user with several matching manager rows appears once per row.
            return getAllPropertyManagerByCommunityUserStatus(dbexe, communityGUID, commDbExe, isSkipSellingAgents).Select(o => o.UserGUID).ToList();
        } 

        /// <summary>
        /// Returns managers that meet four conditions: the row is live, WorkEndDate is after the
        /// server's current time, the user is listed in the community's CommunityUserStatus rows
        /// for this element type, and the user's State has the NotifyReceiver flag.
        /// </summary>
        public static List<PropertyManager> getAllPropertyManagerByCommunityUserStatus(IDBExe centralDbExe, string communityGUID, IDBExe commDbExe, bool isSkipSellingAgents = true) {
            // This query runs on centralDbExe and yields only user GUIDs. The manager rows come
            // from commDbExe, so the two sets are matched in memory below.
            var d = centralDbExe.GetDataTable(new string[]{"UserGUID"},
                                        "CommunityUserStatus",
                                        new string[] { "CommunityGUID", "ElementType" },
                                        new object[] { communityGUID, typeof(PropertyManager).ToString() });
            List<string> userGuids = new List<string>();
            foreach (DataRow dr in d.Rows) {
                userGuids.Add(dr["UserGUID"].ToString());
            }

            //取得所有資料
            List<PropertyManager> pluralList = new List<PropertyManager>();
            // Loads every live manager row whose work has not ended, for the whole community
            // database; the community filter is applied afterwards by the userGuids check.
            var dt = commDbExe.GetDataTable(_TableName, new string[] { "*" },
                                      new string[] { "IsLive", "WorkEndDate" },
                                      new IDBExe.WhereOp[]{IDBExe.WhereOp.EQ, IDBExe.WhereOp.GT},
                                      new object[] { "1", DbDateTime.SERVER_NOW },
                                      new[]{"CreateTime"});
            foreach (DataRow dr in dt.Rows) {
                // If the first query found no rows, userGuids is empty and every row is skipped,
                // giving an empty list.
                if (!userGuids.Contains(dr["UserGUID"].ToString()))
                    continue;

                var item = new PropertyManager(dr, commDbExe);
                // Each kept row loads its User through commDbExe, and users whose State lacks
                // NotifyReceiver are dropped.
                if(item.User.State.HasFlag(ExtensionState.NotifyReceiver)) {
                    pluralList.Add(item);
                }
            }
            return pluralList;
        }

        public override string ElementTitle {
            get {
                return "管理人員";
            }
        }

        /// <summary>
        /// Checks only UserGUID and IsLive, not the work dates, so a manager whose WorkEndDate has
        /// passed is still returned. It gives the first row when several match, and null when none
        /// does.
        /// </summary>
        public static PropertyManager GetPropertyManagerByUser(string UserGUID, IDBExe dbexe) {
            var dt = DBUtil.GetDataTable(_TableName, dbexe, new string[] { "UserGUID", "IsLive" },
                                    new string[] { UserGUID, "1"});
            if (dt.Rows.Count > 0) {
                PropertyManager pm = new PropertyManager(dt.Rows[0], dbexe);
                return pm;
            } else
                return null;
        }

        /// <summary>
        /// Unlike GetPropertyManagerByUser, this also checks the work window. A live row counts
        /// only while WorkBeginDate &lt;= server now &lt; WorkEndDate, measured by the server's
        /// clock rather than the application's.
        /// </summary>
        public static bool IsPropertyManager(string userGuid, DbSession dbSession) {
            var count = dbSession.QueryScaleData(_TableName,
                                        new[] { "UserGUID", "IsLive", "WorkBeginDate", "WorkEndDate" },
                                        new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                                        new object[] { userGuid, true, DbDateTime.SERVER_NOW, DbDateTime.SERVER_NOW });

            return count > 0;
        }
    }
}
