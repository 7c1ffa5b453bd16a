/*
 * Records, per database name, the times at which keys were updated, and answers which keys changed
 * since a given time. RemotePool can be called across application domains and keeps its data in
 * Pool's static dictionaries. AddKey writes under a lock, while GetLastUpdateTime and GetUpdateKey
 * read the per-database time list and the time-to-key map.
 */
using System;
using System.Collections.Generic;

namespace CALLANO.Data.ElementStructure
{
    public class RemotePool : MarshalByRefObject
    {
        static object _PoolLock = new object();
        public void ping()
        {
        }
        public DateTime GetLastUpdateTime(string Database)
        {
            if(Pool.UpdateLogHT.ContainsKey(Database)) 
                return Pool.UpdateLogHT[Database][Pool.UpdateLogHT[Database].Count - 1];
            else
                return DateTime.MinValue;
        }
        public DateTime AddKey(string Key, string Database)
        {
            lock (_PoolLock)
            {
                try
                {
                    DateTime dt = DateTime.Now;
                    // Each timestamp is a key in UpdateKeyHT, so a clashing time is moved forward
                    // one millisecond until it is free.
                    while (Pool.UpdateKeyHT.ContainsKey(dt))
                    {
                        dt = dt.AddMilliseconds(1);
                    }
                    if(!Pool.UpdateLogHT.ContainsKey(Database))
                        Pool.UpdateLogHT.Add(Database,new List<DateTime>());
                    Pool.UpdateLogHT[Database].Add(dt);
                    Pool.UpdateKeyHT.Add(dt, Key);
                    // Once the log spans two or more whole days, entries older than one day before
                    // dt are dropped from both dictionaries.
                    if ((dt - Pool.UpdateLogHT[Database][0]).Days > 1)
                    {
                        int i = Pool.UpdateLogHT[Database].BinarySearch(dt.AddDays(-1));
                        // A miss returns the complement of the insertion index; for example, index
                        // 3 comes back as -4, and Abs(-4)-1 gives 3, the number of oldest entries
                        // to remove.
                        if (i < 0)
                            i = Math.Abs(i) - 1;
                        for (int n = 0; n < i; n++)
                        {
                            Pool.UpdateKeyHT.Remove(Pool.UpdateLogHT[Database][0]);
                            Pool.UpdateLogHT[Database].RemoveAt(0);
                        }
                    }
                    return dt;
                }
                catch (Exception ex) { throw ex; }
            }
        }
        public string[] GetUpdateKey(DateTime UpdateTime, string Database)
        {
            int i = Pool.UpdateLogHT[Database].BinarySearch(UpdateTime);
            if (i < 0)
                i = Math.Abs(i) - 1;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            List<string> vec = new List<string>();
            // Walks from the first time not earlier than UpdateTime to the end, keeping each key
            // once in first-seen order.
            foreach (DateTime dt in Pool.UpdateLogHT[Database].GetRange(i, Pool.UpdateLogHT[Database].Count - i))
            {
                if (!dict.ContainsKey(Pool.UpdateKeyHT[dt]))
                {
                    dict.Add(Pool.UpdateKeyHT[dt], null);
                    vec.Add(Pool.UpdateKeyHT[dt]);
                }
            }
            return vec.ToArray();
        }
        public Dictionary<string, List<DateTime>> UpdateLogHT()
        {
            return Pool.UpdateLogHT;
        }
    }

    [Serializable]
    public class Pool
    {
        public static Dictionary<string, List<DateTime>> UpdateLogHT = new Dictionary<string, List<DateTime>>();
        public static Dictionary<DateTime, string> UpdateKeyHT = new Dictionary<DateTime, string>();
    }
}
