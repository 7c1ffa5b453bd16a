/*
 * Runs a TCP endpoint in two roles, sending to a remote server and accepting clients on a local
 * listener, and reports received bytes and state text through the ITcpDualListener passed to the
 * constructor. Outgoing sends open a connection, start a reader thread for replies, write, then
 * tear the connection down. StartServer starts an accept thread that gives each client its own
 * thread, which reads framed messages and passes them on. The client list is shared by the accept
 * thread, the client threads and StopServer, and every change to it is made under _clientsLock.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System;
namespace Sytetro.Net.SocketUtility.TcpDual
{
    public class TcpDual
    {

        IPEndPoint _hostEP;
        /// <summary>
        /// Connection used for outgoing sends; its reader thread and streams live in the fields
        /// below and are closed together by DisconnectServer.
        /// </summary>
        TcpClient _socketForServer;
        Thread _startThread;
        NetworkStream _networkStreamForClient;
        StreamWriter _streamWriterForClient;
        StreamReader _streamReaderForClient;
        /// <summary>
        /// Accepted clients. Each change is made under _clientsLock because accept, handler and
        /// stop code run on different threads.
        /// </summary>
        List<TcpClient> _clients;
        TcpListener _tcpListener;
        NetworkStream _networkStreamForServer;
        Thread _serverThread;
        StringWriter messageBuffer;

        ITcpDualListener _listener;
        readonly object _clientsLock = new object();

        int _server_port;
        bool _server_connected = false;
        bool _server_started = false;

        /// <summary>
        /// Default only; StartServer replaces it with the port given to the constructor.
        /// </summary>
        int _port = 6666;

        public TcpDual(ITcpDualListener listener, int port)
        {
            _listener = listener;
            _clients = new List<TcpClient>();
            _server_port = port;
        }

        /// <summary>
        /// Returns 1 if the bytes were written, 2 if the write threw, and 0 if no connection was
        /// made. Each call connects and then disconnects, which also stops the reader thread that
        /// ConnectServer started.
        /// </summary>
        public int SendMessage(byte[] reply_bytes, String ip,int port)
        {
            bool isConnected = ConnectServer(ip, port);
            if (isConnected)
            {
                try
                {
                    NetworkStream networkStreamForClient = _socketForServer.GetStream();
                    networkStreamForClient.Write(reply_bytes, 0, reply_bytes.Length);
                    networkStreamForClient.Flush();
                    this.DisconnectServer(-1);
                    return 1;
                }
                catch
                { return 2; }
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes each array in turn with a 100 ms pause between them, then disconnects. Write
        /// errors are not caught here.
        /// </summary>
        public bool SendMessageArray(byte[][] reply_bytes, String ip, int port)
        {
            bool isConnected = ConnectServer(ip, port);
            if (isConnected)
            {
                foreach (byte[] reply_byte in reply_bytes)
                {

                    NetworkStream networkStreamForClient = _socketForServer.GetStream();
                    networkStreamForClient.Write(reply_byte, 0, reply_byte.Length);
                    networkStreamForClient.Flush();
                    Thread.Sleep(100);
                }
                this.DisconnectServer(-1);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Reader loop for the outgoing connection. IsConnected peeks at the socket, so each pass
        /// waits there until data arrives or the peer closes. Exceptions are only logged, and the
        /// loop goes on after the 100 ms sleep.
        /// </summary>
        private void Start(object TransMsg)
        {
            while (true)
            {
                try
                {
                    if (IsConnected((_socketForServer.Client)))
                    {
                        byte[] buf = new byte[4096];

                        int numBytesRead = _networkStreamForClient.Read(buf, 0, 4096);
                        messageBuffer = new StringWriter();

                        // Trims the 4096-byte buffer to the bytes actually read, so the listener
                        // receives only real data.
                        byte[] returndata = new byte[numBytesRead];
                        Array.Copy(buf, returndata, numBytesRead);

                        _listener.OnClientReceviced(returndata);

                        _listener.OnClientStateChanged("開啟伺服器");
                    }
                    else
                    {
                        _listener.OnClientStateChanged("關閉伺服器");
                        // Passes 0 so DisconnectServer does not abort this thread, which is the
                        // one making the call. The break then ends the loop.
                        DisconnectServer(0);
                        break;
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Exception reading from Server");
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// If a connection is already marked open, this call tears it down and returns false. The
        /// caller must call again to reconnect.
        /// </summary>
        private bool ConnectServer(string ip_string, int port)
        {
            if (!_server_connected)
            {
                _hostEP = new IPEndPoint(IPAddress.Parse(ip_string), port);
                _socketForServer = new TcpClient();
                _socketForServer.NoDelay = true;
                try
                {
                   
                        // A failed connect is swallowed, and the Connected check below decides the
                        // outcome.
                        _socketForServer.Connect(_hostEP);
             
                }
                catch(Exception)
                {
                   
                }
                if (_socketForServer.Connected)
                {
                    try
                    {
                        _server_connected = true;
                        _listener.OnClientStateChanged("伺服器連接成功");
                        _networkStreamForClient = _socketForServer.GetStream();
                        _streamReaderForClient = new StreamReader(_networkStreamForClient);
                        _streamWriterForClient = new StreamWriter(_networkStreamForClient);


                        _startThread = new Thread(this.Start);
                        _startThread.Start();

                    }
                    catch
                    {
                        _listener.OnClientStateChanged("伺服器連接失敗");
                    }
                }
                else
                {
                    _listener.OnClientStateChanged("伺服器連接失敗");
                }
            }
            else
            {
                _listener.OnClientStateChanged("中斷連線");
                DisconnectServer(-1);
            }
            return _server_connected;
        }

        /// <summary>
        /// Any act other than 0 also aborts the reader thread. A close that throws ends the cleanup
        /// early without any report.
        /// </summary>
        private void DisconnectServer(int act = -1)
        {
            try
            {
                if(act != 0)
                if (_startThread != null)
                    _startThread.Abort();

                _server_connected = false;
                _socketForServer.Close();
                _networkStreamForClient.Close();
                _streamReaderForClient.Close();
                _streamWriterForClient.Close();

                _listener.OnServerStateChanged("斷開伺服器連線");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On failure, for example when the port is in use, the flag is reset and StopServer
        /// releases whatever was created.
        /// </summary>
        public void StartServer()
        {
            try
            {
                _server_started = true;
                _port = _server_port;
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, _port));
                _tcpListener.Start();

                _serverThread = new Thread(this.ListenClient);
                _serverThread.Start();
            }
            catch 
            {
                _server_started = false;
                StopServer();
            }



        }

        /// <summary>
        /// Blocks on each accept. The loop has no exit condition of its own.
        /// </summary>
        private void ListenClient()
        {

            while (true)
            {
                TcpClient client = _tcpListener.AcceptTcpClient();
                lock (_clientsLock)
                    _clients.Add(client);


                // The count is read after the lock is released, so it may already include clients
                // added or removed by other threads.
                _listener.OnServerStateChanged("新的客戶端加入:" +
                ((IPEndPoint)client.Client.RemoteEndPoint).Address +  "," +
                ((IPEndPoint)client.Client.RemoteEndPoint).Port + ",目前客戶端數:" +
                _clients.Count);

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
            }
        }

        /// <summary>
        /// Reads one message per pass. A 10-byte header comes first. If that header is a valid
        /// long-package header, it is followed by the body up to the total size it gives. If not,
        /// it is followed by a single read of up to 4096 bytes.
        /// </summary>
        private void HandleClientComm(Object client)
        {


            TcpClient tcpClient = (TcpClient)client;
            NetworkStream clientStream = tcpClient.GetStream();


            while (true)
            {
                if (IsConnected(tcpClient.Client))
                {
                    int bytesRead = 0;

                    try
                    {
                        byte[] package_type_info_byte = new byte[4096];
                        StringWriter messageBuffer = new StringWriter();

                        int _head = 0;
                        int _headRead;
                        // Loops because a single Read may return fewer bytes than asked. If the
                        // stream ends first, _head stays below 10.
                        while (_head < 10 && (_headRead = clientStream.Read(package_type_info_byte, _head, 10 - _head)) > 0)
                            _head += _headRead;

                        long _total_size = CheckUnpackMessage2Size(package_type_info_byte);
                        byte[] message;

                        if (_total_size == -1)
                        {
                            byte[] package_type_info_byte2 = new byte[4096];
                            int _count = clientStream.Read(package_type_info_byte2, 0, 4096);

                            // A header that does not validate is treated as ordinary data. The
                            // bytes already read are joined to the next chunk, so nothing is lost.
                            message = new byte[_count + _head];
                            Array.Copy(package_type_info_byte, message, _head);
                            Array.Copy(package_type_info_byte2, 0, message, _head, _count);
                        }
                        else
                        {
                            MemoryStream body = new MemoryStream();
                            body.Write(package_type_info_byte, 0, 10);
                            // The stated size includes the 10 header bytes. For a total of 5000,
                            // 4990 bytes remain: the first read asks for 4096 and then _counter
                            // drops to the remaining 894.
                            long _count = _total_size - 10;
                            int _counter = _count < 4096 ? (int)_count : 4096;


                            while (_count > 0 && (bytesRead = clientStream.Read(package_type_info_byte, 0, _counter)) > 0)
                            {
                                body.Write(package_type_info_byte, 0, bytesRead);
                                _count = _count - bytesRead;
                                if (_count <= 0)
                                    break;
                                else
                                    if (_count < _counter)
                                    _counter = (int)_count;
                            }

                            _counter = 4096;
                            message = body.ToArray();
                        }

                        // The TcpClient is passed along so the listener can reply on the same
                        // connection.
                        _listener.OnServerReceviced(message, tcpClient);
                    }
                    catch
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            try
            {
            // This client is still in the list at this point, hence the minus one.
            _listener.OnServerStateChanged("客戶端已經斷線,"+
                ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address + "," +
                ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Port + ",剩餘客戶端數:"+
                (_clients.Count-1));
            }
            catch
            {

            }


            try
            {
                // StopServer may already have replaced the list, in which case nothing is found
                // and nothing is removed.
                lock (_clientsLock)
                    if (_clients.IndexOf(tcpClient) != -1)
                        _clients.Remove(tcpClient);
            }
            catch
            {
                _listener.OnServerStateChanged("移除客戶端異常");
            }

            tcpClient.Close();


        }

        /// <summary>
        /// Closing each client makes its handler thread's next read fail or see a closed socket, so
        /// those threads end by themselves.
        /// </summary>
        public void StopServer()
        {
            if (_serverThread != null)
                _serverThread.Abort();


            if (_networkStreamForServer != null)
                _networkStreamForServer.Close();

          


            if (_tcpListener != null)
                _tcpListener.Stop();



            lock (_clientsLock)
            {
            var i = 0;

            while (i < _clients.Count)
            {
                try
                {
                    _clients[i].Close();
                }
                catch
                {

                }
                i++;
            }

            // A new list is assigned rather than cleared, so handler threads still finishing look
            // up their client in an empty list.
            _clients = new List<TcpClient>();
            }
        }


        /// <summary>
        /// Treats a socket as live only if it is writable, has no pending error, and a one-byte
        /// peek does not return 0, since 0 means the peer closed the connection. On a blocking
        /// socket the peek waits until data is available, so callers block here. Any exception
        /// counts as disconnected.
        /// </summary>
        private static bool IsConnected(Socket nSocket)
        {
            if (nSocket.Connected)
            {
                try
                {

                    if (nSocket.Poll(0, SelectMode.SelectWrite) && !nSocket.Poll(0, SelectMode.SelectError))
                    {
                        byte[] buff = new byte[1];
                        if (nSocket.Receive(buff, SocketFlags.Peek) == 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Returns -1 for a header that fails validation. Otherwise it returns bytes 1 to 8 as a
        /// signed 64-bit total size, in the machine's byte order as read by BitConverter.
        /// </summary>
        public static long CheckUnpackMessage2Size(byte[] msg_byte)
        {
            if (!IsLongPackage(msg_byte))
                return -1L;

            byte[] target_size_byte = new byte[8];
            Array.Copy(msg_byte, 1, target_size_byte, 0, 8);

            return BitConverter.ToInt64(target_size_byte, 0);
        }

        /// <summary>
        /// The header is valid when byte 0 equals byte 9 and both equal the byte sum of bytes 1 to
        /// 8. The array needs at least 10 bytes. For a little-endian size of 5000, bytes 1 to 8 are
        /// 0x88 and 0x13 followed by zeros, so both ends must be 0x9B.
        /// </summary>
        public static bool IsLongPackage(byte[] msg_byte)
        {
            byte[] target_size_byte = new byte[8];
            Array.Copy(msg_byte, 1, target_size_byte, 0, 8);
            byte c_sum = computeAdditionChecksum(target_size_byte);



            if (msg_byte[0] == msg_byte[9] && msg_byte[0] == c_sum)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Adds with byte overflow wrapping, so the result is the sum modulo 256. For example, 200
        /// + 100 gives 44.
        /// </summary>
        private static byte computeAdditionChecksum(byte[] data)
        {
            byte sum = 0;
            foreach (byte number in data)
            {
                sum += number;
            }
            return sum;
        }


        private delegate void SetTextCallback(byte[] data);
        private delegate void ThreadDelegate();

    }
}
