/*
 * Maps a record of the Salesman table, which holds a GUID, a UserGUID, CreateTime and IsLive. The
 * ResidentGUID property reads and writes the inherited ElementGUID. SetDR fills the public fields
 * from same-named columns or copies them from another Salesman, and the linked User is built on
 * first access.
 */
using System;
using System.Data;
using System.Reflection;

using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;

namespace CALLANO.Data.UserCore {
    /// <summary>
    /// 代銷業務人員
    /// </summary>
    public class Salesman : AElement {
        public Salesman(IDBExe dbexe) : base(dbexe) { }

        public Salesman(string SalesmanGUID, IDBExe dbexe) : base(SalesmanGUID, dbexe) { }

        public Salesman(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public string UserGUID;
        private User _user;

        public string ResidentGUID {
            get { return ElementGUID; }

            set { ElementGUID = value; }
        }

        /// <summary>
        /// Built with new User(UserGUID, DBexe) on first read and then cached; an empty UserGUID
        /// gives null.
        /// </summary>
        public User User {
            get {
                if (!string.IsNullOrEmpty(UserGUID) && _user == null)
                    _user = new User(UserGUID, DBexe);
                return _user;
            }
        }

        public override string ElementTitle { get { return ElementGUID; } }

        public override string ElementType { get { return this.GetType().ToString(); } }

        public override string TableName {
            get { return "Salesman"; }
        }

        /// <summary>
        /// Entries line up by position with Values; the SalesmanGUID column takes ElementGUID.
        /// </summary>
        protected override string[] ColumnNames {
            get {
                return new string[] { 
                "SalesmanGUID",
                "UserGUID",
                "CreateTime",
                "IsLive" };
            }
        }
        protected override object[] Values {
            get {
                return new object[] { 
                ElementGUID,
                UserGUID, 
                CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), 
                IsLive.ToString() };
            }
        }

        /// <summary>
        /// Each public field reads the column of its own name, so UserGUID needs a UserGUID column;
        /// the private _user cache stays empty.
        /// </summary>
        public override void SetDR(DataRow dr) {
            FieldInfo[] FIs = typeof(Salesman).GetFields();
            foreach (FieldInfo FI in FIs) FI.SetValue(this, dr[FI.Name]);
            IsLive = Convert.ToBoolean(dr["IsLive"]);
        }

        /// <summary>
        /// Copies public fields only, so this instance builds its own User on first access; ie must
        /// be a Salesman or the cast throws.
        /// </summary>
        public override void SetDR(IElement ie) {
            Salesman Resident = (Salesman)ie;
            var TypeOfResident = Resident.GetType();
            FieldInfo[] FIs = TypeOfResident.GetFields();
           
            foreach (FieldInfo FI in FIs) {
                FI.SetValue(this, FI.GetValue(Resident));
            }
        }
    }
}
