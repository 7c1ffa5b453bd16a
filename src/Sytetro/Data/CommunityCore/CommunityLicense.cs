/*
 * Obtains a community license for this machine from a remote license service, and keeps an encoded
 * copy in the registry so a later call can fall back to it when the service cannot be reached.
 * GetCommunityByMachine posts the processor id, storage id, version and an optional community
 * code, then turns the returned string list into a Community and a license. It caches the
 * community values, a states array and the community data under both CurrentUser and LocalMachine.
 * When the online path yields no license, it reads that cache back, LocalMachine first, and
 * rebuilds the license with FromOffline set. The serial application type passed to the
 * four-argument constructor sets the Is* flags, and a LocalDB license switches the community to
 * its local MSSQL connection.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using CALLANO.Data.FileResourceCore;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using System.Linq;
using Sytetro.Net.SocketUtility;
using CALLANO.Data.MailCore;
using Newtonsoft.Json;
using CALLANO.Data.ExtendedDataCore;
using Sytetro.Data.EnumTypeCore;
using CALDERIX.Utility;
using Microsoft.Win32;

namespace Sytetro.Data.CommunityCore
{
    /// <summary>
    /// An instance pairs a Community with its expiry and licence switches. Every property but
    /// Community has a private setter, so only the constructors set these values, apart from
    /// FromOffline, which GetCommunityByMachine sets.
    /// </summary>
    public class CommunityLicense
    {
        public Community Community{get;set;}
        /// <summary>
        /// 作廢日期
        /// </summary>
        public DateTime InvalidTime { get; private set; }
        /// <summary>
        /// Serial string. On the online path it comes from element 35 of the server's list; on the
        /// offline path it comes from element 1 of the cached states array.
        /// </summary>
        public string SerialNumber2 { get; private set; }
        /// <summary>
        /// 中央用(有Center遠端資料訪問權限)
        /// </summary>
        public bool IsCenter { get; private set; }
        /// <summary>
        /// 監控主機(只對監控主機下指令)
        /// </summary>
        public bool IsMonitor { get; private set; }

        /// <summary>
        /// 管理人物件
        /// </summary>
        public bool IsAgent { get; private set; }

        /// <summary>
        /// 使用本地資料庫
        /// </summary>
        public bool IsLocalDB { get; private set; }

        /// <summary>
        /// 無瓦斯
        /// </summary>
        public bool IsNoGas { get; private set; }

        /// <summary>
        /// 無公共設施
        /// </summary>
        public bool IsNoPublicFacility { get; private set; }

        /// <summary>
        /// 無拜訪預約
        /// </summary>
        public bool IsNoGuestReservation { get; private set; }
        /// <summary>
        /// Raw switch set from the serial. Only the four-argument constructor fills it; the other
        /// constructors leave it at the default value 0.
        /// </summary>
        public CALLANO.Data.LicenseCore.SerialNumber.ApplicationType SNApplicationType { get; private set; }

        /// <summary>
        /// 離線狀態
        /// </summary>
        public bool FromOffline { get; private set; }

        // 取得中央授權
        public static CommunityLicense GetCommunityByMachine(string communityCode, string processorId, string storageId, string version, out string message)
        {
            // Stays null whenever the online path gives no license, which is what sends control to
            // the registry fallback further down.
            CommunityLicense result = null;

            // The host comes from the /app/CommunityCode/AgentService preference, or
            // DEFAULT_API_ROOT when that preference is unset, with port 80 and the License.aspx
            // path.
            ApiClientAsync client = new ApiClientAsync(global::CALDERIX.Utility.Pref.GetString("/app/CommunityCode/AgentService", DEFAULT_API_ROOT), 80, "/Service/API/Center/License.aspx");

            try
            {
                System.Collections.Generic.Dictionary<string, string> postParameters = new System.Collections.Generic.Dictionary<string, string>();
                postParameters.Add("idm", processorId);
                postParameters.Add("ids", storageId);
                postParameters.Add("version", version);
                // The code is optional. Without it, only the machine ids and version are sent, and
                // the community code check on the offline path is skipped as well.
                if (!string.IsNullOrEmpty(communityCode))
                {
                    postParameters.Add("code", communityCode);
                }

                // Calls the cert action with a 30-second timeout. The response's Result flag
                // decides between the success branch and the refusal branch.
                var response = client.GetResponse(30000, "cert", postParameters);

                if (response.Result)
                {
                    // The content is one flat string list. Element 0 is read as the expiry time,
                    // element 35 as the serial and element 36 as the application type integer, and
                    // the whole list also fills the Community.
                    var ja = JsonConvert.DeserializeObject<List<string>>(response.Content.ToString());

                    Community c = new Community();
                    c.SetValues(ja, CALLANO.Data.ElementStructure.AElement.PackFrom.Full);

                    result = new CommunityLicense(c, Convert.ToDateTime(ja[0]), (string)ja[35], (int)Convert.ToInt32(ja[36]));

                    // store offline data
                    try
                    { 
                        // Three JSON strings form the offline cache: the community values, a
                        // states array and the extended community data. The read-back below
                        // expects exactly these value names and shapes.
                        var communityValueString = Newtonsoft.Json.JsonConvert.SerializeObject(result.Community.GetValues);
                        // The states array order is fixed as [expiry, serial, type] because the
                        // offline path reads indexes 0, 1 and 2. The cached expiry is 14 days from
                        // this successful call, not the server's date.
                        var serialNumberString = Newtonsoft.Json.JsonConvert.SerializeObject(new object[] { DateTime.Now.AddDays(14d), result.SerialNumber2, (int)result.SNApplicationType });
                        var communityDataString = Newtonsoft.Json.JsonConvert.SerializeObject(result.Community.CommunityData.GetValues());

                        // The same three encoded values go to CurrentUser and then to
                        // LocalMachine. Any exception, such as failing to open a hive, silently
                        // ends the remaining writes but keeps the online result.
                        Microsoft.Win32.RegistryKey _OFF_CU_LicenseKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Sytetro\OffLine", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);

                        _OFF_CU_LicenseKey.SetValue("CommVals", Sytetro.CALDERIX.Device.LocalMachine.Codec.EncodeString(communityValueString));
                        _OFF_CU_LicenseKey.SetValue("States", Sytetro.CALDERIX.Device.LocalMachine.Codec.EncodeString(serialNumberString));
                        _OFF_CU_LicenseKey.SetValue("CommunityData", Sytetro.CALDERIX.Device.LocalMachine.Codec.EncodeString(communityDataString));

                        _OFF_CU_LicenseKey.Close();

                        Microsoft.Win32.RegistryKey _OFF_LM_LicenseKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Sytetro\OffLine", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);

                        _OFF_LM_LicenseKey.SetValue("CommVals", Sytetro.CALDERIX.Device.LocalMachine.Codec.EncodeString(communityValueString));
                        _OFF_LM_LicenseKey.SetValue("States", Sytetro.CALDERIX.Device.LocalMachine.Codec.EncodeString(serialNumberString));
                        _OFF_LM_LicenseKey.SetValue("CommunityData", Sytetro.CALDERIX.Device.LocalMachine.Codec.EncodeString(communityDataString));

                        _OFF_LM_LicenseKey.Close();
                    }
                    catch(Exception)
                    {
                    }

                    // For a local-database license, the community is rebuilt from a DataRow with
                    // an MSSQL executor built from its decoded local connection string, decoded
                    // with its CommunityGUID.
                    if (result.IsLocalDB)
                    {
                        DataRow dr = Community.GetDateRow(result.Community.GetValues);
                        // Both time columns are normalised with Convert.ToDateTime before the row
                        // is handed to the new Community.
                        dr["UpdateTime"] = Convert.ToDateTime(dr["UpdateTime"]);
                        dr["CreateTime"] = Convert.ToDateTime(dr["CreateTime"]);

                        string localDB = dr["LocalConnString"].ToString();

                        if (string.IsNullOrEmpty(localDB))
                        {
                            result = null;
                        }
                        else
                        {
                            IDBExe dbexe = CALLANO.DBStructure.DBConnCreator.GetIDBExe(DBType.MSSQL, Community.DecodeConnString(dr["CommunityGUID"].ToString(), localDB));
                            Community c2 = new Community(dr, dbexe);
                            // The extended data fetched online is carried over, since it is not
                            // part of the values the DataRow is built from.
                            c2.CommunityData = result.Community.CommunityData;
                            // The replacement license gets an expiry 14 days from now instead of
                            // the server's element 0, and keeps the same serial and switches.
                            result = new CommunityLicense(c2, DateTime.Now.AddDays(14d), result.SerialNumber2, (int)result.SNApplicationType);

                            // From here on, the community's ConnString points at the local
                            // database.
                            c2.ConnString = c2.LocalConnString;
                        }
                    }

                    result.FromOffline = false;
                    message = "線上授權成功";
                }
                else
                {
                    // 授權無效，連代辦也授權無效
                    message = "授權無效";
                    // A refusal returns a license whose Community is null and whose InvalidTime is
                    // DateTime.MinValue, with all switches false. This differs from a failure,
                    // which ends in null.
                    result = new CommunityLicense(null, DateTime.MinValue);
                    // delete current user
                    try
                    { 
                        // Only the CurrentUser cache is removed; the LocalMachine copy is left in
                        // place. A missing key or any other delete error is ignored.
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(@"Software\Sytetro\OffLine");
                    }
                    catch(Exception)
                    {
                    }
                    // Returning here skips the offline fallback entirely.
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception on the online path, including network and parse errors, lands
                // here. The message is started so that later offline results can be appended to
                // it.
                message = "線上授權失敗，嘗試取得離線授權 (" + ex.Message + ")\r\n";
                result = null;
            }

            // 如果null，那就取離線授權
            if (result == null)
            {
                try
                {
                    string communityValueString = "";
                    string serialNumberString = "";
                    string communityDataString = "";
                    try
                    {
                        // LocalMachine is tried first. CreateSubKey opens the key, creating it if
                        // absent, and an absent value is read as an empty string before decoding.
                        Microsoft.Win32.RegistryKey _OFF_LM_LicenseKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Sytetro\OffLine", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

                        communityValueString = Sytetro.CALDERIX.Device.LocalMachine.Codec.DecodeString((string)_OFF_LM_LicenseKey.GetValue("CommVals", ""));
                        serialNumberString = Sytetro.CALDERIX.Device.LocalMachine.Codec.DecodeString((string)_OFF_LM_LicenseKey.GetValue("States", ""));
                        communityDataString = Sytetro.CALDERIX.Device.LocalMachine.Codec.DecodeString((string)_OFF_LM_LicenseKey.GetValue("CommunityData", ""));
                    }
                    catch (Exception)
                    {
                        // Any read or decode error resets all three strings, so the CurrentUser
                        // copy is tried next.
                        communityValueString = "";
                        serialNumberString = "";
                        communityDataString = "";
                    }

                    // CurrentUser is read only when LocalMachine gave no community values. Unlike
                    // the first read, an error here goes to the outer catch and appends its
                    // message.
                    if(communityValueString.Equals(""))
                    { 
                        Microsoft.Win32.RegistryKey _OFF_CU_LicenseKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Sytetro\OffLine", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

                        communityValueString = Sytetro.CALDERIX.Device.LocalMachine.Codec.DecodeString((string)_OFF_CU_LicenseKey.GetValue("CommVals", ""));
                        serialNumberString = Sytetro.CALDERIX.Device.LocalMachine.Codec.DecodeString((string)_OFF_CU_LicenseKey.GetValue("States", ""));
                        communityDataString = Sytetro.CALDERIX.Device.LocalMachine.Codec.DecodeString((string)_OFF_CU_LicenseKey.GetValue("CommunityData", ""));
                    }

                    // All three strings must be non-empty. Otherwise result stays null and the
                    // message holds only the online failure text.
                    if (communityValueString != "" && serialNumberString != "" && communityDataString != "")
                    {
                        var communityValues = ((object[])Newtonsoft.Json.JsonConvert.DeserializeObject(communityValueString, typeof(object[])));
                        var serialNumberValues = (object[])Newtonsoft.Json.JsonConvert.DeserializeObject(serialNumberString, typeof(object[]));
                        var communityDataValeus = (List<ValueObj>)Newtonsoft.Json.JsonConvert.DeserializeObject(communityDataString, typeof(List<ValueObj>));

                        DataRow dr = Community.GetDateRow(communityValues);

                        // Element 2 of the states array is the switch integer stored at the last
                        // online success.
                        CALLANO.Data.LicenseCore.SerialNumber.ApplicationType appType = (CALLANO.Data.LicenseCore.SerialNumber.ApplicationType)Convert.ToInt32(serialNumberValues[2]);

                        Community c;
                        // With the LocalDB or Unofficial switch, the community uses the local
                        // MSSQL connection and the cached extended data is restored. Any other
                        // type uses a new central database executor and leaves CommunityData as
                        // the Community constructor sets it.
                        if (appType.HasFlag( CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.LocalDB ) || appType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.Unofficial))
                        {
                            IDBExe dbexe = CALLANO.DBStructure.DBConnCreator.GetIDBExe(DBType.MSSQL, Community.DecodeConnString(dr["CommunityGUID"].ToString(), dr["LocalConnString"].ToString()));
                            c = new Community(dr, dbexe);
                            c.CommunityData = new ExtendedData(c, communityDataValeus);
                        }
                        else
                        {
                            c = new Community(dr, Sytetro.Database.DbProvider.CentralDB.NewDbExe());
                        }

                        // InvalidTime is the cached expiry; this method does not compare it with
                        // the current time.
                        result = new CommunityLicense(c, Convert.ToDateTime(serialNumberValues[0]), Convert.ToString(serialNumberValues[1]), (int)Convert.ToInt32(serialNumberValues[2]));
                        result.FromOffline = true;

                        // A requested code that differs from the cached community's code discards
                        // the cached license. For example, asking for B while the cache holds A
                        // returns null with a mismatch message.
                        if (!string.IsNullOrEmpty(communityCode) && !result.Community.Code.Equals(communityCode))
                        {
                            message += "離線授權與要求的社區不同";
                            result = null;
                        }
                        else
                        { 
                            message += "離線授權成功";
                            // Only a LocalDB switch moves ConnString to the local string. An
                            // Unofficial-only license keeps the local executor, but its ConnString
                            // is left as is.
                            if (result.IsLocalDB)
                            {
                                c.ConnString = c.LocalConnString;
                            }
                            else
                            {
                                c.ConnString = c.ConnString;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors while parsing or rebuilding append their text to the message and give
                    // null.
                    message += ex.Message;
                    result = null;
                }

            }
            return result;
        }

        /// <summary>
        /// Fetches every license tied to these machine ids through the certs action with a
        /// 60-second timeout. Each inner list has the same layout as in GetCommunityByMachine, but
        /// nothing is cached and there is no offline fallback, so a refusal or any exception yields
        /// an empty array.
        /// </summary>
        public static CommunityLicense[] GetCommunitiesByMachine(string processorId, string storageId, string version)
        {
            ApiClientAsync client = new ApiClientAsync(global::CALDERIX.Utility.Pref.GetString("/app/CommunityCode/AgentService", DEFAULT_API_ROOT), 80, "/Service/API/Center/License.aspx");

            try
            {
                System.Collections.Generic.Dictionary<string, string> postParameters = new System.Collections.Generic.Dictionary<string, string>();
                postParameters.Add("idm", processorId);
                postParameters.Add("ids", storageId);
                postParameters.Add("version", version);
                var response = client.GetResponse(60000, "certs", postParameters);

                if (response.Result)
                {
                    var jas = JsonConvert.DeserializeObject<List<List<string>>>(response.Content.ToString());

                    List<CommunityLicense> listResult = new List<CommunityLicense>();

                    foreach (List<string> ja in jas)
                    {
                        Community c = new Community();
                        c.SetValues(ja, CALLANO.Data.ElementStructure.AElement.PackFrom.Full);

                        listResult.Add(new CommunityLicense(c, Convert.ToDateTime(ja[0]), (string)ja[35], (int)Convert.ToInt32(ja[36])));
                    }

                    return listResult.ToArray();
                }
                else
                {
                    return new CommunityLicense[0];
                }
            }
            catch (Exception)
            {
                return new CommunityLicense[0];
            }
        }

        /// <summary>
        /// Used for a refused license; the serial, the switches and FromOffline keep their
        /// defaults.
        /// </summary>
        public CommunityLicense(Community community, DateTime invalidTime)
        {
            this.Community = community;
            this.InvalidTime = invalidTime;
        }

        /// <summary>
        /// Takes the flags directly. SNApplicationType stays at its default, and IsNoGas,
        /// IsNoPublicFacility and IsNoGuestReservation stay false.
        /// </summary>
        public CommunityLicense(Community community, DateTime invalidTime, string serialNumber, bool isCenter, bool isMonitor, bool isAgent, bool isLocalDB)
        {
            this.Community = community;
            this.InvalidTime = invalidTime;
            this.SerialNumber2 = serialNumber;
            this.IsCenter = isCenter;
            this.IsMonitor = isMonitor;
            this.IsAgent = isAgent;
            this.IsLocalDB = isLocalDB;
        }
        /// <summary>
        /// Derives the Is* flags from the switch integer. IsCenter is set unless OnlyMonitor is
        /// present, and each other flag mirrors one switch. So Monitor plus OnlyMonitor gives
        /// IsMonitor true and IsCenter false, while an empty set gives IsCenter true and the rest
        /// false.
        /// </summary>
        public CommunityLicense(Community community, DateTime invalidTime, string serialNumber, int serialNumberApplicationType)
        {
            this.Community = community;

            this.InvalidTime = invalidTime;
            this.SerialNumber2 = serialNumber;
            this.SNApplicationType = (CALLANO.Data.LicenseCore.SerialNumber.ApplicationType)serialNumberApplicationType;

            if (!this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.OnlyMonitor))
                this.IsCenter = true;
            
            if (this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.Monitor))
                this.IsMonitor = true;
            
            if (this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.LocalDB))
                this.IsLocalDB = true;
            
            if (this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.Agent))
                this.IsAgent = true;
            
            if (this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.NoGas))
                this.IsNoGas = true;
            
            if (this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.NoPublicFacility))
                this.IsNoPublicFacility = true;
            
            if (this.SNApplicationType.HasFlag(CALLANO.Data.LicenseCore.SerialNumber.ApplicationType.NoGuestReservation))
                this.IsNoGuestReservation = true;
        }

        /// <summary>
        /// Fallback host used when the preference is unset.
        /// </summary>
        private const string DEFAULT_API_ROOT = "license-api.example";

        /// <summary>
        /// Wraps GetCommunityByMachine and also returns the community's RemoteConnString. It
        /// returns an empty string when the license is null or, as after a refusal, has no
        /// community.
        /// </summary>
        public static CommunityLicense GetCommunityLicense2(string communityCode, string processorID, string storageID, string version, out string sourceConnString, out string message)
        {
            CommunityLicense c = GetCommunityByMachine(communityCode, processorID, storageID, version, out message );

            if (c != null)
            {
                if (c.Community != null)
                {
                    sourceConnString = c.Community.RemoteConnString;
                }
                else
                {
                    sourceConnString = "";
                }
            }
            else
            {
                sourceConnString = "";
            }
            
            return c;
        }
    }
}
