/*
 * Cars registered to parking spaces are stored in the ParkingAreaCar table. Each row links a
 * licence plate and car details to a space GUID, an owner user and the owner's apartment. The COL_
 * constants drive SetDR, ColumnNames and the SQL in the static finders, and ColumnNames and Values
 * must list the columns in the same order. The owning User is loaded by OwnerGUID on first read
 * and cached. The static finders return live cars for a set of spaces, cars whose plate contains a
 * fragment, and the cars of one owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using CALLANO.Data.ElementStructure;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;

namespace CALLANO.Data.ImmovableCore
{
    public class ParkingAreaCar : AElement
    {
        public readonly static string TABLE_NAME = "ParkingAreaCar";
        public readonly static string COL_0_GUID = "ParkingAreaCarGUID";
        public readonly static string COL_1_PARKINGAREAGUID = "ParkingAreaGUID";
        public readonly static string COL_2_LICENSEPLATE = "LicensePlate";
        public readonly static string COL_3_BRAND = "Brand";
        public readonly static string COL_4_COLOR = "Color";
        public readonly static string COL_5_Note = "Note";
        public readonly static string COL_6_OWNERGUID = "OwnerGUID";
        public readonly static string COL_7_OWNERAPARTMENTGUID = "OwnerApartmentGUID";
        public readonly static string COL_8_CREATETIME = "CreateTime";
        public readonly static string COL_9_ISLIVE = "IsLive";


        #region fields

        public string ParkingAreaGUID = "";
        public string LicensePlate = "";
        public string Brand = "";
        public string Color = "";
        public string Note = "";
        public string OwnerApartmentGUID = "";

        /// <summary>
        /// Cache behind Owner, filled on first read while OwnerGUID is set.
        /// </summary>
        User _owner;
        #endregion

        #region construct

        public ParkingAreaCar(IDBExe dbexe)
            : base(dbexe)
        {
        }

        public ParkingAreaCar(String parkingAreaCarGUID, IDBExe dbexe)
            : base(parkingAreaCarGUID, dbexe)
        {
        }

        public ParkingAreaCar(DataRow row, IDBExe dbexe)
            : base(row, dbexe)
        {
        }

        #endregion

        #region property

        public string ParkingAreaCarGUID
        {
            get { return ElementGUID; }
            set { ElementGUID = value; }
        }

        public string OwnerGUID = "";
        public User Owner
        {
            get
            {
                // The lookup runs only while the cache is empty, so after OwnerGUID changes the
                // earlier user is still returned.
                if (!string.IsNullOrEmpty(OwnerGUID) && _owner == null)
                {
                    _owner = AElement.getElement<User>(OwnerGUID, DBexe);
                }
                return _owner;
            }
            set
            {
                // A user is accepted only when its UserGUID equals OwnerGUID; any other user is
                // ignored and the cached owner stays as it was.
                if (OwnerGUID == value.UserGUID)
                    _owner = value;
            }
        }

        #endregion

        #region methods

        public override void SetDR(DataRow row)
        {
            // Text columns become "" for DBNull, because DBNull.ToString() is empty, but a DBNull
            // in CreateTime or IsLive throws from Convert.
            ParkingAreaCarGUID = row[COL_0_GUID].ToString();
            ParkingAreaGUID = row[COL_1_PARKINGAREAGUID].ToString();
            LicensePlate = row[COL_2_LICENSEPLATE].ToString();
            Brand = row[COL_3_BRAND].ToString();
            Color = row[COL_4_COLOR].ToString();
            Note = row[COL_5_Note].ToString();
            OwnerGUID = row[COL_6_OWNERGUID].ToString();
            OwnerApartmentGUID = row[COL_7_OWNERAPARTMENTGUID].ToString();
            CreateTime = Convert.ToDateTime(row[COL_8_CREATETIME]);
            IsLive = Convert.ToBoolean(row[COL_9_ISLIVE]);
        }

        #region AElement abstract

        public override void SetDR(IElement ie)
        {
            // Throws InvalidCastException for other element types. Copies every instance field,
            // public and non-public, of the source's runtime type, so the _owner cache is copied
            // along with the data.
            ParkingAreaCar p = (ParkingAreaCar)ie;
            var opts = System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance;
            System.Reflection.FieldInfo[] fields = p.GetType().GetFields(opts);
            foreach (System.Reflection.FieldInfo f in fields)
            {
                f.SetValue(this, f.GetValue(p));
            }
        }

        public override string ElementTitle
        {
            get { return ParkingAreaCarGUID; }
        }

        public override string ElementType
        {
            get { return this.GetType().ToString(); }
        }

        public override string TableName
        {
            get { return TABLE_NAME; }
        }

        protected override string[] ColumnNames
        {
            get
            {
                return new string[] { 
                    COL_0_GUID
                    ,COL_1_PARKINGAREAGUID
                    ,COL_2_LICENSEPLATE
                    ,COL_3_BRAND
                    ,COL_4_COLOR
                    ,COL_5_Note
                    ,COL_6_OWNERGUID
                    ,COL_7_OWNERAPARTMENTGUID
                    ,COL_8_CREATETIME
                    ,COL_9_ISLIVE
                };
            }
        }

        protected override object[] Values
        {
            get
            {
                // Positions must line up with ColumnNames, since the base element pairs them by
                // index.
                return new object[] { 
                    ParkingAreaCarGUID
                    ,ParkingAreaGUID
                    ,LicensePlate
                    ,Brand
                    ,Color
                    ,Note
                    ,OwnerGUID
                    ,OwnerApartmentGUID
                    ,CreateTime
                    ,IsLive
                };
            }
        }


        #endregion

        #region static

        /// <summary>
        /// 抓取多帖車位之所有車字號
        /// </summary>
        public static ParkingAreaCar[] GetParkingAreaCars(string[] ParkingAreaGUIDs, IDBExe DBExe)
        {
            List<ParkingAreaCar> ret = new List<ParkingAreaCar>();
            // Each GUID is quoted, with its single quotes doubled, and joined into one IN list;
            // only live rows are returned. An empty array gives in (''), which returns only cars
            // with an empty ParkingAreaGUID.
            DataTable tbl = DBExe.GetDataTable("select * from [" + TABLE_NAME + "] where IsLive=1 and " + COL_1_PARKINGAREAGUID + " in ('" + string.Join("','", ParkingAreaGUIDs.Select(g => g == null ? "" : g.Replace("'", "''"))) + "')");
            foreach (DataRow row in tbl.Rows)
            {
                ret.Add(new ParkingAreaCar(row, DBExe));
            }
            return ret.ToArray();
        }

        /// <summary>
        /// 抓取目前包含車牌號碼之所有車位
        /// </summary>
        public static ParkingAreaCar[] GetParkingAreaCars(string ParkingCarNumber_partial, IDBExe DBExe)
        {
            // Loads every live car and filters in memory with a case-insensitive substring test,
            // so "ab1" matches "XAB12". An empty fragment matches every live car, and a null
            // fragment throws here.
            string check_ = ParkingCarNumber_partial.ToLower();
            List<ParkingAreaCar> ret = new List<ParkingAreaCar>();
            DataTable tbl = DBExe.GetDataTable("select * from [" + TABLE_NAME + "] where IsLive=1");
            foreach (DataRow row in tbl.Rows)
            {
                string str = row["LicensePlate"].ToString().ToLower();
                if (str.Contains(check_))
                {
                    ret.Add(new ParkingAreaCar(row, DBExe));
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// 抓取某住戶的車字號
        /// </summary>
        public static ParkingAreaCar[] GetByOwner(string OwnerGUID, IDBExe DBExe)
        {
            // Delegates to GetAll with OwnerGUID as the filter column and the given GUID as its
            // value.
            return GetAll<ParkingAreaCar>(DBExe, "OwnerGUID", OwnerGUID);
        }

        #endregion

        #endregion
    }
}
