/*
 * Hosts a named pipe for one client at a time and drives a heartbeat exchange with it on
 * background threads. PipeStart runs threadListen, which waits for a client and then starts two
 * threads: DualStream sends a line, reads the reply and pauses two seconds, and TimoutThread ends
 * the session if a round takes over three seconds. When _is_connect drops, threadListen stops the
 * exchange, disconnects the pipe and waits for the next client. SendMessageToClient queues strings
 * under _send_message_lock, and they go out as one JSON array on the next line. Each reply is
 * parsed into a string array for the IPipeListener.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Security.AccessControl;
using Newtonsoft.Json;

namespace IOPipeUtility
{
    public class PipeServer
    {
        private IPipeListener _listener;
        private Thread _transfer_thread;
        private string _pipe_name;
        private bool _client_connect;
        private List<string> _send_message_list;
        private object _send_message_lock;
        private NamedPipeServerStream _pipe_stream;
        /// <summary>
        /// Set at the start of each round; TimoutThread ends the session once it is more than 3
        /// seconds old.
        /// </summary>
        private DateTime _last_send_time;
        private bool _is_connect;
        private Thread _dual_stream_thread;
        /// <summary>
        /// Set by PipeStop so threadListen leaves its loop after the wake-up connection instead of
        /// starting a session.
        /// </summary>
        private bool _closing_flag;
        private Thread _timeout_thread;
        /// <summary>
        /// Access rules applied to every pipe instance threadListen creates.
        /// </summary>
        private PipeSecurity _ps;
        public PipeServer(string name, IPipeListener listener)
        {
            _pipe_name = name;
            _listener = listener;
            _send_message_list = new List<string>();
            _send_message_lock = new object();
            _client_connect = false;
            _last_send_time = DateTime.Now;
            _closing_flag = false;

            _ps = new PipeSecurity();
            // The local Users group may read and write data and attributes and read permissions;
            // full control goes only to the creator owner and SYSTEM.
            _ps.AddAccessRule(new PipeAccessRule("Users", PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
            _ps.AddAccessRule(new PipeAccessRule("CREATOR OWNER", PipeAccessRights.FullControl, AccessControlType.Allow));
            _ps.AddAccessRule(new PipeAccessRule("SYSTEM", PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        public void PipeStart()
        {
            if (_transfer_thread != null)
                _transfer_thread.Abort();
            _transfer_thread = new Thread(threadListen);
            _transfer_thread.Start();
            _closing_flag = false;
        }
        /// <summary>
        /// Returns false before PipeStart, after PipeStop or with no client connected; true means
        /// the message is queued and sent at the start of the next round, up to about two seconds
        /// later.
        /// </summary>
        public bool SendMessageToClient(string msg)
        {
            if (_transfer_thread == null)
                return false;
            lock (_send_message_lock)
            {
                if(!_is_connect)
                    return false;
                _send_message_list.Add(msg);
                return true;
            }
        }
        public void PipeStop()
        {
            if (_transfer_thread != null)
            {
                _closing_flag = true;
                // threadListen may be blocked in WaitForConnection; a brief client connection
                // makes that call return so the loop sees _closing_flag and exits.
                using (NamedPipeClientStream wakeUpClient = new NamedPipeClientStream(_pipe_name))
                {
                    wakeUpClient.Connect(100); // don't wait
                }
                _pipe_stream.Close();
                _pipe_stream.Dispose();
                _transfer_thread.Abort();
            }
            _transfer_thread = null;
        }
        private void DualStream(StreamReader rdr, StreamWriter writer)
        {
            while (true)
            {
                try
                {
                    // A round runs from here through the write, drain, client reply, listener call
                    // and 2-second sleep; against TimoutThread's 3-second limit that leaves about
                    // one second for everything but the sleep.
                    _last_send_time = DateTime.Now;
                    // An empty line goes out when nothing is queued, so the client, which only
                    // writes in reply, still answers each round.
                    if (_send_message_list.Count == 0)
                    {
                        writer.WriteLine("");
                        writer.Flush();
                    } else
                    {
                        // Held across the write and Clear so SendMessageToClient can't add a
                        // message that Clear would then drop unsent.
                        lock (_send_message_lock)
                        {
                            writer.WriteLine(JsonConvert.SerializeObject(_send_message_list));
                            writer.Flush();
                            _send_message_list.Clear();
                        }
                    }
                    // Waits until the client has read the line before blocking on its reply.
                    _pipe_stream.WaitForPipeDrain();
                    string line = rdr.ReadLine();
                    string[] data = null;
                    // Unparsable text leaves data null, which the check below turns into an empty
                    // array.
                    try
                    {
                        data = JsonConvert.DeserializeObject<string[]>(line);
                    }
                    catch
                    {

                    }
                    if (data == null)
                        data = new string[0];
                    // message receive
                    _listener.OnMessageReceived(data);
                    // Sets the heartbeat interval; the client's own 3-second timeout relies on a
                    // line arriving more often than that.
                    Thread.Sleep(2000);
                }
                catch
                {
                    // A failed read or write ends the session; threadListen then disconnects and
                    // waits for a new client.
                    _is_connect = false;
                    break;
                }
            }
        }
        private void TimoutThread()
        {
            while(true)
            {
                // Only clears _is_connect; threadListen does the abort and cleanup.
                if(DateTime.Now.Subtract(_last_send_time).TotalSeconds > 3)
                {
                    _is_connect = false;
                    break;
                }
                Thread.Sleep(100);
            }
        }
        private void threadListen()
        {
            // Up to 2 instances of the name, message mode, write-through, 1024-byte buffers and
            // the constructor's access rules.
            _pipe_stream = new NamedPipeServerStream(_pipe_name, PipeDirection.InOut, 2, PipeTransmissionMode.Message, PipeOptions.WriteThrough, 1024, 1024, _ps);
            while (true)
            {
                try
                {
                    _pipe_stream.WaitForConnection();
                }
                catch
                {
                    // A failed wait replaces the instance with a new one using the same settings.
                    _pipe_stream.Close();
                    _pipe_stream.Dispose();
                    _pipe_stream = new NamedPipeServerStream(_pipe_name, PipeDirection.InOut, 2, PipeTransmissionMode.Message, PipeOptions.WriteThrough, 1024, 1024, _ps);
                }
                // After PipeStop's wake-up connection this exits before any session starts.
                if (_closing_flag)
                {
                    break;
                }
                _is_connect = true;
                var rdr = new StreamReader(_pipe_stream);
                var writer = new StreamWriter(_pipe_stream);
                _dual_stream_thread = new Thread(() => DualStream(rdr, writer));
                _dual_stream_thread.Start();
                if (_timeout_thread != null)
                    _timeout_thread.Abort();
                _timeout_thread = new Thread(TimoutThread);
                _timeout_thread.Start();
                while(_is_connect)
                {
                    Thread.Sleep(100);
                }
                // The reader may be blocked in ReadLine, so it is aborted first; Disconnect then
                // frees the instance so WaitForConnection can accept the next client.
                _dual_stream_thread.Abort();
                if (_pipe_stream.IsConnected)
                    _pipe_stream.Disconnect();
                // Waits for the aborted thread to end before the next WaitForConnection.
                _dual_stream_thread.Join();
            }
        }
    }
}
