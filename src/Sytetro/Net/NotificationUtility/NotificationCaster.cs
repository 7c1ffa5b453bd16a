/*
 * Relays notifications received from a peer network to a local named pipe. Each incoming packet is
 * decoded and handed to the local listener. It is then written to the pipe named by
 * Notification.SERVICE_SERVER_NAME on its own thread, while a second thread aborts that writer
 * after SUBSERVICE_DISCONNECT_MILLI_SECONDS. start must run before any packet can arrive; stop
 * aborts every writer still tracked and then stops the peer client.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using Sytetro.Net.PeerUtility;

namespace Sytetro.Net.NotificationUtility
{
    public class NotificationCaster : IPeerClientAdapter, IOPipeUtility.IPipeListener
    {
        private PeerClient _client = null;
        /// <summary>
        /// Guarded by locking the list itself; it holds the pipe-writing threads that have not yet
        /// been removed.
        /// </summary>
        private List<Thread> _threadList = new List<Thread>();
        /// <summary>
        /// Makes sure writes from concurrent pipe threads do not interleave.
        /// </summary>
        private object _lockobject = new object();
        private NotificationAdapter _listener = null;

        public NotificationCaster(NotificationAdapter listener)
        {
            _listener = listener;
        }

        public void start(string comm, string ID1, string ID2, string version)
        {
            // The peer name is "PX_{comm}_{ID1}-{ID2}_{version}" and is passed for both arguments
            // of Start; for example "C1","A","B","3" gives "PX_C1_A-B_3".
            string x = "PX_" + comm + "_" + ID1 + "-" + ID2 + "_" + version;
            _client = new PeerClient(this);
            _client.Start(x, x);
            NotificationLogs.AddLog("Caster", "start: " + x);
        }

        public void stop()
        {
            lock (_threadList)
            {
                foreach (var t in _threadList)
                {
                    t.Abort();
                }
            }
            if (_client != null)
            {
                _client.Stop();
            }
            NotificationLogs.AddLog("Caster", "stop");
        }

        #region IPeerClientAdapter IMPLEMENTs
        public void OnPeerClientReceive(EndPoint senderRemote, byte[] data)
        {
            processPeerClientReceive(senderRemote, data);
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Decodes the packet as UTF-8 and keeps only the text after the first '/', trimmed; "x/
        /// NOTICE;a " becomes "NOTICE;a". A packet with no '/' is used whole.
        /// </summary>
        private void processPeerClientReceive(EndPoint senderRemote, byte[] data)
        {
            string message = Encoding.UTF8.GetString(data);

            int cut = message.IndexOf('/');
            if (cut >= 0)
            {
                message = message.Substring(cut + 1).Trim();
            }

            NotificationLogs.AddLog("Caster", "peer: " + message);
            try
            {
                string[] temp = message.Split(';');
                int n = temp.Length - 1;
                string[] arguments = new string[n];
                if (n > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        arguments[i] = temp[i + 1];
                    }
                }
                // DO temporary local process
                _listener.OnNotificationReceived(message);

                // The writer and its watchdog start together, so the watchdog's sleep covers both
                // the pipe connect and the write.
                var pipeThread = new Thread(() => PipeWork(message));
                pipeThread.Start();
                var threadDisconnect = new Thread(() => DisconnectWork(pipeThread));
                threadDisconnect.Start();
                lock (_threadList) { _threadList.Add(pipeThread); }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// The one-argument constructor targets a pipe on the local machine. Connect() has no
        /// timeout, so it waits until the catcher offers a server instance, and only the watchdog's
        /// abort bounds that wait.
        /// </summary>
        private void PipeWork(string message)
        {
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(Notification.SERVICE_SERVER_NAME);
            pipeClient.Connect();
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(pipeClient))
            {
                lock (_lockobject)
                {
                    sw.AutoFlush = true;
                    // The message and the end sentinel go out as separate lines inside one lock,
                    // so the catcher sees them back to back.
                    sw.WriteLine(message);
                    sw.WriteLine(Notification.SERVICE_END_MESSAGE);
                }
            }
            pipeClient.Close();
            NotificationLogs.AddLog("Caster", "cast: " + message);
        }

        /// <summary>
        /// Aborts the writer after the fixed delay whether or not it has finished, then drops it
        /// from the tracked list.
        /// </summary>
        private void DisconnectWork(Thread threadToDisconnect)
        {
            Thread.Sleep(Notification.SUBSERVICE_DISCONNECT_MILLI_SECONDS);
            threadToDisconnect.Abort();
            lock (_threadList) { _threadList.Remove(threadToDisconnect); }
        }
        #endregion

        #region IPipeListener IMPLEMENTS
        public void OnMessageReceived(string[] msg)
        {
        }
        #endregion
    }
}
