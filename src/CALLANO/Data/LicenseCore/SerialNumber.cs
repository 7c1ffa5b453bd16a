/*
 * Models licence serial numbers stored as rows of the SerialNumber table, where rows share one
 * Number and differ by Tag, and each row binds that number to a community and to a pair of machine
 * ids. The creating constructor mints a new number from an MD5 hash and inserts an unbound row.
 * AcceptCommunity binds an unbound row to a machine and adds a further row with the next lower
 * Tag. The static queries read live rows back, turning each into an object through setDataRow,
 * which derives the expiry as ActiveTime plus LifeDay. Deleting normally sets IsLive to false, and
 * most reads filter on IsLive.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sytetro.Database;
using Sytetro.Database.DbProvider;

namespace CALLANO.Data.LicenseCore
{
    /// <summary>
    /// Every instance keeps the DbSession it was built with, and SetDeadline later writes through
    /// that session. Most other writes are static methods that take a session explicitly.
    /// </summary>
    public class SerialNumber
    {
        public static readonly String TABLE_NAME = "SerialNumber";

        public static readonly String COL_0_NUMBER = "Number";

        /// <summary>
        /// The column is named Tag. Within one Number, each row holds its own Tag value, and
        /// AcceptCommunity uses that value to decide whether to add another row.
        /// </summary>
        public static readonly String COL_1_INDEX = "Tag";

        public static readonly String COL_2_COMMUNITY = "CommunityGuid";

        public static readonly String COL_3_ORDER = "OrderCode";

        public static readonly String COL_4_MACHINE = "MachineId";

        public static readonly String COL_5_MACHINE2 = "MachineId2";

        public static readonly String COL_6_LIFEDAY = "LifeDay";

        public static readonly String COL_7_CREATE = "CreateTime";

        public static readonly String COL_8_ACTIVE = "ActiveTime";

        public static readonly String COL_9_DESCRIPTION = "Description";

        public static readonly String COL_A_TRIAL = "Trial";

        public static readonly String COL_B_APPLICATIONS = "Applications";

        public static readonly String COL_C_CHANNEL = "Channel";

        /// <summary>
        /// Live flag used for soft deletion: Delete sets it to false, and most of the list and
        /// machine queries below return only rows where it is true.
        /// </summary>
        public static readonly String COL_D_LIVE = "IsLive";

        /// <summary>
        /// JSON object of string keys to string values. The creating constructor stores the support
        /// serial here under the support key, and GetLastestSerialByMachine merges per-application
        /// version strings into the same object.
        /// </summary>
        public static readonly String COL_E_VERSIONS = "Versions";

        /// <summary>
        /// JSON object keyed like Versions. GetLastestSerialByMachine writes the server time of the
        /// latest call for each application key here.
        /// </summary>
        public static readonly String COL_F_ACCESSES = "Accesses";

        public static readonly String CONST_JSON_LIVEUPDATER = "liveupdate";

        public static readonly String CONST_JSON_CENTER = "center";

        public static readonly String CONST_JSON_AGENT = "agent";

        /// <summary>
        /// Key in the Versions JSON under which the support serial is kept; setDataRow reads it
        /// back into _supportSN.
        /// </summary>
        public static readonly String CONST_JSON_SUPPORT = "support";
        /// <summary>
        /// Marks a row that was never activated: new rows are written with it, IsValid returns
        /// false for it, and setDataRow gives such rows no computed expiry.
        /// </summary>
        public static readonly DateTime EMPTY_DATE = new DateTime(1970, 1, 1);
        /// <summary>
        /// Used as the invalid time when no activation date exists, so the expiry is only a real
        /// date once ActiveTime is set.
        /// </summary>
        public static readonly DateTime INFINITE_DATE = new DateTime(9999, 12, 31);

        private const String Base32 = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        private String _serial;
        private String _communityGuid;
        /// <summary>
        /// Holds the Tag column value. In the creating constructor it receives maxMachine, the same
        /// value written to the Tag column, while the index argument only feeds the hash.
        /// </summary>
        private int _index;
        private String _orderCode;
        private String _processorId;
        private String _storageId;
        private String _description;
        private int _lifeDays;
        private DateTime _createTime;
        private DateTime _activeTime;
        /// <summary>
        /// Not stored in the table. setDataRow computes it from ActiveTime and LifeDay, and IsValid
        /// compares the current time against it.
        /// </summary>
        private DateTime _invalidTime;
        private Boolean _trial;
        private ApplicationType _applications;
        private String _updateChannel;
        private DbSession _dbSession;
        /// <summary>
        /// Support serial read from the Versions JSON. It is empty for new rows without one; for
        /// loaded rows whose Versions text is empty it keeps the field's default.
        /// </summary>
        private String _supportSN;

        /// <summary>
        /// Bit flags saved as an integer in the Applications column and cast back in setDataRow, so
        /// values combine with bitwise OR and each member other than Center is a distinct power of
        /// two. GetAllSerialNumbers(appType) and the IsXxx properties test individual bits.
        /// </summary>
        [Flags]
        public enum ApplicationType
        {
            [Description("Center")]
            Center = 0,

            [Description("開啟監控")]
            Monitor = 1,

            [Description("開啟代理人")]
            Agent = 2,

            [Description("連線社區雲")]
            LocalDB = 4,

            [Description("不開啟Center")]
            NoCenter = 8,

            [Description("不開啟瓦斯功能")]
            NoGas= 16,

            [Description("不開啟公設")]
            NoPublicFacility = 32,

            [Description("社區雲主機")]
            SQLServer = 64,

            [Description("不開啟郵務")]
            NoPost = 256,

            [Description("不開啟訪客")]
            NoGuest = 512,

            [Description("不開啟卡片")]
            NoCard = 1024,

            [Description("不開啟物品寄放")]
            NoService = 2048,

            [Description("不開啟任務交辦")]
            NoTodoList = 4096,

            [Description("不開啟收費")]
            NoCharge = 8192,

            [Description("不開啟住戶反映")]
            NoRepair = 16384,

            [Description("開啟住戶中心")]
            ResidentCenter = 32768,

            [Description("開啟餐飲服務")]
            ChargeFood = 65536,

            [Description("開啟點數購買")]
            ChargeToken = 131072,

            [Description("開啟一般商品")]
            ChargeGoods = 262144,

            [Description("不開啟物品借用")]
            NoMovableLoan = 524288,

            [Description("不開啟車位管理")]
            NoParkingArea = 1048576,

            [Description("不開啟訪客預約")]
            NoGuestReservation = 2097152,

            [Description("開啟打卡")]
            PunchCard = 4194304,

            [Description("備機")]
            SupportMachine = 8388608,

            [Description("公設名稱去括號")]
            RemoveBrackets = 16777216,

            [Description("只開啟監控")]
            OnlyMonitor = 33554432,

            [Description("非正式")]
            Unofficial = 67108864,
        }

        /// <summary>
        /// Creates a brand-new serial and immediately inserts its row, so constructing the object
        /// has a database side effect. The row starts unbound, with empty machine ids and
        /// ActiveTime EMPTY_DATE, and is live. AcceptCommunity later binds it to a machine.
        /// </summary>
        public SerialNumber(
            DbSession dbSession,
            String communityGuid,
            int index,
            String orderCode,
            String description,
            int maxMachine,
            int lifeDays,
            ApplicationType applications,
            String updateChannel,
            Boolean trial,
            String supportSN = null)
        {    
            _dbSession = dbSession;
            // The hash input includes a fresh GUID, so two calls with identical community, order
            // and index still produce different numbers.
            _serial = computingSerial(communityGuid, orderCode, index);
            _communityGuid = communityGuid;
            _orderCode = orderCode;
            _processorId = null;
            _storageId = null;
            // Keeps the Tag value in memory, matching what the insert below writes to the Tag
            // column.
            _index = maxMachine;
            _description = description;
            _lifeDays = lifeDays;
            _createTime = DateTime.Now;
            _activeTime = EMPTY_DATE;
            _invalidTime = INFINITE_DATE;
            _trial = trial;
            _applications = applications;
            _updateChannel = updateChannel;
            _supportSN = "";

            String jsonstring = "";
            Dictionary<String, String> dctInfo = new Dictionary<String, String>();

            // The support serial is recorded only when non-empty. Otherwise the dictionary stays
            // empty and the Versions column gets the JSON text {}.
            if (!String.IsNullOrEmpty(supportSN))
            {
                dctInfo.Add(CONST_JSON_SUPPORT, supportSN);
                _supportSN = supportSN;
            }
            jsonstring = JsonConvert.SerializeObject(dctInfo);
            
            // Columns and values are matched by position, so the two arrays must stay the same
            // length and in the same order. Accesses is not written here.
            _dbSession.Insert(TABLE_NAME,
                new String[] {
                    COL_0_NUMBER,
                    COL_1_INDEX, 
                    COL_2_COMMUNITY,
                    COL_3_ORDER,
                    COL_4_MACHINE,
                    COL_5_MACHINE2,
                    COL_6_LIFEDAY,
                    COL_7_CREATE,
                    COL_8_ACTIVE,
                    COL_9_DESCRIPTION,
                    COL_A_TRIAL,
                    COL_B_APPLICATIONS,
                    COL_C_CHANNEL,
                    COL_D_LIVE,
                    COL_E_VERSIONS
                },
                new Object[] {
                    _serial,
                    maxMachine,
                    communityGuid,
                    orderCode,
                    "",
                    "",
                    _lifeDays,
                    _createTime,
                    _activeTime,
                    _description,
                    _trial,
                    _applications,
                    _updateChannel,
                    true,
                    jsonstring
                }
            );
        }

        /// <summary>
        /// Loads the row for a serial on a specific machine. It first requires both machine ids to
        /// match; failing that, it accepts a row bound to the processor with an empty storage id.
        /// In both cases the most recently activated row wins because of the ActiveTime DESC
        /// ordering.
        /// </summary>
        public SerialNumber(DbSession dbSession, string serialNumber, string processorId, string storageId)
        {
            _dbSession = dbSession;
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME,
                new String[] { COL_0_NUMBER, COL_4_MACHINE, COL_5_MACHINE2 }, new Object[] { serialNumber, processorId, storageId }, new String[] { COL_8_ACTIVE + " DESC" });

            if (row != null)
            {
                setDataRow(row);
            }
            else
            {
                // This fallback covers rows bound before a storage id was recorded, or rows whose
                // storage id was left empty. GetInvalidDateByMachine and GetLastestSerialByMachine
                // rebind such rows with the Update on COL_5_MACHINE2.
                DataRow checkrow = dbSession.QuerySingleDataRow(TABLE_NAME,
               new String[] { COL_0_NUMBER, COL_4_MACHINE, COL_5_MACHINE2 }, new Object[] { serialNumber, processorId, "" }, new String[] { COL_8_ACTIVE + " DESC" });


                if (checkrow != null)
                {
                    setDataRow(checkrow);
                }
                else
                {
                    // Neither lookup matched, so callers receive an exception rather than an empty
                    // object.
                    throw new Exception("Unknown serial number");
                }
            }
        }

        /// <summary>
        /// Loads one exact row by Number and Tag. A row that exists but was never activated is
        /// rejected the same way as a missing row, so a successful construction always has a real
        /// ActiveTime.
        /// </summary>
        public SerialNumber(DbSession dbSession, String serialNumber, int tag)
        {
            _dbSession = dbSession;

            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME,
                new String[] { COL_0_NUMBER, COL_1_INDEX }, new Object[] { serialNumber, tag });

            if (row != null)
            {
                setDataRow(row);

                if (_activeTime == EMPTY_DATE)
                {
                    throw new Exception("Unknown serial number");
                }
            }
            else
            {
                throw new Exception("Unknown serial number");
            }
        }

        /// <summary>
        /// Wraps a row already fetched by one of the static queries without another database read;
        /// the row must contain every column setDataRow reads.
        /// </summary>
        public SerialNumber(DbSession dbSession, DataRow row)
        {
            _dbSession = dbSession;

            setDataRow(row);
        }
        
        /// <summary>
        /// Formats the serial as 4-4-4-4-4-2 characters joined by dashes, which uses exactly 22
        /// characters. For example, a 22-character serial ABCDEFGHJKLMNPQRSTUVWX prints as
        /// ABCD-EFGH-JKLM-NPQR-STUV-WX. A shorter serial makes Substring throw.
        /// </summary>
        public override string ToString()
        {
            return _serial.Substring(0, 4) + "-" + _serial.Substring(4, 4) + "-" + _serial.Substring(8, 4) + "-" + _serial.Substring(12, 4) + "-" + _serial.Substring(16, 4) + "-" + _serial.Substring(20, 2);
        }

        /// <summary>
        /// 取得此Machine安裝序號的Community
        /// </summary>
        /// <param name="dbSession">dbsession</param>
        /// <param name="processorId">ProcessorId</param>
        /// <param name="storageId">StorageId</param>
        /// <param name="hideInvalid">是否隱藏invalid的執照，比對community清單用true，刪除社區排除社區刪除用false</param>
        /// <returns>result datatable</returns>
        public static List<String> GetAllCommunityByMachine(DbSession dbSession, String processorId, String storageId,bool hideInvalid)
        {
            // Result lists each community once, in order of first appearance among the live rows
            // bound to both machine ids. With hideInvalid true, only rows whose IsValid is true
            // count. With hideInvalid false, invalid rows still count unless they are trials.
            List<string> Communitys = new List<string>();
            // Holds the connection across the query and the per-row object construction, and
            // releases it before returning. An exception in between skips the release.
            dbSession.ConnectionHold();
            DataTable dt = dbSession.QueryDataTable(
            TABLE_NAME,
            new String[] { COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE }, new Object[] { processorId, storageId, true }
            );

            if (hideInvalid) { 
                foreach (DataRow row in dt.Rows)
                {
                    SerialNumber srn = new SerialNumber(dbSession, row);
                    if (srn.IsValid)
                    {
                        if (!Communitys.Contains(srn._communityGuid))
                        {
                            Communitys.Add(srn._communityGuid);
                        }
                    }
                }
            } else
            {
                foreach (DataRow row in dt.Rows)
                {
                    SerialNumber srn = new SerialNumber(dbSession, row);
                    // The duplicate check runs before the validity check, so a community skipped
                    // because of an invalid trial row can still be added by a later row of that
                    // community.
                    if (!Communitys.Contains(srn._communityGuid)) {
                        if (!srn.IsValid)
                        {
                            if (srn.IsTrial) continue;
                        }
                        Communitys.Add(srn._communityGuid);
                    }
                }
            }
            dbSession.ConnectionRelease();
            return Communitys;
        }

        /// <summary>
        /// 取得此社區安裝機器的到期日
        /// </summary>
        /// <param name="dbSession">dbsession</param>
        /// <param name="processorId">ProcessorId</param>
        /// <param name="storageId">StorageId</param>
        /// <param name="communityGuid">CCG</param>
        /// <returns></returns>
        public static DateTime GetInvalidDateByMachine(DbSession dbSession, String processorId, String storageId, String communityGuid)
        {
            // Returns the latest expiry, ActiveTime plus LifeDay, among live rows of this
            // community bound to both machine ids, or EMPTY_DATE when none qualify. For example,
            // rows activated at T with 30 and with 60 days give T plus 60 days.
            DateTime date = EMPTY_DATE;
            #region 1-105-5665_Modify_Start 修正新增MEDIA_SERIALNUMBER更新  2019/1/24
            DataTable dt1 = dbSession.QueryDataTable(
TABLE_NAME,
new String[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE },
new Object[] { communityGuid, processorId, storageId, true }
);

            // When no row matches the current storage id, rows of this community and processor
            // with an empty storage id are first bound to it inside a transaction. The query is
            // then repeated so the newly bound rows are included.
            if (dt1.Rows.Count == 0) //若資料表無資料依然寫入 但抽換硬碟時資料也照樣建立 所以新增資料時必須重新讀取資料
            {
                dbSession.TransactionBegin();
                dbSession.Update(TABLE_NAME, new string[] { COL_5_MACHINE2 }, new object[] { storageId }, new string[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE }, new object[] { communityGuid, processorId, "", true });
                dt1 = dbSession.QueryDataTable(
           TABLE_NAME,
           new String[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE },
           new Object[] { communityGuid, processorId, storageId, true }
           );
                dbSession.TransactionCommit();
            }
            #endregion 1-105-5665_Modify_End


            if (dt1.Rows.Count > 0)
            {
                DateTime nowDate = DateTime.Now;
                foreach (DataRow row in dt1.Rows)
                {
                    DateTime activeTime = Convert.ToDateTime(row[COL_8_ACTIVE]);
                    int lifeDay = Convert.ToInt32(row[COL_6_LIFEDAY]);
                    Boolean trial = Convert.ToBoolean(row[COL_A_TRIAL]);
                    DateTime validTime = activeTime.AddDays(lifeDay);
                    // Expired trial rows are ignored, but an expired non-trial row still takes
                    // part in the maximum, so the result can lie in the past.
                    if (trial == true && validTime < nowDate)
                    {
                        continue;
                    }
                    if (date < validTime)
                    {
                        date = validTime;
                    }
                }
            }
            return date;
        }

        /// <summary>
        /// 取得此Machine安裝序號的Community與到期日
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="processorId"></param>
        /// <param name="storageId"></param>
        /// <returns></returns>
        public static List<SerialNumber>GetLastestSerialByMachine(DbSession dbSession, String processorId, String storageId, String communityGuid,String version,bool access)
        {
            // Returns the unexpired live rows for a machine, optionally narrowed to a community,
            // and records the caller's application version on each matched row. Everything runs in
            // one transaction; on any exception it is rolled back and the exception rethrown.
            try
            {
                //重新讀取已發布序號app新增設定
                dbSession.TransactionBegin();

                List<SerialNumber> serials = new List<SerialNumber>();

                DateTime lastestDate = EMPTY_DATE;
                DataTable dt;
                // Without a storage id, rows are matched by processor alone. With one, both ids
                // must match. The community filter is added only when a community guid is given.
                if (string.IsNullOrEmpty(storageId))
                {
                    if (!string.IsNullOrEmpty(communityGuid))
                    {
                        dt = dbSession.QueryDataTable(
                               TABLE_NAME,
                               new String[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_D_LIVE },
                               new Object[] { communityGuid, processorId, true }
                               );
                    }
                    else
                    {
                        dt = dbSession.QueryDataTable(
                                       TABLE_NAME,
                                       new String[] { COL_4_MACHINE, COL_D_LIVE },
                                       new Object[] { processorId, true }
                                       );
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(communityGuid))
                    {
                        #region 1-105-5665_Modify_Start 修正新增MEDIA_SERIALNUMBER更新  2019/1/24
                        dt = dbSession.QueryDataTable(
                                   TABLE_NAME,
                                   new String[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE },
                                   new Object[] { communityGuid, processorId, storageId, true }
                                   );
                        // Same rebinding as in GetInvalidDateByMachine: rows with an empty storage
                        // id for this community and processor receive the current storage id, then
                        // are read again.
                        if (dt.Rows.Count == 0) //若資料表無資料依然寫入 但抽換硬碟時資料也照樣建立 所以新增資料時必須重新讀取資料
                        {
                            dbSession.TransactionBegin();
                            dbSession.Update(TABLE_NAME, new string[] { COL_5_MACHINE2 }, new object[] { storageId }, new string[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE }, new object[] { communityGuid, processorId, "", true });
                            dt = dbSession.QueryDataTable(
                       TABLE_NAME,
                       new String[] { COL_2_COMMUNITY, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE },
                       new Object[] { communityGuid, processorId, storageId, true }
                       );
                            dbSession.TransactionCommit();
                        }
                        #endregion 1-105-5665_Modify_End
                    }
                    else
                    {
                        dt = dbSession.QueryDataTable(
                                       TABLE_NAME,
                                       new String[] { COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE },
                                       new Object[] { processorId, storageId, true }
                                       );
                    }
                }                

                if (dt.Rows.Count > 0)
                {
                    //JIRA重複問題-修正搬移硬碟會造成License無法算出到期日，必須移除機器碼2關連，最長到期日問題為Distinct Community後，有可能兩個硬碟各自算不到到期日

                    DateTime serverDate = dbSession.ServerTime;

                    if (string.IsNullOrEmpty(version))
                    {
                        version = "";
                    }
                    // The version is expected as application:version, for example center:1.2.3,
                    // which splits into center and 1.2.3. Any other shape, including empty, gives
                    // a part count other than 2 and skips the version and access update.
                    string[] map = version.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (DataRow row in dt.Rows)
                    {
                        DateTime activeTime = Convert.ToDateTime(row[COL_8_ACTIVE]);
                        int lifeDay = Convert.ToInt32(row[COL_6_LIFEDAY]);
                        DateTime validTime = activeTime.AddDays(lifeDay);

                        if (map.Length == 2)
                        {
                            // A NULL or empty column deserializes to null, so the ?? fallback
                            // starts from an empty dictionary. Existing keys in Versions, such as
                            // support, are kept when it is written back.
                            Dictionary<string, string> dictVersions = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                                row[COL_E_VERSIONS].ToString()) ?? new Dictionary<string, string>();

                            Dictionary<string, string> dictAccesses = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                              row[COL_F_ACCESSES].ToString()) ?? new Dictionary<string, string>();

                            if (dictVersions.ContainsKey(map[0]))
                            {
                                dictVersions[map[0]] = map[1];
                            }
                            else
                            {
                                dictVersions.Add(map[0], map[1]);
                            }

                            if (dictAccesses.ContainsKey(map[0]))
                            {
                                dictAccesses[map[0]] = serverDate.ToString("yyyy/MM/dd HH:mm:ss");
                            }
                            else
                            {
                                dictAccesses.Add(map[0], serverDate.ToString("yyyy/MM/dd HH:mm:ss"));
                            }

                            // Each update targets one row through Number plus Tag, so only the
                            // matched rows are changed, not every row sharing the Number.
                            dbSession.Update(
                                TABLE_NAME,
                                new string[]
                                {
                                    COL_E_VERSIONS, COL_F_ACCESSES
                                },
                                new object[]
                                {
                                    JsonConvert.SerializeObject(dictVersions),
                                    JsonConvert.SerializeObject(dictAccesses)
                                },
                                new string[] { COL_0_NUMBER, COL_1_INDEX }, new object[] { row[COL_0_NUMBER], row[COL_1_INDEX] });
                        }

                        // The version and access stamps are written before this check, so expired
                        // rows are still stamped but left out of the result.
                        if (validTime < serverDate)
                        {
                            continue;
                        }

                        //移除舊版本序號的社區判斷
                        serials.Add(new  SerialNumber(dbSession, row));
                    }
                }

                dbSession.TransactionCommit();
                return serials;
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                throw ex;
            }
        }

        /// <summary>
        /// Convenience overload that opens its own central-database session and disposes it after
        /// the lookup, including any rebinding that lookup performs.
        /// </summary>
        public static DateTime GetInvalidDateByMachine(String processorId, String storageId, string communityGuid)
        {
            using (DbSession dbSession_ = CentralDB.NewSession())
            {
                return GetInvalidDateByMachine(dbSession_, processorId, storageId, communityGuid);
            }
        }

        /// <summary>
        /// 安裝使用已存在序號安裝
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="serialNumber"></param>
        /// <param name="processorId"></param>
        /// <param name="storageId"></param>
        /// <returns></returns>
        public static string AcceptCommunity(
            DbSession dbSession,
            String serialNumber,
            String processorId,
            String storageId)
        {
            // Looks for a live row of this number already bound to exactly this machine pair. If
            // found, its community is used and nothing is written.
            DataRow row = dbSession.QuerySingleDataRow(
                TABLE_NAME,
                new String[] { COL_0_NUMBER, COL_4_MACHINE, COL_5_MACHINE2, COL_D_LIVE },
                new Object[] { serialNumber, processorId, storageId, true }
                );
            
            String communityGuid;

            //已經有資料直接使用
            if (row != null)
            {
                communityGuid = row[COL_2_COMMUNITY].ToString();
            }
            else
            {
                //無資料依照Tag關聯
                DataRow checkrow = dbSession.QuerySingleDataRow(
                TABLE_NAME,
                new String[] { COL_0_NUMBER, COL_4_MACHINE, COL_D_LIVE },
                new Object[] { serialNumber, "", true }, new String[] { COL_1_INDEX + " ASC" }
                );

                if (checkrow == null)
                {
                    return null;
                }

                Int32 index = (Int32)checkrow[COL_1_INDEX];
                communityGuid = checkrow[COL_2_COMMUNITY].ToString();

                //確認machine是否該社區有autorevoked過，提出社區
                DateTime ativeDate = DateTime.Now;

                // Computed before this row is bound, so it reflects only rows this machine already
                // holds for the community. If such a row ends later than now, that later date is
                // kept in ativeDate and on checkrow.
                DateTime activeTime = SerialNumber.GetInvalidDateByMachine(dbSession, processorId, storageId, communityGuid);
                if (activeTime > ativeDate)
                {
                    ativeDate = activeTime;
                }

                checkrow[COL_4_MACHINE] = processorId;
                checkrow[COL_5_MACHINE2] = storageId;
                checkrow[COL_8_ACTIVE] = ativeDate;

                // Binds the chosen row by Number and Tag to both machine ids and writes the
                // current time as its ActiveTime.
                dbSession.Update(
    TABLE_NAME,
    new String[] { COL_4_MACHINE, COL_5_MACHINE2, COL_8_ACTIVE },
    new Object[] { processorId, storageId, DateTime.Now },
    new String[] { COL_0_NUMBER, COL_1_INDEX },
    new Object[] { serialNumber, index });

                // Each activation with Tag above 1 leaves a fresh unbound row with Tag one lower,
                // copied from the chosen row but with EMPTY_DATE. For example, binding Tag 3 adds
                // an unbound Tag 2, and binding Tag 1 adds nothing.
                if (index > 1)
                {
                    dbSession.Insert(TABLE_NAME,
                        new String[] {
                    COL_0_NUMBER,
                    COL_1_INDEX,
                    COL_2_COMMUNITY,
                    COL_3_ORDER,
                    COL_4_MACHINE,
                    COL_5_MACHINE2,
                    COL_6_LIFEDAY,
                    COL_7_CREATE,
                    COL_8_ACTIVE,
                    COL_9_DESCRIPTION,
                    COL_A_TRIAL,
                    COL_B_APPLICATIONS,
                    COL_C_CHANNEL,
                    COL_D_LIVE
                        },
                        new Object[] {

                    checkrow[COL_0_NUMBER],
                    index - 1,
                    checkrow[COL_2_COMMUNITY],
                    checkrow[COL_3_ORDER],
                    "",
                    "",
                    checkrow[COL_6_LIFEDAY],
                    checkrow[COL_7_CREATE],
                    EMPTY_DATE,
                    checkrow[COL_9_DESCRIPTION],
                    checkrow[COL_A_TRIAL],
                    checkrow[COL_B_APPLICATIONS],
                    checkrow[COL_C_CHANNEL],
                    true
                        }
                    );
                }
            }
            
            // Returns a community id built from the Community table, not the guid. For example,
            // Area A, ZipCode 100 and SerialNum 7 give A-100-007. When the community row is
            // missing it returns null even though a row may already have been bound above.
            DataRow comminfo = dbSession.QuerySingleDataRow("Community",
                new String[] { "Area", "ZipCode", "SerialNum" }, new String[] { "CommunityGUID" }, new Object[] { communityGuid });
            
            if (comminfo != null)
            {
                String commid = String.Format("{0}-{1}-{2:D3}", comminfo["Area"].ToString(), comminfo["ZipCode"].ToString(), Convert.ToInt32(comminfo["SerialNum"]));
                return commid;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 取得Community Guid By Serial Number
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static String GetCommunityGuidBySerialNumber(
            DbSession dbSession,
            String serialNumber)
        {
            // Matches on Number alone, without the IsLive filter, so soft-deleted rows are found
            // too. With several rows per number, the community of whichever row the query returns
            // first is used.
            DataRow row = dbSession.QuerySingleDataRow(
                TABLE_NAME,
                new String[] { COL_0_NUMBER },
                new Object[] { serialNumber }
                );

            //已經有資料直接使用
            if (row != null)
            {
                return row[COL_2_COMMUNITY].ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 依ordercode取出同批次序號
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="orderCode"></param>
        /// <returns></returns>
        public static List<SerialNumber> GetSerialNumberByOrderCode(DbSession dbSession, String orderCode)
        {
            // All live rows created under one order code, most recently activated first.
            // Unactivated rows carry EMPTY_DATE, so under this ordering they come after activated
            // ones.
            DataTable dt = dbSession.QueryDataTable(
                TABLE_NAME,
                    new String[]{COL_3_ORDER, COL_D_LIVE },
                    new Object[]{orderCode, true},
                    new string[]{COL_8_ACTIVE + " DESC"}
                    );

            List<SerialNumber> serials = new List<SerialNumber>();

            foreach (DataRow row in dt.Rows)
            {
                SerialNumber srn = new SerialNumber(dbSession, row);

                serials.Add(srn);
            }

            return serials;
        }

        /// <summary>
        /// 取得SerialNumber所有Machine Bind
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static List<String> GetAllMachineIdBySerialNumber(DbSession dbSession, String serialNumber)
        {
            // Each entry is ProcessorId-StorageId for one live row of the number. An unbound row
            // gives a lone dash, so entries may repeat.
            DataTable dt = dbSession.QueryDataTable(
                TABLE_NAME,
                    new String[] { COL_0_NUMBER, COL_D_LIVE },
                    new Object[] { serialNumber, true }
                    );

            List<String> machineIds = new List<String>();

            foreach (DataRow row in dt.Rows)
            {
                machineIds.Add(row[COL_4_MACHINE].ToString() + "-" + row[COL_5_MACHINE2].ToString());
            }

            return machineIds;
        }

        /// <summary>
        /// Removes every row of the number from the table, unlike Delete, which only sets IsLive to
        /// false.
        /// </summary>
        public static void ClearSerialNumber(DbSession dbSession, String serialNumber)
        {
            dbSession.Delete(TABLE_NAME, new String[] { COL_0_NUMBER }, new Object[] { serialNumber });
        }

        /// <summary>
        /// 取得指定社區內的序號 1-103-00199 2017-04-10
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="CommunityGUID"></param>
        /// <returns></returns>
        public static SerialNumber[] GetCommunitySerialNumbers(DbSession dbSession, String CommunityGUID)
        {
            // Live rows of one community, most recently activated first, including unactivated and
            // expired rows.
            List<SerialNumber> serials = new List<SerialNumber>();
            DataTable dt = dbSession.QueryDataTable(
                TABLE_NAME,
                    new String[] { COL_2_COMMUNITY, COL_D_LIVE },
                    new Object[] { CommunityGUID, true },
                    new string[] { COL_8_ACTIVE + " DESC" }
                    );

            foreach (DataRow row in dt.Rows)
            {
                SerialNumber srn = new SerialNumber(dbSession, row);

                serials.Add(srn);
            }

            return serials.ToArray();
        }

        /// <summary>
        /// 取得全部序號　2017-04-10
        /// </summary>
        /// <param name="dbSession"></param>
        /// <returns></returns>
        public static SerialNumber[] GetAllSerialNumbers(DbSession dbSession)
        {
            // Every live row in the table, newest activation first, with no validity filtering.
            List<SerialNumber> serials = new List<SerialNumber>();
            DataTable dt = dbSession.QueryDataTable(
                TABLE_NAME,
                    new String[] { COL_D_LIVE },
                    new Object[] { true },
                    new string[] { COL_8_ACTIVE + " DESC" }
                    );

            foreach (DataRow row in dt.Rows)
            {
                SerialNumber srn = new SerialNumber(dbSession, row);

                serials.Add(srn);
            }

            return serials.ToArray();
        }


        /// <summary>
        /// 取得指定社區中 執照能使用公設的社區 2016-11-18 依照建立時間淘汰物件
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="appType"></param>
        /// <returns></returns>
        public static SerialNumber[] GetAllSerialNumbers(DbSession dbSession, ApplicationType appType)
        {
            List<SerialNumber> serials = new List<SerialNumber>();

            // Matches rows whose Applications contain all bits of appType: with Monitor|Agent,
            // which is 3, a value of 7 matches but 5 does not. A zero appType matches every live
            // row.
            String strSql = "select * from " + TABLE_NAME + " where "
                + COL_B_APPLICATIONS + " & " + ((int)appType).ToString() + "=" + ((int)appType).ToString() 
                + " and IsLive = 1 Order by "+COL_8_ACTIVE+" DESC";

            DataTable dt = dbSession.QueryDataTable(strSql);

            foreach (DataRow row in dt.Rows)
            {
                SerialNumber srn = new SerialNumber(dbSession, row);

                serials.Add(srn);
            }

            return serials.ToArray();
        }

        /// <summary>
        /// 更新是否可使用公設
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="CommunityGUID"></param>
        /// <returns></returns>
        public static Boolean UpdateApplicationType(DbSession dbSession, String Number, int ApplicationType, String CommunityGUID = null)
        {
            // Writes the raw integer to every row sharing the number, and when a community guid is
            // given moves all those rows to it. Any exception is swallowed and reported only as
            // false.
            bool retVal = false;
            try
            {
                if (CommunityGUID == null)
                {
                    dbSession.Update(
                      TABLE_NAME,
                          new String[] { COL_B_APPLICATIONS },
                          new Object[] { ApplicationType },
                          new string[] { COL_0_NUMBER },
                          new Object[] { Number }
                          );
                    retVal = true;
                }
                else
                {
                    dbSession.Update(
                      TABLE_NAME,
                          new String[] { COL_B_APPLICATIONS,COL_2_COMMUNITY },
                          new Object[] { ApplicationType,CommunityGUID },
                          new string[] { COL_0_NUMBER },
                          new Object[] { Number }
                          );
                    retVal = true;
                }

            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// 更新序號描述
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="Number"></param>
        /// <param name="Desc"></param>
        /// <returns></returns>
        public static Boolean UpdateDesc(DbSession dbSession, String Number, String Desc)
        {
            // Applies the description to all rows with this number. Failures are swallowed and
            // returned as false.
            bool retVal = false;
            try
            {
                dbSession.Update(
                  TABLE_NAME,
                      new String[] { COL_9_DESCRIPTION },
                      new Object[] { Desc },
                      new string[] { COL_0_NUMBER },
                      new Object[] { Number }
                      );
                retVal = true;
            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// 刪除指定的序號
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="Number"></param>
        /// <returns></returns>
        public static bool Delete(DbSession dbSession, String Number)
        {
            // Soft delete: every row of the number is kept but marked not live, which hides it
            // from the IsLive-filtered queries. Exceptions are swallowed and reported as false.
            bool retVal = false;
            try
            {
                dbSession.Update(
                    TABLE_NAME,
                    new String[] { COL_D_LIVE },
                    new Object[] { false },
                    new string[] { COL_0_NUMBER },
                    new Object[] { Number }
                  );
                retVal = true;
            }
            catch
            {
            }

            return retVal;
        }

        public string Number { get { return _serial; } }
        /// <summary>
        /// Returns the Tag value of this row.
        /// </summary>
        public int Tag { get { return _index; } }
        public String CommunityGuid { get { return _communityGuid; } }
        public String OrderCode { get { return _orderCode; } }
        public String ProcessorId { get { return _processorId; } }
        public String StorageId { get { return _storageId; } }
        public int LifeDays { get { return _lifeDays; } }
        public DateTime CreateTime { get { return _createTime; } }
        public DateTime ActiveTime { get { return _activeTime; } }
        public DateTime InvalidTime { get { return _invalidTime; } }
        /// <summary>
        /// Null descriptions, from a NULL column or a null constructor argument, are presented as
        /// an empty string.
        /// </summary>
        public String Description 
        {
            get 
            {
                if (_description != null)
                    return _description;
                else
                    return "";
            }
        }
        /// <summary>
        /// An unactivated serial is never valid. Otherwise it stays valid up to and including the
        /// computed invalid time, compared with the local clock.
        /// </summary>
        public Boolean IsValid
        { 
            get
            {
                if (_activeTime == EMPTY_DATE) return false;
                if (_invalidTime == INFINITE_DATE) return true;

                return DateTime.Now <= _invalidTime;
            }
        }
        public Boolean IsTrial
        {
            get
            {
                return _trial;
            }
        }

        public String SupportSN
        {
            get
            {
                return _supportSN;
            }
        }

        public ApplicationType Applications { get { return _applications; } set { _applications = value; } }
        public String UpdateChannel { get { return _updateChannel; } }

        /// <summary>
        /// Converts a deadline into whole days from ActiveTime, rounding up: a deadline 10.5 days
        /// after activation stores 11. The update is keyed on Number only, so every row of that
        /// number receives the new LifeDay.
        /// </summary>
        public void SetDeadline(DateTime Deadline)
        {
            var ts = Deadline - this.ActiveTime;

            _lifeDays = (int)Math.Ceiling(ts.TotalDays);

            _dbSession.Update(
     SerialNumber.TABLE_NAME,
     new string[] { SerialNumber.COL_6_LIFEDAY },
     new object[] { _lifeDays },
     new string[] { SerialNumber.COL_0_NUMBER }, new object[] { this.Number });
        }

        public bool IsCenter
        {
            get
            {
                return Applications.HasFlag(ApplicationType.Center);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.Center;
                else
                    Applications &= ~ApplicationType.Center;
            }
        }

        /// <summary>
        /// These flag properties only change this object's Applications bits; no database write
        /// happens here.
        /// </summary>
        public bool IsMonitor
        {
            get
            {
                return Applications.HasFlag(ApplicationType.Monitor);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.Monitor;
                else
                    Applications &= ~ApplicationType.Monitor;
            }
        }

        public bool IsAgent
        {
            get
            {
                return Applications.HasFlag(ApplicationType.Agent);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.Agent;
                else
                    Applications &= ~ApplicationType.Agent;
            }
        }

        public bool IsLocalDB
        {
            get
            {
                return Applications.HasFlag(ApplicationType.LocalDB);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.LocalDB;
                else
                    Applications &= ~ApplicationType.LocalDB;
            }
        }
        public bool IsNoCenter
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoCenter);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoCenter;
                else
                    Applications &= ~ApplicationType.NoCenter;
            }
        }

        public bool IsNoPost
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoPost);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoPost;
                else
                    Applications &= ~ApplicationType.NoPost;
            }
        }

        public bool IsNoGuest
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoGuest);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoGuest;
                else
                    Applications &= ~ApplicationType.NoGuest;
            }
        }

        public bool IsNoCard
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoCard);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoCard;
                else
                    Applications &= ~ApplicationType.NoCard;
            }
        }

        public bool IsNoService
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoService);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoService;
                else
                    Applications &= ~ApplicationType.NoService;
            }
        }

        public bool IsNoTodoList
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoTodoList);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoTodoList;
                else
                    Applications &= ~ApplicationType.NoTodoList;
            }
        }

        public bool IsNoCharge
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoCharge);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoCharge;
                else
                    Applications &= ~ApplicationType.NoCharge;
            }
        }

        public bool IsNoRepair
        {
            get
            {
                return Applications.HasFlag(ApplicationType.NoRepair);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.NoRepair;
                else
                    Applications &= ~ApplicationType.NoRepair;
            }
        }

        public bool IsResidentCenter
        {
            get
            {
                return Applications.HasFlag(ApplicationType.ResidentCenter);
            }
            set
            {
                if (value)
                    Applications |= ApplicationType.ResidentCenter;
                else
                    Applications &= ~ApplicationType.ResidentCenter;
            }
        }

        /// <summary>
        /// Produces a 22-character serial from the MD5 of the inputs plus a new GUID. The 16-byte
        /// hash is read as three groups of 5 bytes, bytes 0 to 14, and each group yields 8
        /// characters from Base32.
        /// </summary>
        private String computingSerial(String communityGuid, String orderCode, int index)
        {
            String str = communityGuid + orderCode + index.ToString() + Guid.NewGuid().ToString();

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // UTF-8 bytes of the concatenated text are hashed. With a null guid or order code,
            // string concatenation treats it as empty.
            Byte[] buffer = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            StringBuilder result = new StringBuilder();

            for (int idx = 0; idx < 3; ++idx)
            {
                Byte b1 = buffer[idx * 5 + 0];
                Byte b2 = buffer[idx * 5 + 1];
                Byte b3 = buffer[idx * 5 + 2];
                Byte b4 = buffer[idx * 5 + 3];
                Byte b5 = buffer[idx * 5 + 4];
                // Each shift and mask keeps a value in the range 0 to 31, so every Base32 index
                // stays within the 32-character alphabet.
                int x1 = (b1 >> 3) & 0x1F;
                int x2 = ((b1 & 0x07) << 2) | ((b2 >> 6) & 0x03);
                int x3 = (b2 >> 1) & 0x1F;
                int x4 = ((b2 & 0x01) << 4) | ((b3 >> 4) & 0x0F);
                int x5 = ((b3 & 0x0F) << 1) | ((b4 >> 7) & 0x01);
                int x6 = (b4 >> 2) & 0x1F;
                int x7 = ((b4 & 0x03) << 3) | ((b4 >> 5) & 0x07);
                int x8 = b5 & 0x1F;

                result.Append(Base32[x1]);
                result.Append(Base32[x2]);
                result.Append(Base32[x3]);
                result.Append(Base32[x4]);
                result.Append(Base32[x5]);
                result.Append(Base32[x6]);
                result.Append(Base32[x7]);
                result.Append(Base32[x8]);
            }

            // The three groups yield 24 characters, and only the first 22 are kept, which is the
            // length ToString expects.
            return result.ToString().Substring(0, 22);
        }

        /// <summary>
        /// Copies one table row into the fields. Text columns use as String, so a NULL becomes
        /// null, while numeric, date and flag columns go through Convert and require non-NULL
        /// values.
        /// </summary>
        private void setDataRow(DataRow row)
        {
            _serial = row[COL_0_NUMBER] as String;
            _index = Convert.ToInt32(row[COL_1_INDEX]);
            _communityGuid = row[COL_2_COMMUNITY] as String;
            _orderCode = row[COL_3_ORDER] as String;
            _processorId = row[COL_4_MACHINE] as String;
            _storageId = row[COL_5_MACHINE2] as String;
            _lifeDays = Convert.ToInt32(row[COL_6_LIFEDAY]);
            _createTime = Convert.ToDateTime(row[COL_7_CREATE]);
            _activeTime = Convert.ToDateTime(row[COL_8_ACTIVE]);
            _description = row[COL_9_DESCRIPTION] as String;
            _trial = Convert.ToBoolean(row[COL_A_TRIAL]);

            // The stored integer is cast straight back to the flag enum, so bits without a named
            // member are kept as they are.
            _applications = (ApplicationType)Convert.ToInt32(row[COL_B_APPLICATIONS]);
            _updateChannel = row[COL_C_CHANNEL].ToString();

            // Expiry is derived here, not stored: ActiveTime T with LifeDay 30 gives T plus 30
            // days. Rows still at EMPTY_DATE get INFINITE_DATE.
            if (_activeTime != EMPTY_DATE)
            {
                _invalidTime = _activeTime.AddDays(_lifeDays);
            }
            else
            {
                _invalidTime = INFINITE_DATE;
            }

            // The support serial is recovered from the Versions JSON. When that text is empty,
            // _supportSN is not assigned here.
            String versions = row[COL_E_VERSIONS].ToString();

            if (!String.IsNullOrEmpty(versions))
            {
                Dictionary<String, String> dctVersions = JsonConvert.DeserializeObject<Dictionary<String, String>>(versions);

                // A Versions object without the support key, for example one holding only
                // application versions, gives an empty support serial.
                _supportSN = dctVersions.ContainsKey(CONST_JSON_SUPPORT) ? dctVersions[CONST_JSON_SUPPORT] : "";
            }

        }
    }
}
