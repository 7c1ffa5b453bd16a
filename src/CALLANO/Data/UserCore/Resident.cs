/*
 * Maps a resident record, which ties one user to one apartment, to the Resident table, with status
 * flags, a move-out date and static queries for current and former residents. SetDR fills the
 * non-public fields prefixed _db_ from the column named by the rest of each field name, so
 * renaming such a field changes the column it reads. A resident counts as living while IsLive is
 * set and MoveOutDate is still ahead. Some queries compare against the server's GETDATE or
 * SERVER_NOW, others against the application's DateTime.Today. The User and Apartment properties
 * load related elements through the same database executor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using System.Data.SqlClient;
using Sytetro.Database;

namespace CALLANO.Data.UserCore {
    public class Resident : AElement {
        public static readonly string TABLE_NAME = "Resident";
        public static readonly string COL_0_ResidentGUID = "ResidentGUID";
        public static readonly string COL_1_UserGUID = "UserGUID";
        public static readonly string COL_2_ApartmentGUID = "ApartmentGUID";
        public static readonly string COL_3_MoveOutDate = "MoveOutDate";
        public static readonly string COL_4_Status = "Status";
        public static readonly string COL_5_CreateTime = "CreateTime";
        public static readonly string COL_6_IsLive = "IsLive";

        /// <summary>
        /// Values can be combined in Status; no member has the value 0x2.
        /// </summary>
        [Flags]
        public enum ResidentStatus {
            ActualHousehold = 0x1,
            Householder = 0x4,
            Tenant = 0x8,
            Temp = 0x10,
            other = 0x20
        }

        /// <summary>
        /// Cache for the User property; without the _db_ prefix it is not read from a column by
        /// SetDR.
        /// </summary>
        private User _user;
        /// <summary>
        /// Fields prefixed _db_ are filled by SetDR from the column named by the rest of the name,
        /// e.g. _db_UserGUID from UserGUID.
        /// </summary>
        private string _db_UserGUID;

        private ResidentStatus _db_Status;
        private string _db_ApartmentGUID;

        /// <summary>
        /// MaxValue means no move-out date, so a new Resident counts as living until a date is set.
        /// </summary>
        private DateTime _db_MoveOutDate = DateTime.MaxValue;

        public Resident(IDBExe dbexe) : base(dbexe) { }

        public Resident(string ResidentGUID, IDBExe dbexe) : base(ResidentGUID, dbexe) { }

        public Resident(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public string ResidentGUID {
            get { return ElementGUID; }

            set { ElementGUID = value; }
        }

        public User User {

            // Loaded through getElement on first read when UserGUID is set; an empty UserGUID
            // gives null.
            get {
                if (!string.IsNullOrEmpty(UserGUID) && _user == null) {

                    _user = getElement<User>(UserGUID, DBexe);
                }

                return _user;
            }
            // A User is kept only when its UserGUID equals this resident's, and any other user is
            // ignored without error. A null value throws when its UserGUID is read.
            set {
                if (UserGUID == value.UserGUID) {
                    _user = value;
                }
            }
        }

        public string UserGUID {
            get { return _db_UserGUID; }

            set { _db_UserGUID = value; }
        }
        /// <summary>
        /// Loads the ImmovableCore assembly by name at run time and builds an Apartment through its
        /// (string, IDBExe) constructor. Nothing is cached, so each read creates a new instance; an
        /// empty ApartmentGUID gives null.
        /// </summary>
        public AElement Apartment {
            get {
                if (!string.IsNullOrEmpty(ApartmentGUID)) {
                    Assembly assembly = Assembly.Load("CALLANO.Data.ImmovableCore"); //动态装载程序集 
                    Type type = assembly.GetType("CALLANO.Data.ImmovableCore.Apartment");
                    return (AElement)Activator.CreateInstance(type, ApartmentGUID, base.DBexe);
                } else
                    return null;
            }
        }

        public string ApartmentGUID {
            get { return _db_ApartmentGUID; }

            set { _db_ApartmentGUID = value; }
        }

        /// <summary>
        /// Each Is* flag property reads or writes one bit of Status and leaves the other bits
        /// alone; e.g. setting IsTenant on a Householder gives 0x4 | 0x8 = 0xC.
        /// </summary>
        public bool IsHouseholder {
            get { return Status.HasFlag(ResidentStatus.Householder); }

            set {
                if (value) Status |= ResidentStatus.Householder; else Status &= ~ResidentStatus.Householder;
            }
        }
        public bool IsTenant {
            get { return Status.HasFlag(ResidentStatus.Tenant); }

            set {
                if (value) Status |= ResidentStatus.Tenant; else Status &= ~ResidentStatus.Tenant;
            }
        }
        public bool IsActualHousehold {
            get { return Status.HasFlag(ResidentStatus.ActualHousehold); }

            set {
                if (value) Status |= ResidentStatus.ActualHousehold; else Status &= ~ResidentStatus.ActualHousehold;
            }
        }

        public bool IsTemp {
            get { return Status.HasFlag(ResidentStatus.Temp); }

            set {
                if (value) Status |= ResidentStatus.Temp; else Status &= ~ResidentStatus.Temp;
            }
        }

        public DateTime MoveOutDate {
            get { return _db_MoveOutDate; }

            set { _db_MoveOutDate = value; }
        }



        /// <summary>
        /// True once the current time passes MoveOutDate. Setting true stores today's midnight,
        /// which the getter treats as moved out at once; setting false restores MaxValue.
        /// </summary>
        public bool IsMoveOut {
            get {
                return DateTime.Now > MoveOutDate ? true : false;
            }
            set {
                if (value)
                    MoveOutDate = DateTime.Today;
                else
                    MoveOutDate = DateTime.MaxValue;
            }
        }

        public ResidentStatus Status {
            get { return _db_Status; }

            set { _db_Status = value; }
        }

        /// <summary>
        /// Only ApartmentGUID is passed as a filter, so the move-out date is not checked here.
        /// </summary>
        public static Resident[] GetApartmentResidents(AElement Apartment) {
            return GetAll<Resident>(Apartment.DBexe, "ApartmentGUID", Apartment.ElementGUID);
        }

        /// <summary>
        /// Residents of the apartment whose MoveOutDate is at or before the server's current time;
        /// IsLive is not among the conditions.
        /// </summary>
        public static Resident[] GetApartmentMoveOutResidents(AElement Apartment) {

            return GetAll<Resident>(Apartment.DBexe, new string[] { COL_2_ApartmentGUID, COL_3_MoveOutDate },
                                                  new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.LE },
                                                  new object[] { Apartment.ElementGUID, DbDateTime.SERVER_NOW });
        }

        /// <summary>
        /// Keeps live rows whose Status shares any bit with status, without checking the move-out
        /// date. Example: with status = Householder|Tenant (0xC), a row with 0x5 gives 0x5 &amp;
        /// 0xC = 0x4 and is kept, while a row with 0x1 gives 0 and is skipped.
        /// </summary>
        public static Resident[] GetApartmentResidents(IDBExe dbExe, string apartmentGuid, ResidentStatus status) {
            List<Resident> residents = new List<Resident>();
            var dt = dbExe.GetDataTable(new[] { COL_0_ResidentGUID, COL_4_Status }, TABLE_NAME, new[] { COL_2_ApartmentGUID, COL_6_IsLive }, new object[] { apartmentGuid, true });

            foreach (DataRow row in dt.Rows) {
                var s = Convert.ToInt32(row[COL_4_Status]);
                if ((s & (int)status) != 0) {
                    // Only ResidentGUID and Status are fetched, so each match is built from its
                    // GUID rather than from the row.
                    residents.Add(new Resident(row[COL_0_ResidentGUID].ToString(), dbExe));
                }
            }

            return residents.ToArray();
        }
        
        /// <summary>
        /// Compares with the application's DateTime.Today. A resident marked through IsMoveOut
        /// today has MoveOutDate equal to Today, which is not greater, so that resident is already
        /// excluded.
        /// </summary>
        public static Resident[] getLivingResidents(IDBExe dbExe, string UserGUID) {

            List<Resident> ResidentList = new List<Resident>();
            var dt = dbExe.GetDataTable(TABLE_NAME,
                                    null,
                                    new string[] { "UserGUID", "MoveOutDate", COL_6_IsLive },
                                    new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.GT, IDBExe.WhereOp.EQ },
                                    new object[] { UserGUID, DateTime.Today, true });
            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }

        public static Resident[] getLivingResidents(IDBExe dbExe, string[] UserGUIDArr) {
            List<Resident> ResidentList = new List<Resident>();
            // In each GUID, single quotes are doubled and null becomes empty before the values are
            // joined into the IN list. GUIDs starting with @ are excluded, and an empty array
            // leaves IN('') so that no ordinary GUID matches.
            var dt = dbExe.GetDataTable("SELECT * FROM Resident WHERE IsLive=1 AND MoveOutDate > GETDATE() AND UserGUID NOT LIKE '@%' AND UserGUID IN('" + string.Join("','", UserGUIDArr.Select(g => (g ?? "").Replace("'", "''"))) + "')");
            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }

        /// <summary>
        /// Every live resident whose MoveOutDate is still after the server's current time, across
        /// all users and apartments.
        /// </summary>
        public static Resident[] getLivingResidents(IDBExe dbExe) {
            List<Resident> ResidentList = new List<Resident>();
            var dt = dbExe.GetDataTable(@"select * from Resident where IsLive=1 and MoveOutDate > GETDATE()");
            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }


        /// <summary>
        /// Past residences of users who have no current living row anywhere; a user with several
        /// past rows appears once per row.
        /// </summary>
        public static Resident[] getMoveOutResidents(IDBExe dbExe) {
            List<Resident> ResidentList = new List<Resident>();
            var dt = dbExe.GetDataTable(@"SELECT  * FROM Resident WHERE (IsLive = 1) AND (MoveOutDate < GETDATE())
                                          AND (UserGUID NOT IN
                                                    (SELECT UserGUID FROM Resident AS Resident_1
                                                      WHERE (IsLive = 1) AND (MoveOutDate > GETDATE())))");
            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }

        /// <summary>
        /// Past live rows of one user, newest CreateTime first, whether or not the user also lives
        /// somewhere now. The GUID is quoted the same way as in getLivingResidents.
        /// </summary>
        public static Resident[] getMoveOutResidents(string UserGUID, IDBExe dbExe) {
            List<Resident> ResidentList = new List<Resident>();
            var dt = dbExe.GetDataTable(@"SELECT  * FROM Resident WHERE UserGUID='" + (UserGUID ?? "").Replace("'", "''") + "' and (IsLive = 1) AND (MoveOutDate < GETDATE()) order by CreateTime desc ");
            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }
        /// <summary>
        /// The NE test compares Status with the whole value of other (0x20), so only rows holding
        /// exactly that value are dropped; a row with 0x21 is still returned.
        /// </summary>
        public static Resident[] getApartmentLivingResidents(IDBExe dbExe, string ApartmentGUID) {
            List<Resident> ResidentList = new List<Resident>();
            var dt = dbExe.GetDataTable(TABLE_NAME,
                                    null,
                                    new string[] { COL_2_ApartmentGUID, COL_3_MoveOutDate, COL_4_Status, COL_6_IsLive },
                                    new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.GT, IDBExe.WhereOp.NE, IDBExe.WhereOp.EQ },
                                    new object[] { ApartmentGUID, DateTime.Today, (int)ResidentStatus.other, true });

            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }

        /// <summary>
        /// Same as getApartmentLivingResidents without the Status condition.
        /// </summary>
        public static Resident[] getApartmentAllLivingResidents(IDBExe dbExe, string ApartmentGUID) {
            List<Resident> ResidentList = new List<Resident>();
            var dt = dbExe.GetDataTable(TABLE_NAME,
                                    null,
                                    new string[] { COL_2_ApartmentGUID, COL_3_MoveOutDate, COL_6_IsLive },
                                    new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.GT, IDBExe.WhereOp.EQ },
                                    new object[] { ApartmentGUID, DateTime.Today, true });

            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }

        /// <summary>
        /// Rows are ordered by apartment, then user, then newest CreateTime, so each user's latest
        /// row comes first within its apartment. GUIDs are quoted as in getLivingResidents.
        /// </summary>
        public static Resident[] getApartmentsLivingResidents(IDBExe dbExe, string[] ApartmentGUIDs) {
            List<Resident> ResidentList = new List<Resident>();
            //取得該戶內容
            string cmdString = "select * from Resident where IsLive=1 and MoveOutDate > GETDATE() and ApartmentGUID in ('" + string.Join("','", ApartmentGUIDs.Select(g => (g ?? "").Replace("'", "''"))) + "') " +
                                                 "order by ApartmentGUID,UserGUID,CreateTime desc " ;
            var dt = dbExe.GetDataTable(cmdString);

            foreach (DataRow row in dt.Rows) {
                Resident resident = new Resident(row, dbExe);
                ResidentList.Add(resident);
            }
            return ResidentList.ToArray();
        }

        /// <summary>
        /// True when the user has at least one live row in that apartment with MoveOutDate after
        /// the application's DateTime.Today.
        /// </summary>
        public static bool CheckApartmentResident(IDBExe dbExe, string UserGUID, string ApartmentGUID) {
            DataTable table = dbExe.GetDataTable(
                   TABLE_NAME,
                   null,
                   new string[] { COL_1_UserGUID, COL_2_ApartmentGUID, COL_3_MoveOutDate, COL_6_IsLive },
                   new[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.EQ, IDBExe.WhereOp.GT, IDBExe.WhereOp.EQ },
                   new object[] { UserGUID, ApartmentGUID, DateTime.Today, true });
            return table.Rows.Count > 0;
        }

        public override string ElementTitle { get { return ElementGUID; } }

        public override string ElementType { get { return this.GetType().ToString(); } }

        public override string TableName {
            get { return TABLE_NAME; }
        }

        /// <summary>
        /// Entries line up by position with Values.
        /// </summary>
        protected override string[] ColumnNames {
            get {
                return new string[] { 
                COL_0_ResidentGUID,
                COL_1_UserGUID,
                COL_2_ApartmentGUID,
                COL_3_MoveOutDate,
                COL_4_Status,
                COL_5_CreateTime,
                COL_6_IsLive };
            }
        }
        /// <summary>
        /// Unlike CreateTime, MoveOutDate and Status are passed as their DateTime and enum values,
        /// not as formatted strings.
        /// </summary>
        protected override object[] Values {
            get {
                return new object[] { 
                ElementGUID,
                UserGUID, 
                ApartmentGUID, 
                MoveOutDate, 
                Status, 
                CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                IsLive.ToString() };
            }
        }

        /// <summary>
        /// First fills non-public instance fields prefixed _db_ from their named columns, then
        /// fills every public instance field from a same-named column; a missing column makes the
        /// row indexer throw. Every non-public field name must have at least four characters for
        /// Substring(0, 4). AddToPool runs last, once all fields are set.
        /// </summary>
        public override void SetDR(DataRow dr) {
            var type = GetType();
            var bindingFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            var FIs = type.GetFields(bindingFlags);  // All nonpublic stuff
            var dbFIs = from FI in FIs where FI.Name.Substring(0, 4) == "_db_" select new { FI, columnName = FI.Name.Substring(4) };
            foreach (var item in dbFIs) item.FI.SetValue(this, dr[item.columnName]);

            var publicFIs = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo FI in publicFIs) FI.SetValue(this, dr[FI.Name]);
            IsLive = Convert.ToBoolean(dr["IsLive"]);
            AddToPool();
        }

        /// <summary>
        /// Copies the instance fields the runtime type of ie exposes, public and non-public,
        /// including the _db_ fields and the cached _user. ie must be a Resident or the cast
        /// throws.
        /// </summary>
        public override void SetDR(IElement ie) {
            Resident Resident = (Resident)ie;
            var TypeOfResident = Resident.GetType();
            var FIs = TypeOfResident.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);  // All stuff
            foreach (FieldInfo FI in FIs) {
                FI.SetValue(this, FI.GetValue(Resident));
            }
        }


    }
}
