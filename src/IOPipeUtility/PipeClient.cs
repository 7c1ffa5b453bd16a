/*
 * Connects to a named pipe server and keeps a request-reply exchange going on background threads,
 * reconnecting after a loss until the caller disconnects. PipeConnect starts threadServer, which
 * opens the pipe and then starts two threads: DualStream answers each incoming line, and
 * TimoutThread watches for silence. threadServer polls _is_connect and retries two seconds after
 * either thread clears it. SendMessageToServer queues strings under _send_message_lock, and they
 * go out as one JSON array in the reply to the server's next line. Each received line is parsed as
 * a JSON string array and handed to the IPipeListener.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using Newtonsoft.Json;

namespace IOPipeUtility
{
    /// <summary>
    /// Gets each parsed line from the peer, including heartbeat lines with no messages, which
    /// arrive as an empty array, so implementations are called on every exchange.
    /// </summary>
    public interface IPipeListener
    {
        void OnMessageReceived(string[] msg);
    }
    public class PipeClient
    {
        private IPipeListener _listener;
        private Thread _receive_thread;
        private string _pipe_name;
        /// <summary>
        /// Time the last line was received; TimoutThread treats more than 3 seconds since then as a
        /// lost connection.
        /// </summary>
        private DateTime _last_send_time;
        /// <summary>
        /// Strings waiting for the next reply; guarded by _send_message_lock and emptied after each
        /// send.
        /// </summary>
        private List<string> _send_message_list;
        private object _send_message_lock;
        /// <summary>
        /// True while a session is up; DualStream clears it on an I/O error and TimoutThread clears
        /// it on silence, either of which makes threadServer tear down and reconnect.
        /// </summary>
        private bool _is_connect;
        private NamedPipeClientStream _pipe_stream;
        private Thread _dual_stream_thread;
        private Thread _timeout_thread;
        /// <summary>
        /// Set by PipeDisconnect; the reconnect loop and worker threads check it and return instead
        /// of looping on.
        /// </summary>
        private bool _disconnected;
        public PipeClient(string name, IPipeListener listener)
        {
            _listener = listener;
            _pipe_name = name;
            _last_send_time = DateTime.Now;
            _send_message_list = new List<string>();
            _send_message_lock = new object();
            _disconnected = false;
        }
        /// <summary>
        /// Replaces any earlier receive thread, so repeated calls restart the loop instead of
        /// adding a second one.
        /// </summary>
        public void PipeConnect()
        {
            if (_receive_thread != null)
                _receive_thread.Abort();
           _receive_thread = new Thread(threadServer);
            _receive_thread.Start();
        }
        public void PipeDisconnect()
        {
            if(_receive_thread != null)
            {
                _receive_thread.Abort();
                _disconnected = true;
            }
            _receive_thread = null;
        }
        /// <summary>
        /// Returns false when the client was never started, was disconnected or has no live
        /// session; true only means the message is queued, and it goes out with the reply to the
        /// server's next line.
        /// </summary>
        public bool SendMessageToServer(string msg)
        {
            try
            {
                if (_receive_thread == null||_disconnected)
                    return false;
                lock (_send_message_lock)
                {
                    if(!_is_connect)
                        return false;
                    _send_message_list.Add(msg);
                    return true;
                }
            }
            catch(Exception)
            {
               
            }
            return false;
        }
        private void threadServer()
        {
            _disconnected = false;
            while (true)
            {
                try
                {
                    _pipe_stream = new NamedPipeClientStream(_pipe_name);
                    // Waits at most 100 ms for the server; a failure lands in the catch below,
                    // which retries after two seconds.
                    _pipe_stream.Connect(100);
                    _is_connect = true;
                    // Resets the silence clock so the new timeout thread doesn't measure from the
                    // previous session and fire at once.
                    _last_send_time = DateTime.Now;
                    var rdr = new StreamReader(_pipe_stream);
                    var writer = new StreamWriter(_pipe_stream);
                    _dual_stream_thread = new Thread(() => DualStream(rdr, writer));
                    _dual_stream_thread.Start();
                    if (_timeout_thread != null)
                        _timeout_thread.Abort();
                    _timeout_thread = new Thread(TimoutThread);
                    _timeout_thread.Start();
                    // Polls until DualStream or TimoutThread ends the session.
                    while (_is_connect)
                    {
                        Thread.Sleep(100);
                    }
                    _pipe_stream.Close();
                    _pipe_stream.Dispose();
                    if (_disconnected) // user disconnect
                        return;
                    Thread.Sleep(2000);
                }
                catch
                {
                    _pipe_stream.Close();
                    _pipe_stream.Dispose();
                    if (_disconnected)
                        return;
                    Thread.Sleep(2000);
                }
            }
        }
        
        private void DualStream(StreamReader rdr, StreamWriter writer)
        {
            while(true)
            {
                try
                {
                    if (_disconnected) // user disconnect
                        return;
                    // Blocks until the server sends a line; the client only ever writes in answer
                    // to one, so the server sets the pace.
                    string line = rdr.ReadLine();
                    string[] data;
                    // Text that isn't a JSON string array becomes an empty array instead of ending
                    // the session.
                    try
                    {
                        data = JsonConvert.DeserializeObject<string[]>(line);
                    }
                    catch
                    {
                        data = new string[0];
                    }
                    if (data == null)
                        data = new string[0];
                    // message receive
                    _listener.OnMessageReceived(data);
                    // Refreshed per line received; with the server pausing two seconds between
                    // lines, the 3-second limit leaves about one second for each round trip.
                    _last_send_time = DateTime.Now;
                    // An empty line is the reply when nothing is queued, so the server still gets
                    // an answer each round.
                    if (_send_message_list.Count == 0)
                    {
                        writer.WriteLine("");
                        writer.Flush();
                    }
                    else
                    {
                        lock (_send_message_lock)
                        {
                            // Holding the lock across the write and Clear blocks
                            // SendMessageToServer meanwhile, so no message can be added after
                            // serialization and then dropped by Clear.
                            writer.WriteLine(JsonConvert.SerializeObject(_send_message_list));
                            writer.Flush();
                            _send_message_list.Clear();
                        }
                    }
                    _pipe_stream.WaitForPipeDrain();
                }
                catch(Exception)
                {
                    // Any read or write failure ends the session; threadServer sees the flag and
                    // reconnects.
                    _is_connect = false;
                    break;
                }
            }
        }
        private void TimoutThread()
        {
            while (true)
            {
                if (_disconnected) // user disconnect
                    return;
                // E.g. last line received at 10.0 s: at about 13.1 s this fires, aborts the reader
                // that may be blocked in ReadLine and ends the session.
                if (DateTime.Now.Subtract(_last_send_time).TotalSeconds > 3)
                {
                    _dual_stream_thread.Abort();
                    _is_connect = false;
                    break;
                }
                Thread.Sleep(100);
            }
        }
    }
}
