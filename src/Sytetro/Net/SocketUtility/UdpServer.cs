/*
 * Receives UDP datagrams on a bound socket in a dedicated thread and hands each one to the
 * subclass, which returns an optional reply text. serverProcess copies every datagram into an
 * array of the received length and calls OnClientReceived. It passes any non-empty result to
 * OnServerProcessCompleted with the sender's endpoint, and sending is left to the subclass through
 * Send. Errors go to an optional EventLog set with SetLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Sytetro.Utility;
using System.Diagnostics;
using System.Threading;

namespace Sytetro.Net.SocketUtility
{
    public abstract class UdpServer
    {
        public Socket ServerSocket { get { return _serverSocket; } }

        /// <summary>
        /// Called on every receive to size that receive's buffer.
        /// </summary>
        public abstract int GetMaxPackageSize();
        public abstract string OnClientReceived(IPEndPoint clientIP, byte[] data);
        public abstract bool OnServerProcessCompleted(IPEndPoint clientIP, string feedbackString);
        
        private IPAddress _address;
        private int _port;
        private Thread _thread;
        private bool _continueProcess;
        private Socket _serverSocket;
        private EventLog _log;

        public UdpServer(IPAddress address)
        {
            _address = address;
            _thread = null;
            _continueProcess = false;
        }

        public void SetLog(EventLog log)
        {
            _log = log;
        }

        public void StartListening(int port)
        {
            _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // ReuseAddress lets the bind succeed while another socket holds the same endpoint,
            // e.g. after a quick restart.
            _serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _serverSocket.Bind(new IPEndPoint(_address, port));

            _continueProcess = true;
            _port = port;

            _thread = new Thread(serverProcess);
            _thread.Start();
        }

        public void ReStartListening()
        {
            // Replaces the socket without starting a thread. The running loop reads _serverSocket
            // on each pass and so switches to the new one, bound to the port saved by
            // StartListening.
            _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            _serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _serverSocket.Bind(new IPEndPoint(_address, _port));
        }

        public void StopListening()
        {
            // Closing first unblocks the pending ReceiveFrom, whose exception the inner catch
            // swallows, so the loop can see the cleared flag and Join can return.
            _serverSocket.Close();
            _continueProcess = false;

            _thread.Join();
            _thread = null;
        }

        /// <summary>
        /// 傳送網路資訊封包給特定的位址
        /// </summary>
        /// <param name="ip">遠端 IP </param>
        /// <param name="data">網路資訊封包</param>
        public void Send(IPEndPoint ip, byte[] data)
        {
            try
            {
                // Each send uses a fresh, unbound socket disposed right after, so replies leave
                // from an ephemeral port, not the listening one.
                using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                client.SendTo(data, ip);
            }
            catch (Exception ex)
            {
                // Failures are logged as errors and not rethrown.
                WriteLog("Send :" + ex.Message, 1);
            }
        }

        /// <summary>
        /// 傳送網路資訊封包給特定的位址
        /// </summary>
        /// <param name="ip">遠端 IP </param>
        /// <param name="message">傳送的文字訊息</param>
        public void Send(IPEndPoint ip, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            Send(ip, bytes);
        }

        /// <summary>
        /// UDP伺服器函式執行緒
        /// </summary>
        private void serverProcess()
        {
            ManagedThread.Add("Core.Utility.SocketServerUtility.UdpServer.ServerProcess");
            try
            {
                while (_continueProcess)
                {
                    // The endpoint passed by ref is overwritten with the sender's address by
                    // ReceiveFrom.
                    IPEndPoint remoteIp = new IPEndPoint(IPAddress.Any, 0);
                    EndPoint remote = (EndPoint)remoteIp;

                    byte[] data = new byte[GetMaxPackageSize()];
                    try
                    {
                        // Any exception from receiving or from the subclass handlers is swallowed,
                        // and the loop continues with the next datagram.
                        int recv = _serverSocket.ReceiveFrom(data, ref remote);

                        if (recv > 0)
                        {
                            byte[] cmdbyte = new byte[recv];
                            Array.Copy(data, cmdbyte, recv);
                            string feedback = clientProcess(new object[] { remote, cmdbyte });
                            // A null or empty reply means nothing more is done for that datagram.
                            if (!string.IsNullOrEmpty(feedback))
                            {
                                OnServerProcessCompleted((IPEndPoint)remote, feedback);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the inner try, such as from allocating the
                // buffer; the thread then ends.
                WriteLog("Address:" + _address?.ToString() + ", Error: Message(" + ex.Message + "), Source(" + ex.Source + "), Trace(" + ex.StackTrace + ")");
            }
            ManagedThread.Remove();
        }

        private void WriteLog(string message, int type = 0)
        {
            if (_log != null)
            {
                // Type 1 writes an Error entry and any other value an Information entry; with no
                // log set nothing is written.
                if (type == 1)
                    _log.WriteEntry(message, EventLogEntryType.Error);
                else
                    _log.WriteEntry(message, EventLogEntryType.Information);
            }
        }

        private string clientProcess(object arg)
        {
            object[] args = arg as object[];
            return OnClientReceived((IPEndPoint)args[0], (byte[])args[1]);
        }
    }
}
