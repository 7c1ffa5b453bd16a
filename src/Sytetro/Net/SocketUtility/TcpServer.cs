/*
 * Runs a TCP accept loop plus a monitor thread and keeps a list of connected TcpServerClient
 * objects. StartListening raises OnServerStart, starts the listener, the first asynchronous
 * accept, and a thread that waits for _continueProcess to drop. StopListener clears the flag and
 * joins that thread, which stops the listener and disconnects every client before OnServerStop
 * runs. Each accepted socket becomes a TcpServerClient whose constructor reports back through
 * OnPreviewClientConnected or OnPreviewClientDisconnected. Those methods keep the list and forward
 * to the abstract handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Sytetro.Utility;
using System.Net.Sockets;
using System.Threading;

namespace Sytetro.Net.SocketUtility
{
    /// <summary>
    /// 以多執行緒、非同步 TCP 方式運行的伺服器端抽象類別
    /// </summary>
    public abstract class TcpServer
    {
        #region Events - 相關行為的事件方式

        /// <summary>
        /// 伺服器啟動服務時會呼叫此函式
        /// </summary>
        /// <param name="port">監聽中的埠號</param>
        public abstract void OnServerStart(int port);
        /// <summary>
        /// 伺服器停止服務時會呼叫此函式
        /// </summary>
        public abstract void OnServerStop();
        /// <summary>
        /// 當伺服器接獲來自一個用戶端的連線時
        /// </summary>
        /// <param name="client">連線中的客戶端實例</param>
        public abstract void OnClientConnected(TcpServerClient client);
        /// <summary>
        /// 當伺服器接收到來自一個用戶端的訊息封包時
        /// </summary>
        /// <param name="client">連線中的客戶端實例</param>
        /// <param name="data">收到的訊息封包</param>
        public abstract void OnClientReceived(TcpServerClient client, byte[] data);
        /// <summary>
        /// 當與一個用戶端的連線中斷時
        /// </summary>
        /// <param name="client">連線中的客戶端實例</param>
        public abstract void OnClientDisconnected(TcpServerClient client);
        /// <summary>
        /// 當伺服器需要進行記錄紀錄時會呼叫此函式
        /// </summary>
        /// <param name="server">伺服器類別</param>
        /// <param name="message">要記錄的資訊</param>
        public abstract void OnServerLog(TcpServer server, string message);
        /// <summary>
        /// 當伺服器需要進行記錄紀錄時會呼叫此函式
        /// </summary>
        /// <param name="server">伺服器類別</param>
        /// <param name="client">客戶端類別</param>
        /// <param name="message">要記錄的資訊</param>
        public abstract void OnServerClientLog(TcpServer server, TcpServerClient client, string message);

        #endregion

        private IPAddress _address;
        private Thread _thread;
        private bool _continueProcess;

        /// <summary>
        /// Guards start and stop, so starting while running or stopping while stopped returns
        /// without effect.
        /// </summary>
        private object _listenerLock;
        private TcpListener _listener;
        
        /// <summary>
        /// Guards _clients, which is changed from accept callbacks, client disconnect callbacks and
        /// the server thread.
        /// </summary>
        private object _clientsLock;
        private List<TcpServerClient> _clients;

        /// <summary>
        /// 以指定的IP位置初始化 TCP 伺服器端實例
        /// </summary>
        /// <param name="address">所需要監聽用戶端連線的IP位置</param>
        public TcpServer(IPAddress address)
        {
            _address = address;
            _listenerLock = new object();
            _listener = null;
            _thread = null;

            _clientsLock = new object();
            _clients = new List<TcpServerClient>();

            _continueProcess = false;
        }
        /// <summary>
        /// 啟動 TCP 伺服器開啟服務
        /// </summary>
        /// <param name="port">所需要監聽用戶端連線的IP埠號</param>
        public void StartListening(int port)
        {
            lock (_listenerLock)
            {
                if (_listener != null)
                    return;

                // OnServerStart runs before the listener is created and started.
                OnServerStart(port);

                _listener = new TcpListener(_address, port);
                _listener.Start();
                // The listener travels as AsyncState so the callback re-arms the same instance.
                _listener.BeginAcceptTcpClient(new AsyncCallback(acceptTcpClientCallback), _listener);

                _continueProcess = true;
                _thread = new Thread(serverProcess);
                _thread.Start();
            }
        }
        /// <summary>
        /// 終止 TCP 伺服器服務
        /// </summary>
        public void StopListener()
        {
            lock (_listenerLock)
            {
                if (_listener == null)
                    return;

                _continueProcess = false;
                    
                // Join waits for serverProcess to stop the listener and disconnect all clients, so
                // OnServerStop runs after that cleanup.
                _thread.Join();
                _thread = null;

                _listener = null;

                OnServerStop();
            }
        }


        /// <summary>
        /// 伺服器函式執行緒
        /// </summary>
        private void serverProcess()
        {
            ManagedThread.Add("Core.Utility.SocketServerUtility.TcpServer.ServerProcess");

            try
            {
                while (_continueProcess)
                {
                    // Polls the flag every 100 ms, so cleanup can start up to that long after
                    // StopListener clears it.
                    Thread.Sleep(100);
                }

                _listener.Stop();

                lock (_clientsLock)
                {
                    // Iterates a copy because each Disconnect calls back into
                    // OnPreviewClientDisconnected, which removes from _clients on this same
                    // thread. The lock is reentrant, so that call does not block.
                    foreach (TcpServerClient client in _clients.ToArray())
                    {
                        client.Disconnect();
                    }
                    _clients.Clear();
                }
            }
            catch (Exception)
            {
            }

            ManagedThread.Remove();
        }

        public void acceptTcpClientCallback(IAsyncResult ar)
        {
            try
            {
                TcpListener listener = (TcpListener)ar.AsyncState;
                try
                {
                    // After the listener is stopped this throws; the outer catch swallows it, and
                    // because the flag is already false no new accept is started.
                    TcpClient clientSocket = listener.EndAcceptTcpClient(ar);

                    if (clientSocket != null)
                    {
                        // The new client is not kept here; its constructor registers it with this
                        // server.
                        new TcpServerClient(this, clientSocket);
                    }
                }
                finally
                {
                    if (_continueProcess)
                    {
                        // Re-armed in finally so one failed accept does not end accepting while
                        // the server runs.
                        listener.BeginAcceptTcpClient(new AsyncCallback(acceptTcpClientCallback), listener);
                    }
                }
            }
            catch { }
        }


        public void OnPreviewClientConnected(TcpServerClient client)
        {
            lock (_clientsLock)
            {
                _clients.Add(client);
            }
            OnClientConnected(client);
        }

        public void OnPreviewClientDisconnected(TcpServerClient client)
        {
            lock (_clientsLock)
            {
                // Remove does nothing for a client that was never added, e.g. one whose socket was
                // already closed when constructed, yet OnClientDisconnected is still raised.
                _clients.Remove(client);
            }
            OnClientDisconnected(client);
        }


    }
}
