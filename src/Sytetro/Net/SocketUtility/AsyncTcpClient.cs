/*
 * Wraps TcpClient in an event-driven client built on Begin/End callbacks, raising the abstract
 * on... hooks from those callbacks as well as from the calling thread. The host-name constructor
 * resolves DNS in the background, and Connect blocks until that lookup finishes. A successful
 * connect, or a socket that is already connected, starts a read loop that hands each received
 * chunk to onAsyncClientReceived and re-arms itself with the same buffer. Write failures and an
 * end-of-stream read go through Disconnect, which closes the socket and raises
 * onAsyncClientDisconnected.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Sytetro.Net.SocketUtility
{
    /// <summary>
    /// 以非同步方式使用的 TCP 客戶端
    /// </summary>
    public abstract class AsyncTcpClient
    {
        #region Events - AsyncTcpClient 的事件函式

        /// <summary>
        /// 當非同步 TCP 客戶端開始連線時
        /// </summary>
        protected abstract void onAsyncClientConnectBegin();
        /// <summary>
        /// 當非同步 TCP 客戶端已完成連線時
        /// </summary>
        protected abstract void onAsyncClientConnectCompleted();
        /// <summary>
        /// 當非同步 TCP 客戶端無法建立連線時
        /// </summary>
        protected abstract void onAsyncClientConnectFailed();
        /// <summary>
        /// 當非同步 TCP 客戶端接收到資訊時
        /// </summary>
        /// <param name="data">收到的資訊封包</param>
        protected abstract void onAsyncClientReceived(byte[] data);
        /// <summary>
        /// 當非同步 TCP 客戶端接收傳送的資料失敗時
        /// </summary>
        protected abstract void onAsyncClientReceiveFailed();
        /// <summary>
        /// 當非同步 TCP 客戶端傳送資訊成功時
        /// </summary>
        protected abstract void onAsyncClientSent();
        /// <summary>
        /// 當非同步 TCP 客戶端傳送資訊失敗時
        /// </summary>
        protected abstract void onAsyncClientSendFailed();
        /// <summary>
        /// 當非同步 TCP 客戶端和伺服器的連線中斷時
        /// </summary>
        protected abstract void onAsyncClientDisconnected();

        #endregion - AsyncTcpClient 的事件函式

        /// <summary>
        /// Endpoints handed to TcpClient.BeginConnect; null after a failed DNS lookup, which
        /// Connect reports as a connect failure.
        /// </summary>
        private IPAddress[] _addresses;
        private int _port;
        /// <summary>
        /// Signalled by getHostAddressesCallback; non-null only while a lookup result has not yet
        /// been awaited by Connect.
        /// </summary>
        private WaitHandle _addressesSet;
        private TcpClient _tcpClient;
        /// <summary>
        /// Reset at each Connect and incremented for each failed EndConnect.
        /// </summary>
        private int _failedConnectionCount;


        /// <summary>
        /// 使用指定的 IP 和埠號來初始化非同步 TCP 客戶端的實例
        /// </summary>
        /// <param name="address">非同步 TCP 客戶端的 IP</param>
        /// <param name="port">非同步 TCP 客戶端的埠號</param>
        public AsyncTcpClient(IPAddress address, int port) : this(new IPAddress[] { address }, port)
        { }
        /// <summary>
        /// 使用指定的 IP 陣列和埠號來初始化非同步 TCP 客戶端實例
        /// </summary>
        /// <param name="addresses">非同步 TCP 客戶端的 IP 陣列</param>
        /// <param name="port">非同步 TCP 客戶端的埠號</param>
        public AsyncTcpClient(IPAddress[] addresses, int port) :this(port)
        {
            _addresses = addresses;
        }
        /// <summary>
        /// 使用指定的位置和埠號來初始化非同步 TCP 客戶端實例
        /// </summary>
        /// <param name="hostNameOrAddress">非同步 TCP 客戶端的位置</param>
        /// <param name="port">非同步 TCP 客戶端的埠號</param>
        public AsyncTcpClient(string hostNameOrAddress, int port) : this(port)
        {
            // The event must exist before the lookup starts, because the callback casts and sets
            // it, possibly before this constructor returns.
            _addressesSet = new AutoResetEvent(false);
            Dns.BeginGetHostAddresses(hostNameOrAddress, new AsyncCallback(getHostAddressesCallback), null);
        }
        /// <summary>
        /// 使用 TCP 客戶端實例來初始化非同步 TCP 客戶端實例，並啟用連線等待資料輸入
        /// </summary>
        /// <param name="connectedClient">非同步 TCP 客戶端實例</param>
        public AsyncTcpClient(TcpClient connectedClient)
        {
            // Skips the private port constructor, so _port stays 0 and no new TcpClient is made;
            // the given socket is used as is.
            _tcpClient = connectedClient;

            onAsyncClientConnectBegin();

            if (_tcpClient.Connected)
            {
                onAsyncClientConnectCompleted();

                NetworkStream networkStream = _tcpClient.GetStream();
                // One buffer of the socket's receive-buffer size is reused for every read; it
                // travels as AsyncState so readCallback can find it.
                byte[] inStream = new byte[_tcpClient.ReceiveBufferSize];
                networkStream.BeginRead(inStream, 0, inStream.Length, new AsyncCallback(readCallback), inStream);
            }
            else
            {
                onAsyncClientConnectFailed();
                // A socket that is not connected gets both the failure and the disconnect event
                // straight away, with no read started.
                onAsyncClientDisconnected();
            }
        }
        /// <summary>
        /// 使用指定的埠號來初始化非同步 TCP 客戶端實例
        /// </summary>
        /// <param name="port">非同步 TCP 客戶端的埠號</param>
        private AsyncTcpClient(int port)
        {
            // Only negative ports are rejected here.
            if (port < 0)
                throw new ArgumentException();

            _port = port;
            _tcpClient = new TcpClient();
        }
        /// <summary>
        /// 使非同步 TCP 客戶端嘗試連線至伺服器
        /// </summary>
        public void Connect()
        {
            try
            {
                if (_addressesSet != null)
                {
                    _addressesSet.WaitOne();
                    // Cleared after the first wait because the AutoResetEvent resets once waited
                    // on; a second wait on it would never return.
                    _addressesSet = null;
                }

                if (_addresses == null)
                {
                    // A DNS failure still raises the begin event before the failure, so
                    // subscribers see the same begin/fail pair as for a failed connect.
                    onAsyncClientConnectBegin();
                    onAsyncClientConnectFailed();
                    return;
                }

                onAsyncClientConnectBegin();
                Interlocked.Exchange(ref _failedConnectionCount, 0);
                // BeginConnect tries the address list, and the outcome arrives in connectCallback.
                _tcpClient.BeginConnect(_addresses, _port, new AsyncCallback(connectCallback), null);
            }
            catch
            {
                onAsyncClientConnectFailed();
            }
        }
        /// <summary>
        /// 使非同步 TCP 客戶端斷開與伺服器的連線
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _tcpClient.Close();
            }
            catch
            { }
            // Raised on every call, even when the socket was already closed, so subclasses must
            // tolerate repeats.
            onAsyncClientDisconnected();
        }
        /// <summary>
        /// 傳送網路資訊封包給伺服器端
        /// </summary>
        /// <param name="bytes">網路資訊封包</param>
        public void Write(byte[] bytes)
        {
            try
            {
                NetworkStream networkStream = _tcpClient.GetStream();
                networkStream.BeginWrite(bytes, 0, bytes.Length, new AsyncCallback(writeCallback), null);
            }
            catch
            {
                // A stream that can't be obtained or a write that can't start is treated as a lost
                // connection.
                Disconnect();
            }
        }

        /// <summary>
        /// 在此非同步 TCP 客戶端上取得 System.Net.Sockets.TcpClient。
        /// </summary>
        public TcpClient TcpClient { get { return _tcpClient; } }

        private void writeCallback(IAsyncResult result)
        {
            try
            {
                NetworkStream networkStream = _tcpClient.GetStream();
                networkStream.EndWrite(result);
                onAsyncClientSent();
            }
            catch
            {
                onAsyncClientSendFailed();
                Disconnect();
            }
        }

        private void connectCallback(IAsyncResult result)
        {
            try
            {
                // EndConnect throws when no address accepted the connection, and the read loop is
                // then not started.
                _tcpClient.EndConnect(result);
            }
            catch
            {
                Interlocked.Increment(ref _failedConnectionCount);
                onAsyncClientConnectFailed();
                return;
            }

            onAsyncClientConnectCompleted();

            NetworkStream networkStream = _tcpClient.GetStream();
            byte[] inStream = new byte[_tcpClient.ReceiveBufferSize];
            networkStream.BeginRead(inStream, 0, inStream.Length, new AsyncCallback(readCallback), inStream);
        }

        private void readCallback(IAsyncResult result)
        {
            int bytesRead;
            NetworkStream networkStream;
            try
            {
                networkStream = _tcpClient.GetStream();
                bytesRead = networkStream.EndRead(result);
            }
            catch
            {
                onAsyncClientReceiveFailed();
                return;
            }

            // A zero-byte read means the remote side closed the stream.
            if (bytesRead < 1)
            {
                this.Disconnect();
                return;
            }

            byte[] inStream = result.AsyncState as byte[];
            // Copies exactly bytesRead bytes, e.g. 120 bytes read into an 8192-byte buffer give a
            // 120-byte array, so the reused buffer can be refilled by the next read.
            byte[] inData = new byte[bytesRead];
            Array.Copy(inStream, inData, bytesRead);
            onAsyncClientReceived(inData);

            try
            {
                // A failure to re-arm ends the loop silently; no further receive or disconnect
                // event follows from here.
                networkStream.BeginRead(inStream, 0, inStream.Length, new AsyncCallback(readCallback), inStream);
            }
            catch (Exception)
            {//Client is not open.
            }
        }

        private void getHostAddressesCallback(IAsyncResult result)
        {
            try
            {
                // Runs on a callback thread. Whatever happens, finally sets the event so a waiting
                // Connect is released.
                _addresses = Dns.EndGetHostAddresses(result);
            }
            catch (Exception)
            {
                _addresses = null;
            }
            finally {
                ((AutoResetEvent)_addressesSet).Set();
            }
        }
    }
}
