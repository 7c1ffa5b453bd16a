/*
 * Appends tab-separated category and message lines to a UTF-8 text file named by today's date. A
 * static lock serializes writers, and any file error is ignored, so logging never throws to
 * callers.
 */
using System;
using System.IO;
using System.Text;

namespace Sytetro.Net.NotificationUtility
{
    public class NotificationLogs
    {
        static private object _logLock = new object();
        public static void AddLog(string category, string message)
        {
            lock (_logLock)
            {
                try
                {
                    string path = "d:\\welnetia.logs\\NotificationLogs" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt";
                    File.AppendAllText(path, category + "\t" + message + "\r\n", Encoding.UTF8);
                }
                catch (Exception e)
                {
                }
            }
        }
    }
}
