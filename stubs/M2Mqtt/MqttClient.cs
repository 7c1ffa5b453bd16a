// Stand-in for the M2Mqtt client library (uPLibrary.Networking.M2Mqtt), which no package registry serves.
// A small MQTT 3.1.1 client over plain TCP with only the members that src/welneTia/IotUtility/IotComponent.cs uses,
// written from those callers and the MQTT 3.1.1 specification (OASIS Standard, 29 October 2014):
// connect and acknowledgement, publish at QoS 0 and 1, subscribe, unsubscribe, keep-alive pings,
// and a reader that raises the events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using uPLibrary.Networking.M2Mqtt.Exceptions;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// 加密協定 (this stand-in speaks plain TCP only)
    /// </summary>
    public enum MqttSslProtocols
    {
        None
    }

    /// <summary>
    /// MQTT 3.1.1 客戶端
    /// </summary>
    public class MqttClient
    {
        /// <summary>Keep alive 秒數</summary>
        const ushort KEEP_ALIVE = 60;
        /// <summary>連線及等待回應的逾時毫秒數</summary>
        const int TIMEOUT = 30000;

        // 封包類型 (MQTT 3.1.1 2.2.1)
        const int CONNECT = 1;
        const int CONNACK = 2;
        const int PUBLISH = 3;
        const int PUBACK = 4;
        const int SUBSCRIBE = 8;
        const int SUBACK = 9;
        const int UNSUBSCRIBE = 10;
        const int UNSUBACK = 11;
        const int PINGREQ = 12;
        const int DISCONNECT = 14;

        string _host;
        int _port;
        TcpClient _tcp;
        NetworkStream _stream;
        /// <summary>寫入鎖定器</summary>
        object _writeLock = new object();
        /// <summary>回應、接收佇列及狀態的鎖定器</summary>
        object _sync = new object();
        /// <summary>收到的回應 (PUBACK, SUBACK, UNSUBACK)，以封包ID為鍵</summary>
        Dictionary<ushort, byte[]> _acks = new Dictionary<ushort, byte[]>();
        /// <summary>等待發出事件的訊息</summary>
        Queue<MqttMsgPublishEventArgs> _received = new Queue<MqttMsgPublishEventArgs>();
        ushort _lastId;
        bool _open;
        bool _closing;
        int _lastRead;
        Timer _pinger;

        /// <summary>和主機中斷</summary>
        public event EventHandler ConnectionClosed;
        /// <summary>收到訊息</summary>
        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        /// <summary>
        /// 建構MQTT客戶端
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol, RemoteCertificateValidationCallback userCertificateValidationCallback)
        {
            // A secure connection throws here, unlike M2Mqtt, which opens a TLS stream using the
            // given certificates, protocol and validation callback; so in this stub those four
            // arguments never take effect.
            if (secure)
            {
                throw new NotSupportedException("the M2Mqtt stand-in speaks plain TCP only");
            }
            _host = brokerHostName;
            _port = brokerPort;
        }

        /// <summary>
        /// 連線並登入，主機拒絕時抛出 MqttCommunicationException
        /// </summary>
        public void Connect(string clientId, string username, string password)
        {
            _tcp = new TcpClient();
            try
            {
                if (!_tcp.ConnectAsync(_host, _port).Wait(TIMEOUT))
                {
                    throw new MqttCommunicationException("connect timed out");
                }
                _stream = _tcp.GetStream();
                _tcp.ReceiveTimeout = TIMEOUT;

                // 可變標頭：協定名稱、層級4、旗標、keep alive；內容：ID、使用者、密碼 (3.1)
                MemoryStream body = new MemoryStream();
                writeString(body, "MQTT");
                body.WriteByte(4);
                body.WriteByte((byte)(0x02 | (username != null ? 0x80 : 0) | (password != null ? 0x40 : 0)));
                writeUInt16(body, KEEP_ALIVE);
                writeString(body, clientId);
                if (username != null)
                {
                    writeString(body, username);
                }
                if (password != null)
                {
                    writeString(body, password);
                }
                send(CONNECT << 4, body.ToArray());

                byte header;
                byte[] ack = readPacket(out header);
                if (header >> 4 != CONNACK || ack.Length != 2)
                {
                    throw new MqttCommunicationException("no CONNACK");
                }
                // A refused connection throws here and Connect returns nothing, whereas M2Mqtt's
                // Connect returns the broker's CONNACK return code as a byte and leaves the caller
                // to check it.
                if (ack[1] != 0)
                {
                    throw new MqttCommunicationException("connection refused, return code " + ack[1]);
                }
                _tcp.ReceiveTimeout = 0;
            }
            catch (Exception)
            {
                _tcp.Close();
                throw;
            }

            _open = true;
            _lastRead = Environment.TickCount;
            _pinger = new Timer(ping, null, KEEP_ALIVE * 500, KEEP_ALIVE * 500);
            new Thread(reader) { IsBackground = true }.Start();
            new Thread(dispatcher) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 發布訊息，QoS 1 時等待 PUBACK
        /// </summary>
        public void Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            MemoryStream body = new MemoryStream();
            writeString(body, topic);
            ushort id = 0;
            if (qosLevel > 0)
            {
                id = nextId();
                writeUInt16(body, id);
            }
            body.Write(message, 0, message.Length);
            // Publish returns only after the PUBACK, or throws after TIMEOUT; M2Mqtt's Publish
            // instead queues the message, returns its message id at once and reports delivery
            // through its MqttMsgPublished event.
            send(PUBLISH << 4 | qosLevel << 1 | (retain ? 1 : 0), body.ToArray());
            // M2Mqtt also supports QoS 2. In this stub, QoS 2 waits for a PUBACK, but the reader
            // ignores the broker's PUBREC, so that wait ends only by timing out.
            if (qosLevel > 0)
            {
                waitAck(id);
            }
        }

        /// <summary>
        /// 訂閱主題並等待 SUBACK，主機拒絕任一主題時抛出 MqttCommunicationException
        /// </summary>
        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            MemoryStream body = new MemoryStream();
            ushort id = nextId();
            writeUInt16(body, id);
            for (int i = 0; i < topics.Length; i++)
            {
                writeString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            send(SUBSCRIBE << 4 | 0x02, body.ToArray());
            // The call blocks until SUBACK and turns a refused topic into an exception. M2Mqtt's
            // Subscribe returns the message id at once and raises MqttMsgSubscribed; Unsubscribe
            // differs from M2Mqtt in the same way, with MqttMsgUnsubscribed.
            byte[] ack = waitAck(id);
            for (int i = 2; i < ack.Length; i++)
            {
                if (ack[i] == 0x80)
                {
                    throw new MqttCommunicationException("subscription refused: " + topics[i - 2]);
                }
            }
        }

        /// <summary>
        /// 取消訂閱並等待 UNSUBACK
        /// </summary>
        public void Unsubscribe(string[] topics)
        {
            MemoryStream body = new MemoryStream();
            ushort id = nextId();
            writeUInt16(body, id);
            foreach (string topic in topics)
            {
                writeString(body, topic);
            }
            send(UNSUBSCRIBE << 4 | 0x02, body.ToArray());
            waitAck(id);
        }

        /// <summary>
        /// 中斷連線 (不發出 ConnectionClosed)
        /// </summary>
        public void Disconnect()
        {
            _closing = true;
            try
            {
                send(DISCONNECT << 4, new byte[0]);
            }
            finally
            {
                close();
            }
        }

        /// <summary>
        /// 讀取封包：回應交給等待者，訊息交給事件執行緒
        /// </summary>
        void reader()
        {
            try
            {
                while (true)
                {
                    byte header;
                    byte[] body = readPacket(out header);
                    // 任何封包 (包括 PINGRESP) 都表示連線仍在
                    _lastRead = Environment.TickCount;
                    switch (header >> 4)
                    {
                        case PUBLISH:
                            received(header, body);
                            break;
                        case PUBACK:
                        case SUBACK:
                        case UNSUBACK:
                            lock (_sync)
                            {
                                _acks[(ushort)(body[0] << 8 | body[1])] = body;
                                Monitor.PulseAll(_sync);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            close();
        }

        /// <summary>
        /// 收到 PUBLISH (3.3)：QoS 1 回覆 PUBACK，訊息排入事件佇列 (訂閱只用 QoS 0、1)
        /// </summary>
        void received(byte header, byte[] body)
        {
            int length = body[0] << 8 | body[1];
            string topic = Encoding.UTF8.GetString(body, 2, length);
            int pos = 2 + length;
            if ((header >> 1 & 0x03) > 0)
            {
                send(PUBACK << 4, new byte[] { body[pos], body[pos + 1] });
                pos += 2;
            }
            byte[] message = new byte[body.Length - pos];
            Array.Copy(body, pos, message, 0, message.Length);
            lock (_sync)
            {
                _received.Enqueue(new MqttMsgPublishEventArgs(topic, message));
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// 事件執行緒：讓處理者可以在事件中再發布訊息而不擋住讀取
        /// </summary>
        void dispatcher()
        {
            while (true)
            {
                MqttMsgPublishEventArgs e;
                lock (_sync)
                {
                    while (_received.Count == 0 && _open)
                    {
                        Monitor.Wait(_sync);
                    }
                    if (_received.Count == 0)
                    {
                        return;
                    }
                    e = _received.Dequeue();
                }
                EventHandler<MqttMsgPublishEventArgs> handler = MqttMsgPublishReceived;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// Keep alive (3.1.2.10)：每半個週期送 PINGREQ，整個週期沒收到任何封包就斷線
        /// </summary>
        void ping(object state)
        {
            try
            {
                if (Environment.TickCount - _lastRead > KEEP_ALIVE * 1000)
                {
                    throw new MqttCommunicationException("no PINGRESP");
                }
                send(PINGREQ << 4, new byte[0]);
            }
            catch (Exception)
            {
                close();
            }
        }

        /// <summary>
        /// 關閉連線，喚醒等待者，非主動中斷時發出 ConnectionClosed
        /// </summary>
        void close()
        {
            lock (_sync)
            {
                if (!_open)
                {
                    return;
                }
                _open = false;
                Monitor.PulseAll(_sync);
            }
            _pinger.Dispose();
            _tcp.Close();
            EventHandler handler = ConnectionClosed;
            if (!_closing && handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 等待指定封包ID的回應
        /// </summary>
        byte[] waitAck(ushort id)
        {
            int end = Environment.TickCount + TIMEOUT;
            lock (_sync)
            {
                byte[] ack;
                while (!_acks.TryGetValue(id, out ack))
                {
                    int left = end - Environment.TickCount;
                    if (!_open || left <= 0)
                    {
                        throw new MqttCommunicationException("no acknowledgement for packet " + id);
                    }
                    Monitor.Wait(_sync, left);
                }
                _acks.Remove(id);
                return ack;
            }
        }

        ushort nextId()
        {
            lock (_sync)
            {
                _lastId = (ushort)(_lastId % 65535 + 1);
                return _lastId;
            }
        }

        /// <summary>
        /// 送出封包：固定標頭 (類型及旗標、剩餘長度) 加內容 (2.2)
        /// </summary>
        void send(int header, byte[] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)header);
            int length = body.Length;
            do
            {
                byte b = (byte)(length % 128);
                length /= 128;
                packet.WriteByte((byte)(length > 0 ? b | 0x80 : b));
            }
            while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (_writeLock)
            {
                _stream.Write(packet.GetBuffer(), 0, (int)packet.Length);
            }
        }

        byte[] readPacket(out byte header)
        {
            header = readBytes(1)[0];
            int length = 0;
            int shift = 0;
            byte b;
            do
            {
                b = readBytes(1)[0];
                length |= (b & 0x7F) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);
            return readBytes(length);
        }

        byte[] readBytes(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new MqttCommunicationException("connection closed by the broker");
                }
                read += n;
            }
            return buffer;
        }

        static void writeUInt16(MemoryStream body, ushort value)
        {
            body.WriteByte((byte)(value >> 8));
            body.WriteByte((byte)value);
        }

        /// <summary>UTF-8 字串：2位元組長度加內容 (1.5.3)</summary>
        static void writeString(MemoryStream body, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writeUInt16(body, (ushort)bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }
    }
}
