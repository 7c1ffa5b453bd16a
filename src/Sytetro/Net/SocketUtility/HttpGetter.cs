/*
 * Builds a raw HTTP/1.1 GET or POST request from Path and URL-encoded arguments, sends it through
 * a private AsyncTcpClient subclass, and parses the reply into a header list and a body sized by
 * Content-Length. The client's callbacks go to onClientEvent, onClientReady and onClientCompleted.
 * These forward to the listener under _accessLock and stop forwarding once _completed is set, so a
 * request gets at most one terminal OnCompleted or OnFailed. Every forwarded event refreshes
 * _lastAccess. A watcher thread started per request fails the request when no event arrives within
 * the timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Sytetro.Net.SocketUtility
{
    /// <summary>
    /// 使用 HTTP 協定非同步方式下載資料
    /// </summary>
    public class HttpGetter
    {
        /// <summary>
        /// HTTP 下載取得資料時的事件
        /// </summary>
        public interface HttpGetterListener
        {
            /// <summary>
            /// 當下載中斷或 HTTP 標頭接收完成時，取得下載中的資訊
            /// </summary>
            /// <param name="getter">取得資料的物件實例</param>
            /// <param name="headers">回應的 HTTP 標頭</param>
            /// <param name="size">回應的資料大小</param>
            void OnReady(HttpGetter getter, string[] headers, int size);
            /// <summary>
            /// 當下載了部份的資料時，取得已經接收的資料大小
            /// </summary>
            /// <param name="getter">取得資料的物件實例</param>
            /// <param name="pos">當前已經接收的資料大小</param>
            void OnLoading(HttpGetter getter, int pos);
            /// <summary>
            /// 當資料接收完成時被呼叫，取得已接收下來的資料
            /// </summary>
            /// <param name="getter">取得資料的物件實例</param>
            /// <param name="data">接收完成的資料</param>
            void OnCompleted(HttpGetter getter, byte[] data);
            /// <summary>
            /// 當發生無法預期的錯誤而中斷資料下載時取得錯誤訊息
            /// </summary>
            /// <param name="getter">取得資料的物件實例</param>
            /// <param name="message">中斷下載的原因</param>
            void OnFailed(HttpGetter getter, string message);
        }
        /// <summary>
        /// Read by getResponse each time a request is built; Address is also sent as the Host
        /// header.
        /// </summary>
        public string Address;
        public int Port;
        public string Path;
        /// <summary>
        /// Serializes listener calls made from client callbacks and from the watcher thread.
        /// </summary>
        private object _accessLock;
        /// <summary>
        /// Time of the last client event; watchRunner measures the timeout from it.
        /// </summary>
        private DateTime _lastAccess;
        private HttpGetterListener _listener;
        /// <summary>
        /// Set once a terminal callback has been delivered, after which all later events are
        /// dropped; getResponse clears it for each new request.
        /// </summary>
        private bool _completed;

        /// <summary>
        /// Event codes passed from HttpClient to onClientEvent. EV_CONNECTING and EV_CONNECTED
        /// produce no listener call and only refresh _lastAccess.
        /// </summary>
        private const int EV_CONNECTING = 0;
        private const int EV_CONNECTED = 1;
        private const int EV_RECVING = 3;
        private const int EV_CONNECTFAILED = 96;
        private const int EV_RECVFAILED = 97;
        private const int EV_DISCONNECTED = 99;
        /// <summary>
        /// 初始化取得資料的物件實例
        /// </summary>
        /// <param name="listener">取得資料中的事件監聽物件</param>
        /// <param name="address">要下載的目地位址</param>
        /// <param name="port">要下載的目地埠號</param>
        /// <param name="path">要下載的路徑</param>
        public HttpGetter(HttpGetterListener listener, string address, int port, string path)
        {
            _listener = listener;
            _accessLock = new object();
            this.Address = address;
            this.Port = port;
            this.Path = path;
        }
        /// <summary>
        /// 非同步方式取得目地資料
        /// </summary>
        /// <param name="args">取得資料需敘於 HTTP 標頭中的參數</param>
        /// <param name="timeout">等待逾時時間</param>
        public void Get(Dictionary<string, string> args, int timeout = 10000)
        {
            // Arguments are placed in the query string.
            getResponse("GET", args, timeout);
        }
        /// <summary>
        /// 非同步方式取得目地資料
        /// </summary>
        /// <param name="args">取得資料需敘於 HTTP 標頭內容中的參數</param>
        /// <param name="timeout">等待逾時時間</param>
        public void Post(Dictionary<string, string> args, int timeout = 10000)
        {
            // Arguments are sent as a form-encoded body.
            getResponse("POST", args, timeout);
        }
        private void getResponse(string method, Dictionary<string, string> args, int timeout)
        {
            // Each pair becomes key=value with both sides URL-encoded, e.g. {"q": "a b"} gives
            // "q=a+b".
            List<string> argsList = new List<string>();
            foreach (string key in args.Keys)
            {
                argsList.Add(HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(args[key]));
            }

            StringBuilder requestBuilder = new StringBuilder();

            // The comparison is exact and case-sensitive; any other method throws before anything
            // is sent.
            if (method.Equals("GET"))
            {
                requestBuilder.Append("GET ");
                // UrlPathEncode escapes characters such as spaces but leaves '/' separators
                // intact.
                requestBuilder.Append(HttpUtility.UrlPathEncode(Path));
                if (argsList.Count > 0)
                {
                    // For example, Path "/s" with one argument q gives "GET /s?q=a+b HTTP/1.1".
                    requestBuilder.Append("?" + string.Join("&", argsList));
                }
                requestBuilder.Append(" HTTP/1.1\r\n");
                requestBuilder.Append("Accept: */*\r\n");
                requestBuilder.Append("Connection: Keep-Alive\r\n");
                requestBuilder.Append("User-Agent: Mozilla/4.0\r\n");
                // The empty line after Host ends the header block; a GET carries no body.
                requestBuilder.Append("Host: " + Address + "\r\n\r\n");
            }
            else if (method.Equals("POST"))
            {
                // URL-encoded text is ASCII, so data.Length equals its UTF-8 byte count, e.g.
                // "a=1&b=2" gives Content-Length 7.
                string data = string.Join("&", argsList);

                requestBuilder.Append("POST ");
                requestBuilder.Append(HttpUtility.UrlPathEncode(Path));
                requestBuilder.Append(" HTTP/1.1\r\n");
                requestBuilder.Append("Accept: */*\r\n");
                requestBuilder.Append("Connection: Keep-Alive\r\n");
                requestBuilder.Append("User-Agent: Mozilla/4.0\r\n");
                requestBuilder.Append("Content-Length: " + data.Length.ToString() + "\r\n");
                requestBuilder.Append("Content-Type: application/x-www-form-urlencoded\r\n");
                requestBuilder.Append("Host: " + Address + "\r\n\r\n");
                // With no arguments, data is empty and the header says Content-Length 0.
                if (argsList.Count > 0)
                {
                    requestBuilder.Append(data);
                }
            }
            else
            {
                throw new Exception("Invalid method=[" + method + "]");
            }

            byte[] requestData = Encoding.UTF8.GetBytes(requestBuilder.ToString());
            // A new client per call, holding this getter so that its callbacks reach the methods
            // below.
            HttpClient client = new HttpClient(this, Address, Port, requestData);

            // Both are reset before Connect, so a previous request's completion cannot suppress
            // this one's events and the watcher measures from now.
            _completed = false;
            _lastAccess = DateTime.Now;
            client.Connect();

            // A timeout of 0 starts no watcher; client and timeout are packed into one object
            // array for the parameterized thread.
            if (timeout != 0)
                new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(watchRunner)).Start(new object[]{ client, timeout });
        }
        private void onClientEvent(int ev, int data)
        {
            lock (_accessLock)
            {
                // Late events, such as a disconnect after success or timeout, are ignored here.
                if (_completed)
                    return;

                _lastAccess = DateTime.Now;

                switch (ev)
                {
                    // data is the cumulative body byte count, not the size of the latest chunk.
                    case EV_RECVING:
                        _listener.OnLoading(this, data);
                        break;
                    case EV_CONNECTFAILED:
                        _listener.OnFailed(this, "無法建立連線");
                        _completed = true;
                        break;
                    case EV_RECVFAILED:
                        // data is the HTTP status code, or 500 for a malformed or failed response.
                        _listener.OnFailed(this, "無法下載資料(" + data.ToString() + ")");
                        _completed = true;
                        break;
                    case EV_DISCONNECTED:
                        _listener.OnFailed(this, "連線已中斷");
                        _completed = true;
                        break;
                }
            }
        }
        private void onClientReady(string[] headers, int size)
        {
            lock (_accessLock)
            {
                if (_completed)
                    return;

                _lastAccess = DateTime.Now;
                // Called only for a successful status with a positive Content-Length.
                _listener.OnReady(this, headers, size);
            }
        }
        private void onClientCompleted(byte[] data)
        {
            lock (_accessLock)
            {
                if (_completed)
                    return;

                _lastAccess = DateTime.Now;
                _listener.OnCompleted(this, data);
                // Set after OnCompleted returns, still inside the lock, so no other callback can
                // interleave.
                _completed = true;
            }
        }
        /// <summary>
        /// Polls once per second, so a timeout fires up to about a second late: with timeout 10000
        /// and no events, 10000 ms is not yet over the limit at the 10 s check, and the failure is
        /// raised at about 11 s.
        /// </summary>
        private void watchRunner(object arg)
        {
            object[] argArray = arg as object[];
            HttpClient client = argArray[0] as HttpClient;
            int timeout = (int)argArray[1];

            System.Threading.Thread.Sleep(1000);

            // _completed is read here without the lock, so it is checked again inside the lock.
            while (!_completed)
            {
                lock (_accessLock)
                {
                    if ((DateTime.Now - _lastAccess).TotalMilliseconds > timeout)
                    {
                        if (!_completed)
                        {
                            // Set before OnFailed and Disconnect; the lock is reentrant, so any
                            // event the disconnect raises on this thread returns early instead of
                            // reporting a second failure.
                            _completed = true;
                            _listener.OnFailed(this, "連線逾時");
                            client.Disconnect();
                        }

                        return;
                    }
                }
                System.Threading.Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// _size stays -1 until the headers are parsed, which selects the branch in
        /// onAsyncClientReceived; _head keeps bytes of an incomplete header block, and _pos counts
        /// the body bytes received.
        /// </summary>
        private class HttpClient : AsyncTcpClient
        {
            private HttpGetter _getter;
            private byte[] _requestData;
            private System.IO.MemoryStream _stream;
            private int _pos = -1;
            private int _size = -1;
            private byte[] _head = new byte[0];
            public HttpClient(HttpGetter getter, string address, int port, byte[] requestData) : base(address, port)
            {
                _getter = getter;
                _requestData = requestData;
            }

            protected override void onAsyncClientConnectBegin()
            {
                _getter.onClientEvent(EV_CONNECTING, 0);
            }

            protected override void onAsyncClientConnectCompleted()
            {
                _getter.onClientEvent(EV_CONNECTED, 0);
                // The request is written only once the connection is established.
                this.Write(_requestData);
            }

            protected override void onAsyncClientConnectFailed()
            {
                _getter.onClientEvent(EV_CONNECTFAILED, 0);
            }

            protected override void onAsyncClientReceived(byte[] data)
            {
                if (_size == -1)
                {
                    // Earlier partial header bytes are prepended, so the search below always
                    // starts at the status line.
                    data = _head.Concat(data).ToArray();
                    // A reply must start with "HTTP"; otherwise it is reported as failure 500.
                    if (data.Length >= 4 && (data[0] != 'H' || data[1] != 'T' || data[2] != 'T' || data[3] != 'P'))
                    {
                        _getter.onClientEvent(EV_RECVFAILED, 500);
                        this.Disconnect();
                        return;
                    }

                    int bodyIndex = 0;

                    int dataLength = data.Length;
                    int dataEnd = dataLength - 3;
                    // Finds the first CRLFCRLF; stopping at length - 3 keeps i + 3 in range. For
                    // "HTTP/1.0 200 OK\r\n\r\n" the terminator starts at 15, so bodyIndex is 19.
                    for (int i = 0; i < dataEnd; i++)
                    {
                        if (data[i] == '\r')
                        {
                            if (data[i + 1] != '\n')
                            {
                                i++;
                                continue;
                            }

                            if (data[i + 2] != '\r')
                            {
                                i += 2;
                                continue;
                            }

                            if (data[i + 3] != '\n')
                            {
                                i += 3;
                                continue;
                            }

                            bodyIndex = i + 4;
                            break;
                        }
                    }
                    // bodyIndex is at least 4 when a terminator is found, so 0 means the header is
                    // incomplete; the bytes are kept and the next receive retries.
                    if (bodyIndex == 0)
                    {
                        _head = data;
                        return;
                    }
                    
                    string requestHeaders = Encoding.UTF8.GetString(data, 0, bodyIndex);
                    // RemoveEmptyEntries drops the blank line and the empty strings between CR and
                    // LF, leaving one entry per header line with the status line first.
                    string[] headers = requestHeaders.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    // At least a status line and one header line are required.
                    if (headers.Length < 2)
                    {
                        _getter.onClientEvent(EV_RECVFAILED, 500);
                        this.Disconnect();
                        return;
                    }
                    else
                    {
                        // "HTTP/1.1 200 OK" splits into three parts; a status line without a
                        // reason phrase fails the check below.
                        string[] resp_header1 = headers[0].Split(new char[] { ' ' });

                        if (resp_header1.Length < 3)
                        {
                            _getter.onClientEvent(EV_RECVFAILED, 500);
                            this.Disconnect();
                            return;
                        }
                        else if (!resp_header1[1].StartsWith("2"))
                        {
                            _getter.onClientEvent(EV_RECVFAILED, Convert.ToInt32(resp_header1[1]));
                            this.Disconnect();
                            return;
                        }
                        
                        // 18 is the length of "\r\nContent-Length: "; the match is case-sensitive
                        // and needs exactly one space, e.g. "\r\nContent-Length: 42\r\n" gives
                        // "42".
                        int index = requestHeaders.IndexOf("\r\nContent-Length: ");
                        if (index >= 0)
                        {
                            int end_index = requestHeaders.IndexOf("\r\n", index + 18);
                            if (end_index >= 0)
                            {
                                string size = requestHeaders.Substring(index + 18, end_index - index - 18);
                                int parsedSize;
                                if (int.TryParse(size.Trim(), out parsedSize) && parsedSize >= 0)
                                    _size = parsedSize;
                            }
                        }
                        // A response without a valid non-negative Content-Length fails, reporting
                        // its status code.
                        if (_size == -1)
                        {
                            _getter.onClientEvent(EV_RECVFAILED, Convert.ToInt32(resp_header1[1]));
                            this.Disconnect();
                            return;
                        }


                        // Created for the zero-length case too, because the disconnect handler
                        // flushes it.
                        _stream = new System.IO.MemoryStream();

                        // For an empty body, OnReady is skipped and completion with null data
                        // comes from the disconnect handler.
                        if (_size == 0)
                        {
                            this.Disconnect();
                        }
                        else
                        {
                            // Body bytes that arrived in the same read as the headers.
                            _stream.Write(data, bodyIndex, dataLength - bodyIndex);
                            
                            _pos = dataLength - bodyIndex;

                            _getter.onClientReady(headers, _size);

                            // Progress is reported only if body bytes arrived with the headers; a
                            // body that is already complete closes the connection at once.
                            if (_pos > 0)
                            {
                                _getter.onClientEvent(EV_RECVING, _pos);
                                if (_pos == _size)
                                    this.Disconnect();
                            }
                        }
                    }
                    
                }
                else
                {
                    // An empty read is treated as the end of the stream; the disconnect handler
                    // decides between success and failure.
                    if (data.Length == 0)
                    {
                        this.Disconnect();
                        return;
                    }

                    _stream.Write(data, 0, data.Length);
                    _pos += data.Length;

                    _getter.onClientEvent(EV_RECVING, _pos);
                    // Bytes beyond Content-Length never match this check, so such a body ends only
                    // when the server closes the connection.
                    if (_pos == _size)
                        this.Disconnect();
                }
            }

            protected override void onAsyncClientReceiveFailed()
            {
                // Receive errors are reported as failure 500.
                _getter.onClientEvent(EV_RECVFAILED, 500);
                this.Disconnect();
            }

            protected override void onAsyncClientSent()
            {
            }

            protected override void onAsyncClientSendFailed()
            {
            }

            protected override void onAsyncClientDisconnected()
            {
                // Success requires parsed headers and either an empty body or at least _size
                // bytes; anything else reports EV_DISCONNECTED, which is ignored if the request
                // already finished.
                if (_size != -1 && (_size == 0 || _pos >= _size))
                {
                    _stream.Flush();
                    _stream.Position = 0;
                    if (_size == 0)
                    {
                        _getter.onClientCompleted(null);
                    }
                    else
                    {
                        // At most _size bytes are returned: with _size 100 and 120 buffered bytes,
                        // the extra 20 are dropped.
                        byte[] contents = new byte[(int)Math.Min(_size, _stream.Length)];
                        _stream.Read(contents, 0, contents.Length);
                        _getter.onClientCompleted(contents);
                    }
                }
                else
                {
                    _getter.onClientEvent(EV_DISCONNECTED, 0);
                }
            }
        }
    }
}
