/*
 * Holds one occupancy record of a parking space: which users occupy it, stored as a ';'-separated
 * guid list, and over what time range. The constructor reads a ParkingAreaOwner row and keeps the
 * IDBExe it was given. GetNowParkingAreaOwner picks the record in force at the server's current
 * time. AreaOwners loads the User elements on first use through that stored IDBExe.
 */
using System;
using System.Collections.Generic;
using CALLANO.DBStructure;
using System.Data;
using Sytetro.Database;
namespace CALLANO.Data.UserCore
{
    /// <summary>
    /// 車位的占有者紀錄(與ApartmentOwner同一形式，以車位為鍵)
    /// </summary>
    public class ParkingAreaOwner
    {
        public static readonly string TABLE_NAME = "ParkingAreaOwner";
        public static readonly string COL_0_PARKINGAREAOWNERGUID = "ParkingAreaOwnerGUID";
        public static readonly string COL_1_PARKINGAREAGUID = "ParkingAreaGUID";
        public static readonly string COL_2_AREAOWNERGUIDs = "AreaOwnerGUIDs";
        public static readonly string COL_3_STARTTIME = "StartTime";
        public static readonly string COL_4_ENDTIME = "EndTime";
        public string ParkingAreaOwnerGUID { get; private set; }
        public string ParkingAreaGUID = "";
        public List<string> AreaOwnerGUIDs = new List<string>();
        /// <summary>
        /// 占有者集合
        /// </summary>
        private User[] _AreaOwners = null;
        public User[] AreaOwners
        {
            get 
            {
                if (this._AreaOwners == null)
                {
                    // The users are loaded once and cached; later changes to AreaOwnerGUIDs are
                    // not reflected in AreaOwners.
                    this._AreaOwners = CALLANO.Data.ElementStructure.AElement.GetAll<User>(_dbexe, this.AreaOwnerGUIDs.ToArray());
                }
                return this._AreaOwners; 
            }
        }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        private IDBExe _dbexe;
        public ParkingAreaOwner(DataRow DR, IDBExe DBExe)
        {
            this._dbexe = DBExe;
            this.ParkingAreaOwnerGUID = DR[COL_0_PARKINGAREAOWNERGUID].ToString();
            this.ParkingAreaGUID = DR[COL_1_PARKINGAREAGUID].ToString();
            // Split keeps empty entries, so "a;b;" gives ["a", "b", ""] and an empty column gives
            // a list with one "".
            this.AreaOwnerGUIDs = new List<string>(DR[COL_2_AREAOWNERGUIDs].ToString().Split(';'));
            this.StartTime = Convert.ToDateTime(DR[COL_3_STARTTIME]);
            this.EndTime = Convert.ToDateTime(DR[COL_4_ENDTIME]);
        }
        /// <summary>
        /// 取得現在該車位的占有者資料，沒有則回傳null
        /// </summary>
        public static ParkingAreaOwner GetNowParkingAreaOwner(IDBExe dbExe, string parkingAreaGuid)
        {
            // The range is half-open: StartTime <= now < EndTime, so a record ending exactly now
            // is excluded. Sorting by StartTime descending puts the latest-starting record first
            // when several overlap.
            DataRow dr = dbExe.QuerySingleDataRow(TABLE_NAME, null
                , new string[] { COL_1_PARKINGAREAGUID, COL_3_STARTTIME, COL_4_ENDTIME }
                , new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.LE, IDBExe.WhereOp.GT }
                , new object[] { parkingAreaGuid, DbDateTime.SERVER_NOW, DbDateTime.SERVER_NOW }
                , new string[] { COL_3_STARTTIME + " desc" });
            if (dr == null)
            {
                return null;
            }
            return new ParkingAreaOwner(dr, dbExe);
        }
    }
}
