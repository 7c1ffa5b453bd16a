/*
 * Base class for a bridge that exchanges JSON envelopes with other bridges over MQTT, through one
 * local IotClient plus one IotClient for each listed broker. Start builds those clients, registers
 * each for a global topic, a topic for this bridge's ID and two channel topics for its profile and
 * its profile/vendor, and then starts them. Outgoing messages are wrapped by buildBridgeData and
 * published on every client. Incoming messages arrive through the IIotClientAdapter callbacks, are
 * checked for envelope type and duplicates, and reach the subclass through RecvFrom. A Scope
 * attached to each received message lets BridgeMessage forward the raw bytes or reply to the
 * sender.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace welneTia.IotUtility
{
	/// <summary>
	/// IOT 橋接器
	/// </summary>
	public abstract class Bridge : IIotClientAdapter
	{
		/// <summary>橋接通訊協定</summary>
		const string MIME_BRIDGE = "TEXT/i-Bridge";

		/// <summary>
		/// 建構一個橋接器
		/// </summary>
		/// <param name="profile">代理設備總類</param>
		/// <param name="vendor">廠商代碼</param>
		/// <param name="version">代理器版本</param>
		/// <param name="id">橋接器ID(可選)，如果沒有指定ID將會由系統自動產生</param>
		public Bridge(string profile, string vendor, string version, string id = null)
		{
			_info = new BridgeInfo(profile, vendor, version);
			// The ID is the vendor followed by a dot and then the given ID or a fresh GUID; for
			// example, vendor "v1" and id "x" give "v1.x". It becomes the MQTT client ID of every
			// client and the sender ID in every envelope.
			_id = vendor + "." + (string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id);
		}
        
        /// <summary>
        /// 啟動橋接器
        /// </summary>
        /// <param name="config">來自configurator的配置資訊</param>
        /// <remarks>
        /// 該方法是在過時的方法，未來將直接由設定檔啟動時自動化註冊，用不著再呼叫這個方法了
        /// </remarks>
		[Obsolete("該方法將直接由設定檔啟動，不用再呼叫這個啟動方法",false)]
		public void StartWithConfig(Config config)
		{
			string channel = config.GetValue("/config/bridge/channel", null);
			// Broker hosts arrive as one comma-separated value and empty entries are dropped. For
			// example, "h1:1883,,h2:1883" yields two hosts, and a missing value yields none.
			string[] brokerHosts = config.GetValue("/config/bridge/brokers", "").Split(new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries);
			Start(channel, brokerHosts);
		}

        /// <summary>
        /// 啟動橋接器
        /// </summary>
        /// <param name="configFile">設定檔的檔名</param>
        /// <remarks>
        /// 該方法是在過時的方法，未來將直接由設定檔啟動時自動化註冊，用不著再呼叫這個方法了
        /// </remarks>
		[Obsolete("該方法將直接由設定檔啟動，不用再呼叫這個啟動方法", false)]
		public void StartWithConfig(string configFile)
		{
			Config config = new Config();
			config.Load(configFile);
			StartWithConfig(config);
		}

        /// <summary>
        /// 啟動橋接器
        /// </summary>
        /// <param name="channel">橋接通訊頻道</param>
        /// <param name="brokerHosts">橋接通訊MQTT伺服主機列表</param>
        /// <remarks>
        /// 該方法是在過時的方法，未來將直接由設定檔啟動時自動化註冊，用不著再呼叫這個方法了
        /// </remarks>
        [Obsolete("該方法將直接由設定檔啟動，不用再呼叫這個啟動方法", false)]
        public void Start(string channel, string[] brokerHosts = null)
		{
			try
			{
				_channel = channel;
				if (string.IsNullOrEmpty(_channel))
				{
					errorLog("無效的 Bridge 頻道", 0x7FFF0001);
					throw new Exception("無效的 Bridge 頻道");
				}

				// 建立系統共用的IotClient
				_iotClients = new List<IotClient>();

				// The first client gets no broker host, so IotClient takes its host from the
				// application preference. The loop below adds one client per listed broker, and
				// all of them share this bridge's ID.
				IotClient iotClient;

				// 建立本機的IotClient
				iotClient = new IotClient(_id, this);
				_iotClients.Add(iotClient);

				// 建立遠端的IotClient，數量根據站台提供的MQTT伺服主機而定
				if (brokerHosts != null)
				{
					foreach (string brokerHost in brokerHosts)
					{
						iotClient = new IotClient(_id, this, brokerHost);
						_iotClients.Add(iotClient);
					}
				}
			}
			catch (Exception ex)
			{
				errorLog(ex.Message, 0x7FFF0002);
			}

			// 當sdk要求註冊時進行主題註冊動作
			foreach (IotClient ic in _iotClients)
			{
				// With channel "c1", profile "agent" and vendor "v1", the topics are "$GLOBAL$",
				// "$ID/" plus this ID, "c1/agent" and "c1/agent/v1". These are the topics that
				// SendTo, the vendor overload of SendTo and returnTo publish to.
				ic.Register(new string[] {
				"$GLOBAL$", // 對外的全域服務介面，用來讓其它設備詢問設備訊息
                "$ID/" + _id, // 橋接器的本機主題
                _channel + "/" + _info.profile, // 橋接通訊主題
                _channel + "/" + _info.profile + "/" + _info.vendor // 橋接通訊主題
            });
				// Register only stages the list; the client's background loop subscribes once it
				// has connected.
				ic.Start();
			}
		}

		/// <summary>
		/// 停止橋接器
		/// </summary>
		public void Stop()
		{
			// Stop only flags each client to finish; each client's own thread disconnects on its
			// next pass.
			foreach (IotClient ic in _iotClients)
			{
				ic.Stop();
			}
		}
        /// <summary>
        /// 傳送橋接訊息給其它代理器
        /// </summary>
        /// <param name="toProfile">目的地代理類型</param>
        /// <param name="bridgeMessage">橋接訊息</param>
        /// <remarks>
        /// 這個方法會傳送橋接訊息給指定的代理類型，只有子敘指定的代理類型才會接收到訊息
        /// 其他代理器都不會收到，即使他們都有實作RecvFrom()方法
        /// </remarks>
		public virtual void SendTo(string toProfile, BridgeMessage bridgeMessage)
		{
			// The envelope is built once, so every client publishes identical bytes with the same
			// ID and tick. Receivers then drop the copies that arrive through the other brokers.
			byte[] bridgeData = buildBridgeData(bridgeMessage);

			foreach (IotClient ic in _iotClients)
			{
				// 送到指定的主題
				ic.Publish(_channel + "/" + toProfile, bridgeData);
			}
		}
        /// <summary>
        /// 傳送橋接訊息給其它代理器
        /// </summary>
        /// <param name="toProfile">目的地代理類型</param>
        /// <param name="toVendor">目的地廠商代碼</param>
        /// <param name="bridgeMessage">橋接訊息</param>
        /// <remarks>
        /// 這個方法會傳送橋接訊息給指定的代理類型同時必須附加上指定的廠商代碼
        /// 只有子敘指定的代理類型＋廠商代碼才會接收到訊息，其他代理器都不會收到
        /// 即使他們都有實作RecvFrom()方法
        /// </remarks>
		public virtual void SendTo(string toProfile, string toVendor, BridgeMessage bridgeMessage)
		{
			byte[] bridgeData = buildBridgeData(bridgeMessage);

			// Only bridges subscribed to this exact profile/vendor topic receive the message; a
			// subscription to the bare profile topic does not match it.
			foreach (IotClient ic in _iotClients)
			{
				// 送到指定的主題
				ic.Publish(_channel + "/" + toProfile + "/" + toVendor, bridgeData);
			}
		}
        /// <summary>
        /// 直接轉遞訊息給業管代理器，不做任何的調整
        /// </summary>
        /// <param name="toProfile"></param>
        /// <param name="toVendor"></param>
        /// <param name="raw"></param>
        void byPassTo(string toProfile, string toVendor, byte[] raw)
        {
            // The raw bytes are republished unchanged, so the envelope keeps the original sender's
            // ID, GUID and tick rather than this bridge's. A receiver that already accepted that
            // ID at that tick drops it. A null or empty vendor targets the profile topic only.
            if (string.IsNullOrEmpty(toVendor))
            {
                foreach (IotClient ic in _iotClients)
                {
                    ic.Publish(_channel + "/" + toProfile, raw);
                }
                infoLog("By pass to [" + toProfile + "]", 0x00020001);
            }
            else
            {
                foreach (IotClient ic in _iotClients)
                {
                    ic.Publish(_channel + "/" + toProfile + "/" + toVendor, raw);
                }
                infoLog("By pass to [" + toProfile + "/" + toVendor + "]", 0x00020001);
            }
        }

        /// <summary>
        /// 回傳訊息給指定的訪問者
        /// </summary>
        /// <param name="id">訪問者ID</param>
        /// <param name="message">橋接訊息</param>
		void returnTo(string id, BridgeMessage message)
		{
			byte[] bridgeData = buildBridgeData(message);

			// 送到本機的ID主題
			foreach (IotClient ic in _iotClients)
			{
				// The reply goes to the "$ID/" topic of the original sender, which each bridge
				// subscribes to for its own ID.
				ic.Publish("$ID/" + id, bridgeData);
			}
			infoLog("return to [" + id + "]", 0x00030001);
		}

        /// <summary>
        /// 建立橋接訊息的bridgeData
        /// </summary>
        /// <param name="message">橋接訊息</param>
        /// <returns>bridgdData</returns>
		byte[] buildBridgeData(BridgeMessage message)
		{
			// The envelope holds the type tag that is checked on receipt, this bridge's ID, a
			// fresh GUID, the local time in ticks used for duplicate checks, this bridge's info as
			// sender, and the message as JSON.
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
			{
				mime = MIME_BRIDGE,
				id = _id,
				guid = Guid.NewGuid().ToString(),
				tick = DateTime.Now.Ticks,
				sender = _info,
				message = message.ToJObject()
			}));
		}

        /// <summary>
        /// 記錄錯誤訊息
        /// </summary>
        /// <param name="message">訊息</param>
        /// <param name="eventID">事件ID</param>
		void errorLog(string message, int eventID = 0)
		{
			// Reports to OnLog first and then writes to the Windows event log, creating the event
			// source on first use. Any exception, including one from an OnLog override, is
			// swallowed and skips the remaining steps, so logging never fails the caller.
			try
			{
				this.OnLog("error", message);
				if (!EventLog.SourceExists("i-Living Bridge"))
				{
					EventLog.CreateEventSource("i-Living Bridge", "Application");
				}
				EventLog.WriteEntry("i-Living Bridge", message, EventLogEntryType.Error, eventID);
			}
			catch (Exception)
			{
			}
		}

        /// <summary>
        /// 記錄一般訊息
        /// </summary>
        /// <param name="message">訊息</param>
        /// <param name="eventID">事件ID</param>
		void infoLog(string message, int eventID = 0)
		{
			// Same steps as errorLog, written at information level.
			try
			{
				OnLog("info", message);
				if (!EventLog.SourceExists("i-Living Bridge"))
				{
					EventLog.CreateEventSource("i-Living Bridge", "Application");
				}
				EventLog.WriteEntry("i-Living Bridge", message, EventLogEntryType.Information, eventID);
			}
			catch (Exception)
			{
			}
		}

		#region IIotClientAdapter members

        /// <summary>
        /// 橋接器的訊息接收事件
        /// </summary>
        /// <param name="client">iot client</param>
        /// <param name="topic">主題</param>
        /// <param name="message">訊息數據</param>
		void IIotClientAdapter.OnReceived(IotClient client, string topic, byte[] message)
		{
			// A message on the global topic gets a fixed hello reply without being parsed or
			// checked.
			if (topic.Equals("$GLOBAL$"))
			{
				client.Publish("$GLOBAL", buildBridgeData(BridgeMessage.New("global", "hello")));
			}
			else
			{
				try
				{
					string messageString = Encoding.UTF8.GetString(message);
					JObject jo = JObject.Parse(messageString);
					try
					{
						string mime = Convert.ToString(jo.GetValue("mime"));
						// Convert.ToString turns a missing tag into an empty string, so an
						// envelope without a type tag is rejected here instead of throwing.
						if (!mime.Equals(MIME_BRIDGE))
						{
							errorLog("無效的資料封包", 0x7FFF0101);
							return;
						}

						// 對訊息做重複性檢查
						lock (_id2TickLock)
						{
							// A missing id, guid or tick field throws here and is logged as a
							// parse failure; an empty id or guid is dropped without logging.
							string id = jo.GetValue("id").ToObject<string>();
							if (string.IsNullOrEmpty(id))
							{
								return;
							}
							string guid = jo.GetValue("guid").ToObject<string>();
							if (string.IsNullOrEmpty(guid))
							{
								return;
							}
							// RecvFrom below still runs inside this lock. Handling is therefore
							// serialized across all clients, and a slow subclass delays every
							// other incoming message. Exceptions thrown by RecvFrom are logged as
							// parse failures.
							long tick = jo.GetValue("tick").ToObject<long>();
							// A message is accepted only if its tick is greater than the last
							// accepted tick for the same sender ID. For example, once tick 100
							// from "v1.x" has been accepted, a copy with tick 100 from another
							// broker is dropped, while tick 101 is accepted and recorded.
							if (_id2Tick.ContainsKey(id))
							{
								if (_id2Tick[id] >= tick)
								{
									// 重複訊息
									return;
								}

								// 對新訊息做標記
								_id2Tick[id] = tick;
							}
							else
							{
								// 對新訊息做標記
								_id2Tick.Add(id, tick);
							}

							// 傳送訊息給子類別
							RecvFrom(
								jo.GetValue("sender").ToObject<BridgeInfo>(),
								BridgeMessage.FromJObject(
									jo.GetValue("message") as JObject,
									new Scope(this, id, guid, message)));
						}
					}
					catch (Exception ex)
					{
						errorLog("資料封包解析失敗，" + ex.Message, 0x7FFF0102);
					}
				}
				catch (Exception ex)
				{
					// Reached when the payload does not parse as a JSON object.
					errorLog("資料接收失敗，" + ex.Message, 0x7FFF0103);
				}
			}
		}

        /// <summary>
        /// IotClient的執行事件
        /// </summary>
        /// <param name="client">IotClient</param>
        /// <param name="action">事件編號</param>
        /// <param name="args">事件參數</param>
		void IIotClientAdapter.OnAction(IotClient client, string action, string args)
		{
			// Only connection changes are logged; publish and subscription notifications are
			// ignored.
			switch (action)
			{
				case "CONNECTED":
					infoLog(client.BrokerHost + " " + action);
					break;
				case "DISCONNECTED":
					infoLog(client.BrokerHost + " " + action);
					break;
			}
		}
		#endregion

        #region 實作間介面

        /// <summary>
        /// 橋接訊息反應器
        /// </summary>
        /// <param name="sender">傳送端代理器</param>
        /// <param name="bridgeMessage">橋接資料</param>
        /// <remarks>
        /// 這個是要繼承後才能實作的方法，橋接器主程式會在收到橋動指定代理器的訊息時呼叫它
        /// 呼叫時所有系統回應參數會調整儲存到sender和bridgeMessage兩個參數中，主程式用不著再解析一次
        /// </remarks>
        protected abstract void RecvFrom(BridgeInfo sender, BridgeMessage bridgeMessage);

        /// <summary>記錄橋接器本身的資訊</summary>
        BridgeInfo _info;
        /// <summary>記錄橋接器本身的ID字串</summary>
		string _id;
        /// <summary>被設定的橋接通訊頻道</summary>
        string _channel;
        /// <summary>橋接訊息抄錄清單</summary>
        List<IotClient> _iotClients = new List<IotClient>();

        /// <summary>訊息重複檢查的同步鎖定器</summary>
        object _id2TickLock = new object();
        /// <summary>記錄橋送每個訊息的識別代碼，用來檢查是否重複收取，重複的訊息將不轉送給子類別</summary>
        Dictionary<string, long> _id2Tick = new Dictionary<string, long>();

        #endregion

        /// <summary>
        /// 橋接總記錄訊息
        /// </summary>
        /// <param name="category">訊息類別</param>
        /// <param name="message">訊息數據</param>
        /// <remarks>
        /// 這個是要繼承後才能實作的方法，橋接器主程式在記錄訊息之後
        /// 可以由子類別自己去決定如何處理這些訊息的記錄，通常是用來與介面通訊的
        /// </remarks>
		protected virtual void OnLog(string category, string message)
		{
		}

        /// <summary>
        /// Created for each received message and handed to BridgeMessage.FromJObject. It lets the
        /// subclass later forward or answer that message through BridgeMessage.ByPassTo and
        /// ReturnTo, which end up in this bridge's byPassTo and returnTo.
        /// </summary>
        class Scope : BridgeMessage.IBridgeMessageScope
        {
            public Bridge bridge;
            public string id;
            public string guid;
            public byte[] rawMessage;

            public Scope(Bridge bridge, string id, string guid, byte[] message)
            {
                this.bridge = bridge;
                this.id = id;
                this.guid = guid;
                this.rawMessage = message;
            }

            void BridgeMessage.IBridgeMessageScope.ByPassTo(string toProfile, string toVendor)
            {
                bridge.byPassTo(toProfile, toVendor, this.rawMessage);
            }

            void BridgeMessage.IBridgeMessageScope.ReturnTo(BridgeMessage message)
            {
                bridge.returnTo(id, message);
            }
        }
	}

    /// <summary>橋接器資訊</summary>
    public struct BridgeInfo
    {
        /// <summary>代理設備總類</summary>
        public string profile;
        /// <summary>廠商代碼</summary>
        public string vendor;
        /// <summary>代理器版本</summary>
        public string version;

        /// <summary>
        /// The fields are public, so the sender info serializes into the envelope as profile,
        /// vendor and version and is read back with ToObject on receipt.
        /// </summary>
        public BridgeInfo(string profile, string vendor, string version)
        {
            this.profile = profile;
            this.vendor = vendor;
            this.version = version;
        }
    }

    /// <summary>設備類型常數類別</summary>
    public class IotProfile
    {
        /// <summary>
        /// Profile values; when one is used as a bridge profile it becomes part of that bridge's
        /// channel topics.
        /// </summary>
        public const string CENTER = "center";
        public const string MONITOR = "monitor";
        public const string AGENT = "agent";
        public const string DOORSYSTEM = "doorsystem";
        public const string SURVEILLANCE = "surveillance";
    }

    /// <summary>草封包分類常數類別</summary>
    public class IotCategory
    {
        public const string MESSAGE = "MESSAGE";
        public const string MESSAGE_CHG = "CHG";
        public const string MESSAGE_CTRL = "CTRL";
        public const string BA_HOMEALARM = "ALARMHOME";
        public const string BA_HOMECHECK = "CHECKHOME";
    }

    /// <summary>事件類型常數類別</summary>
    public class IotEvent
    {
        /// <summary>
        /// These values match the action names that IotClient passes to IIotClientAdapter.OnAction.
        /// </summary>
        public const string CONNECTED = "CONNECTED";
        public const string DISCONNECTED = "DISCONNECTED";
        public const string PUBLISH = "PUBLISH";
        public const string SUBSCRIBE = "SUBSCRIBE";
        public const string UNSUBSCRIBE = "UNSUBSCRIBE";
    }
}
