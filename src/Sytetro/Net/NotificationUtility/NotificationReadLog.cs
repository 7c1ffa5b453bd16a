/*
 * Records the read or delete status of notifications for a community and serial number in the
 * NotificationReadLog table, with soft deletion through the IsLive flag. An instance is built in
 * memory, from a DataRow, or by looking up the live row for a notification GUID. AddToDB inserts a
 * row as live, and DeleteToDB marks rows not live. The static QueryLog groups live notification
 * GUIDs by status, and AddLog inserts one row per GUID. Every database method opens its own
 * message-database executor when the caller passes none, so a caller can share one executor across
 * several calls by passing it in.
 */
using CALLANO.DBStructure;
using System;
using System.Collections.Generic;
using System.Data;
using Sytetro.Database;
using Sytetro.GuidUtility;
using Newtonsoft.Json;
namespace Sytetro.Net.NotificationUtility
{
    public class NotificationReadLog
    {
        #region TABLE SCHEMA 
        public static readonly string TABLE_NAME = "NotificationReadLog";
        /// <summary>
        /// Column names shared by every query below; IsLive holds 1 for live rows and 0 for
        /// soft-deleted ones.
        /// </summary>
        public static readonly string
            COL_0_NOTIFICATIONGUID = "NotificationGUID",
            COL_1_COMMUNITYGUID = "CommunityGUID",
            COL_2_SERIALNUMBER = "SerialNumber",
            COL_3_STATUS = "Status",
            COL_4_CREATETIME = "CreateTime",
            COL_5_ISLIVE = "IsLive";
        #endregion

        /// <summary>
        /// Stored as its integer value in the Status column and cast back from that integer when
        /// read.
        /// </summary>
        public enum ReadStatus
        { 
            Read = 1,
            Delete = 2,
        }
        private string _notificationGUID;
        private string _communityGUID;
        private string _serialNumber;
        private ReadStatus _status;
        private DateTime _createTime;

        /// <summary>
        /// The GUID starts empty, so the NotificationGUID getter generates one on first read;
        /// CreateTime takes the local clock.
        /// </summary>
        public NotificationReadLog()
        {
            _notificationGUID = "";
            _communityGUID = "";
            _serialNumber = "";
            _status = ReadStatus.Read;
            _createTime = DateTime.Now;
        }
        public NotificationReadLog(string notificationGuid,string communityGuid,string serialNumber, ReadStatus status, DateTime createTime)
        {
            _notificationGUID = notificationGuid;
            _communityGUID = communityGuid;
            _serialNumber = serialNumber;
            _status = status;
            _createTime = createTime;
        }
        /// <summary>
        /// Only a row with IsLive = 1 matches, so a soft-deleted entry is not loaded through this
        /// constructor.
        /// </summary>
        public NotificationReadLog(string guid, IDBExe msgDB = null) 
        {
            if (msgDB == null) 
            {
                msgDB = Sytetro.Database.DbProvider.MessageDB.NewDbExe();
            }

            DataRow row = msgDB.QuerySingleDataRow(TABLE_NAME,
                new string[] 
                {
                    COL_0_NOTIFICATIONGUID,
                    COL_5_ISLIVE,
                },
                new object[] 
                {
                    guid,
                    1,
                });         
            FromDataRow(row);
        }
        public NotificationReadLog(DataRow row) 
        {
            FromDataRow(row);
        }
        /// <summary>
        /// CreateTime has no setter, so its field is assigned directly; the other values go through
        /// their property setters.
        /// </summary>
        private void FromDataRow(DataRow row)
        {
            this.NotificationGUID = row[COL_0_NOTIFICATIONGUID].ToString();
            this.CommunityGUID = row[COL_1_COMMUNITYGUID].ToString();
            this.SerialNumber = row[COL_2_SERIALNUMBER].ToString();
            this.Status = (ReadStatus)Convert.ToInt32(row[COL_3_STATUS]);
            this._createTime = Convert.ToDateTime(row[COL_4_CREATETIME]);
        }
        /// <summary>
        /// Reads the fields directly, so an empty GUID is inserted as empty and the lazy generation
        /// in NotificationGUID never runs here; IsLive is always written as 1.
        /// </summary>
        public void AddToDB(IDBExe msgDB = null) 
        {
            if (msgDB == null) 
            {
                msgDB = Sytetro.Database.DbProvider.MessageDB.NewDbExe();
            }
            msgDB.Insert(TABLE_NAME,
                new string[]
                {
                    COL_0_NOTIFICATIONGUID,
                    COL_1_COMMUNITYGUID,
                    COL_2_SERIALNUMBER,
                    COL_3_STATUS,
                    COL_4_CREATETIME,
                    COL_5_ISLIVE
                },
                new object[]
                {
                    _notificationGUID,
                    _communityGUID,
                    _serialNumber,
                    _status,
                    _createTime,
                    1
                });
        }
        /// <summary>
        /// The filter uses only NotificationGUID, so every live row for that notification, whatever
        /// its community or serial number, is set to IsLive = 0.
        /// </summary>
        public void DeleteToDB(IDBExe msgDB = null) 
        {
            if (msgDB == null) 
            {
                msgDB = Sytetro.Database.DbProvider.MessageDB.NewDbExe();
            }
            msgDB.Update(TABLE_NAME,
                new string[]
                {
                    COL_5_ISLIVE
                },
                new object[]
                {
                    0
                },
                new string[]
                {
                    COL_0_NOTIFICATIONGUID
                },
                new object[]
                {
                    _notificationGUID
                });
        }

        /// <summary>
        /// Returns live GUIDs from guidList that match the community and serial number, grouped by
        /// status. For example, rows (a, 1), (b, 2), (c, 1) give {Read: [a, c], Delete: [b]}. A
        /// status with no rows has no key, so callers must check ContainsKey before indexing.
        /// </summary>
        public static Dictionary<ReadStatus,List<string>> QueryLog(string communityGuid, string serialNumber, List<string> guidList,
            IDBExe msgDB = null)
        {
            if(msgDB == null)
            {
                msgDB = Sytetro.Database.DbProvider.MessageDB.NewDbExe();
            }

            DataTable dt = msgDB.GetDataTable(TABLE_NAME, 
                new string[] 
                {
                    COL_0_NOTIFICATIONGUID,
                    COL_3_STATUS
                },
                new string[]
                {
                    COL_1_COMMUNITYGUID,
                    COL_2_SERIALNUMBER,
                    COL_0_NOTIFICATIONGUID,
                    COL_5_ISLIVE
                },
                new IDBExe.WhereOp[]
                {
                    IDBExe.WhereOp.EQ,
                    IDBExe.WhereOp.EQ,
                    IDBExe.WhereOp.IN,
                    IDBExe.WhereOp.EQ,
                },
                new object[]
                {
                    communityGuid,
                    serialNumber,
                    guidList,
                    1,
                } ,
                new string[] 
                {
                    COL_3_STATUS
                });
            // status for category
            Dictionary<ReadStatus, List<string>> listDic = new Dictionary<ReadStatus, List<string>>();
            foreach (DataRow row in dt.Rows) 
            {
                string guid = row[COL_0_NOTIFICATIONGUID].ToString();
                ReadStatus status = (ReadStatus)Convert.ToInt32(row[COL_3_STATUS]);
                // A bucket is created the first time its status appears, so the dictionary never
                // holds empty lists.
                if (!listDic.ContainsKey(status)) 
                {
                    listDic.Add(status, new List<string>());
                }
                listDic[status].Add(guid);
            }
            return listDic;
        }
        /// <summary>
        /// Each GUID gets its own row with the shared status and its own DateTime.Now. Existing
        /// rows are not checked, so repeating a call adds duplicate live rows.
        /// </summary>
        public static void AddLog(string[] notificationGuids, string communityGuid,string serialNumber, ReadStatus status, IDBExe msgDB = null)
        {
            if (msgDB == null)
            {
                msgDB = Sytetro.Database.DbProvider.MessageDB.NewDbExe();
            }
            // An exception ends the loop without being reported, and rows already inserted stay in
            // place.
            try
            {
                foreach (string guid in notificationGuids)
                {
                    NotificationReadLog entity = new NotificationReadLog(guid, communityGuid, serialNumber, status, DateTime.Now);
                    entity.AddToDB(msgDB);
                }
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// The getter stores a newly generated GUID when the field is empty, so the first read
        /// fixes the identity that later reads and JSON output return.
        /// </summary>
        [JsonProperty("NotificationGUID")]
        public string NotificationGUID 
        {
            get
            {
                if (string.IsNullOrEmpty(_notificationGUID))
                {
                    _notificationGUID = GuidString.New();
                }
                return _notificationGUID;
            }
            set 
            {
                _notificationGUID = value;
            }
        }
        [JsonProperty("CommunityGUID")]
        public string CommunityGUID
        {
            get
            {
                return _communityGUID;
            }
            set
            {
                _communityGUID = value;
            }
        }
        [JsonProperty("SerialNumber")]
        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }
        [JsonProperty("Status")]
        public ReadStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }
        /// <summary>
        /// Read-only; only the constructors and FromDataRow set it, and JSON output includes it.
        /// </summary>
        [JsonProperty("CreateTime")]
        public DateTime CreateTime 
        {
            get
            {
                return _createTime;
            }
        }
    }
}
