/*
 * Represents a bridge message: a controller name, an action name and a dictionary of named values,
 * which can be converted to and from JSON. Messages built with New are meant for sending. Messages
 * from FromJObject may carry the receiving bridge's scope object, which ByPassTo and ReturnTo need
 * in order to forward the original bytes or answer the original sender. Bundle keys are lowercased
 * on every add, remove and lookup.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace welneTia.IotUtility
{
    /// <summary>
    /// 橋接訊息
    /// </summary>
    public class BridgeMessage
    {
        /// <summary>
        /// Implemented by the receiving side to forward a message or reply to its sender; a message
        /// gets a scope only through FromJObject.
        /// </summary>
        public interface IBridgeMessageScope
        {
            void ByPassTo(string toProfile, string toVendor);
            void ReturnTo(BridgeMessage message);
        }

        /// <summary>
        /// The private constructor forces creation through New or FromJObject, which set every
        /// field.
        /// </summary>
        private BridgeMessage()
        {
        }

        /// <summary>建立一個新的橋接訊息</summary>
        /// <param name="controller">訊息所屬控制器</param>
        /// <param name="action">訊息動作</param>
        /// <returns>橋接訊息</returns>
        public static BridgeMessage New(string controller, string action)
        {
            BridgeMessage bm = new BridgeMessage();
            // Controller and action are lowercased here, whereas FromJObject keeps the received
            // values exactly as they are.
            bm.Controller = controller.ToLower();
            bm.Action = action.ToLower();
            bm._bundles = new Dictionary<string, object>();
            bm._scope = null;
            return bm;
        }

        /// <summary>從json物件物件解出橋接訊息</summary>
        /// <param name="jObject">json物件</param>
        /// <param name="scope">訊息來源</param>
        /// <returns>橋接訊息</returns>
        public static BridgeMessage FromJObject(JObject jObject, object scope = null)
        {
            BridgeMessage bm = new BridgeMessage();
            bm.Controller = jObject.GetValue("controller").ToObject<string>();
            bm.Action = jObject.GetValue("action").ToObject<string>();
            // Deserialized bundle values are plain numbers, strings and booleans, or JToken
            // objects and arrays, rather than their original types; GetBundle converts them on
            // access. A missing controller, action or bundles field throws.
            bm._bundles = jObject.GetValue("bundles").ToObject<Dictionary<string, object>>();
            bm._scope = scope;
            return bm;
        }

        /// <summary>從json字串中解出橋接訊息</summary>
        /// <param name="jsonString">json字串</param>
        /// <returns>橋接訊息</returns>
        public static BridgeMessage FromJson(string jsonString)
        {
            // A message parsed from a string has no scope, so ByPassTo and ReturnTo throw on it.
            return FromJObject(JObject.Parse(jsonString));
        }

        /// <summary>訊息所屬控制器</summary>
        public string Controller { get; private set; }

        /// <summary>訊息所屬動作</summary>
        public string Action { get; private set; }

        /// <summary>建立為json字串</summary>
        /// <returns>json字串</returns>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(new
            {
                controller = Controller,
                action = Action,
                bundles = _bundles
            });
        }

        /// <summary>建立json物件</summary>
        /// <returns>json物件</returns>
        public JObject ToJObject()
        {
            // This is the shape that buildBridgeData embeds in the envelope, and FromJObject reads
            // the same three fields back.
            JObject jObject = JObject.FromObject(new
            {
                controller = Controller,
                action = Action,
                bundles = _bundles
            });
            return jObject;
        }

        /// <summary>新增訊息容器</summary>
        /// <param name="key">容器名稱</param>
        /// <param name="value">容器內容</param>
        /// <returns>自己</returns>
        public BridgeMessage AddBundle(string key, object value)
        {
            // Because keys are lowercased, "Temp" and "temp" name the same bundle; adding a key
            // that already exists throws from Dictionary.Add.
            _bundles.Add(key.ToLower(), value);
            return this;
        }

        /// <summary>移除訊息容器</summary>
        /// <param name="key">容器名稱</param>
        /// <returns>自己</returns>
        public BridgeMessage RemoveBundle(string key)
        {
            _bundles.Remove(key.ToLower());
            return this;
        }

        /// <summary>取得訊息容器，並指定容器找不到時的內容</summary>
        /// <typeparam name="T">容器內容型態</typeparam>
        /// <param name="key">容器名稱</param>
        /// <param name="defaultValue">當找不到時指定的內容值</param>
        /// <returns>容器值</returns>
        public T GetBundle<T>(string key, T defaultValue)
        {
            // Lowercasing here, as AddBundle does, makes lookups ignore case for keys stored
            // through AddBundle.
            key = key.ToLower();
            if (_bundles.ContainsKey(key))
            {
                return ConvertBundle<T>(_bundles[key]);
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>取得訊息容器</summary>
        /// <typeparam name="T">容器內容型態</typeparam>
        /// <param name="key">訊息容器</param>
        /// <returns>容器內容</returns>
        public T GetBundle<T>(string key)
        {
            key = key.ToLower();
            if (_bundles.ContainsKey(key))
            {
                return ConvertBundle<T>(_bundles[key]);
            }
            else
            {
                // Unlike the overload with a default value, a missing key is treated as an error
                // here.
                throw new Exception("缺少必要參數 [" + key + "]");
            }
        }

        /// <summary>取得訊息容器的名稱列表</summary>
        /// <returns>訊息容器名稱列表</returns>
        public string[] GetBundleKeys()
        {
            List<string> keys = new List<string>(_bundles.Keys);
            return keys.ToArray();
        }

        /// <summary>
        /// 將收到的訊息轉換遞給其它的IOT設備
        /// </summary>
        /// <param name="toProfile">目的地的設備類型</param>
        /// <param name="toVendor">目的地的廠商名稱</param>
        /// <remarks>
        /// 這個方法用來實現訊息的自動轉遞。
        /// 例如：某物件導向設備收到物件類型障礙恢復事件，該設備會上報給控制中心用於警報通知
        ///   當控制中心接收到障礙恢復事件訊息時，會轉遞給監控代理進行事件日誌相關作業
        ///   監控代理在完成事件日誌作業後會呼叫這個方法，將這個障礙恢復事件轉遞給安控代理，讓其結束異常安控條件
        /// 在使用的時候要注意，只所只能轉遞收到的訊息，
        /// 因為這個橋接訊息中會夾帶著原發送者的身分類型和廠商名稱
        /// toProfile和toVendor並不會修改到這個訊息身分，而是將訊息傳遞給toProfile和toVendor所指的代理器
        /// 而且不能將本代理器訊息用ByPassTo()的方法傳遞出去，反運，使用時將會出現exception
        /// </remarks>
        public void ByPassTo(string toProfile, string toVendor = null)
        {
            // A message from New or FromJson has no scope, so only messages received by a bridge
            // can be forwarded.
            if (_scope == null)
            {
                throw new Exception("無法對自己建立的訊息進行轉遞");
            }
            if (!(_scope is IBridgeMessageScope))
            {
                throw new Exception("無法對自己建立的訊息進行轉遞");
            }

            (_scope as IBridgeMessageScope).ByPassTo(toProfile, toVendor);
        }

        /// <summary>
        /// 回送訊息給指定的對象
        /// </summary>
        /// <param name="message">訊息</param>
        /// <remarks>
        /// 這個方法用來將目前剛收到的訊息進行回送，回送路徑是反向的
        /// 回送訊息將會被H5介面所接收，
        /// 眾多設備中唯獨只有這個傳送過來的設備會接收這個回送訊息，
        /// 而接收的索引是依照訊息交換時的GUID來進行識別的
        /// 也就是來回要走同一條路，橋接器會記錄同一條路徑來回的ID和key(guid)，用來比對識別用
        /// 例如：介面查詢代理是否有設定窗口，代理器接收到查詢訊息時回傳查詢結果(訊息a)
        /// 訊息a會被H5接收就如同問與答的關係，
        /// 所以當設備接收到查詢回傳訊息時不需等待，可立刻進行相關顯示提供給使用者操作
        /// 不然你也可以為此多實作一個回送的方法，但豈不浪費又多冗？
        /// </remarks>
        public void ReturnTo(BridgeMessage message)
        {
            // The reply is published on the original sender's ID topic, so only bridges subscribed
            // to that ID receive it.
            if (_scope == null)
            {
                throw new Exception("無法對自己建立的訊息進行回送");
            }
            if (!(_scope is IBridgeMessageScope))
            {
                throw new Exception("無法對自己建立的訊息進行回送");
            }

            (_scope as IBridgeMessageScope).ReturnTo(message);
        }

        /// <summary>將容器內容轉為指定型態</summary>
        private static T ConvertBundle<T>(object value)
        {
            // Values that are null or already of type T are returned directly, and JToken values
            // from parsed JSON are converted by Json.NET.
            if (value == null || value is T)
            {
                return (T)value;
            }
            JToken token = value as JToken;
            if (token != null)
            {
                return token.ToObject<T>();
            }
            // Anything else goes through a JToken round trip. For example, a bundle value 5 read
            // back from JSON is a long, and GetBundle<int> converts it to the int 5 here.
            return JToken.FromObject(value).ToObject<T>();
        }

        /// <summary>訊息容器清單</summary>
        Dictionary<string, object> _bundles;
        /// <summary>訊息由哪OBJECT接收的，這個記錄可以讓訊息不用重新打包只需調整後再發送即可</summary>
        /// <remarks>
        /// 例如：某物業管理中心的物件轉遞訊息給另一個物業管理中心
        /// 這時候訊息的發出放是前一個管理中心，接收者的後一個管理中心
        /// 有了這個可以讓中心之間有相依的工作可以運行處理，不用直接聯絡
        /// </remarks>
        object _scope;
    }
}
