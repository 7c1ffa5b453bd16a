/*
 * Runs ReInstaller.exe as a child Mono process inside a per-test temporary folder. Before the run
 * it lays out a package file, a registry key folder and, in one case, an older package. Afterwards
 * it checks three things: the msiexec calls it logged, the package copied to the moved path, and
 * the REWORK value written to the registry. Dispose deletes the folder after each case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace CALLANO.Tests
{
    /// <summary>
    /// ReInstaller.exe under Mono in a scratch folder, with the msiexec stand-in (stubs/msiexec) first on PATH and
    /// Mono's registry in the scratch folder. Its Windows paths are file names there: "bin\UpdateServiceInstaller.msi"
    /// is the package beside the program, "d:\welnetia.update\UpdateServiceInstaller.msi" the moved one.
    /// </summary>
    public class ReInstallerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own GUID-named folder, so the two theory cases never share
        /// files.
        /// </summary>
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "reinstaller-" + Guid.NewGuid().ToString("N"));

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // a package left over from an earlier run
        public void ReinstallsTheMovedPackage(bool leftover)
        {
            string bin = Path.Combine(_scratch, "bin");
            string key = Path.Combine(_scratch, "registry", "LocalMachine", "software", "wow6432node", "sytetro", "callano");
            // The backslashed Windows path is one file name on Linux, so Path.Combine yields a
            // single file directly in the scratch folder.
            string moved = Path.Combine(_scratch, @"d:\welnetia.update\UpdateServiceInstaller.msi");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(key);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReInstaller.exe"), Path.Combine(bin, "ReInstaller.exe"));
            // bin has no trailing separator, so this writes a file named
            // "bin\UpdateServiceInstaller.msi" in the scratch folder, not inside bin.
            File.WriteAllText(bin + @"\UpdateServiceInstaller.msi", "new package");
            if (leftover) File.WriteAllText(moved, "old package");

            ProcessStartInfo start = new ProcessStartInfo("mono", "bin/ReInstaller.exe") { WorkingDirectory = _scratch, UseShellExecute = false };
            // Prepending the directory puts its msiexec ahead of any other on PATH. The path
            // climbs four levels from the test output folder.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/msiexec")) + ":" + start.EnvironmentVariables["PATH"];
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_scratch, "registry");
            using (Process reInstaller = Process.Start(start))
            {
                Assert.True(reInstaller.WaitForExit(30000));
                Assert.Equal(0, reInstaller.ExitCode);
            }
            string log = Path.Combine(_scratch, "msiexec.log");
            // Polls every 100 ms for up to 10 s until the log exists and holds at least two lines.
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) Thread.Sleep(100);

            // The order is asserted: uninstall by product code first, then install from the moved
            // package, both quiet.
            Assert.Equal(new[] { "/x {75BF8A25-30DF-4CF8-8E73-87397B04B2AB} /qn", @"/i d:\welnetia.update\UpdateServiceInstaller.msi /qn" }, File.ReadAllLines(log));
            // In the leftover case this proves the old file was replaced by the new package.
            Assert.Equal("new package", File.ReadAllText(moved));
            Assert.Equal("True", XDocument.Load(Path.Combine(key, "values.xml")).Root.Elements("value").Single(v => (string)v.Attribute("name") == "REWORK").Value);
        }

        public void Dispose()
        {
            // Recursive delete; the check skips the case where no folder was made.
            if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true);
        }
    }
}
