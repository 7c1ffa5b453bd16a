using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using IOPipeUtility;
using Newtonsoft.Json;
using Xunit;

namespace CALLANO.Tests
{
    /// <summary>
    /// PipeServer asks for an ACL and message mode that Mono's pipes on Linux do not have (README), so the test plays
    /// its side of the heartbeat: one line with the JSON batch for the client, one line back with the client's batch.
    /// </summary>
    public class PipeClientTests
    {
        class Listener : IPipeListener
        {
            /// <summary>
            /// Set after construction, because the client takes the listener and the listener needs
            /// the client to reply.
            /// </summary>
            public PipeClient Client;
            public readonly BlockingCollection<string[]> Batches = new BlockingCollection<string[]>();

            public void OnMessageReceived(string[] msg)
            {
                Batches.Add(msg);
                // The reply is sent from inside the callback, after Add. Exchange reads it back as
                // the client's batch.
                Client.SendMessageToServer("reply to " + string.Join(",", msg));
            }
        }

        /// <summary>
        /// Waits for the client, waits pause ms, sends it batch and returns its reply. Own threads, not the pool's:
        /// tests running beside this one can hold the pool past the client's 3 s timeout.
        /// </summary>
        static string[] Exchange(NamedPipeServerStream server, int pause, params string[] batch)
        {
            // A hang here fails the Join after 10 s instead of blocking the test.
            var connected = new Thread(() => server.WaitForConnection());
            connected.Start();
            Assert.True(connected.Join(10000));
            Thread.Sleep(pause);
            // Not disposed: disposing the writer would close the pipe stream that the reply still
            // has to come over.
            var writer = new StreamWriter(server);
            writer.WriteLine(JsonConvert.SerializeObject(batch));
            writer.Flush();
            string reply = null;
            // ReadLine blocks until the client answers. The thread lets the test give up after 5
            // s.
            var reader = new Thread(() => reply = new StreamReader(server).ReadLine());
            reader.Start();
            Assert.True(reader.Join(5000));
            return JsonConvert.DeserializeObject<string[]>(reply);
        }

        [Fact]
        public void PipeClientTakesABatchAndAnswersWithItsOwn()
        {
            // A unique name, so runs side by side never share a pipe.
            var name = "callano-test-" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                var listener = new Listener();
                var client = listener.Client = new PipeClient(name, listener);
                client.PipeConnect();
                try
                {
                    Assert.Equal(new[] { "reply to a,b" }, Exchange(server, 0, "a", "b"));
                    // Timeout 0: the batch must already be queued, because the client added it
                    // before it sent the reply.
                    Assert.True(listener.Batches.TryTake(out var batch, 0));
                    Assert.Equal(new[] { "a", "b" }, batch);

                    // Mono has no WaitForPipeDrain, so the client drops the link after each heartbeat and comes back 2 s
                    // later. Its 3 s timeout counts from the new link: a server that sends 1.5 s after it still gets a reply.
                    server.Disconnect();
                    // The 1500 ms pause stays inside the client's 3 s timeout.
                    Assert.Equal(new[] { "reply to c" }, Exchange(server, 1500, "c"));
                }
                finally
                {
                    // Stops the client, which would otherwise keep reconnecting after the test.
                    client.PipeDisconnect();
                }
            }
        }

        [Fact]
        public void PipeClientWithoutAServerRefusesMessages()
        {
            var client = new PipeClient("callano-test-" + Guid.NewGuid().ToString("N"), new Listener());
            client.PipeConnect();
            try
            {
                // With no server connected, the send reports false instead of throwing.
                Assert.False(client.SendMessageToServer("lost"));
            }
            finally
            {
                client.PipeDisconnect();
            }
        }
    }
}
