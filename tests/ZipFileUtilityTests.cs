/*
 * Packs a two-file folder into a zip, lists it and unpacks it, then checks the names and contents
 * that come back; everything lives under a random temp folder removed at the end.
 */
using System.IO;
using Sytetro.Core.Utility;
using Xunit;

namespace CALLANO.Tests
{
    public class ZipFileUtilityTests
    {
        [Fact]
        public void CompressListUncompressRoundTrip()
        {
            var root = Path.Combine(Path.GetTempPath(), "zip-" + Path.GetRandomFileName());
            var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "b.txt"), "beta");
            var zip = Path.Combine(root, "pack.zip");
            var target = Path.Combine(root, "target");

            ZipFileUtility.Compress(source, zip, 6);
            var entries = ZipFileUtility.List(zip);
            ZipFileUtility.Uncompress(zip, target);

            // Sorting keeps the check independent of the order List returns entries in.
            entries.Sort();
            Assert.Equal(new[] { "[F]a.txt", "[F]b.txt" }, entries);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "b.txt")));
            // Reached only when every assertion passes, so a failing run leaves root behind.
            Directory.Delete(root, true);
        }
    }
}
