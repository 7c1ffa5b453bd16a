/*
 * Caches and persists, per receiver and per message category, which delivery channels (OTHER,
 * EMAIL, SMS, APP) a user or a community allows. The table keeps the complement of the allowed
 * set, and Reverse converts between the two forms on every read and write. CreateCache fills a
 * static two-level dictionary from the table, and a community's blocked channels are subtracted
 * from each of its users' allowed channels. Lookups refresh single entries after two hours.
 * SetUserSetting and the Remove methods evict entries. Every cache access goes through one static
 * lock. Because Monitor locks are reentrant, the nested calls, such as CacheSetting reaching
 * CreateCache, run on one thread without deadlock.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Net.Sockets;
using Sytetro.Database;
using Sytetro.GuidUtility;
using Sytetro.Net.SocketUtility;
using Sytetro.Database.DbProvider;

using System.Collections;
using System.Linq;
namespace Sytetro.MessageUtility
{
    /// <summary>
    /// All members are static, so every caller in the process shares the same cache, activation map
    /// and application dictionary.
    /// </summary>
    public class MessageServiceUserSetting
    {
        //項目1 : 接收者GUID
        //項目2 : 檢舉來源社區
        //項目3 : 應用所屬分類編號
        //項目4 : 支援的通訊方式(;)
        //項目5 : 更新時間
        public static readonly string TABLE_NAME = "MessageServiceUserSetting";
        public static readonly string COL_0_RECEIVERGUID = "ReceiverGUID";
        public static readonly string COL_1_COMMUNITYGUID = "CommunityGUID";
        public static readonly string COL_2_APPLICATION = "Application";
        /// <summary>
        /// The DB stores this column as the channels that are not allowed, for example "OTHER;SMS".
        /// In memory and in CacheItem.setting it holds the allowed set, for example "EMAIL;APP".
        /// Reverse turns one form into the other.
        /// </summary>
        public static readonly string COL_3_TARGET = "Target";
        public static readonly string COL_4_UPDATETIME = "UpdateTime";

        /// <summary>
        /// Row model for the table. QueryAllSettings fills target in allowed form, and
        /// SetUserSetting rewrites it into stored (blocked) form before saving. The -1 category and
        /// DateTime.MinValue mark fields a caller did not set.
        /// </summary>
        public class UserSettingItem
        {
            public string receiverGuid;
            public string communityGuid;
            public int appCategory;
            public string target;
            public DateTime updateTime;
            public UserSettingItem()
            {
                receiverGuid = "";
                communityGuid = "";
                appCategory = -1;
                target = "";
                updateTime = DateTime.MinValue;
            }
        }

        //cache 與 MessageSettingService 協作,使用者在該服務中,只修改資料庫不修改cache
        //cache 資料的有效性與 MessageSettingService 脫鉤,完全由本檔中的 Cach_check() 管控
        //之所以不讓 MessageSettingService 修改 cache 是因為 Cach_clone(),這會浪費時間,而且在 MessageSettingService 中要重讀資料庫來建立 cache 也不頭。
        static Dictionary<string, DateTime> _activateSetting = null;
        /// <summary>
        /// Receiver GUID (user or community) to category number to cached allowed channels. Null
        /// until the first access builds it through CreateCache. _activateSetting, keyed by the
        /// "@"-prefixed receiver, holds that row's UpdateTime and is rebuilt only inside
        /// CreateCache.
        /// </summary>
        static Dictionary<string, Dictionary<int, CacheItem>> _cacheSetting = null;
        //=====這在 MessageSettingService 中有特別檢查,不允許設定為此值
        static readonly string SKIP_HEADER = "@";
        /// <summary>
        /// Sentinel that QueryUserSetting_category returns only when a community itself has no row
        /// for the category. The sentinel is never stored in the cache.
        /// </summary>
        public static readonly string NO_SETTING_IN_DB = "*";
        /// <summary>
        /// Guards _cacheSetting and _applicationDictionary. Methods here call each other while
        /// holding it, which works only because C# lock is reentrant on the same thread.
        /// </summary>
        static object _MessageServiceUserSettingLock = new object();
        //項目4 : 支援的通訊方式(;)
        public static readonly string USE_OTHER = "OTHER";
        public static readonly string USE_EMAIL = "EMAIL";
        public static readonly string USE_SMS = "SMS";
        public static readonly string USE_APP = "APP";
        /// <summary>
        /// Fallback used when neither the user nor the community has a row. OTHER is left out, so
        /// the value is "EMAIL;APP;SMS".
        /// </summary>
        static string DEFAULT_SETTING = USE_EMAIL + ";" + USE_APP + ";" + USE_SMS;
        /// <summary>
        /// Universe of channels for Reverse. Its order fixes the order of every string Reverse
        /// produces.
        /// </summary>
        public static IList<string> SREVICR_ARRAY = (new List<string>() { USE_OTHER, USE_EMAIL, USE_SMS, USE_APP }).AsReadOnly(); 

        
        
        /// <summary>
        /// The integer values 0 to 5 serve as category keys in the cache and the table. They also
        /// serve as indexes into both description arrays.
        /// </summary>
        public enum ApplicationCategory
        {
            BILL_CATEGORY,
            MAIL_CATEGORY,
            GUEST_CATEGORY,
            PUBLICFACILITY_CATEGORY,
            REPAIR_CATEGORY,
            SYSTEM_CATEGORY
        };
        /// <summary>
        /// Indexed by the category number. UserItem reads names from this array, so its length must
        /// match the enum.
        /// </summary>
        public static string[] CategoryDescription = new string[]
        {
            "管理費",
            "郵件包裹",
            "訪客拜訪",
            "公設使用",
            "住戶反映",
            "系統訊息",
        };

        /// <summary>
        /// Parallel to CategoryDescription with the same indexes. It differs only at index 4.
        /// </summary>
        public static string[] CategoryDescriptionBusiness = new string[]
        {
            "管理費",
            "郵件包裹",
            "訪客拜訪",
            "公設使用",
            "意見反映",
            "系統訊息",
        };


        #region 供管理網站更改與查詢
        //此cache在 MessageSettingService.cs 中依賴 _MessageServiceUserSettingLock 來保護與主程式的相互影響
        public static Dictionary<string, Dictionary<int, CacheItem>> DumpSettings()
        {
            // Builds a copy of the cache while holding the lock, so the caller can read or change
            // the result without racing the live cache.
            lock (_MessageServiceUserSettingLock)
            {
                // The first call builds the cache from the DB.
                if (_cacheSetting == null) { _cacheSetting = CreateCache(); }
                Dictionary<string, Dictionary<int, CacheItem>> clone = new Dictionary<string, Dictionary<int, CacheItem>>();
                foreach (string userGuid in _cacheSetting.Keys)
                {
                    Dictionary<int, CacheItem> details = _cacheSetting[userGuid];
                    Dictionary<int, CacheItem> cacheClone = new Dictionary<int, CacheItem>();
                    foreach (int category in details.Keys)
                    {
                        // Each CacheItem is copied, so edits to the returned items leave the
                        // cached ones unchanged.
                        cacheClone.Add(category, new CacheItem(details[category]));
                    }
                    clone.Add(userGuid, cacheClone);
                }
                return clone;
            }
        }
        /// <summary>
        /// Rebuilds the whole cache from the table and returns it. Callers assign the result to
        /// _cacheSetting. Community rows, where receiver equals community, load first. User rows
        /// then load with the community's blocked channels removed from the user's allowed set.
        /// Every entry expires two hours after the DB server time.
        /// </summary>
        public static Dictionary<string, Dictionary<int, CacheItem>> CreateCache()
        {
            // Replaced on every rebuild, so activation times removed from the table disappear here
            // as well.
            _activateSetting = new Dictionary<string, DateTime>();
            Dictionary<string, Dictionary<int, CacheItem>> cacheSetting = new Dictionary<string, Dictionary<int, CacheItem>>();
            DbSession dbMessage = MessageDB.NewSession();
            lock (_MessageServiceUserSettingLock)
            {
                // Uses the DB server clock. The refresh checks later compare against the local
                // DateTime.Now.
                DateTime deadline = dbMessage.ServerTime.AddHours(2);
                List<string> fellowOfUser = new List<string>();
                // (1) variable to cache user settings...
                DataTable tableSetting = dbMessage.QueryDataTable("SELECT * FROM " + TABLE_NAME + " WHERE " + COL_0_RECEIVERGUID + "=" + COL_1_COMMUNITYGUID);

                foreach (DataRow row in tableSetting.Rows)
                {
                    string userGuid = row[COL_0_RECEIVERGUID].ToString();
                    string commguid = row[COL_1_COMMUNITYGUID].ToString();
                    int application = Convert.ToInt16(row[COL_2_APPLICATION]);
                    // Converts stored form to allowed form. For example, a target of "SMS" becomes
                    // "OTHER;EMAIL;APP", and an empty target becomes all four channels.
                    string setting = Reverse(row[COL_3_TARGET].ToString());
                    // Activation rows are also stored in cacheSetting under their "@" key, like
                    // any other community row.
                    if (userGuid.StartsWith(SKIP_HEADER))
                    {
                        // activation setting
                        _activateSetting[userGuid] = Convert.ToDateTime(row[COL_4_UPDATETIME]);
                    }

                    if (!cacheSetting.ContainsKey(userGuid))
                    {
                        cacheSetting.Add(userGuid, new Dictionary<int, CacheItem>());
                    }
                    if (!cacheSetting[userGuid].ContainsKey(application))
                    {
                        cacheSetting[userGuid].Add(application, new CacheItem(commguid, setting, deadline));
                    }
                    else
                    {
                        // If a receiver has two rows for one category, the later row wins.
                        cacheSetting[userGuid][application] = new CacheItem(commguid, setting, deadline);
                    }
                    if (!fellowOfUser.Contains(commguid))
                    {
                        fellowOfUser.Add(commguid);
                    }
                }
                // (2) variable to cache communities settings...
                DataTable tableCommunities = dbMessage.QueryDataTable("SELECT * FROM " + TABLE_NAME + " WHERE " + COL_0_RECEIVERGUID + "<>" + COL_1_COMMUNITYGUID);

                // User rows, where the receiver differs from the community.
                foreach (DataRow row in tableCommunities.Rows)
                {
                    string userGuid = row[COL_0_RECEIVERGUID].ToString();
                    string commguid = row[COL_1_COMMUNITYGUID].ToString();
                    int application = Convert.ToInt16(row[COL_2_APPLICATION]);
                    string setting = Reverse(row[COL_3_TARGET].ToString());
                    if (!cacheSetting.ContainsKey(userGuid))
                    {
                        cacheSetting.Add(userGuid, new Dictionary<int, CacheItem>());
                    }
                    // Falls back to the user's own dictionary when the community has no entries.
                    // In that case a second row for the same user and category is reduced by the
                    // first row's blocked set.
                    Dictionary<int, CacheItem> detail = cacheSetting.ContainsKey(commguid) ? cacheSetting[commguid] : cacheSetting[userGuid];
                    if (detail.ContainsKey(application))
                    {
                        // Reverse turns the community's allowed set back into its blocked set. For
                        // example, community allowed "OTHER;EMAIL;APP" gives blocked "SMS". User
                        // allowed "EMAIL;SMS;APP" then becomes "EMAIL;APP".
                        string[] communityBlocks = Reverse(detail[application].setting).Split(';');
                        List<string> userBlocks = new List<string>();
                        userBlocks.AddRange(setting.Split(';'));
                        foreach (string a in communityBlocks)
                        {
                            userBlocks.Remove(a);
                        }
                        string newSetting = string.Join(";", userBlocks);

                        cacheSetting[userGuid][application] = new CacheItem(commguid, newSetting, deadline);
                    }
                    else
                    {
                        // The community has no entry for this category, so the user's allowed set
                        // is cached unchanged.
                        if (!cacheSetting[userGuid].ContainsKey(application))
                        {
                            cacheSetting[userGuid].Add(application, new CacheItem(commguid, setting, deadline));
                        }
                        else
                        {
                            cacheSetting[userGuid][application] = new CacheItem(commguid, setting, deadline);
                        }
                    }
                }
            }
            return cacheSetting;
        }

        /// <summary>
        /// View model of one category for a user: the category index, its display name, and one
        /// flag per channel.
        /// </summary>
        public class UserItem
        {
            public int index;
            public string name;
            public bool other = false;
            public bool email = false;
            public bool sms = false;
            public bool app = false;
            public UserItem(int _application, string _setting)
            {
                index = _application;
                // Throws IndexOutOfRangeException for category numbers outside 0 to 5.
                name = CategoryDescription[_application];
                // Substring tests on the joined string, not exact token matches.
                other = _setting.Contains(USE_OTHER);
                email = _setting.Contains(USE_EMAIL);
                sms = _setting.Contains(USE_SMS);
                app = _setting.Contains(USE_APP);
            }
        }
        /// <summary>
        /// Returns the user's per-category channel flags, refreshing each category first.
        /// Categories whose lookup yielded NO_SETTING_IN_DB are not cached and so are missing from
        /// the list. An unknown user with nothing cached gets an empty list.
        /// </summary>
        public static List<UserItem> CacheSetting(string userGuid, string commguid, bool resetCache = false)
        {
            lock (_MessageServiceUserSettingLock)
            {
                // The non-short-circuit | evaluates both operands. Passing resetCache forces a
                // full rebuild from the DB.
                if (_cacheSetting == null | resetCache) { _cacheSetting = CreateCache(); }
                List<ApplicationCategory> applications = Enum.GetValues(typeof(ApplicationCategory)).Cast<ApplicationCategory>().ToList();
                foreach (ApplicationCategory application in applications)
                {
                    int category = (int)application;
                    // When one category is expired, CacheCategorySetting drops the whole user
                    // entry. Every later category in this loop is then fetched again as well.
                    CacheCategorySetting(userGuid, commguid, category);
                }
                if (_cacheSetting.ContainsKey(userGuid))
                {
                    if (_cacheSetting[userGuid].Keys.Count > 0)
                    {
                        // Builds items from every cached category key of the user, so any key
                        // outside 0 to 5 would make UserItem throw.
                        IEnumerable<UserItem> ones = _cacheSetting[userGuid].Keys.Select(application => new UserItem(application, _cacheSetting[userGuid][application].setting));
                        return ones.ToList();
                    }
                }
                return new List<UserItem>();
            }
        }



        /// <summary>
        /// Ensures the cache holds a current entry for one user and category. A fresh entry is left
        /// alone. Otherwise QueryUserSetting_category provides the value, which is cached for two
        /// hours of local time.
        /// </summary>
        public static void CacheCategorySetting(string userGuid, string commguid, int category)
        {
            lock (_MessageServiceUserSettingLock)
            {
                if (_cacheSetting == null) { _cacheSetting = CreateCache(); }

                if (_cacheSetting.ContainsKey(userGuid))
                {
                    if (_cacheSetting[userGuid].ContainsKey(category))
                    {
                        //==========================緩衝設定還在時效之內, 不重新刷
                        CacheItem ci = _cacheSetting[userGuid][category];
                        if (ci.deadline > DateTime.Now)
                        {
                            return;
                        }
                        //=======================================================
                        _cacheSetting.Remove(userGuid);
                    }
                }
                DateTime newDeadline = DateTime.Now.AddHours(2);
                string cfgSetting = QueryUserSetting_category(userGuid, commguid, category);
                //=========== 資料庫中沒設定的話, 不記入緩衝, 保持變數中的內容不變.
                if (cfgSetting.Equals(NO_SETTING_IN_DB)) return;

                // At this point the category key is always absent: the user was never cached, or
                // had no entry for the category, or was just removed. So Add cannot hit a
                // duplicate key.
                if (_cacheSetting.ContainsKey(userGuid))
                {
                    _cacheSetting[userGuid].Add(category, new CacheItem(commguid, cfgSetting, newDeadline));
                }
                else
                {
                    Dictionary<int, CacheItem> detail = new Dictionary<int, CacheItem>();
                    detail.Add(category, new CacheItem(commguid, cfgSetting, newDeadline));
                    _cacheSetting.Add(userGuid, detail);
                }
            }
        }

        /// <summary>
        /// Same refresh logic as CacheCategorySetting, keyed by the application's category. It
        /// returns the allowed channels, or NO_SETTING_IN_DB without caching anything.
        /// </summary>
        public static string CacheApplicationSetting(string userGuid, string commguid, int application)
        {
            lock (_MessageServiceUserSettingLock)
            {
                if (_cacheSetting == null) { _cacheSetting = CreateCache(); }
                // Unknown applications map to SYSTEM_CATEGORY, so they share the system category's
                // setting.
                int category = ApplicationToCategory(application);

                if (_cacheSetting.ContainsKey(userGuid))
                {
                    if (_cacheSetting[userGuid].ContainsKey(category))
                    {
                        //==========================緩衝設定還在時效之內, 不重新刷
                        CacheItem ci = _cacheSetting[userGuid][category];
                        if (ci.deadline > DateTime.Now)
                        {
                            return _cacheSetting[userGuid][category].setting;
                        }
                        //=======================================================
                        _cacheSetting.Remove(userGuid);
                    }
                }
                DateTime newDeadline = DateTime.Now.AddHours(2);
                string cfgSetting = QueryUserSetting_category(userGuid, commguid, category);
                //=========== 資料庫中沒設定的話, 不記入緩衝, 仍回傳 NO_SETTING_IN_DB.
                if (cfgSetting.Equals(NO_SETTING_IN_DB)) return cfgSetting;

                if (_cacheSetting.ContainsKey(userGuid))
                {
                    _cacheSetting[userGuid].Add(category, new CacheItem(commguid, cfgSetting, newDeadline));
                }
                else
                {
                    Dictionary<int, CacheItem> detail = new Dictionary<int, CacheItem>();
                    detail.Add(category, new CacheItem(commguid, cfgSetting, newDeadline));
                    _cacheSetting.Add(userGuid, detail);
                }

                return cfgSetting;
            }
        }

        /// <summary>
        /// One cached setting. setting holds the allowed channels joined by ";". deadline is the
        /// time after which lookups refetch the entry.
        /// </summary>
        public class CacheItem
        {
            public string commguid;
            public string setting;
            public DateTime deadline;
            public CacheItem(string _commguid, string _setting, DateTime _deadTime)
            {
                commguid = _commguid;
                setting = _setting;
                deadline = _deadTime;
            }
            /// <summary>
            /// Field copy. The strings are immutable, so the copy is independent of the original.
            /// </summary>
            public CacheItem(CacheItem itemToClone)
            {
                this.commguid = itemToClone.commguid;
                this.setting = itemToClone.setting;
                this.deadline = itemToClone.deadline;
            }
        }

        /// <summary>
        /// Evicts one receiver's entry, whether a user or a community. Entries derived from a
        /// community are not touched, and RemoveCommunityCacheSetting handles those.
        /// </summary>
        public static void RemoveCacheSetting(string key)
        {
            lock (_MessageServiceUserSettingLock)
            {
                if (_cacheSetting != null)
                {
                    if (_cacheSetting.ContainsKey(key))
                    {
                        _cacheSetting.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Evicts the cached users tied to a community, then reloads the community's own rows from
        /// the DB. The evicted users are rebuilt lazily with the new community values on their next
        /// lookup.
        /// </summary>
        public static void RemoveCommunityCacheSetting(string key)
        {
            lock (_MessageServiceUserSettingLock)
            {
                if (_cacheSetting != null)
                {
                    //=================================================================
                    // 1. 社區對其下所有使用者設定的cache刪除
                    //-----------------------------------------------------------------
                    List<string> userList = _cacheSetting.Keys.ToList();
                    // Iterates a snapshot of the keys, so entries can be removed inside the loop.
                    foreach (string userGuid in userList)
                    {
                        if (_cacheSetting[userGuid].Count > 0)
                        {
                            try
                            {
                                // Only the category 0 (BILL_CATEGORY) entry decides which
                                // community the user belongs to.
                                if (_cacheSetting[userGuid][0].commguid.Equals(key))
                                {
                                    _cacheSetting.Remove(userGuid);
                                }
                            }
                            catch (Exception)
                            {
                                // A user without a category 0 entry makes the indexer throw
                                // KeyNotFoundException. Such users are evicted whatever community
                                // they belong to.
                                _cacheSetting.Remove(userGuid);
                            }
                        }
                    }
                    //=================================================================
                    // 2. 社區對其下所有使用者的cache中,相對於社區cache的黑名單覆蓋掉
                    //-----------------------------------------------------------------
                    DbSession dbMessage = MessageDB.NewSession();
                    // Loads only the community's own rows, where both receiver and community equal
                    // the key.
                    DataTable table = dbMessage.QueryDataTable(TABLE_NAME, new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID },new object[] { key,key });

                    // Reloaded entries expire two hours after the DB server time, matching
                    // CreateCache.
                    DateTime deadline = dbMessage.ServerTime.AddHours(2);
                    foreach (DataRow row in table.Rows)
                    {
                        string userGuid = row[COL_0_RECEIVERGUID].ToString();
                        string commguid = row[COL_1_COMMUNITYGUID].ToString();
                        int application = Convert.ToInt16(row[COL_2_APPLICATION]);
                        string setting = Reverse(row[COL_3_TARGET].ToString());
                        if (!_cacheSetting.ContainsKey(userGuid))
                        {
                            _cacheSetting.Add(userGuid, new Dictionary<int, CacheItem>());
                        }
                        if (!_cacheSetting[userGuid].ContainsKey(application))
                        {
                            _cacheSetting[userGuid].Add(application, new CacheItem(commguid, setting, deadline));
                        }
                        else
                        {
                            _cacheSetting[userGuid][application] = new CacheItem(commguid, setting, deadline);
                        }
                    }
                    //=================================================================
                }
            }
        }

        /// <summary>
        /// Reads every row straight from the DB without using or changing the cache. Targets are
        /// converted to allowed form.
        /// </summary>
        public static List<UserSettingItem> QueryAllSettings()
        {
            DbSession dbMessage = MessageDB.NewSession();
            List<UserSettingItem> list = new List<UserSettingItem>();

            // 變數來讀入資料庫中的使用者設定
            DataTable table = dbMessage.QueryDataTable("SELECT * FROM " + TABLE_NAME);

                foreach (DataRow row in table.Rows)
                {
                    UserSettingItem userItem = new UserSettingItem();
                    userItem.receiverGuid = row[COL_0_RECEIVERGUID].ToString();
                    userItem.communityGuid = row[COL_1_COMMUNITYGUID].ToString();
                    // Convert.ToInt16 fails on values outside the short range.
                    userItem.appCategory = Convert.ToInt16(row[COL_2_APPLICATION]);
                    userItem.target = Reverse(row[COL_3_TARGET].ToString());
                    userItem.updateTime = Convert.ToDateTime(row[COL_4_UPDATETIME]);
                    list.Add(userItem);
                }
            return list;
        }
        // 取出 cache 或 DB 中, 編號最小者的設定 (不檢查是否逾期)
        public static string QueryUserSetting_category(string userGuid, string commguid, int appCategory)
        {
            //========== 標準GET必須要在鎖的狀況下,否則很有可能取出 null
            string cfgSetting_cache = null;
            // Only the community's cached value is read under the lock. The DB query below runs
            // outside the lock unless the caller already holds it.
            lock (_MessageServiceUserSettingLock)
            {
                if (_cacheSetting == null) { _cacheSetting = CreateCache(); }
                //====
                if (_cacheSetting.ContainsKey(commguid))
                {
                    if (_cacheSetting[commguid].ContainsKey(appCategory))
                    {
                        cfgSetting_cache = _cacheSetting[commguid][appCategory].setting;
                    }
                }
            }
            //=================================================== 無視緩衝直接讀資料庫
            DbSession dbMessage = MessageDB.NewSession();
            // Looks up the receiver's own row for this community and category.
            DataRow readRow = dbMessage.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION }, new object[] { userGuid, commguid, appCategory });
            //=====================================================
            if (readRow == null)
            {
                // A community with no row of its own reports NO_SETTING_IN_DB instead of a
                // default.
                if (userGuid.Equals(commguid))
                {
                    return NO_SETTING_IN_DB;// 社區的設定沒有時才會去offset的指定子宮讀
                }
                else if (cfgSetting_cache != null)// 使用者的設定沒有時,先讀社區的緩衝設定
                {
                    // A user with no row inherits the community's cached allowed set as it stands.
                    return cfgSetting_cache;
                }
                else// 最後都沒有時, 採用系統 default
                {
                    return DEFAULT_SETTING;
                }
            }
            //取回 cfgSetting,自己本身(可能是使用者或社區供 offset 的設定)
            string cfgSetting_DB = readRow[COL_3_TARGET].ToString();
            if (cfgSetting_cache == null)
            {
                // No community entry is cached, so the user's stored value is converted to allowed
                // form and returned unchanged.
                return Reverse(cfgSetting_DB);// 當cache中沒有設定時,取出原始設定值
            }
            //====
            // 當 cache 與 下層資料庫型能同時存在時,代表系統中有某個黑名單.
            List<string> dbBlocks = new List<string>();
            // Example: the DB target "OTHER" gives user allowed EMAIL;SMS;APP. Cached community
            // allowed "OTHER;EMAIL;APP" reverses to blocked SMS. The result is "EMAIL;APP".
            dbBlocks.AddRange(Reverse(cfgSetting_DB).Split(';'));
            string[] cacheBlocks = Reverse(cfgSetting_cache).Split(';');
            foreach (string a in cacheBlocks)
            {
                dbBlocks.Remove(a);
            }
            return string.Join(";", dbBlocks);// 透過黑名單覆蓋掉上層的cache.
            //====
        }
        // 依據訊息類型,取得設定
        public static string QueryUserSetting_application(string userGuid, string commguid, int application)
        {
            // Maps the message application to its category and then delegates.
            int appCategory = ApplicationToCategory(application);
            return QueryUserSetting_category(userGuid, commguid, appCategory);
        }
        /// <summary>
        /// Decides whether a given channel may be used for this user, community and application.
        /// Both the community and the user must allow it, and a community without a setting defers
        /// entirely to the user. Both lookups go through the cache.
        /// </summary>
        public static bool QueryUserSettingUnderCommunity(string userGuid, string commguid, int application, string usage)
        {
            // 社區type
            string commSetting = CacheApplicationSetting(commguid, commguid, application);
            // 個人的設定, 在沒有個人設定時會是 NO_SETTING_IN_DB, 此時改採用社區設定檔
            string userSetting = CacheApplicationSetting(userGuid, commguid, application);
            // NO_SETTING_IN_DB comes back here only when userGuid equals commguid. For other
            // users, the lookup already falls back to the community value or the default.
            if (userSetting.Equals(NO_SETTING_IN_DB))
            {
                userSetting = DEFAULT_SETTING;
            }

            bool bRet = false;
            // Example: usage "SMS", user "EMAIL;APP;SMS" and community "NO_SETTING_IN_DB" give
            // true. A community value of "OTHER;EMAIL;APP" would give false.
            if (commSetting.Equals(NO_SETTING_IN_DB))
            {
                bRet = userSetting.Contains(usage);
            }
            else
            {
                // Contains is a substring test on the joined strings.
                bRet = commSetting.Contains(usage) && userSetting.Contains(usage);
            }
            return bRet;
        }
        /// <summary>
        /// Returns false only while the "@"-prefixed activation row for this community has an
        /// UpdateTime later than now. Communities without such a row are always active.
        /// </summary>
        public static bool QueryActivateSetting(string commguid)
        {
            lock (_MessageServiceUserSettingLock)
            {
                // Building the cache is what fills _activateSetting, so this call must come before
                // the lookup.
                if (_cacheSetting == null) { _cacheSetting = CreateCache(); }
            }
            string target = SKIP_HEADER + commguid;
            // The map is read after the lock is released, and it reflects the last full
            // CreateCache only.
            if (_activateSetting.ContainsKey(target))
            {
                return DateTime.Now >= _activateSetting[target];
            }
            return true;
        }


        //以下兩為explorer讀取設定用(讀單一住戶設定)
        public static List<string> QuerySettingFromDB(string userguid, string commguid, int appCategory)
        {
            DbSession dbMessage = MessageDB.NewSession();
            // Selects this community's rows for the category whose receiver is either the user or
            // the community itself. So at most these two receivers appear.
            DataTable settings = dbMessage.QueryDataTable(TABLE_NAME, new string[] { COL_0_RECEIVERGUID, COL_3_TARGET }, new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION }, new DbSession.WhereOp[] { DbSession.WhereOp.IN, DbSession.WhereOp.EQ, DbSession.WhereOp.EQ }, new object[] { new string[] { userguid, commguid }, commguid, appCategory });
            // With no rows, the user gets the default channel list.
            if (settings.Rows.Count == 0) { return DEFAULT_SETTING.Split(';').ToList(); }
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (DataRow row in settings.Rows)
            {
                string guid = row[COL_0_RECEIVERGUID].ToString();
                string setting = row[COL_3_TARGET].ToString();
                dic.Add(guid, setting);
            }
            // The user's target is turned into allowed form. The community's target is kept raw,
            // which is its blocked set, as FitWithCommunitySetting expects.
            string userSetting = dic.ContainsKey(userguid) ? Reverse(dic[userguid]) : null; // 忽略意義, replace 方便後面此sql參數需改正向表示
            string commSetting = dic.ContainsKey(commguid) ? dic[commguid] : null;
            // Without a community row, the rows can only belong to the user, so userSetting is set
            // here.
            if (commSetting == null) { return userSetting.Split(';').ToList(); }
            // Only the community has a row, so the default channels are filtered by its blocked
            // set.
            if (userSetting == null) { userSetting = DEFAULT_SETTING; } // 尚未自訂設定

            return FitWithCommunitySetting(userSetting, commSetting);
        }

        //以下兩為explorer讀取設定用(讀社區中全部setting列表)
        public static Dictionary<string, List<string>> QuerySettingFromDB(int application, string commguid)
        {
            // Maps the application to its category and then delegates to the community-wide
            // overload.
            int category = ApplicationToCategory(application);
            return QuerySettingFromDB(commguid, category);
        }

        /// <summary>
        /// Lists the effective channels of every receiver that has a row for the community and
        /// category. The empty-string key always carries the default list, for receivers that have
        /// no row.
        /// </summary>
        public static Dictionary<string, List<string>> QuerySettingFromDB(string commguid, int appCategory)
        {
            DbSession dbMessage = MessageDB.NewSession();
            DataTable settings = dbMessage.QueryDataTable(TABLE_NAME, new string[] { COL_0_RECEIVERGUID, COL_3_TARGET }, new string[] { COL_1_COMMUNITYGUID, COL_2_APPLICATION }, new object[] { commguid, appCategory });

            Dictionary<string, List<string>> retSettings = new Dictionary<string, List<string>>();
            // The "" key cannot clash with a real GUID and gives callers the default list.
            retSettings.Add("", DEFAULT_SETTING.Split(';').ToList());
            if (settings.Rows.Count == 0) { return retSettings; }
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (DataRow row in settings.Rows)
            {
                string guid = row[COL_0_RECEIVERGUID].ToString();
                string setting = row[COL_3_TARGET].ToString();
                dic.Add(guid, setting);
            }
            // The community's own row is also listed. Filtering its allowed set by its own blocked
            // set leaves it unchanged.
            if (dic.ContainsKey(commguid))// 如果有社區設定的話,以社區設定為主
            {
                string commSetting = dic[commguid];
                foreach (string userguid in dic.Keys)
                {
                    string userSetting = Reverse(dic[userguid]);
                    // Each receiver's allowed set minus the community's raw (blocked) target.
                    retSettings.Add(userguid, FitWithCommunitySetting(userSetting, commSetting));
                }
            }
            else
            {
                foreach (string userguid in dic.Keys)
                {
                    string userSetting = Reverse(dic[userguid]);
                    // Without a community row, each receiver's allowed set is returned as stored.
                    retSettings.Add(userguid, userSetting.Split(';').ToList());
                }
            }
            return retSettings;
        }


        //修改使用者設定詳細於表格中
        public static void SetUserSetting(List<UserSettingItem> list, DbSession dbMessage)
        {
            // All rows in one call share the DB server time as their UpdateTime.
            DateTime dateTime = dbMessage.ServerTime;
            lock (_MessageServiceUserSettingLock)
            {
                foreach (UserSettingItem userItem in list)
                {
                    // Rewrites the caller's items in place into stored (blocked) form. Passing the
                    // same list again would flip the targets back.
                    userItem.target = Reverse(userItem.target);
                    userItem.updateTime = dateTime;
                    // Each receiver's cache entry is evicted before the write, and the next lookup
                    // reloads it from the DB.
                    RemoveCacheSetting(userItem.receiverGuid);
                }
                try
                {

                    // All rows are written in one transaction, so a failure leaves none of them
                    // saved.
                    dbMessage.TransactionBegin();
                    foreach (UserSettingItem userItem in list)
                    {
                        SaveToDB(dbMessage, userItem);
                    }
                    dbMessage.TransactionCommit();
                }
                catch (Exception e)
                {
                    // The caller gets a new exception carrying only the original message. The
                    // cache entries evicted above stay evicted.
                    dbMessage.TransactionRollback();
                    throw new Exception("使用者資料儲存失敗;" + e.Message);
                }
            }
        }

        /// <summary>
        /// Writes one item whose target is already in stored form. An empty target, which is what
        /// allowing all four channels reverses to, means no row. Lookups then fall back to the
        /// community setting or the default.
        /// </summary>
        public static void SaveToDB(DbSession dbSession, UserSettingItem item)
        {
            int count = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION }, new object[] { item.receiverGuid, item.communityGuid, item.appCategory });

            // The scalar from QueryScaleData is compared with zero to tell whether a row exists
            // for the three key columns.
            if (count == 0)
            {
                if (item.target.Length == 0) { return; }
                AddToDB(dbSession, item);
            }
            else
            {
                // An existing row with an empty target is deleted rather than updated.
                if (item.target.Length == 0)
                {
                    DeleteToDB(dbSession, item);
                    return;
                }
                UpdateToDB(dbSession, item);
            }
        }
        private static void AddToDB(DbSession dbSession, UserSettingItem item)
        {
            dbSession.Insert(TABLE_NAME, new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION, COL_3_TARGET, COL_4_UPDATETIME }, new object[] { item.receiverGuid, item.communityGuid, item.appCategory, item.target, item.updateTime });
        }
        /// <summary>
        /// Changes only the target and timestamp of the row matching the three key columns.
        /// </summary>
        private static void UpdateToDB(DbSession dbSession, UserSettingItem item)
        {
            dbSession.Update(
                TABLE_NAME,
                new string[] { COL_3_TARGET, COL_4_UPDATETIME },
                new object[] { item.target, item.updateTime },
                new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION },
                new object[] { item.receiverGuid, item.communityGuid, item.appCategory });
        }
        public static void DeleteToDB(DbSession dbSession, UserSettingItem item)
        {
            dbSession.Delete(
                TABLE_NAME,
                new string[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION },
                new object[] { item.receiverGuid, item.communityGuid, item.appCategory });
        }

        /// <summary>
        /// Returns the channels of SREVICR_ARRAY that are not in content, in that array's order.
        /// Example: "EMAIL;APP" gives "OTHER;SMS", and an empty string gives "OTHER;EMAIL;SMS;APP".
        /// Applying it twice gives back the original set when all tokens are known channels.
        /// </summary>
        static string Reverse(string content)
        {
            List<string> whole = new List<string>();
            whole.AddRange(SREVICR_ARRAY);
            // Unknown tokens and empty pieces are ignored, so they never reach the output.
            foreach (string item in content.Split(';'))
            {
                if (SREVICR_ARRAY.Contains(item))
                {
                    whole.Remove(item);
                }
            }
            return string.Join(";", whole);
        }

        #endregion

        #region 供各service使用
        static Dictionary<int, List<MessageApplication>> _applicationDictionary = null;
        /// <summary>
        /// Lazily builds, once per process, the map from category number to the message
        /// applications in that category. The same mutable instance is handed to every caller.
        /// </summary>
        public static Dictionary<int, List<MessageApplication>> GetApplicationDictionary()
        {
            lock (_MessageServiceUserSettingLock)
            {
                // Later calls return the instance built by the first call.
                if (_applicationDictionary != null)
                {
                    return _applicationDictionary;
                }
                _applicationDictionary = new Dictionary<int, List<MessageApplication>>();

                _applicationDictionary.Add((int)ApplicationCategory.BILL_CATEGORY, new List<MessageApplication>());
                _applicationDictionary[(int)ApplicationCategory.BILL_CATEGORY].AddRange(new MessageApplication[]
                {
                    MessageApplication.MANAGEFEE_BILL_NOTIFY,//管理費通知
                    MessageApplication.MANAGEFEE_BILL_NOTIFY2,//管理費通知
                    MessageApplication.MANAGEFEE_PAST_NOTIFY,//管理費/停車費/地下室儲藏室逾期繳費通知
                    MessageApplication.MANAGEFEE_PAST_NOTIFY2,//管理費/停車費/地下室儲藏室逾期繳費通知
                    MessageApplication.MANAGEFEE_PAST_NOTIFY3,//管理費/停車費/地下室儲藏室逾期繳費通知
                    MessageApplication.BILL_RECEIPT_NOTIFY,
                    MessageApplication.BILL_CHECK_NOTIFY,
                    MessageApplication.BILL_MERGE_NOTIFY,
                    MessageApplication.BILL_INVALID_NOTIFY,
                    MessageApplication.TOKEN_FREEZE,
                    MessageApplication.TOKEN_UNFREEZE,
                });

                _applicationDictionary.Add((int)ApplicationCategory.MAIL_CATEGORY, new List<MessageApplication>());
                _applicationDictionary[(int)ApplicationCategory.MAIL_CATEGORY].AddRange(new MessageApplication[]
                {
                    MessageApplication.MAIL_ACCEPT_NOTIFY,
                    MessageApplication.MAIL_RECEIVE_NOTIFY,
                    MessageApplication.MAIL_NEED_ACCEPT_NOTIFY,
                    MessageApplication.MAIL_TURNBACK_NOTIFY,
                    MessageApplication.MAIL_CHANGE_NOTIFY,
                    MessageApplication.PACKAGE_RECEIVE,
                    MessageApplication.PACKAGE_READY,
                    MessageApplication.PACKAGE_COMPLETED,
                    MessageApplication.PACKAGE_CANCEL,
                    MessageApplication.MOVABLELOAN_ADDNEWMOVABLELOAN,
                    MessageApplication.MOVABLELOAN_REVERTMOVABLELOAN,
                    MessageApplication.MOVABLELOAN_REVERTMOVABLELOANREMIND,
                });

                _applicationDictionary.Add((int)ApplicationCategory.GUEST_CATEGORY, new List<MessageApplication>());
                _applicationDictionary[(int)ApplicationCategory.GUEST_CATEGORY].AddRange(new MessageApplication[]
                {
                    MessageApplication.GUEST_ENTER_NOTIFY,
                    MessageApplication.GUEST_LEAVE_NOTIFY,
                    MessageApplication.GUEST_RESERVATION_NOTIFY,
                    MessageApplication.GUEST_RESERVATION_ENTER_NOTIFY,
                    MessageApplication.GUEST_RESERVATION_CANCEL_NOTIFY,
                    MessageApplication.GUEST_CHANGE_NOTIFY,
                });

                _applicationDictionary.Add((int)ApplicationCategory.PUBLICFACILITY_CATEGORY, new List<MessageApplication>());
                _applicationDictionary[(int)ApplicationCategory.PUBLICFACILITY_CATEGORY].AddRange(new MessageApplication[]
                {
                    MessageApplication.PUBLICFACILITY_REMIND,
                    MessageApplication.PUBLICFACILITY_CANCEL,
                    MessageApplication.PUBLICFACILITY_REGISTRATION
                });

                _applicationDictionary.Add((int)ApplicationCategory.REPAIR_CATEGORY, new List<MessageApplication>());
                _applicationDictionary[(int)ApplicationCategory.REPAIR_CATEGORY].AddRange(new MessageApplication[]
                {
                    MessageApplication.REPAIR_REGISTE,
                    MessageApplication.REPAIR_COMPLETE
                });

                _applicationDictionary.Add((int)ApplicationCategory.SYSTEM_CATEGORY, new List<MessageApplication>());
                // NONE is listed here, and any application not listed anywhere also falls into
                // this category through ApplicationToCategory.
                _applicationDictionary[(int)ApplicationCategory.SYSTEM_CATEGORY].AddRange(new MessageApplication[]
                {
                    MessageApplication.NONE,
                    MessageApplication.FINANCE_REPORT,
                    MessageApplication.COMMUNITY_REPORT,
                    MessageApplication.TODOTHREAD_FEEDBACK,
                    MessageApplication.REPAIR_NOTIFICATION,
                    MessageApplication.TODO_COMPLETE,
                    MessageApplication.MESSAGE_FRAMEWORK,
                    MessageApplication.IDENTIFICATION_EMAIL_FROM,
                    MessageApplication.IDENTIFICATION_EMAIL_TO,
                    MessageApplication.CHANGE_MAIL,
                    MessageApplication.MONITOR_ALARM,
                    MessageApplication.MONITOR_CONFIRM,
                    MessageApplication.MONITOR_RECOVERY,
                    MessageApplication.MONITOR_OFFLINE,
                    MessageApplication.WELNETIAPLUS_INVITE,
                    MessageApplication.INVITATION_FRAMEWORK,
                    MessageApplication.WELNETIAPLUS_CONVERT,
                    MessageApplication.SHARE_COPARTNER,
                    MessageApplication.SHARE_TOPIC,
                    MessageApplication.CHAT_NEW,
                    MessageApplication.GAS_NOTIFY,
                    MessageApplication.GAS_NOTIFY2,
                    MessageApplication.NOTICE_START,//公告
                    MessageApplication.NOTICE_START_ATTACH,//公告
                });
                return _applicationDictionary;
            }
        }

        /// <summary>
        /// Linear search: returns the first category whose list contains the application, or
        /// SYSTEM_CATEGORY when none does.
        /// </summary>
        public static int ApplicationToCategory(int application)
        {
            //初值: SYSTEM_CATEGORY
            // 計算速度: 以下Enum與list都很小的狀況下的計算速度為O(1)

            Dictionary<int, List<MessageApplication>> dictionary = GetApplicationDictionary();
            foreach (int category in dictionary.Keys)
            {
                if (dictionary[category].Contains((MessageApplication)application))
                {
                    return category;
                }
            }
            return (int)ApplicationCategory.SYSTEM_CATEGORY;
        }

        /// <summary>
        /// Returns the user's allowed channels minus the community's blocked ones. Example: user
        /// "EMAIL;APP;SMS" and prohibited "SMS" give [EMAIL, APP].
        /// </summary>
        public static List<string> FitWithCommunitySetting(string user_setting, string comm_setting_prohibited)
        {
            List<string> userSettingList = new List<string>();
            userSettingList.AddRange(user_setting.Split(';'));
            // A null or empty blocked set leaves the user's list unchanged.
            if (String.IsNullOrEmpty(comm_setting_prohibited)) return userSettingList;
            // 只配對社區的禁制項目中是否有用戶的設定(showlist中的項目)
            foreach (string category in comm_setting_prohibited.Split(';'))
            {
                if (userSettingList.Contains(category))
                {
                    // Removes one occurrence of each blocked channel.
                    userSettingList.Remove(category);
                }
            }
            return userSettingList;
        }

        #endregion
    }
}
