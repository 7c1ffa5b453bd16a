using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Sytetro.UpdateService.ReInstaller
{
    /// <summary>
    /// Reinstalls the update service: stops running instances, sets REWORK in the registry,
    /// uninstalls the old product, then installs the package that ships beside this executable.
    /// </summary>
    static class Program
    {
        public const String TEMP_ROOT = @"d:\welnetia.update";

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            var baseDir = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Program)).Location);

            // uninstall waits for msiexec to exit, so the new package is not installed while the
            // old product is still being removed.
            uninstall();

            Directory.CreateDirectory(TEMP_ROOT);
            // File.Move throws if the destination exists, so a package left by an earlier run is
            // deleted first. File.Delete does not throw when the file is absent.
            File.Delete(@"d:\welnetia.update\UpdateServiceInstaller.msi");
            // This is a move, not a copy, so a second run finds no package in the base directory
            // and the move throws.
            File.Move(baseDir + @"\UpdateServiceInstaller.msi", @"d:\welnetia.update\UpdateServiceInstaller.msi");
            install(@"d:\welnetia.update\UpdateServiceInstaller.msi");
        }

        private static void install(String path)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = false;
            startInfo.FileName = @"msiexec.exe";
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            // /qn runs msiexec with no user interface. The path is quoted so spaces survive. This
            // call does not wait for msiexec to finish.
            startInfo.Arguments = $@"/i ""{path}"" /qn";

            try
            {
                Process.Start(startInfo);
            }
            catch
            {
                // 如果出现异常了, 不可能是运行路径错误, 只能是因为权限问题导致UAC
                // 此时不要杀死主进程!!!
            }
        }
        private static void uninstall()
        {
            var existingPorcess = new List<Process>();
            foreach (var p in Process.GetProcessesByName("Sytetro.CALLANO.UpdateService"))
            {
                if (p.ProcessName.Equals("Sytetro.CALLANO.UpdateService"))
                {
                    existingPorcess.Add(p);
                }
            }
            foreach (var p in existingPorcess)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit();
                }
                catch (Exception)
                {
                    // 由于执行主程序就需要计算机提升权限, 如果在此处杀死进程会收到权限不足的提示
                }
            }

            RegistryKey key;
            // Both branches reach the 32-bit registry view. A 32-bit process (IntPtr.Size 4)
            // reaches it through the plain path, and a 64-bit process names Wow6432Node directly.
            if (IntPtr.Size == 4)
            {
                key = Registry.LocalMachine.OpenSubKey(@"Software\Sytetro\CALLANO", true);
            }
            else
            {
                key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Sytetro\CALLANO", true);
            }
            // OpenSubKey returns null when the key is missing. REWORK is then not set, but the
            // uninstall still runs.
            if (key != null)
            {
                key.SetValue("REWORK", true);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = false;
            startInfo.FileName = @"msiexec.exe";
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            startInfo.Arguments = @"/x ""{75BF8A25-30DF-4CF8-8E73-87397B04B2AB}"" /qn";

            try
            {
                using (Process exeProcess = Process.Start(startInfo))
                {
                    exeProcess.WaitForExit();
                }
            }
            catch
            {
                // 如果出现异常了, 不可能是运行路径错误, 只能是因为权限问题导致UAC
                // 此时不要杀死主进程!!!
            }
        }
    }
}
