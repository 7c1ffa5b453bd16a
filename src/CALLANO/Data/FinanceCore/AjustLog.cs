/*
 * Stores and reloads an audit record of a finance adjustment: title, creator, a recovery flag,
 * client IP, a JSON snapshot of row data and a hash of the new data. A record is either built
 * fresh and written with AddToDB, or rebuilt from a DataRow of the same table. In that case the
 * snapshot JSON is deserialized back into RowItem lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public class AjustLog
    {
        public static readonly string TABLE_NAME = "FinanceAjustLog";

        /// <summary>
        /// The insert in AddToDB and the DataRow constructor both use these names, so a rename must
        /// match the table.
        /// </summary>
        public static readonly string COL_0_GUID = "LogGUID";
        public static readonly string COL_1_TITLE = "Title";
        public static readonly string COL_2_CREATOR = "Creator";
        public static readonly string COL_3_ISRECOVERY = "IsRecovery";
        public static readonly string COL_4_CREATETIME = "CreateTime";
        public static readonly string COL_5_DATABACKUP = "DataBackup";
        public static readonly string COL_6_NEWDATAHASH = "NewDataHash";
        public static readonly string COL_7_IP = "IP";


        public string LogGUID = "";
        public string Title = "";
        public string CreatorGUID = "";
        public bool IsRecovery = false;
        public DateTime CreateTime;
        /// <summary>
        /// Each key maps to a list of RowItem; it is written as JSON in AddToDB and read back in
        /// the DataRow constructor.
        /// </summary>
        public Dictionary<string, List<RowItem>> BackupData;

        public string NewDataHash = "";
        public string IP = "";


        public class RowItem
        {
            public string GUIDName;
            public string GUID;
            public string[] Names;
            public object[] Values;

            /// <summary>
            /// JavaScriptSerializer needs this parameterless constructor to rebuild RowItem objects
            /// from the snapshot JSON.
            /// </summary>
            public RowItem() {
                this.GUID = "";
            }
            public RowItem(string guidNmae, string guid, string[] names, object[] values) {

                this.GUIDName = guidNmae;
                this.GUID = guid;

                // Names and Values are parallel arrays, so index i of each describes one column; a
                // null names array throws before this check.
                if (names.Length != values.Length)
                    throw new Exception("欄位名稱與值資料長度不合一致");

                this.Names = names;
                this.Values = values;
            }
        }

        public AjustLog() {
            this.LogGUID = Sytetro.GuidUtility.GuidString.New();
            // AddToDB stores the database server's time instead of this local value.
            this.CreateTime = DateTime.Now;
        }
        public AjustLog(DataRow row) {
            LogGUID = row[COL_0_GUID].ToString();
            Title = row[COL_1_TITLE].ToString();
            CreatorGUID = row[COL_2_CREATOR].ToString();
            IsRecovery = Convert.ToBoolean(row[COL_3_ISRECOVERY]);
            CreateTime = Convert.ToDateTime(row[COL_4_CREATETIME].ToString());

            string JSON = row[COL_5_DATABACKUP].ToString();
            JavaScriptSerializer JSerializer = new JavaScriptSerializer();
            BackupData = JSerializer.Deserialize<Dictionary<string, List<RowItem>>>(JSON);

            NewDataHash = row[COL_6_NEWDATAHASH].ToString();
            IP = row[COL_7_IP].ToString();
        }

        public void AddToDB(DbSession dbSession, Dictionary<string, Dictionary<string, string>> newData) {

            JavaScriptSerializer jsonSerialize = new JavaScriptSerializer();
            string newDataJson = jsonSerialize.Serialize(newData);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // An MD5 digest is 16 bytes, which Base64 turns into 24 characters ending in "==".
            // Stripping the padding leaves 22 characters.
            byte[] md5Hash = md5.ComputeHash(Encoding.UTF8.GetBytes(newDataJson));

            dbSession.Insert(TABLE_NAME,
                new string[] { COL_0_GUID, COL_1_TITLE, COL_2_CREATOR, COL_3_ISRECOVERY, COL_4_CREATETIME, COL_5_DATABACKUP, COL_6_NEWDATAHASH, COL_7_IP },
                new object[] { this.LogGUID, this.Title, this.CreatorGUID, this.IsRecovery, DbDateTime.SERVER_NOW, jsonSerialize.Serialize(this.BackupData), Convert.ToBase64String(md5Hash).Replace("=",""), this.IP }
                );
        }
    }
}
