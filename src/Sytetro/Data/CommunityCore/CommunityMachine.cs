/*
 * Represents one machine registered to a community as a database element. Private fields prefixed
 * _db_ hold the column values, and SetDR(DataRow) fills them by reflection from a row and then
 * registers the element with AddToPool. The ColumnNames and Values pair supplies matching column
 * names and string values for writing, and the base element GUID doubles as CommunityMachineGUID.
 */
using System;
using System.Linq;
using System.Reflection;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using System.Data;

namespace Sytetro.Data.CommunityCore
{
    public class CommunityMachine : AElement
    {
        public CommunityMachine(IDBExe dbexe) : base(dbexe) { }

        public CommunityMachine(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public CommunityMachine(string CommunityMachineGUID, IDBExe dbexe) : base(CommunityMachineGUID, dbexe) { }

        /// <summary>
        /// Stored in the base ElementGUID, so this key is the same value the base element uses.
        /// </summary>
        public string CommunityMachineGUID
        {
            get
            {
                return base.ElementGUID;
            }
            set
            {
                base.ElementGUID = value;
            }
        }

        /// <summary>
        /// The _db_ prefix is what SetDR uses to find column-backed fields: the rest of the field
        /// name, here CommunityGUID, names the column that is read.
        /// </summary>
        private string _db_CommunityGUID;
        public string CommunityGUID
        {
            get { return _db_CommunityGUID; }
            set { this._db_CommunityGUID = value; }
        }

        private string _db_CPUID;
        public string CPUID
        {
            get { return _db_CPUID; }
            set { this._db_CPUID = value; }
        }

        private string _db_Version;
        public string Version
        {
            get { return _db_Version; }
            set { this._db_Version = value; }
        }

        private string _db_SN;
        public string SN
        {
            get { return _db_SN; }
            set { this._db_SN = value; }
        }

        private string _db_Description;
        public string Description
        {
            get { return _db_Description; }
            set { this._db_Description = value; }
        }

        private DateTime _db_ActiveTime;
        public DateTime ActiveTime
        {
            get { return _db_ActiveTime; }
            set { this._db_ActiveTime = value; }
        }

        private int _db_LiveDay;
        public int LiveDay
        {
            get { return _db_LiveDay; }
            set { this._db_LiveDay = value; }
        }

        private DateTime _db_UpdateTime;
        public DateTime UpdateTime
        {
            get { return _db_UpdateTime; }
            set { this._db_UpdateTime = value; }
        }

        /// <summary>
        /// Each private instance field whose name starts with _db_ gets the value of the column
        /// named after the prefix, e.g. _db_CPUID from dr["CPUID"]. Public fields are then filled
        /// from columns of the same name and IsLive is read as a boolean. The element joins the
        /// pool last, after its values are set, and a missing column throws from the DataRow
        /// indexer.
        /// </summary>
        public override void SetDR(DataRow dr)
        {
            Type t = this.GetType();
            BindingFlags fset_flag = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo[] fis = t.GetFields(fset_flag);
            var fis_database = fis.Where(FI => FI.Name.Substring(0, 4) == "_db_").Select(FI => new { FI, columnName = FI.Name.Substring(4) });

            foreach (var pair in fis_database)
                pair.FI.SetValue(this, dr[pair.columnName]);

            FieldInfo[] fis_normal = t.GetFields();
            foreach (FieldInfo fi in fis_normal)
                fi.SetValue(this, dr[fi.Name]);

            this.IsLive = Convert.ToBoolean(dr["IsLive"]);

            base.AddToPool();
        }

        /// <summary>
        /// Copies every private instance field from another CommunityMachine onto this one. The
        /// cast throws InvalidCastException for any other element type, and the pool is not touched
        /// here.
        /// </summary>
        public override void SetDR(IElement ie)
        {
            CommunityMachine CM = (CommunityMachine)ie;

            BindingFlags fset_flag = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo[] fis = CM.GetType().GetFields(fset_flag);

            foreach (FieldInfo fi in fis)
            {
                fi.SetValue(this, fi.GetValue(CM));
            }
        }
        private static string _TableName = "CommunityMachineGUID";

        public override string ElementTitle
        {
            // Joins the community and CPU ids, e.g. "c1" and "p9" give "c1_p9".
            get { return this.CommunityGUID + "_" + this.CPUID; }
        }
        public override string ElementType
        {
            get { return this.ToString(); }
        }
        public override string TableName
        {
            get { return _TableName; }
        }

        /// <summary>
        /// Holds strings in ColumnNames order, index for index. Times use the yyyy/MM/dd HH:mm:ss
        /// pattern, LiveDay is its decimal text and IsLive becomes "True" or "False".
        /// </summary>
        protected override object[] Values
        {
            get
            {
                object[] returnValue = new string[]{
                            this.CommunityMachineGUID,
                            this.CommunityGUID,
                            this.CPUID,  
                            this.Version,
                            this.SN,
                            this.Description,
                            this.ActiveTime.ToString("yyyy/MM/dd HH:mm:ss"),
                            this.LiveDay.ToString(),
                            this.UpdateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                            this.CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                            this.IsLive.ToString()
                        };

                return returnValue;
            }
        }
        /// <summary>
        /// Eleven names that must stay aligned with Values; reordering one without the other writes
        /// values into the wrong columns.
        /// </summary>
        protected override string[] ColumnNames
        {
            get {
                string[] returnValue = new string[] {
                "CommunityMachineGUID" ,
                "CommunityGUID",
                "CPUID" ,
                "Version",
                "SN",
                "Description",
                "ActiveTime",
                "LiveDay",
                "UpdateTime" ,
                "CreateTime" ,
                "IsLive" };

                return returnValue;
            }
        }

    }
}
