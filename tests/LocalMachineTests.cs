/*
 * Tests LocalMachine's Codec, its per-user Storage and CurrentSystem's ID, which are all kept as
 * sealed strings. Before any test runs, the static constructor writes a key and IV into
 * Processor's private static fields, so Codec uses them. The storage test deletes its registry
 * values in finally. The system ID test removes SYSTEMID only when it was absent before the test.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Sytetro.CALDERIX.Device;
using Xunit;

namespace CALLANO.Tests
{
    public class LocalMachineTests
    {
        /// <summary>
        /// Codec's own key comes from WMI (Win32_Processor: MD5 of Name + ProcessorId), which Mono does not have (README):
        /// give Processor the key and IV it would derive, so the codec and the registry store run here as they do on Windows.
        /// </summary>
        static LocalMachineTests()
        {
            // MD5 of the joined name and ID strings gives 16 bytes.
            var hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("Test CPU @ 2.0GHz" + "BFEBFBFF000906EA"));
            var processor = typeof(LocalMachine.Processor);
            processor.GetField("m_key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, hash);
            // The key is all 16 hash bytes and the IV is the last 8.
            processor.GetField("m_iv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, hash.Skip(8).ToArray());
            // Set last, after the key and IV fields are filled.
            processor.GetField("m_initialized", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, true);
        }

        [Fact]
        public void CodecRoundTrips()
        {
            // An explicit 16-byte key and 8-byte IV, so Encode and Decode do not use the processor
            // key.
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var iv = Enumerable.Range(1, 8).Select(i => (byte)(i * 3)).ToArray();
            var data = Encoding.UTF8.GetBytes("社區 A1;2024-01-01");

            var sealedData = LocalMachine.Codec.Encode(data, 0, data.Length, key, iv);
            // Sealed output may differ in length, so only the leading data.Length bytes are
            // compared.
            Assert.NotEqual(data, sealedData.Take(data.Length));
            Assert.Equal(data, LocalMachine.Codec.Decode(sealedData, 0, sealedData.Length, key, iv));

            var text = LocalMachine.Codec.EncodeString("社區 A1");
            Assert.Equal("社區 A1", LocalMachine.Codec.DecodeString(text));
            // Base64 text that EncodeString did not produce decodes to null, not an exception.
            Assert.Null(LocalMachine.Codec.DecodeString("bm90IHNlYWxlZA=="));

            var secret = LocalMachine.Codec.EncodeStringEx("社區 A1", "pass");
            Assert.Equal("社區 A1", LocalMachine.Codec.DecodeStringEx(secret, "pass"));
            // A wrong password gives a different result; the test asserts neither null nor an
            // exception.
            Assert.NotEqual("社區 A1", LocalMachine.Codec.DecodeStringEx(secret, "other"));
        }
        [Fact]
        public void StorageKeepsSealedStringsAndIntegersPerUser()
        {
            LocalMachine.Storage.PutString("callano.test.name", "社區 A1");
            LocalMachine.Storage.PutInteger("callano.test.count", -42);
            try
            {
                // Reads the raw value from the current user's registry to show that Storage writes
                // it sealed, decodable by DecodeString.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Sytetro\CALLANO\Storage"))
                    Assert.Equal("社區 A1", LocalMachine.Codec.DecodeString((string)key.GetValue("callano.test.name")));
                Assert.Equal("社區 A1", LocalMachine.Storage.GetString("callano.test.name", "none"));
                Assert.Equal(-42, LocalMachine.Storage.GetInteger("callano.test.count", 0));
                Assert.Equal("none", LocalMachine.Storage.GetString("callano.test.missing", "none"));
                // A missing name returns the given default for both strings and integers.
                Assert.Equal(7, LocalMachine.Storage.GetInteger("callano.test.missing", 7));
            }
            finally
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Sytetro\CALLANO\Storage", true))
                {
                    // Passing false means an already missing value does not throw.
                    key.DeleteValue("callano.test.name", false);
                    key.DeleteValue("callano.test.count", false);
                }
            }
        }

        [Fact]
        public void CurrentSystemIdIsMadeOnceAndKeptSealedInTheMachineRegistry()
        {
            // Records whether SYSTEMID already existed, so cleanup only removes a value this test
            // created.
            bool existed;
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Sytetro\CALLANO"))
                existed = key?.GetValue("SYSTEMID") != null;
            try
            {
                var id = LocalMachine.CurrentSystem.ID;

                // The ID is 32 upper-case hex digits, and a second read returns the same value.
                Assert.Matches("^[0-9A-F]{32}$", id);
                Assert.Equal(id, LocalMachine.CurrentSystem.ID);
                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Sytetro\CALLANO"))
                    Assert.Equal(id, LocalMachine.Codec.DecodeString((string)key.GetValue("SYSTEMID")));
            }
            finally
            {
                // key?. skips cleanup when the CALLANO key itself is absent.
                if (!existed)
                    using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Sytetro\CALLANO", true))
                        key?.DeleteValue("SYSTEMID", false);
            }
        }
    }
}
