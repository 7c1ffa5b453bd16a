/*
 * Maps one row of the UserStatus table to an AElement. The column constants, ColumnNames and
 * Values describe that row for writing, and SetDR fills the object from a DataRow or copies it
 * from another UserStatus. The linked User is loaded lazily through DBexe using UserGUID.
 */
namespace CALLANO.Data.UserCore
{
    using CALLANO.Data.ElementStructure;
    using CALLANO.DBStructure;
    using System;
    using System.Data;
    using System.Reflection;

    public class UserStatus : AElement
    {
        public static readonly string TABLE_NAME = "UserStatus";
        public static readonly string COL_0_UserStatusGUID = "UserStatusGUID";
        public static readonly string COL_1_IDNumber = "IDNumber";
        public static readonly string COL_2_LicenseNumber = "LicenseNumber";
        public static readonly string COL_3_WorkBeginDate = "WorkBeginDate";
        public static readonly string COL_4_WorkEndDate = "WorkEndDate";
        public static readonly string COL_5_Position = "Position";
        public static readonly string COL_6_UserGUID = "UserGUID";
        public static readonly string COL_7_UpdateTime = "UpdateTime";
        public static readonly string COL_8_CreateTime = "CreateTime";
        /// <summary>
        /// The property is UserStatusType, but it is stored in the column named ElementType.
        /// </summary>
        public static readonly string COL_9_UserStatusType = "ElementType";
        public static readonly string COL_A_IsLive = "IsLive";
        public string IDNumber = "";
        /// <summary>
        /// Reads true once the current time passes WorkEndDate, so the default MaxValue means the
        /// work has not ended. Setting true puts the end at midnight today, which reads as ended
        /// straight away.
        /// </summary>
        public bool IsWorkEnd
        {
            get { return DateTime.Now > this.WorkEndDate; }
            set { if (value)WorkEndDate = DateTime.Today; else WorkEndDate = DateTime.MaxValue; }
        }
        public string LicenseNumber = "";
        private User _User;
        public User User
        {
            get
            {
                // The first read is cached, so changing UserGUID afterwards still returns the old
                // User until the setter replaces it.
                if (_User == null)
                {
                    _User = getElement<User>(this.UserGUID, this.DBexe);
                }
                return _User;
            }
            set { this._User = value; }
        }
        public string UserGUID;
        public string Position = "";

        public DateTime UpdateTime = DateTime.Now;
        public DateTime WorkBeginDate = DateTime.Now;
        public DateTime WorkEndDate = DateTime.MaxValue;

        public UserStatus(IDBExe dbexe) : base(dbexe) { }
        public UserStatus(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }
        public UserStatus(string UserStatusGUID, IDBExe dbexe) : base(UserStatusGUID, dbexe) { }

        public override void SetDR(DataRow dr)
        {
            // Covers every public instance field visible on UserStatus, including inherited ones.
            // Each needs a DataRow column of the same name, or the indexer throws.
            FieldInfo[] fs = typeof(UserStatus).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo f in fs)
                f.SetValue(this, Convert.ChangeType( dr[f.Name],f.FieldType));

            // These two are not public fields, so the reflection loop above does not set them.
            this._UserStatusType = dr[COL_9_UserStatusType].ToString();
            // The value goes through ToString, so the column must hold text that Convert.ToBoolean
            // accepts, such as "True" or "False".
            this.IsLive = Convert.ToBoolean(dr[COL_A_IsLive].ToString());
        }

        public override void SetDR(IElement ie)
        {
            UserStatus vbb = (UserStatus)ie;
            // Copies all fields declared on the source's runtime type, including the private _User
            // cache and _UserStatusType. Private fields of base classes are not returned. The cast
            // throws if ie is not a UserStatus.
            FieldInfo[] fs = vbb.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo f in fs)
                f.SetValue(this, f.GetValue(vbb));
        }

        public override string ElementTitle { get { return base.ElementGUID; } }
        public override string ElementType { get { return this.ToString(); } }

        public override string TableName { get { return TABLE_NAME; } }

        string _UserStatusType;
        public string UserStatusType
        {
            get { return _UserStatusType; }
            set { _UserStatusType = value; }
        }

        protected override string[] ColumnNames
        {
            get
            {
                // Must stay in step with Values index by index: 11 entries each, so entry 9 pairs
                // the ElementType column with UserStatusType.
                return new string[]{COL_0_UserStatusGUID,COL_1_IDNumber,COL_2_LicenseNumber,COL_3_WorkBeginDate,COL_4_WorkEndDate,COL_5_Position,
                    COL_6_UserGUID,COL_7_UpdateTime,COL_8_CreateTime,COL_9_UserStatusType,COL_A_IsLive};
            }
        }

        protected override object[] Values
        {
            get
            {
                return new object[] { this.ElementGUID,this.IDNumber,this.LicenseNumber,this.WorkBeginDate,this.WorkEndDate,this.Position,
                this.UserGUID,this.UpdateTime,this.CreateTime,this.UserStatusType,this.IsLive };
            }
        }

        public override void AddToDB()
        {
            base.AddToDB();
        }
    }
}
