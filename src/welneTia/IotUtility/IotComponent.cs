/*
 * Wraps one MQTT connection to a single broker behind a background thread that connects,
 * subscribes, drains an outgoing queue and reconnects after a loss. Start moves the client from
 * finished to initializing and launches runner. Every 100 ms, runner acts on the current state
 * under one lock: it connects and subscribes while initializing or lost, publishes queued items
 * when ready, and disconnects and exits when finished. Publish and Register never touch the
 * connection; they only queue an item or stage a topic list for runner to apply. Incoming messages
 * and state changes go to an IIotClientAdapter, and the connection-closed callback puts the client
 * back into the lost state.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using uPLibrary.Networking.M2Mqtt.Exceptions;

namespace welneTia.IotUtility
{
    /// <summary>
    /// IOT 客戶端
    /// 設計給平台化專案使用的通訊公用元件
    /// </summary>
    public class IotClient
    {
        #region 類別內部使用的類型
        /// <summary>
        /// 佇列中發布項目
        /// </summary>
        private class PublishItem
        {
            /// <summary>
            /// Exactly one of message and data is set, depending on which constructor is used;
            /// processRunner checks message against null to choose between them.
            /// </summary>
            public string topic;
            public string message;
            public byte[] data;
            public bool retain;

            public PublishItem(string topic, string message, bool retain)
            {
                this.topic = topic;
                this.message = message;
                this.data = null;
                this.retain = retain;
            }

            public PublishItem(string topic, byte[] data, bool retain)
            {
                this.topic = topic;
                this.message = null;
                this.data = data;
                this.retain = retain;
            }
        }
        #endregion

        #region 常數定義

        /// <summary>客戶端狀態-初始化中</summary>
        const int STATE_INIT = 0;
        /// <summary>客戶端狀態-可通訊</summary>
        const int STATE_READY = 1;
        /// <summary>客戶端狀態-失去連線</summary>
        const int STATE_LOST = 2;
        /// <summary>客戶端狀態-腳本執行</summary>
        const int STATE_SCRIPT = 3;
        /// <summary>客戶端狀態-處理完成</summary>
        const int STATE_FINISH = 4;
        #endregion

        #region 狀態所屬的實例參數

        /// <summary>狀態同步鎖定器</summary>
        object _stateLock;
        /// <summary>客戶端狀態</summary>
        int _state;
        /// <summary>目前的Broker IP及Port</summary>
        string _brokerHost;
        /// <summary>識別ID，也是這個用戶端在系統中的唯一識別ID</summary>
        string _id;
        /// <summary>訂閱主題清單</summary>
        string[] _topics;
        /// <summary>更新的訂閱主題清單</summary>
        string[] _nextTopics;
        /// <summary>服務的執行緒</summary>
        Thread _thread;

        #endregion

        /// <summary>
        /// 適配器
        /// </summary>
        IIotClientAdapter _adapter;

        /// <summary>
        /// MQTT客戶端
        /// </summary>
        MqttClient _client;

        /// <summary>
        /// 發布項目清單
        /// </summary>
        Queue<PublishItem> _publishItems;

        #region 實體建構，連線管理

        /// <summary>
        /// 建構MQTT客戶器
        /// </summary>
        /// <param name="id">識別ID</param>
        /// <param name="adapter">適配器，系統在不同的狀態可能會呼叫此適配器的功能</param>
        /// <param name="brokerHost">IP:port</param>
        public IotClient(string id, IIotClientAdapter adapter = null, string brokerHost = null)
        {
            _id = id;
            _topics = null;
            _stateLock = new object();
            // Starting in the finished state is what allows the first Start call to proceed.
            _state = STATE_FINISH;

            if (string.IsNullOrEmpty(brokerHost))
            {
                // Without an explicit host, the broker is read from an application preference,
                // which falls back to a built-in default.
                _brokerHost = global::CALDERIX.Utility.Pref.GetString("/app/IotUtility/BrokerHost", "192.168.8.24:1883");
            }
            else
            {
                _brokerHost = brokerHost;
            }

            _adapter = adapter;
            _client = null;
            _publishItems = new Queue<PublishItem>();
        }

        /// <summary>
        /// 啟動非同步服務
        /// </summary>
        public void Start()
        {
            // 切換狀態為進行中
            lock (_stateLock)
            {
                // Start proceeds only from the finished state; while the client is running, a
                // second call does nothing.
                if (_state != STATE_FINISH)
                {
                    return;
                }
                _state = STATE_INIT;
            }

            // 啟用背景執行緒
            _thread = new Thread(runner);
            _thread.Start();
        }

        /// <summary>
        /// 停止服務
        /// </summary>
        public void Stop()
        {
            // 切換狀態到結束中
            lock (_stateLock)
            {
                if (_state == STATE_FINISH)
                {
                    return;
                }
                // Only the flag changes here. Runner sees it on its next pass, calls processFinish
                // and ends the thread, so the disconnect happens asynchronously.
                _state = STATE_FINISH;
            }
        }

        /// <summary>
        /// 註冊主題清單
        /// </summary>
        /// <param name="topics"></param>
        public void Register(string[] topics)
        {
            // 要求切換列表
            lock (_stateLock)
            {
                // The list is only staged. Runner adopts it when connecting, or processRunner
                // swaps the subscriptions once the client is ready. A later call made before the
                // list is applied replaces the earlier one.
                _nextTopics = topics;
            }
        }
        #endregion

        #region 訊息接收與傳送

        /// <summary>
        /// 發送訊息
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="message"></param>
        /// <param name="retain">是否要儲存這個訊息，當有設備要訂閱時會先收到這個訊息，但我們不建議在控制訊息時使用這要求，可能會導致設備下次上線時執行不應該執行的操作</param>
        public void Publish(string topic, string message, bool retain = false)
        {
            // 將訊息推入等待佇列
            lock (_stateLock)
            {
                // Items accumulate in any state, including before Start and while disconnected,
                // and are sent in order once the client is ready.
                _publishItems.Enqueue(new PublishItem(topic, message, retain));
            }
        }

        /// <summary>
        /// 發送訊息
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="data"></param>
        /// <param name="retain">是否要儲存這個訊息，當有設備要訂閱時會先收到這個訊息，但我們不建議在控制訊息時使用這要求，可能會導致設備下次上線時執行不應該執行的操作</param>
        public void Publish(string topic, byte[] data, bool retain = false)
        {
            // 將訊息推入等待佇列
            lock (_stateLock)
            {
                _publishItems.Enqueue(new PublishItem(topic, data, retain));
            }
        }
        #endregion

        #region 客戶端用工作排程   

        /// <summary>
        /// 服務迴圈
        /// </summary>
        void runner()
        {
            // Each pass holds _stateLock for its whole step, including connection attempts and
            // publishing, so Publish and Register callers wait while that step runs. Adapter
            // callbacks raised inside a step also run under the lock; because Monitor locks are
            // reentrant, a handler can call Publish on this client without blocking.
            while (true)
            {
                lock (_stateLock)
                {
                    switch (_state)
                    {
                        case STATE_INIT:
                        case STATE_LOST:
                            {
                                // 取得最新的訂閱清單
                                if (_nextTopics != null)
                                {
                                    // A staged list is adopted before connecting, so topics
                                    // registered before Start or during an outage are subscribed
                                    // on the next connection.
                                    _topics = _nextTopics;
                                    _nextTopics = null;
                                }

                                // 初始化，連線，公告及訂閱
                                if (processInit())
                                {
                                    _state = STATE_READY;
                                }
                                else
                                {
                                    // A failed attempt leaves the client lost, so it retries on
                                    // every pass until it connects or is stopped.
                                    _state = STATE_LOST;
                                }
                            }
                            break;
                        case STATE_READY:
                            {
                                // 將等待項目抛出
                                processRunner();
                            }
                            break;
                        case STATE_FINISH:
                            {
                                // 最後的清理工作
                                processFinish();
                                return;
                            }
                    }
                }
                // This pause sets both the reconnect retry rate and the longest wait before queued
                // items are sent.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 初始化，連線，公告及訂閱
        /// </summary>
        /// <returns></returns>
        bool processInit()
        {
            try
            {
                string brokerIP;
                int brokerPort;
                // For example, "h:1883" gives host h and port 1883, while a host without a colon
                // uses port 9443. A non-numeric port throws, and the attempt counts as failed.
                int pos = _brokerHost.IndexOf(':');
                if (pos < 0)
                {
                    brokerIP = _brokerHost;
                    brokerPort = 9443;
                }
                else
                {
                    brokerIP = _brokerHost.Substring(0, pos);
                    brokerPort = int.Parse(_brokerHost.Substring(pos + 1));
                }

                // The third argument sets secure to false; the validation callback is still
                // supplied.
                _client = new MqttClient(brokerIP, brokerPort, false, null, null,MqttSslProtocols.None,RemoteCertificateValidationCallback);
                _client.Connect(_id, "welnetia", "<mqtt-password>");
                // Handlers are attached only after Connect succeeds, so a failed connect leaves no
                // handler behind. They are detached again in processFinish or when the connection
                // closes.
                _client.ConnectionClosed += client_ConnectionClosed;
                _client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
                // Passing null as the old list means this only subscribes; nothing is unsubscribed
                // on a fresh connection.
                processResubscribe(null, _topics);
                onAction("CONNECTED");
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        
        /// <summary>
        /// 處理發送佇列的中的等待項目
        /// </summary>
        void processRunner()
        {
            // If the swap fails, _nextTopics stays set, so the swap is tried again on the next
            // pass.
            if (_nextTopics != null)
            {
                try
                {
                    processResubscribe(_topics, _nextTopics);
                    _nextTopics = null;

                }
                catch (Exception)
                {
                }
            }
            while (_publishItems.Count > 0)
            {
                // The item is dequeued only after a successful publish. A failed item therefore
                // stays at the head and is retried after reconnecting, and later items never
                // overtake it.
                PublishItem publishItem = _publishItems.Peek();
                try
                {
                    if (publishItem.message != null)
                    {
                        _client.Publish(
                            publishItem.topic,
                            Encoding.UTF8.GetBytes(publishItem.message),
                            uPLibrary.Networking.M2Mqtt.Messages.MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE,
                            publishItem.retain);
                        _publishItems.Dequeue();
                        onAction("PUBLISH", publishItem.topic + ";" + publishItem.message);
                    }
                    else
                    {
                        _client.Publish(
                            publishItem.topic,
                            publishItem.data,
                            uPLibrary.Networking.M2Mqtt.Messages.MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE,
                            publishItem.retain);
                        _publishItems.Dequeue();
                        // The data variant reports its size in the current culture's number
                        // format, for example "t;1,024 bytes".
                        onAction("PUBLISH", publishItem.topic + ";" + publishItem.data.Length.ToString("N0") + " bytes");
                    }
                }
                catch (Exception)
                {
                    // return期間若發現已經中斷連線就離開
                    return;
                }
            }
        }
        
        /// <summary>
        /// 重置訂閱主題
        /// </summary>
        /// <param name="oldTopics"></param>
        /// <param name="newTopics"></param>
        void processResubscribe(string[] oldTopics, string[] newTopics)
        {
            if (oldTopics != null && oldTopics.Length > 0)
            {
                _client.Unsubscribe(oldTopics);
                onAction("UNSUBSCRIBE", string.Join(",", oldTopics));
            }

            if (newTopics != null && newTopics.Length > 0)
            {
                // Every topic is subscribed at QoS 1 (at least once); the QoS array runs parallel
                // to the topic array.
                byte[] qosLevels = new byte[newTopics.Length];

                for (int i = 0; i < newTopics.Length; i++)
                {
                    qosLevels[i] = uPLibrary.Networking.M2Mqtt.Messages.MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE;
                }

                _client.Subscribe(newTopics, qosLevels);
                onAction("SUBSCRIBE", string.Join(",", newTopics));
            }

            // The recorded list is what the next resubscription unsubscribes from and what a
            // reconnect subscribes again.
            _topics = newTopics;
        }

        /// <summary>
        /// 清理、斷線
        /// </summary>
        void processFinish()
        {
            // Any exception here is swallowed so that runner still exits; in that case
            // DISCONNECTED is not reported.
            try
            {
                _client.MqttMsgPublishReceived -= client_MqttMsgPublishReceived;
                _client.ConnectionClosed -= client_ConnectionClosed;
                _client.Disconnect();
                _client = null;
                onAction("DISCONNECTED");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 收到訊息的事件
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">Published message</param>
        void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // Called from the MQTT client's event, outside _stateLock and outside runner's loop.
            _adapter.OnReceived(this, e.Topic, e.Message);
        }

        /// <summary>
        /// 和主機中斷的事件
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void client_ConnectionClosed(object sender, EventArgs e)
        {
            // 和主機中斷時進行善後工作和重啟連線
            lock (_stateLock)
            {
                // A close caused by Stop keeps the finished state, so runner still exits.
                // Otherwise the client becomes lost, and runner reconnects on its next pass with
                // the current topic list.
                if (_state != STATE_FINISH)
                {
                    _state = STATE_LOST;
                }
                _client.MqttMsgPublishReceived -= client_MqttMsgPublishReceived;
                _client.ConnectionClosed -= client_ConnectionClosed;
                _client = null;
            }
            // Raised after the lock has been released.
            onAction("DISCONNECTED");
        }

        /// <summary>
        /// 檢查相關憑證
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when validation reported no policy errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// 呼叫事件適配器
        /// </summary>
        /// <param name="action"></param>
        /// <param name="args"></param>
        void onAction(string action, string args = null)
        {
            // Adapter exceptions are swallowed so that a failing handler cannot interrupt the
            // state machine or the publish loop.
            if (_adapter != null)
            {
                try
                {
                    _adapter.OnAction(this, action, args);
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion 
        

        /// <summary>
        /// 取得當前的broker服務IP:Port組合
        /// </summary>
        public string BrokerHost
        {
            get { return _brokerHost; }
        }
    }

    /// <summary>
    /// IotClient 適配器介面
    /// </summary>
    public interface IIotClientAdapter
    {
        /// <summary>收到訊息</summary>
        /// <param name="client">IotClient</param>
        /// <param name="topic">主題</param>
        /// <param name="message">訊息數據</param>
        void OnReceived(IotClient client, string topic, byte[] message);

        /// <summary>執行事件</summary>
        /// <param name="client">IotClient</param>
        /// <param name="action">事件編號</param>
        /// <param name="args">事件參數</param>
        void OnAction(IotClient client, string action, string args);
    }
}
