/*
 * Loopback tests for the Sytetro socket helpers: a TcpServer subclass, a UdpServer, TcpDual peers,
 * AsyncTcpClient, ApiClientAsync and HttpGetter. Callbacks arrive on other threads, so the test
 * classes push them into BlockingCollections, and Next takes each one with a timeout instead of
 * racing them. Ports come from FreePort or from a listener bound to port 0. ServeOnce plays a
 * scripted HTTP server on a background task and returns the request text it read, so a test can
 * check both what was sent and how the answer was handled. Servers are stopped in finally blocks,
 * so a failed assert still closes the port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sytetro.Net.SocketUtility;
using Sytetro.Net.SocketUtility.TcpDual;
using Xunit;

namespace CALLANO.Tests
{
    public class SocketUtilityTests
    {
        /// <summary>
        /// Milliseconds allowed for each awaited event, accept and socket read; calls that carry
        /// their own timeout get 3 * Wait.
        /// </summary>
        const int Wait = 5000;

        /// <summary>A loopback port that nothing listens on (for classes that take a fixed port).</summary>
        static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped once its number
            // is read.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string Next(BlockingCollection<string> events)
        {
            // Fails the test with a message instead of blocking forever when no callback arrives.
            Assert.True(events.TryTake(out var e, Wait), "no event within " + Wait + " ms");
            return e;
        }

        static string ReadText(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked, so it loops until count bytes are in. A
            // return of 0 means the peer closed, and the assert fails instead of spinning.
            for (int read = 0, n; read < count; read += n)
                Assert.True((n = stream.Read(buffer, read, count - read)) > 0);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Writes every received chunk straight back and records connect, disconnect and stop
        /// events in the order they occur.
        /// </summary>
        class EchoServer : TcpServer
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public EchoServer() : base(IPAddress.Loopback) { }
            public override void OnServerStart(int port) { }
            public override void OnServerStop() { Events.Add("stop"); }
            public override void OnClientConnected(TcpServerClient client) { Events.Add("connected"); }
            public override void OnClientReceived(TcpServerClient client, byte[] data) { client.Write(data); }
            public override void OnClientDisconnected(TcpServerClient client) { Events.Add("disconnected"); }
            public override void OnServerLog(TcpServer server, string message) { }
            public override void OnServerClientLog(TcpServer server, TcpServerClient client, string message) { }
        }

        [Fact]
        public void TcpServerEchoesTwoClientsAndReportsTheirDisconnects()
        {
            var server = new EchoServer();
            var port = FreePort();
            server.StartListening(port);
            using (var one = new TcpClient())
            using (var two = new TcpClient())
            {
                one.Connect(IPAddress.Loopback, port);
                two.Connect(IPAddress.Loopback, port);
                // Two connects give two events; which client each belongs to is not checked.
                Assert.Equal("connected", Next(server.Events));
                Assert.Equal("connected", Next(server.Events));
                // The chained assignment sets the read timeout on both client streams.
                one.GetStream().ReadTimeout = two.GetStream().ReadTimeout = Wait;

                one.GetStream().Write(Encoding.UTF8.GetBytes("one"), 0, 3);
                two.GetStream().Write(Encoding.UTF8.GetBytes("two"), 0, 3);
                Assert.Equal("one", ReadText(one.GetStream(), 3));
                Assert.Equal("two", ReadText(two.GetStream(), 3));

                // Closing one client yields one disconnect. Stopping the listener then reports the
                // other client's disconnect before "stop", and the array assert checks that order.
                one.Close();
                Assert.Equal("disconnected", Next(server.Events));
                server.StopListener();
                Assert.Equal(new[] { "disconnected", "stop" }, new[] { Next(server.Events), Next(server.Events) });
            }
        }

        /// <summary>
        /// Throws from the first connect callback only; Interlocked keeps the count right if
        /// callbacks run at once.
        /// </summary>
        class FailsOnFirstClient : EchoServer
        {
            int _clients;
            public override void OnClientConnected(TcpServerClient client)
            {
                if (Interlocked.Increment(ref _clients) == 1)
                    throw new InvalidOperationException("first client");
                base.OnClientConnected(client);
            }
        }

        [Fact]
        public void TcpServerKeepsAcceptingWhenOnClientConnectedThrows()
        {
            var server = new FailsOnFirstClient();
            var port = FreePort();
            server.StartListening(port);
            try
            {
                using (var one = new TcpClient())
                using (var two = new TcpClient())
                {
                    one.Connect(IPAddress.Loopback, port);
                    two.Connect(IPAddress.Loopback, port);
                    // Exactly one "connected" is taken, from the second client, which shows the
                    // throwing callback did not stop the server from accepting.
                    Assert.Equal("connected", Next(server.Events));
                }
            }
            finally
            {
                server.StopListener();
            }
        }

        /// <summary>
        /// The test expects the upper-cased text from OnClientReceived to reach
        /// OnServerProcessCompleted, which sends it back to the sender.
        /// </summary>
        class UpperUdpServer : UdpServer
        {
            public UpperUdpServer() : base(IPAddress.Loopback) { }
            public override int GetMaxPackageSize() { return 1024; }
            public override string OnClientReceived(IPEndPoint clientIP, byte[] data) { return Encoding.UTF8.GetString(data).ToUpperInvariant(); }
            public override bool OnServerProcessCompleted(IPEndPoint clientIP, string feedbackString) { Send(clientIP, feedbackString); return true; }
        }

        [Fact]
        public void UdpServerRepliesToARequest()
        {
            var server = new UpperUdpServer();
            // Bound to port 0; the real endpoint is read from ServerSocket.LocalEndPoint when
            // sending.
            server.StartListening(0);
            try
            {
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // Makes Receive throw instead of blocking if no reply comes.
                    client.Client.ReceiveTimeout = Wait;
                    client.Send(Encoding.UTF8.GetBytes("ping"), 4, (IPEndPoint)server.ServerSocket.LocalEndPoint);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal("PING", Encoding.UTF8.GetString(client.Receive(ref from)));
                }
            }
            finally
            {
                server.StopListening();
            }
        }

        /// <summary>
        /// Records only what arrives on the server side; client-side and state callbacks are
        /// ignored.
        /// </summary>
        class Peer : ITcpDualListener
        {
            public readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();
            public void OnServerReceviced(byte[] msg_byte, TcpClient client) { Received.Add(msg_byte); }
            public void OnClientReceviced(byte[] msg_byte) { }
            public void OnServerStateChanged(string message) { }
            public void OnClientStateChanged(string message) { }
        }

        /// <summary>The optional 10-byte header: sum8 of the size, the Int64 total size (header included, or the given total), sum8 again.</summary>
        static byte[] WithSizeHeader(byte[] payload, long total = 0)
        {
            // Total defaults to payload length plus the 10 header bytes. For "hi" that is 12, and
            // on a little-endian machine the header is [12, 12,0,0,0,0,0,0,0, 12].
            var size = BitConverter.GetBytes(total > 0 ? total : (long)payload.Length + 10);
            // The sum of the eight bytes is cut to its low 8 bits. For 9010 (0x2332), the bytes
            // 0x32 and 0x23 sum to 0x55.
            var sum = (byte)size.Sum(b => b);
            return new[] { sum }.Concat(size).Concat(new[] { sum }).Concat(payload).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TcpDualPeersExchangeMessages(bool sizeHeader)
        {
            Peer alice = new Peer(), bob = new Peer();
            int alicePort = FreePort(), bobPort = FreePort();
            var aliceDual = new TcpDual(alice, alicePort);
            var bobDual = new TcpDual(bob, bobPort);
            aliceDual.StartServer();
            bobDual.StartServer();
            try
            {
                var hi = Encoding.UTF8.GetBytes("hi");
                var reply = Encoding.UTF8.GetBytes("hello alice");
                // With the header, the reply carries 9000 payload bytes, so the framed path moves
                // a message of 9010 bytes in total.
                if (sizeHeader)
                {
                    hi = WithSizeHeader(hi);
                    reply = WithSizeHeader(Encoding.UTF8.GetBytes(new string('x', 9000)));
                }

                // SendMessage returns 1 when delivered. The receiver must hand on exactly the
                // bytes sent, header included.
                Assert.Equal(1, bobDual.SendMessage(hi, "127.0.0.1", alicePort));
                Assert.True(alice.Received.TryTake(out var got, Wait));
                Assert.Equal(hi, got);

                Assert.Equal(1, aliceDual.SendMessage(reply, "127.0.0.1", bobPort));
                Assert.True(bob.Received.TryTake(out got, Wait));
                Assert.Equal(reply, got);
            }
            finally
            {
                aliceDual.StopServer();
                bobDual.StopServer();
            }
        }

        [Fact]
        public void TcpDualHandsOnWhatArrivesOfAMessageThatDeclaresATerabyte()
        {
            Peer alice = new Peer();
            int alicePort = FreePort();
            var aliceDual = new TcpDual(alice, alicePort);
            aliceDual.StartServer();
            try
            {
                // The header declares 1 << 40 bytes while only 12 arrive. The test expects those
                // 12 bytes to be handed on as they are.
                var hi = WithSizeHeader(Encoding.UTF8.GetBytes("hi"), 1L << 40);
                // The sender is a TcpDual whose server is never started; only its sending side is
                // used.
                Assert.Equal(1, new TcpDual(new Peer(), FreePort()).SendMessage(hi, "127.0.0.1", alicePort));
                Assert.True(alice.Received.TryTake(out var got, Wait));
                Assert.Equal(hi, got);
            }
            finally
            {
                aliceDual.StopServer();
            }
        }

        [Fact]
        public void TcpDualSendToNoPeerReturnsZero()
        {
            // The target port comes from a second FreePort, so nothing listens there and
            // SendMessage returns 0.
            Assert.Equal(0, new TcpDual(new Peer(), FreePort()).SendMessage(new byte[] { 1 }, "127.0.0.1", FreePort()));
        }

        /// <summary>
        /// Records the connect result, received text and disconnect; the other callbacks are
        /// ignored.
        /// </summary>
        class Client : AsyncTcpClient
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public Client(IPAddress[] addresses, int port) : base(addresses, port) { }
            protected override void onAsyncClientConnectBegin() { }
            protected override void onAsyncClientConnectCompleted() { Events.Add("connected"); }
            protected override void onAsyncClientConnectFailed() { Events.Add("failed"); }
            protected override void onAsyncClientReceived(byte[] data) { Events.Add("received " + Encoding.UTF8.GetString(data)); }
            protected override void onAsyncClientReceiveFailed() { }
            protected override void onAsyncClientSent() { }
            protected override void onAsyncClientSendFailed() { }
            protected override void onAsyncClientDisconnected() { Events.Add("disconnected"); }
        }

        [Fact]
        public void AsyncTcpClientConnectsWritesReceivesAndDisconnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = new Client(new[] { IPAddress.Loopback }, ((IPEndPoint)listener.LocalEndpoint).Port);
                client.Connect();
                // The listener's backlog holds the client's connection until this accept picks it
                // up.
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(Wait));
                using (var peer = accept.Result)
                {
                    peer.GetStream().ReadTimeout = Wait;
                    Assert.Equal("connected", Next(client.Events));

                    client.Write(Encoding.UTF8.GetBytes("ping"));
                    Assert.Equal("ping", ReadText(peer.GetStream(), 4));
                    peer.GetStream().Write(Encoding.UTF8.GetBytes("pong"), 0, 4);
                    Assert.Equal("received pong", Next(client.Events));

                    client.Disconnect();
                    Assert.Equal("disconnected", Next(client.Events));
                    // Read returning 0 on the server side shows that Disconnect closed the
                    // client's socket.
                    Assert.Equal(0, peer.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void AsyncTcpClientReportsARefusedConnectOnce(int addresses)
        {
            // Nothing listens on the port, so each address is refused. With two addresses, one
            // "failed" is still expected.
            var client = new Client(Enumerable.Repeat(IPAddress.Loopback, addresses).ToArray(), FreePort());
            client.Connect();
            Assert.Equal("failed", Next(client.Events));
            // Waits 500 ms to make sure no second failure is reported.
            Assert.False(client.Events.TryTake(out _, 500));
        }

        /// <summary>A one-shot HTTP peer on 127.0.0.1: reads one request, writes the answer (its first splitAt bytes apart), holds the link until the client closes it (closes it at once when hold is false).</summary>
        static Task<string> ServeOnce(TcpListener listener, string answer, bool hold = true, int splitAt = 0)
        {
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 3 * Wait;
                    var request = new StringBuilder();
                    // Length stays -1 until the blank line that ends the headers. It then becomes
                    // header length plus Content-Length, so the loop goes on to read the body.
                    // Example: 120 header chars with Content-Length 20 give 140. Without that
                    // header the loop ends at the blank line.
                    int length = -1, b;
                    while (length < 0 || request.Length < length)
                    {
                        if ((b = stream.ReadByte()) < 0)
                            break;
                        request.Append((char)b);
                        var text = request.ToString();
                        if (length < 0 && text.EndsWith("\r\n\r\n"))
                        {
                            var header = text.Split(new[] { "\r\n" }, StringSplitOptions.None).FirstOrDefault(h => h.StartsWith("Content-Length: "));
                            // 16 is the length of "Content-Length: ". Each byte is appended as one
                            // char, so text length counts bytes.
                            length = text.Length + (header == null ? 0 : int.Parse(header.Substring(16)));
                        }
                    }
                    // A null answer sends nothing, which lets the client's own timeout fire.
                    if (answer != null)
                    {
                        var bytes = Encoding.UTF8.GetBytes(answer);
                        // With splitAt 0, nothing is written here and there is no pause. Otherwise
                        // the first splitAt bytes go out, then a 300 ms pause, then the rest, so
                        // the client must join headers from separate reads.
                        stream.Write(bytes, 0, splitAt);
                        Thread.Sleep(splitAt > 0 ? 300 : 0);
                        stream.Write(bytes, splitAt, bytes.Length - splitAt);
                    }
                    if (hold)
                        try { while (stream.Read(new byte[256], 0, 256) > 0) { } } catch (IOException) { }
                    return request.ToString();
                }
            });
        }

        static string Http(string status, string body)
        {
            // Content-Length counts UTF-8 bytes, because bodies such as the JSON answer below hold
            // non-ASCII text.
            return "HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
        }

        static TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ApiClientAsyncPostsTheActionAndReadsTheJsonAnswer()
        {
            var listener = Listen();
            try
            {
                var served = ServeOnce(listener, Http("200 OK", "{\"Result\":true,\"Content\":\"已授權\"}"));
                var api = new ApiClientAsync("127.0.0.1", PortOf(listener), "/Service/API/Center/License.aspx");
                // Run on a task so call.Wait can bound it. The body is expected as "act=cert"
                // followed by the form-encoded arguments, with the space as '+' and '&' as "%26".
                var call = Task.Run(() => api.GetResponse(Wait, "cert", new Dictionary<string, string> { { "idm", "a b&c" } }));

                Assert.True(call.Wait(3 * Wait));
                Assert.True(call.Result.Result);
                Assert.Equal("已授權", call.Result.Content);
                Assert.True(served.Wait(Wait));
                Assert.StartsWith("POST /Service/API/Center/License.aspx HTTP/1.1\r\n", served.Result);
                Assert.EndsWith("\r\n\r\nact=cert&idm=a+b%26c", served.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Cases: a 500 status; a 200 answer sent chunked without Content-Length, which still
        /// counts as a failure; a silent server with a 1000 ms timeout; and a refused connect.
        /// </summary>
        [Theory]
        [InlineData("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\n\r\n", "無法下載資料(500)")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nok\r\n0\r\n\r\n", "無法下載資料(200)")]
        [InlineData(null, "連線逾時")]
        [InlineData("refused", "無法建立連線")]
        public void ApiClientAsyncThrowsWhatHttpGetterReports(string answer, string message)
        {
            var listener = Listen();
            var port = PortOf(listener);
            // The listener is stopped after its port is read, so the connect is refused.
            if (answer == "refused")
                listener.Stop();
            try
            {
                var served = answer == "refused" ? null : ServeOnce(listener, answer);
                var call = Task.Run(() => new ApiClientAsync("127.0.0.1", port, "/api").GetResponse(1000, "query"));

                // Wait wraps the task's exception in AggregateException; the message is read from
                // InnerException.
                var error = Assert.Throws<AggregateException>(() => call.Wait(3 * Wait));
                Assert.Equal(message, error.InnerException.Message);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Records the status line (headers[0]) with the announced size, the finished body and any
        /// failure; progress is ignored.
        /// </summary>
        class Download : HttpGetter.HttpGetterListener
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public void OnReady(HttpGetter getter, string[] headers, int size) { Events.Add("ready " + headers[0] + " " + size); }
            public void OnLoading(HttpGetter getter, int pos) { }
            public void OnCompleted(HttpGetter getter, byte[] data) { Events.Add("completed " + Encoding.UTF8.GetString(data)); }
            public void OnFailed(HttpGetter getter, string message) { Events.Add("failed " + message); }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(20)]
        public void HttpGetterGetsWithQueryArguments(int headersSplitAt)
        {
            var listener = Listen();
            try
            {
                var served = ServeOnce(listener, Http("200 OK", "[1,2,3]"), splitAt: headersSplitAt);
                var download = new Download();
                new HttpGetter(download, "127.0.0.1", PortOf(listener), "/files/list").Get(new Dictionary<string, string> { { "q", "x y" } }, Wait);

                Assert.Equal("ready HTTP/1.1 200 OK 7", Next(download.Events));
                Assert.Equal("completed [1,2,3]", Next(download.Events));
                Assert.True(served.Wait(Wait));
                Assert.StartsWith("GET /files/list?q=x+y HTTP/1.1\r\n", served.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void HttpGetterFailsWhenTheLinkClosesBeforeTheWholeBody()
        {
            var listener = Listen();
            try
            {
                // Announces 10 body bytes, sends 3, then closes at once. The getter must first
                // report ready with size 10, then fail.
                ServeOnce(listener, "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nabc", hold: false);
                var download = new Download();
                new HttpGetter(download, "127.0.0.1", PortOf(listener), "/files/list").Get(new Dictionary<string, string>(), Wait);

                Assert.Equal("ready HTTP/1.1 200 OK 10", Next(download.Events));
                Assert.Equal("failed 連線已中斷", Next(download.Events));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
