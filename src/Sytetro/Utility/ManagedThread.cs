/*
 * Keeps a process-wide map from each registered thread's id to a name, and can write the current
 * map to a text file named with the current time. Threads register and unregister themselves, and
 * every read or change of the map happens under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Sytetro.Utility
{
    public static class ManagedThread
    {
        private static object _idNamesLock;
        private static Dictionary<int, string> _idNames;

        static ManagedThread()
        {
            _idNamesLock = new object();
            _idNames = new Dictionary<int, string>();
        }

        /// <summary>
        /// Dictionary.Add throws if the calling thread's id is already present, so each Add needs a
        /// Remove before the same thread adds again.
        /// </summary>
        public static void Add(string name)
        {
            lock (_idNamesLock)
            {
                int ctId = AppDomain.GetCurrentThreadId();
                _idNames.Add(ctId, name);
            }
        }

        /// <summary>
        /// Does nothing for a thread that was never added.
        /// </summary>
        public static void Remove()
        {
            var id = AppDomain.GetCurrentThreadId();
            lock (_idNamesLock)
            {
                if (_idNames.ContainsKey(id))
                {
                    _idNames.Remove(id);
                }
            }
        }

        /// <summary>
        /// Errors while opening or writing the file are caught and ignored, so they do not reach
        /// the caller.
        /// </summary>
        public static void Dump()
        {
            try
            {
                using (var writer = File.OpenWrite("D:\\logs\\ManagedThread-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt"))
                {
                    // Holding the lock while enumerating stops Add or Remove from changing the
                    // dictionary mid-loop, which would make the enumerator throw.
                    lock (_idNamesLock)
                    {
                        foreach (var id in _idNames.Keys)
                        {
                            // Thread id 42 named Worker becomes "00000042", a tab, "Worker" and
                            // CRLF.
                            var dat = System.Text.Encoding.UTF8.GetBytes(string.Format("{0:D8}\t{1}\r\n", id, _idNames[id]));
                            writer.Write(dat, 0, dat.Length);
                        }
                    }
                    writer.Flush();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
