/*
 * Keeps a UDP registration with a peer server and hands every datagram it receives to an adapter.
 * Start resolves the host:port preference to an IPv4 endpoint, binds an ephemeral local port,
 * sends the register message and waits up to REGISTER_TIMEOUT_MILLI_SECONDS for any reply. Only
 * after that reply does a background thread loop on ReceiveFrom, passing a copy of each datagram
 * to the adapter. Stop sends the unregister message and closes the socket, which makes the blocked
 * receive throw and ends the thread. Start and Stop share the socket through the _socket field.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sytetro.Net.PeerUtility
{
    /// <summary>
    /// 點對點客戶端收到資料包時的事件
    /// </summary>
    public interface IPeerClientAdapter
    {
        void OnPeerClientReceive(EndPoint senderRemote, byte[] data);
    }

    /// <summary>
    /// 點對點客戶端：以 UDP 向 Peer Server (Pref "/app/PeerUtility/PeerServer"，host:port) 登記識別碼，
    /// 之後 Peer Server 轉來的每個資料包 ("sender/EVENT;args") 都交給 adapter。
    /// 登記送出 "{id}/REGISTER;{name}" 並等待伺服器回覆一個資料包；停止時送出 "{id}/UNREGISTER"。
    /// </summary>
    public class PeerClient
    {
        /// <summary>
        /// 3000 ms, so Start gives up after three seconds without a reply.
        /// </summary>
        public static readonly int REGISTER_TIMEOUT_MILLI_SECONDS = 3000;

        private IPeerClientAdapter _adapter = null;
        private Socket _socket = null;
        private EndPoint _server = null;
        private Thread _receiveThread = null;
        private string _id = null;

        public PeerClient(IPeerClientAdapter adapter)
        {
            _adapter = adapter;
        }

        /// <summary>
        /// 以 id 向 Peer Server 登記，收到伺服器的回覆後開始接收
        /// </summary>
        public void Start(string id, string name)
        {
            string host = global::CALDERIX.Utility.Pref.GetString("/app/PeerUtility/PeerServer", null);
            if (string.IsNullOrEmpty(host))
            {
                throw new Exception("[/app/PeerUtility/PeerServer] must be set");
            }
            // The preference must be "host:port"; without a ':' part, hostPort[1] throws
            // IndexOutOfRangeException.
            string[] hostPort = host.Split(':');
            // The first IPv4 address is used; if the host has none, Find returns null and the
            // IPEndPoint constructor throws.
            IPAddress address = Array.Find(Dns.GetHostAddresses(hostPort[0]), a => a.AddressFamily == AddressFamily.InterNetwork);
            _server = new IPEndPoint(address, int.Parse(hostPort[1]));
            _id = id;

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the operating system pick a free local port.
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            _socket.ReceiveTimeout = REGISTER_TIMEOUT_MILLI_SECONDS;
            Send(_id + "/REGISTER;" + name);
            try
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                // The reply's contents and sender are not checked; any datagram arriving within
                // the timeout counts as success.
                _socket.ReceiveFrom(new byte[1024], ref remote);
            }
            catch (Exception ex)
            {
                _socket.Close();
                throw new Exception("無法登記：" + host + "/" + _id, ex);
            }
            // A timeout of 0 means wait forever, so the receive thread blocks until data arrives
            // or the socket is closed.
            _socket.ReceiveTimeout = 0;

            _receiveThread = new Thread(ReceiveWork);
            // As a background thread it does not keep the process alive after the foreground
            // threads end.
            _receiveThread.IsBackground = true;
            _receiveThread.Start();
        }

        /// <summary>
        /// 取消登記並停止接收
        /// </summary>
        public void Stop()
        {
            // Calling Stop before Start, or a second time, does nothing.
            if (_socket == null)
            {
                return;
            }
            try
            {
                // A failed unregister send is ignored, so the socket is still closed.
                Send(_id + "/UNREGISTER");
            }
            catch (Exception)
            {
            }
            _socket.Close();
            _socket = null;
        }

        private void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            _socket.SendTo(data, _server);
        }

        private void ReceiveWork()
        {
            // A local copy lets the loop keep its socket after Stop sets the field to null.
            Socket socket = _socket;
            // 65536 bytes is enough for the largest UDP datagram.
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    int size = socket.ReceiveFrom(buffer, ref remote);
                    // Each datagram is copied into its own array, because the shared buffer is
                    // overwritten by the next receive.
                    byte[] data = new byte[size];
                    Array.Copy(buffer, data, size);
                    _adapter.OnPeerClientReceive(remote, data);
                }
            }
            catch (Exception)
            {
                // the socket was closed by Stop()
            }
        }
    }
}
