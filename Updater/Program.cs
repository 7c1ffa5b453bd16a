/*
 * Starts a single-instance updater window and logs its errors through log4net. Main claims a named
 * mutex, loads log4net settings, keeps the first rolling file appender and routes unhandled
 * UI-thread exceptions to the log. Each error path sets that appender's threshold to Info before
 * writing, and CustomLock skips the file while the threshold is Off.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Updater
{
    static class Program
    {
        private static ILog _log = LogManager.GetLogger(typeof(Program));
        private static readonly string _version = Assembly.GetEntryAssembly().GetName().Version.ToString();
        private static RollingFileAppender _rollingFileAppender;
        private static Mutex _mutex;

        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // A second launch finds the mutex already created and exits before opening a window.
            _mutex = new Mutex(true, "Center updater", out createdNew);
            if (createdNew == false) return;

            XmlConfigurator.Configure(new FileInfo("log4net/config_downloader.xml"));
            ILoggerRepository repository = LogManager.GetRepository();
            // Only the first rolling file appender is kept for the threshold change.
            foreach (log4net.Appender.IAppender c in repository.GetAppenders())
            {
                if (c as log4net.Appender.RollingFileAppender != null)
                {
                    _rollingFileAppender = c as RollingFileAppender;
                    break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += exceptionHandler;
            Application.Run(new UpdaterForm());
        }
        private static void exceptionHandler(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            _rollingFileAppender.Threshold = Level.Info;
            // The version string is the message; the exception supplies the stack trace.
            _log.Error(_version, e.Exception);
        }
        public static void ErrorLog(Exception e)
        {
            _rollingFileAppender.Threshold = Level.Info;
            _log.Error(_version, e);
        }
        public static void ReleaseMutex()
        {
            _mutex.Close();
        }
    }

    public class CustomLock : log4net.Appender.FileAppender.MinimalLock
    {
        /// <summary>
        /// Do not lock if the appender's threshold is Off
        /// </summary>
        public override Stream AcquireLock()
        {
            // Returning null skips opening the file, so nothing is written while logging is Off.
            if (this.CurrentAppender.Threshold == Level.Off) return null;

            return base.AcquireLock();
        }
    }
}
