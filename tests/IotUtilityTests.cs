/*
 * Drives IotClient, Bridge, BridgeMessage and Config against a live broker. Adapter and TestBridge
 * turn their callbacks into BlockingCollections, so the test thread waits on Take, which fails
 * after 10 seconds instead of hanging. The bridge tests each use a random channel, so only the
 * bridges of that test share topics. Every client or bridge a test starts is stopped in a finally
 * block.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using welneTia.IotUtility;
using Xunit;

#pragma warning disable CS0618 // StartWithConfig is marked obsolete but is the bridge's start

namespace CALLANO.Tests
{
    /// <summary>004 welneTia.IotUtility against the mosquitto broker that test.sh runs on 127.0.0.1:1883.</summary>
    public class IotUtilityTests
    {
        const string Broker = "127.0.0.1:1883";

        static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            // TryTake waits up to 10000 ms; a timeout fails the assert, so the default item is
            // never returned.
            Assert.True(items.TryTake(out item, 10000), "nothing arrived in 10 s");
            return item;
        }

        class Adapter : IIotClientAdapter
        {
            public BlockingCollection<Tuple<string, byte[]>> Received = new BlockingCollection<Tuple<string, byte[]>>();
            public BlockingCollection<string> Actions = new BlockingCollection<string>();
            /// <summary>
            /// Called from the client's own threads; BlockingCollection lets these adds and the
            /// test's takes run concurrently.
            /// </summary>
            public void OnReceived(IotClient client, string topic, byte[] message) { Received.Add(Tuple.Create(topic, message)); }
            public void OnAction(IotClient client, string action, string args) { Actions.Add(action); }
            /// <summary>
            /// Drops earlier actions until CONNECTED arrives. Each action must come within 10 s.
            /// </summary>
            public void WaitConnected() { while (Take(Actions) != "CONNECTED") { } }
        }

        class TestBridge : Bridge
        {
            public BlockingCollection<Tuple<BridgeInfo, BridgeMessage>> Received = new BlockingCollection<Tuple<BridgeInfo, BridgeMessage>>();
            public BlockingCollection<string> Logs = new BlockingCollection<string>();
            public TestBridge(string profile, string vendor, string id = null) : base(profile, vendor, "1.0", id) { }
            /// <summary>
            /// Log entries are "category message", so the wait matches on the suffix.
            /// </summary>
            public void WaitConnected() { while (!Take(Logs).EndsWith("CONNECTED")) { } }

            /// <summary>
            /// Action is compared in lower case because received names arrive lower-cased ("Ask" is
            /// sent, "ask" is seen). ReturnTo sends the answer back to the sender of this message.
            /// </summary>
            protected override void RecvFrom(BridgeInfo sender, BridgeMessage bridgeMessage)
            {
                Received.Add(Tuple.Create(sender, bridgeMessage));
                if (bridgeMessage.Action == "ask")
                {
                    bridgeMessage.ReturnTo(BridgeMessage.New("door", "answer").AddBundle("state", "open"));
                }
            }

            protected override void OnLog(string category, string message) { Logs.Add(category + " " + message); }
        }

        static string ConfigFile(string channel)
        {
            string file = Path.GetTempFileName();
            // The smallest config a bridge starts from: a channel and an empty brokers list.
            File.WriteAllText(file, "<config><bridge><channel>" + channel + "</channel><brokers></brokers></bridge></config>");
            return file;
        }

        static TestBridge StartBridge(string profile, string vendor, string channel, string id = null)
        {
            TestBridge bridge = new TestBridge(profile, vendor, id);
            bridge.StartWithConfig(ConfigFile(channel));
            // Waits for the connect log so nothing is sent before the bridge is connected.
            bridge.WaitConnected();
            return bridge;
        }

        [Fact]
        public void IotClientReceivesTextAndBytesAnotherPublishes()
        {
            Adapter receiving = new Adapter(), sending = new Adapter();
            IotClient receiver = new IotClient("test.receiver", receiving, Broker);
            // No broker is given, so the sender must pick up the default one.
            IotClient sender = new IotClient("test.sender", sending);
            Assert.Equal(Broker, sender.BrokerHost); // the default broker comes from _resources/preference.xml
            // Topics are registered before Start.
            receiver.Register(new[] { "test/iot" });
            receiver.Start();
            sender.Start();
            try
            {
                receiving.WaitConnected();
                sender.Publish("test/iot", "溫度 21");
                sender.Publish("test/iot", new byte[] { 0, 1, 255 });
                // The text message is taken before the bytes, matching the publish order.
                Tuple<string, byte[]> text = Take(receiving.Received), bytes = Take(receiving.Received);
                Assert.Equal("test/iot", text.Item1);
                Assert.Equal("溫度 21", Encoding.UTF8.GetString(text.Item2));
                Assert.Equal(new byte[] { 0, 1, 255 }, bytes.Item2);
            }
            finally
            {
                receiver.Stop();
                sender.Stop();
            }
        }

        [Fact]
        public void BridgeSendToReachesRecvFromAndReturnToComesBack()
        {
            string channel = "ch" + Guid.NewGuid().ToString("N");
            TestBridge center = StartBridge(IotProfile.CENTER, "sytetro", channel);
            TestBridge door = StartBridge(IotProfile.DOORSYSTEM, "acme", channel);
            try
            {
                // Controller, action and bundle keys are sent in mixed case. The receiver sees
                // them lower-cased, with keys in insertion order.
                center.SendTo(IotProfile.DOORSYSTEM, "acme", BridgeMessage.New("Door", "Ask").AddBundle("Room", "A1").AddBundle("Floor", "3"));
                Tuple<BridgeInfo, BridgeMessage> got = Take(door.Received);
                Assert.Equal(IotProfile.CENTER, got.Item1.profile);
                Assert.Equal("ask", got.Item2.Action);
                Assert.Equal(new[] { "room", "floor" }, got.Item2.GetBundleKeys());
                Assert.Equal("A1", got.Item2.GetBundle<string>("room"));

                // The answer comes from the "ask" handler in TestBridge, which sends it back to
                // the center, so its sender vendor is the door's.
                Tuple<BridgeInfo, BridgeMessage> answer = Take(center.Received);
                Assert.Equal("acme", answer.Item1.vendor);
                Assert.Equal("open", answer.Item2.GetBundle<string>("state"));
            }
            finally
            {
                center.Stop();
                door.Stop();
            }
        }

        [Fact]
        public void BridgeDropsRepeatedAndOlderMessagesOfOneSender()
        {
            string channel = "ch" + Guid.NewGuid().ToString("N");
            TestBridge door = StartBridge(IotProfile.DOORSYSTEM, "acme", channel);
            Adapter adapter = new Adapter();
            IotClient raw = new IotClient("test.raw", adapter, Broker);
            raw.Start();
            try
            {
                adapter.WaitConnected();
                // Ticks 5, 5, 4, 6 from one sender: the repeated 5 and the older 4 are dropped,
                // leaving 5 and 6. Every envelope has a new guid, so dropping depends on the tick.
                foreach (long tick in new long[] { 5, 5, 4, 6 })
                {
                    // A hand-built envelope published straight to the topic "channel/profile" that
                    // the door bridge listens on, bypassing SendTo.
                    raw.Publish(channel + "/" + IotProfile.DOORSYSTEM, JsonConvert.SerializeObject(new
                    {
                        mime = "TEXT/i-Bridge",
                        id = "test.raw",
                        guid = Guid.NewGuid().ToString(),
                        tick = tick,
                        sender = new BridgeInfo(IotProfile.AGENT, "raw", "1.0"),
                        message = BridgeMessage.New("door", "open").AddBundle("tick", tick.ToString()).ToJObject()
                    }));
                }
                Assert.Equal("5", Take(door.Received).Item2.GetBundle<string>("tick"));
                Assert.Equal("6", Take(door.Received).Item2.GetBundle<string>("tick"));
                Assert.Empty(door.Received);
            }
            finally
            {
                raw.Stop();
                door.Stop();
            }
        }

        [Fact]
        public void BridgeAnswersGlobalQueryWithHello()
        {
            // With id "global", the door's hello carries id "acme.global", which the loop below
            // looks for.
            TestBridge door = StartBridge(IotProfile.DOORSYSTEM, "acme", "ch" + Guid.NewGuid().ToString("N"), "global");
            Adapter adapter = new Adapter();
            IotClient asker = new IotClient("test.asker", adapter, Broker);
            asker.Register(new[] { "$GLOBAL" });
            asker.Start();
            try
            {
                adapter.WaitConnected();
                // The query goes to "$GLOBAL$" while the asker listens on "$GLOBAL". The loop
                // skips replies from other bridges until the door's hello arrives.
                asker.Publish("$GLOBAL$", "who is there");
                Tuple<string, byte[]> hello;
                do
                {
                    hello = Take(adapter.Received);
                }
                while (!Encoding.UTF8.GetString(hello.Item2).Contains("\"id\":\"acme.global\""));
                Assert.Contains("\"action\":\"hello\"", Encoding.UTF8.GetString(hello.Item2));
            }
            finally
            {
                asker.Stop();
                door.Stop();
            }
        }

        [Fact]
        public void BridgeWithoutChannelLogsAnErrorAndStops()
        {
            TestBridge bridge = new TestBridge(IotProfile.AGENT, "acme");
            // An empty channel makes the start log an error and stop. Logs is searched as an
            // enumerable after Stop.
            bridge.StartWithConfig(ConfigFile(""));
            bridge.Stop();
            Assert.Contains("error 無效的 Bridge 頻道", bridge.Logs);
        }

        [Fact]
        public void BridgeMessageJsonRoundTrip()
        {
            // RemoveBundle("GONE") removes the "Gone" key, so bundle keys match regardless of
            // case.
            BridgeMessage message = BridgeMessage.New("Door", "Open").AddBundle("Room", "A1").AddBundle("Floor", 3).AddBundle("Gone", "x").RemoveBundle("GONE");
            BridgeMessage back = BridgeMessage.FromJson(message.ToJson());
            Assert.Equal("door", back.Controller);
            Assert.Equal("open", back.Action);
            Assert.Equal(new[] { "room", "floor" }, back.GetBundleKeys());
            Assert.Equal("A1", back.GetBundle<string>("ROOM"));
            Assert.Equal(3, back.GetBundle<int>("floor"));
            // The overload with a default returns it for a missing key; the generic one without a
            // default throws.
            Assert.Equal("none", back.GetBundle("missing", "none"));
            Assert.Throws<Exception>(() => back.GetBundle<string>("missing"));
            Assert.Throws<Exception>(() => back.ReturnTo(message)); // only a received message can be returned
        }

        [Fact]
        public void ConfigSavesAndLoadsValues()
        {
            string file = ConfigFile("c1");
            Config config = new Config();
            Assert.Throws<Exception>(() => config.GetValue("/config/bridge/channel", null)); // not loaded yet
            config.Load(file);
            config.SetValue("/config/bridge/channel", "c2");
            // The relative key "local" is saved under the root, so it reads back as /config/local.
            config.SetValue("local", "127.0.0.1:1883");
            config.Save(file);

            Config loaded = new Config();
            loaded.Load(file);
            Assert.Equal("c2", loaded.GetValue("/config/bridge/channel", null));
            Assert.Equal("127.0.0.1:1883", loaded.GetValue("/config/local", null));
            // A missing path gives the default passed in.
            Assert.Equal("none", loaded.GetValue("/config/missing", "none"));
        }
    }
}
