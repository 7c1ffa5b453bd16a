/*
 * Runs the server end of the named pipe that NotificationCaster writes to. start launches an
 * accept loop that creates a fresh server instance and blocks on WaitForConnection; each
 * connection is then read on its own thread. Each line is passed to the listener until the end
 * sentinel or end of stream. stop clears the running flag, connects to its own pipe to release the
 * blocked wait, and then aborts the loop thread.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using IOPipeUtility;

namespace Sytetro.Net.NotificationUtility
{
    public class NotificationCatcher
    {
        /// <summary>
        /// Read by the accept loop before waiting and again right after each connection arrives.
        /// </summary>
        private bool _keepRunning = true;
        private Thread _pipeThread = null;
        private NotificationAdapter _listener = null;


        public NotificationCatcher(NotificationAdapter listener)
        {
            _listener = listener;
        }

        public void start()
        {
            _pipeThread = new Thread(PipeMultiThreads);
            _pipeThread.Start();
            NotificationLogs.AddLog("Catcher", "start");

        }

        public void stop()
        {
            _keepRunning = false;
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(Notification.SERVICE_SERVER_NAME);
            pipeClient.Connect(100); // wait for 100ms to release the pipe-thread waiting for a connection
            _pipeThread.Abort();
            NotificationLogs.AddLog("Catcher", "stop");
        }

        private void PipeMultiThreads()
        {
            while (_keepRunning)
            {
                // A new instance is created for every connection, so connections already being
                // read keep their own stream; the limit of 254 caps how many instances can exist
                // at once.
                NamedPipeServerStream pipeStream = new NamedPipeServerStream(Notification.SERVICE_SERVER_NAME, PipeDirection.InOut, 254);
                pipeStream.WaitForConnection();
                // After stop's own wake-up connection the flag is false, so the loop ends without
                // starting a reader for it.
                if (!_keepRunning)
                {
                    break;
                }
                var newThread = new Thread(() => PipeWork(pipeStream));
                newThread.Start();
            }
        }

        /// <summary>
        /// Reads line by line until the sentinel or end of stream; each other line goes to the
        /// listener and is then logged.
        /// </summary>
        private void PipeWork(NamedPipeServerStream pipeStream)
        {
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(pipeStream))
                {
                    string temp;
                    do
                    {
                        temp = sr.ReadLine();
                        if (temp != null)
                        {
                            if (temp.Equals(Notification.SERVICE_END_MESSAGE))
                                break;
                            _listener.OnNotificationReceived(temp);
                            NotificationLogs.AddLog("Catcher", "receive: " + temp);
                        }
                    } while (temp != null && !temp.Equals(Notification.SERVICE_END_MESSAGE));
                }
                pipeStream.Close();
                pipeStream.Dispose();
            }
            catch (Exception e)
            {
                if (pipeStream != null)
                {
                    try
                    {
                        // On any read error the listener receives the literal string "Exception"
                        // in place of a message, so listeners must be able to tell it apart from
                        // real data.
                        _listener.OnNotificationReceived("Exception");
                        NotificationLogs.AddLog("Catcher", "exception: " + e.Message);

                        pipeStream.Close();
                        pipeStream.Dispose();
                    }
                    catch (Exception x)
                    {
                    }
                }
            }
        }

    }
}
