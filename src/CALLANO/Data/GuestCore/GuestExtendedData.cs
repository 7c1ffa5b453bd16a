/*
 * Stores extra per-guest data in the GuestExtendedData table, one row per guest GUID and numeric
 * type, with a free-form string payload in Vals that is usually a JSON string array. AddToDB and
 * UpdateToDB take an executor, while DeleteToDB uses the one passed to the constructor. All three
 * return false on any exception instead of throwing.
 */
using System;

using CALLANO.DBStructure;
namespace CALLANO.Data.GuestCore
{
    public class GuestExtendedData
    {
        public static readonly string TABLE_NAME = "GuestExtendedData";

        public static readonly string COL_0_GUESTGUID = "GuestGUID";
        public static readonly string COL_1_TYPE = "Type";
        public static readonly string COL_2_VALS = "Vals";
        public static readonly string COL_3_UPDATETIME = "UpdateTime";

        public string GuestGUID;
        public string Vals;
        public GuestExtendedDataType DataType;
        public DateTime UpdateTime;
        /// <summary>
        /// Deserializes Vals on every read, so editing a returned array changes nothing; assign a
        /// whole array to update Vals.
        /// </summary>
        public string[] ValArray
        {
            get
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(Vals);
            }
            set {
                Vals = Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// Used only by DeleteToDB.
        /// </summary>
        private IDBExe _dbexe;

        /// <summary>
        /// A new record starts with type None, an empty Vals and UpdateTime set to now.
        /// </summary>
        public GuestExtendedData(IDBExe DBExe, string GUID)
        {
            this._dbexe = DBExe;
            GuestGUID = GUID;
            UpdateTime = DateTime.Now;
            DataType = GuestExtendedDataType.None;
            Vals = "";
        }

        public GuestExtendedData(System.Data.DataRow DR, IDBExe DBExe)
        {
            this._dbexe = DBExe;
            SetDR(DR);
        }

        public bool AddToDB(IDBExe DBExe)
        {
            try
            {
                DBExe.Insert(TABLE_NAME, ColumnNames, Values);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Updates by guest GUID plus numeric type. UpdateTime is written as currently held and is
        /// not refreshed here.
        /// </summary>
        public bool UpdateToDB(IDBExe DBExe)
        {
            try
            {
                DBExe.Update(TABLE_NAME, ColumnNames, Values,
                    new string[] { COL_0_GUESTGUID, COL_1_TYPE },
                    new string[] { GuestGUID, ((int)DataType).ToString() });
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool DeleteToDB()
        {
            try
            {
                _dbexe.Delete(TABLE_NAME,
                    new string[] { COL_0_GUESTGUID, COL_1_TYPE },
                    new string[] { GuestGUID, ((int)DataType).ToString() });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ToString("d") gives the enum's numeric value as text, matching the integer that Values
        /// stores.
        /// </summary>
        public static GuestExtendedData GetGuestExtendedDataByType(string GUID,GuestExtendedDataType type,IDBExe DBExe)
        {
            System.Data.DataTable tmp = DBExe.GetDataTable("select * from " + TABLE_NAME + " where GuestGUID='" + (GUID ?? "").Replace("'", "''") + "' and Type='" + type.ToString("d") + "'");
            if (tmp.Rows.Count > 0)
            {
                return new GuestExtendedData(tmp.Rows[0], DBExe);
            }
            else return null;
        }

        private void SetDR(System.Data.DataRow dr)
        {
            GuestGUID = dr[COL_0_GUESTGUID].ToString();
            // The Type column must hold an integer text, or int.Parse throws.
            DataType = (GuestExtendedDataType)(int.Parse(dr[COL_1_TYPE].ToString()));
            Vals = dr[COL_2_VALS].ToString();
            UpdateTime = DateTime.Parse(dr[COL_3_UPDATETIME].ToString());
        }

        private string[] ColumnNames
        {
            get
            {
                return new string[]{
                    COL_0_GUESTGUID,
                    COL_1_TYPE,
                    COL_2_VALS,
                    COL_3_UPDATETIME
                };
            }
        }
        private Object[] Values
        {
            get
            {
                return new Object[] { GuestGUID, 
                    ((int)DataType), 
                    Vals,
                    UpdateTime
                };
            }
        }
    }

}
