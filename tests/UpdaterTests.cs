/*
 * Runs the updater against a server whose files live under CALLANO_CENTER_ROOT. One test builds a
 * zip package with FastZip and drives UpdaterForm.Download in-process, polling its one label until
 * the status text leaves the in-progress values. Another deletes the package, runs Updater.exe as
 * a child process and waits for a 404 entry in its log. A third holds the named mutex so that a
 * second run must return at once. Each instance's scratch folder is removed in Dispose.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Updater;
using Xunit;

namespace CALLANO.Tests
{
    /// <summary>
    /// Updater against the Center server stand-in that test.sh starts (stubs/CenterServer, root $CALLANO_CENTER_ROOT);
    /// _resources/preference.xml points Pref at it. WinForms under Mono needs a display: test.sh runs under xvfb-run.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Test output folder, also holding Updater.exe, its settings and its log folder.
        /// </summary>
        private static readonly string _bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Package path on the server side: the root plus PACKAGE_PATH without its leading slash.
        /// If the variable is unset, Path.Combine throws, and every test here fails when the class
        /// is built.
        /// </summary>
        private readonly string _package = Path.Combine(Environment.GetEnvironmentVariable("CALLANO_CENTER_ROOT"), UpdaterForm.PACKAGE_PATH.TrimStart('/'));

        [Fact]
        public void DownloadsAndUnpacksThePackage()
        {
            string source = Path.Combine(_scratch, "source"), target = Path.Combine(_scratch, "target");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(source, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "new b");
            File.WriteAllText(Path.Combine(target, "a.txt"), "old a");
            Directory.CreateDirectory(Path.GetDirectoryName(_package));
            // Zips source recursively, with no file filter, so a.txt and sub/b.txt land at the
            // archive root, the layout the asserts expect in target.
            new FastZip().CreateZip(_package, source, true, null);

            UpdaterForm form = new UpdaterForm();
            // Download returns before the work is done, so the label is polled below.
            form.Download(target);
            Label status = form.Controls.OfType<Label>().Single();
            // Polls every 100 ms, for up to 15 s, while the label shows either in-progress text.
            for (int i = 0; i < 150 && (status.Text == "連線中..." || status.Text == "下載中..."); i++) Thread.Sleep(100);

            Assert.Equal("更新完成", status.Text);
            // The old a.txt must be overwritten and the missing subfolder created.
            Assert.Equal("new a", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }

        [Fact]
        public void LogsAMissingPackage()
        {
            // log4net writes beside the program, its settings are read from the working folder: both are the test folder.
            File.Delete(_package);
            // Deleted first, so the poll below cannot match an entry from an earlier run.
            string log = Path.Combine(_bin, "log", "downloader.log");
            if (File.Exists(log)) File.Delete(log);

            using (Process updater = Process.Start(new ProcessStartInfo("mono", "Updater.exe") { WorkingDirectory = _bin, UseShellExecute = false }))
            {
                // Waits up to 15 s for the log to contain "(404)"; Kill then ends the process,
                // which would otherwise keep running.
                for (int i = 0; i < 150 && !(File.Exists(log) && File.ReadAllText(log).Contains("(404)")); i++) Thread.Sleep(100);
                updater.Kill();
            }

            Assert.Contains("ERROR", File.ReadAllText(log));
            Assert.Contains("無法下載資料(404)", File.ReadAllText(log));
        }

        [Fact]
        public void ASecondInstanceExitsAtOnce()
        {
            bool createdNew;
            // initiallyOwned true: this thread holds "Center updater" before the second instance
            // starts.
            using (Mutex mutex = new Mutex(true, "Center updater", out createdNew))
            {
                AppDomain domain = AppDomain.CreateDomain("second updater");
                // ExecuteAssembly runs Updater.exe's entry point in a separate domain. The
                // background thread keeps a hang from blocking process exit.
                Thread second = new Thread(() => domain.ExecuteAssembly(Path.Combine(_bin, "Updater.exe"))) { IsBackground = true };
                second.Start();

                // The second instance must return within 10 s because the mutex is already held.
                Assert.True(second.Join(10000));
                AppDomain.Unload(domain);
                // Released before Dispose, as this thread took ownership at creation.
                mutex.ReleaseMutex();
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true);
        }
    }
}
