/*
 * Client for a remote HTTP notification service. Each operation sends a positional string array,
 * serialized as JSON into the "arg" field, with an action name to a fixed path on port 80. The
 * server is the one the caller gives; if that is empty, DEFAULT_SERVER from preferences is used,
 * and otherwise a hard-coded fallback host. AddNotification returns the raw response text,
 * QueryNotification turns the JSON response into Notification objects, and AddNotificationReadLog
 * ignores the response. Any failure during the request is rethrown as an Exception naming server,
 * action and arguments, with the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Sytetro.Net.SocketUtility;
using CALDERIX.Utility;
using CALLANO.DBStructure;
using Sytetro.Database.DbProvider;

namespace Sytetro.Net.NotificationUtility
{
    /// <summary>
    /// 出力方（Producer）
    /// </summary>
    public class NotificationAPI
    {
        /// <summary>
        /// Keeps six fractional digits. The '/' in a .NET format string is the current culture's
        /// date separator, so the exact text depends on culture, and the receiver must parse it
        /// with a matching pattern.
        /// </summary>
        public static readonly string CONST_DATETIME_FORMAT = "yyyy/MM/dd HH:mm:ss.ffffff";

        public static readonly string DEFAULT_SERVER;
        /// <summary>
        /// Runs once, before the first use of the class. An empty preference is turned into null,
        /// so the send methods only need to test for null.
        /// </summary>
        static NotificationAPI()
        {
            string server = Pref.GetString("/app/CommunityCode/AgentService", null);
            if (string.IsNullOrEmpty(server))
            {
                DEFAULT_SERVER = null;
            }
            else
            {
                DEFAULT_SERVER = server;
            }
        }

        /// <summary>
        /// 請求訊息
        /// </summary>
        public class NotificationRequest
        {
            /// <summary>
            /// The action name is sent as the request action; args is serialized as a JSON array
            /// into the "arg" field.
            /// </summary>
            public string act;
            public string[] args;

            /// <summary>
            /// ((Specifically for serializing/deserializing)!!!
            /// </summary>
            public NotificationRequest()
            {
                // args starts as an empty array rather than null, so the Length checks in the send
                // methods do not throw on a default instance.
                act = "";
                args = new string[0];
            }

            public NotificationRequest(string _act, string[] _args)
            {
                act = _act;
                args = _args;
            }

            #region DELIVERY
            /// <summary>
            /// 打包傳遞一個通知事件的引數
            /// </summary>
            public static string[] FormatArgument(string communityGuid, string serialNumber, string eventCode, string[] arguments, DateTime createTime, DateTime releaseTime, string sourceGuid)
            {
                return new string[]
                {
                    communityGuid,                      // [0] 
                    serialNumber,                       // [1] 
                    eventCode,                          // [2] 
                    string.Join(";", arguments),       // [3] 
                    createTime.ToString(NotificationAPI.CONST_DATETIME_FORMAT), // [4] 
                    releaseTime.ToString(NotificationAPI.CONST_DATETIME_FORMAT), // [5] 
                    sourceGuid,                         // [6]
                        //住(welneTia:AccConsGUID、Admin:AccConsAddrGUID、安全狀態/空間警報:AccConsGUID)
                        //公(welneTia:FacResGUID、Admin:FacImportExpenseDetailsGUID、報修/住戶反映:UnitCode)
                        //通知變成待辦事項:TodoGUID、待辦事項進度:UnitTaskGUID、報修變成待辦事項(finished):RepairCaseCode、報修進度:mgRepairCaseCode
                        //行事曆(Admin):AccountGUID、動產租借:AccConsGUID、動產租借進度:FuncTransGUID、一般化通知:NotificationGUID
                };
            }
            /// <summary>
            /// 打包傳遞一個通知事件的引數
            /// </summary>
            public static string[] FormatArgument(string communityGuid, string serialNumber, DateTime timeAfter, int durationHour)
            {
                return new string[]
                {
                    communityGuid,                      // [0] 
                    serialNumber,                       // [1] 
                    timeAfter.ToString(NotificationAPI.CONST_DATETIME_FORMAT), // [2] 
                    durationHour.ToString(),            // [3] 
                };
            }
                        
            /// <summary>
            /// 打包傳遞一個通知事件的引數
            /// </summary>
            public static string[] FormatArgument(string notificationGuid, string communityGuid, string serialNumber)
            {
                // Unlike the other two overloads, the notification GUID comes first here and the
                // community GUID second.
                return new string[]
                {
                    notificationGuid,                   // [0] 
                    communityGuid,                      // [1] 
                    serialNumber,                       // [2] 
                };
            }
            #endregion
        }

        #region PUBLIC METHODs
        public static string AddNotification(string server, NotificationRequest message)
        {
            // The server is resolved in order: the explicit argument, then the preference value,
            // then the fixed fallback.
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = "notify-center.example"; // 如果未設定，則發往這一個
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }

            // These checks run before any network call and throw a plain Exception that is not
            // wrapped by the catch below.
            if (string.IsNullOrEmpty(message.act))
            {
                throw new Exception("[act] must be non-empty string");
            }
            if (message.args.Length == 0)
            {
                throw new Exception("[args] must contain arguments");
            }

            try
            {
                // The port and path are fixed, so only the host can vary between calls.
                ApiClientAsync apiClient = new ApiClientAsync(server, 80, "/Service/API/Center/Notification.aspx");
                Dictionary<string, string> requestData = new Dictionary<string, string>();
                requestData.Add("arg", JsonConvert.SerializeObject(message.args));
                ApiClientAsync.Response response = apiClient.GetResponse(20000, message.act, requestData);
                // The response content is returned unparsed, as text.
                return response.Content.ToString();
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException, and the message carries the
                // arguments joined with ';'.
                throw new Exception("無法登記通知：" + server + "/" + message.act + "@" + string.Join(";", message.args), ex);
            }
        }

        /// <summary>
        /// message.act is used only for the empty check and the error text; the request itself
        /// always sends the action "query".
        /// </summary>
        public static Notification[] QueryNotification(string server, NotificationRequest message)
        {
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = "notify-center.example"; // 如果未設定，則發往這一個
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }

            if (string.IsNullOrEmpty(message.act))
            {
                throw new Exception("[act] must be non-empty string");
            }
            if (message.args.Length < 0)
            {
                throw new Exception("[args] must contain arguments");
            }

            try
            {
                ApiClientAsync apiClient = new ApiClientAsync(server, 80, "/Service/API/Center/Notification.aspx");
                Dictionary<string, string> requestData = new Dictionary<string, string>();
                requestData.Add("arg", JsonConvert.SerializeObject(message.args));
                ApiClientAsync.Response response = apiClient.GetResponse(20000, "query", requestData);

                // Each JSON object is filled through Notification's parameterless constructor and
                // its JsonProperty names; a field missing from the JSON keeps its default, such as
                // IsNew = true.
                Notification[] notifications = JsonConvert.DeserializeObject<Notification[]>(response.Content.ToString());
                return notifications;
            }
            catch (Exception ex)
            {
                throw new Exception("無法查詢通知：" + server + "/" + message.act + "@" + string.Join(";", message.args), ex);
            }
        }

        /// <summary>
        /// The response is not read, so success means only that no exception was thrown.
        /// </summary>
        public static void AddNotificationReadLog(string server, NotificationRequest message)
        {
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = "notify-center.example"; // 如果未設定，則發往這一個
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }

            if (string.IsNullOrEmpty(message.act))
            {
                throw new Exception("[act] must be non-empty string");
            }
            if (message.args.Length == 0)
            {
                throw new Exception("[args] must contain arguments");
            }

            try
            {
                ApiClientAsync apiClient = new ApiClientAsync(server, 80, "/Service/API/Center/Notification.aspx");
                Dictionary<string, string> requestData = new Dictionary<string, string>();
                requestData.Add("arg", JsonConvert.SerializeObject(message.args));
                ApiClientAsync.Response response = apiClient.GetResponse(20000, message.act, requestData);
            }
            catch (Exception ex)
            {
                throw new Exception("無法登記已讀通知：" + server + "/" + message.act + "@" + string.Join(";", message.args), ex);
            }
        }
        #endregion
    }
}
