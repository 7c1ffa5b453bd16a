/*
 * Checks that the thread registry's dump holds one line for the calling thread after Add and
 * nothing after Remove. Each case runs through Run in a fresh directory, and DumpAndRead hands the
 * dump's text to Result and then deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using Sytetro.Utility;
using Xunit;
using static CALLANO.Tests.WorkingDirectory;

namespace CALLANO.Tests
{
    /// <summary>
    /// Tests in one xunit collection never run in parallel with each other.
    /// </summary>
    [Collection(WorkingDirectory.Name)]
    public class ManagedThreadTests
    {
        /// <summary>Dump writes D:\logs\ManagedThread-{time}.txt: on Windows in D:\logs, here a file of that name in the current directory.</summary>
        static void DumpAndRead()
        {
            ManagedThread.Dump();
            // On Linux the backslashes are not separators, so this becomes one file name,
            // "D:\logs\ManagedThread-", inside the current directory.
            var prefix = Path.GetFullPath(@"D:\logs\ManagedThread-");
            var file = Directory.GetFiles(Path.GetDirectoryName(prefix)).Single(f => Path.GetFileName(f).StartsWith(Path.GetFileName(prefix)));
            Result(File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void DumpListsTheNamedThreadsUntilTheyAreRemoved()
        {
            var dir = NewDirectory();
            // D8 pads the thread id to eight digits: id 1234 gives "00001234", a tab, the name,
            // then CRLF.
            var line = string.Format("{0:D8}\t{1}\r\n", AppDomain.GetCurrentThreadId(), "callano.test.worker");

            Assert.Equal(line, Run(dir, () => { ManagedThread.Add("callano.test.worker"); DumpAndRead(); }));
            Assert.Equal("", Run(dir, () => { ManagedThread.Add("callano.test.worker"); ManagedThread.Remove(); DumpAndRead(); }));
            Directory.Delete(dir, true);
        }
    }
}
