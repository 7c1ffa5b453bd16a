using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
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
            public PipeClient Client;
            public readonly BlockingCollection<string[]> Batches = new BlockingCollection<string[]>();

            public void OnMessageReceived(string[] msg)
            {
                Batches.Add(msg);
                Client.SendMessageToServer("reply to " + string.Join(",", msg));
            }
        }

        [Fact]
        public void PipeClientTakesABatchAndAnswersWithItsOwn()
        {
            var name = "callano-test-" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                var listener = new Listener();
                var client = listener.Client = new PipeClient(name, listener);
                client.PipeConnect();
                try
                {
                    Assert.True(server.WaitForConnectionAsync().Wait(5000));
                    var writer = new StreamWriter(server);
                    writer.WriteLine(JsonConvert.SerializeObject(new[] { "a", "b" }));
                    writer.Flush();
                    var reply = Task.Run(() => new StreamReader(server).ReadLine());

                    Assert.True(reply.Wait(5000));
                    Assert.True(listener.Batches.TryTake(out var batch, 0));
                    Assert.Equal(new[] { "a", "b" }, batch);
                    Assert.Equal(new[] { "reply to a,b" }, JsonConvert.DeserializeObject<string[]>(reply.Result));
                }
                finally
                {
                    client.PipeDisconnect();
                }
            }
        }
    }
}
