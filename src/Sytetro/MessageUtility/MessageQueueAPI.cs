/*
 * Registers and removes notification messages through an HTTP endpoint on a message server. The
 * single-message helpers build a MessageRequest, with the recipient string produced by a
 * MessageQueue2.MessageRequest.To* helper, and pass it to AddMessage. The delete helpers reduce
 * their arguments to a source GUID and an application code. The batch methods split their input
 * into chunks of BATCH_SEND_DEFAULT_MAXIMUM and send one request per chunk. Every network method
 * turns an empty server name into DEFAULT_SERVER, or API_SERVER when that is null. Each method
 * checks its required fields before any network call and wraps any failure in a new Exception that
 * names the server.
 */
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Sytetro.EnumUtility;
using Sytetro.GuidUtility;
using Sytetro.Net.SocketUtility;
using RestSharp;

namespace Sytetro.MessageUtility
{
    public class MessageQueueAPI
    {
        /// <summary>
        /// Set once by the static constructor and read-only afterwards. When it is null, every
        /// method falls back to API_SERVER.
        /// </summary>
        public static readonly string DEFAULT_SERVER;
        public static readonly string API_SERVER = "notify-web.example";
        /// <summary>
        /// The number of entries per HTTP request in both batch methods. For example, 20 entries go
        /// out as three requests of 8, 8 and 4.
        /// </summary>
        public static readonly int BATCH_SEND_DEFAULT_MAXIMUM = 8;

        static MessageQueueAPI()
        {
            // The preference is read with a null default, and an empty result is also stored as
            // null. Later checks therefore only need to compare DEFAULT_SERVER with null.
            string community_server = global::CALDERIX.Utility.Pref.GetString("/app/CommunityCode/AgentService", null);
            if (string.IsNullOrEmpty(community_server))
            {
                DEFAULT_SERVER = null;
            }
            else
            {
                DEFAULT_SERVER = community_server;
            }
        }

        #region Message 已 OK

        #region AddMessage
        /// <summary>
        /// Each AddMessageTo* wrapper differs only in how it builds To. SendTime stays at the
        /// construction time unless a sendTime argument is given, and Deadline is never set here.
        /// The server is passed through unchanged, so an empty value is resolved inside AddMessage.
        /// </summary>
        public static void AddMessageToMail(string server, string fromName, string fromAddress, string fromHandler, string mailAddress, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToMail(mailAddress);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;

            AddMessage(server, messageRequest);
        }

        public static void AddMessageToMobile(string server, string fromName, string fromAddress, string fromHandler, string mobileNumber, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToMobile(mobileNumber);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;

            AddMessage(server, messageRequest);
        }

        public static void AddMessageToUser(string server, string fromName, string fromAddress, string fromHandler, string toUserGuid, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToUser(toUserGuid);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;

            AddMessage(server, messageRequest);
        }
        /// <summary>
        /// A null sendTime keeps the request's default, which is the moment this method created it.
        /// A value overrides it, for example to schedule the message for later.
        /// </summary>
        public static void AddMessageToUser(string server, string fromName, string fromAddress, string fromHandler, string toCommunityGuid, string toUserGuid, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid, DateTime? sendTime = null)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToUser(toCommunityGuid, toUserGuid);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;
            if (sendTime.HasValue)
            {
                messageRequest.SendTime = sendTime.Value;
            }

            AddMessage(server, messageRequest);
        }
        public static void AddMessageToApartment(string server, string fromName, string fromAddress, string fromHandler, string toCommunityGuid, string toApartmentGuid, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid, DateTime? sendTime = null)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToApartment(toCommunityGuid, toApartmentGuid);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;
            if (sendTime.HasValue)
            {
                messageRequest.SendTime = sendTime.Value;
            }

            AddMessage(server, messageRequest);
        }
        /// <summary>
        /// The mode becomes the text after the comma in the "c:" recipient string.
        /// </summary>
        public static void AddMessageToCommunity(string server, string fromName, string fromAddress, string fromHandler, string toCommunityGuid, int mode, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid, DateTime? sendTime = null)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToCommunity(toCommunityGuid, mode);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;
            if (sendTime.HasValue)
            {
                messageRequest.SendTime = sendTime.Value;
            }

            AddMessage(server, messageRequest);
        }
        /// <summary>
        /// Targets the "p:" recipient kind for the given community.
        /// </summary>
        public static void AddMessageToCommunityManager(string server, string fromName, string fromAddress, string fromHandler, string toCommunityGuid, int proirity, MessageApplication application, string[] params2, string attachGuid, string sourceGuid)
        {
            var messageRequest = new MessageQueue2.MessageRequest();
            messageRequest.FromName = fromName;
            messageRequest.FromAddress = fromAddress;
            messageRequest.FromHandler = fromHandler;
            messageRequest.To = MessageQueue2.MessageRequest.ToManager(toCommunityGuid);
            messageRequest.Proirity = proirity;
            messageRequest.Application = application;
            messageRequest.Params = params2;
            messageRequest.AttachGuid = attachGuid;
            messageRequest.SourceGuid = sourceGuid;

            AddMessage(server, messageRequest);
        }
        #endregion AddMessage

        #region DeleteMessage
        /// <summary>
        /// The application is sent as its integer value in decimal text; an enum member with value
        /// 5 is sent as "5".
        /// </summary>
        public static void DeleteMessages(string server, MessageApplication msgApplication, string sourceGuid)
        {
            DeleteMessages(server, sourceGuid, ((int)msgApplication).ToString() ?? "");
        }
        /// <summary>
        /// Passes an empty application string together with the source GUID.
        /// </summary>
        public static void DeleteMessages(string server, string sourceGuid)
        {
            DeleteMessages(server, sourceGuid, "");
        }
        #endregion DeleteMessage

        #region AddMessagesToBatch
        /// <summary>
        /// The loop steps i by the chunk size, and Skip/Take cuts out each slice in list order. A
        /// null list throws on its first line, before any request is sent.
        /// </summary>
        public static void AddMessagesToBatch(string server, List<MessageQueue2.MessageRequest> messageList)
        {
            int requestCount = messageList.Count;

            for (int i = 0; i < requestCount; i += BATCH_SEND_DEFAULT_MAXIMUM)
            {
                List<MessageQueue2.MessageRequest> eachRequestArray = messageList.Skip(i).Take(BATCH_SEND_DEFAULT_MAXIMUM).ToList();

                if (eachRequestArray.Count > 0)
                {
                    string[] stringArray = eachRequestArray.Select(o =>
                    {
                        // Each message is flattened into the same 11-slot string array that
                        // AddMessage sends. Params is serialized separately, so it travels as a
                        // JSON string inside the array.
                        return JsonConvert.SerializeObject(new string[] {
                                o.FromName,
                                o.FromAddress,     
                                o.FromHandler,      
                                o.To,               
                                o.Proirity.ToString(),   
                                o.SendTime.ToString("yyyy/MM/dd HH:mm:ss.ffffff"),
                                o.Deadline.ToString("yyyy/MM/dd HH:mm:ss.ffffff"),
                                ((int)o.Application).ToString(),   
                                JsonConvert.SerializeObject(o.Params),       
                                o.AttachGuid,       
                                o.SourceGuid
                            });
                    }).ToArray();

                    // The per-message JSON strings are serialized again as one array. The body is
                    // therefore a JSON array of JSON-encoded arrays, not an array of arrays.
                    AddMessagesToBatch(server, JsonConvert.SerializeObject(stringArray));
                }
            }
        }
        #endregion AddMessagesToBatch

        #region DeleteMessagesToBatch
        public static void DeleteMessagesToBatch(string server, List<string> sourceGuidList)
        {
            // Each GUID is mapped to an empty application string. ToDictionary throws on a
            // duplicate or null GUID before anything is sent.
            DeleteMessagesToBatch(server, sourceGuidList.ToDictionary(o => o, o => ""));
        }
        public static void DeleteMessagesToBatch(string server, Dictionary<string, string> sourceGuidMap)
        {
            int requestCount = sourceGuidMap.Count;

            for (int i = 0; i < requestCount; i += BATCH_SEND_DEFAULT_MAXIMUM)
            {
                // Each chunk is rebuilt as a dictionary and serialized as a JSON object that maps
                // source GUID to application code, for example {"g1":"5","g2":""}.
                Dictionary<string, string> eachRequestArray = sourceGuidMap.Skip(i).Take(BATCH_SEND_DEFAULT_MAXIMUM).ToDictionary(o => o.Key, o => o.Value);

                if (eachRequestArray.Count > 0)
                {
                    string packedString = JsonConvert.SerializeObject(eachRequestArray);

                    DeleteMessagesToBatch(server, packedString);
                }
            }
        }
        #endregion DeleteMessagesToBatch

        #region Implement 已OK
        /// <summary>
        /// The server is resolved in this order: the argument, then DEFAULT_SERVER, then
        /// API_SERVER. The other network methods repeat this same step.
        /// </summary>
        public static void AddMessage(string server, MessageQueue2.MessageRequest message)
        {
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = API_SERVER;
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }

            // Only FromAddress and To are required; other fields may be null and are then
            // serialized as JSON null. Both checks throw before any connection is made, and these
            // exceptions are not wrapped.
            if (String.IsNullOrEmpty(message.FromAddress))
            {
                throw new Exception("[from] must be non-empty string");
            }
            else if (String.IsNullOrEmpty(message.To))
            {
                throw new Exception("[to] must be non-empty string");
            }

            try
            {
                // The port is fixed at 80, and every method in this class targets the same page
                // path on the resolved server.
                var api = new ApiClientAsync(server, 80, "/Service/API/Center/Message.aspx");

                Dictionary<string, string> dictionaryForContent = new Dictionary<string, string>();
                // The array is positional: FromName, FromAddress, FromHandler, To, priority,
                // SendTime, Deadline, application number, Params JSON, AttachGuid, SourceGuid.
                // Changing the order changes what appears in each slot. The batch path builds the
                // same layout.
                dictionaryForContent.Add("message", JsonConvert.SerializeObject(new string[] {
                    message.FromName,
                    message.FromAddress,     
                    message.FromHandler,      
                    message.To,               
                    message.Proirity.ToString(),   
                    message.SendTime.ToString("yyyy/MM/dd HH:mm:ss.ffffff"),
                    message.Deadline.ToString("yyyy/MM/dd HH:mm:ss.ffffff"),
                    ((int)message.Application).ToString(),   
                    JsonConvert.SerializeObject(message.Params),       
                    message.AttachGuid,       
                    message.SourceGuid
                }));

                // The action name "add" selects the operation, and the serialized array goes in
                // the "message" field.
                api.GetResponse(20000, "add", dictionaryForContent);
            }
            catch (Exception ex)
            {
                // Any failure from the client, including construction and serialization, is
                // rethrown with the server and recipient in its message and the original as the
                // inner exception.
                throw new Exception("無法登記通知：" + server + "/" + message.To, ex);
            }
        }
        #region DeleteMessage implementations
        /// <summary>
        /// Only sourceGuid is required. msgApplication may be empty, which is what the overload
        /// without an application sends.
        /// </summary>
        public static void DeleteMessages(string server, string sourceGuid, string msgApplication)
        {
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = API_SERVER;
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }
            if (String.IsNullOrEmpty(sourceGuid))
            {
                throw new Exception("[SourceGuid] must be non-empty string");
            }

            try
            {
                var api = new ApiClientAsync(server, 80, "/Service/API/Center/Message.aspx");

                Dictionary<string, string> dictionaryForContent = new Dictionary<string, string>();
                // The payload is a two-element JSON array of the source GUID and the application
                // text, for example ["g1","5"].
                dictionaryForContent.Add("message", JsonConvert.SerializeObject(new string[] { sourceGuid, msgApplication }));

                api.GetResponse(20000, "delete", dictionaryForContent);
            }
            catch (Exception ex)
            {
                throw new Exception("無法刪除通知：" + server + "/" + sourceGuid + "/" + msgApplication, ex);
            }
        }
        #endregion DeleteMessage implementations

        #region AddMessagesToBatch implementations
        /// <summary>
        /// This method posts through RestSharp instead of ApiClientAsync. It writes the form body
        /// by hand, with the action passed as act=addBatch next to the escaped message field.
        /// </summary>
        public static void AddMessagesToBatch(string server, string packedString)
        {
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = API_SERVER;
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }

            if (String.IsNullOrEmpty(packedString))
            {
                throw new Exception("[packedString] must be non-empty string");
            }

            try
            {
                var client = new RestClient("http://" + server + "/Service/API/Center/Message.aspx");
                var request = new RestRequest(RestSharp.Method.POST);
                request.AddHeader("content-type", "application/x-www-form-urlencoded");
                // Uri.EscapeDataString percent-encodes the JSON so that characters such as & and =
                // inside it do not split the form fields.
                request.AddParameter("application/x-www-form-urlencoded", "message=" + Uri.EscapeDataString(packedString) + "&act=addBatch", ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                string restResult = response.Content;

                // Any status other than 200 becomes an exception that includes the response body.
                // The catch below wraps it, so callers see it as the inner exception.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception("HTTP " + (int)response.StatusCode + "：" + restResult);
                }
            }
            catch (Exception ex)
            {
                // The whole packed batch is included in the error text, so the message grows with
                // the chunk size.
                throw new Exception("無法批次登記通知：" + server + "/" + packedString, ex);
            }
        }
        #endregion AddMessagesToBatch implementations

        #region DeleteMessagesToBatch implementations
        /// <summary>
        /// Sends the JSON object built by the dictionary overload under the "deleteBatch" action.
        /// Empty input throws before any request is made.
        /// </summary>
        public static void DeleteMessagesToBatch(string server, string packedString)
        {
            if (string.IsNullOrEmpty(server))
            {
                if (DEFAULT_SERVER == null)
                {
                    server = API_SERVER;
                }
                else
                {
                    server = DEFAULT_SERVER;
                }
            }

            if (String.IsNullOrEmpty(packedString))
            {
                throw new Exception("[packedString] must be non-empty string");
            }

            try
            {
                var api = new ApiClientAsync(server, 80, "/Service/API/Center/Message.aspx");

                var result = api.GetResponse(20000, "deleteBatch", new Dictionary<string, string>() { { "message", packedString } });
            }
            catch (Exception ex)
            {
                // The wrapped message includes the server and the packed GUID map, with the
                // original failure kept as the inner exception.
                throw new Exception("無法批次刪除通知：" + server + "/" + packedString, ex);
            }
        }
        #endregion DeleteMessagesToBatch implementations
        #endregion Implement
        #endregion Message
    }
}
