/*
 * Defines an abstract database session that turns table names, column arrays and comparison
 * operators into parameterized SQL text, and keeps process-wide hourly counters of SQL activity
 * for each server and database. The non-abstract overloads fill any omitted selectColumns,
 * whereOps or orderColumns with null and forward to one abstract overload per operation. The
 * protected static builders name each placeholder by the position of its value (@COL_i, @ARR_i_k,
 * @VAL_i, @VARR_i_k, @SET_i, @SARR_i_k), so values must be bound under those same indexes.
 * DbDateTime.SERVER_NOW, matched by reference, is written as GETDATE(), and a DbFunction value is
 * written as a function call instead of a single placeholder. The counters live in a static map
 * guarded by _logsLock; they are loaded from a file when the class is first used, pruned to the
 * last 24 hours, and saved back when the AppDomain unloads.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Sytetro.GuidUtility;
using Newtonsoft.Json;

namespace Sytetro.Database
{
    /// <summary>
    /// 数据库的常数
    /// </summary>
    public class DbDateTime
    {
        /// <summary>
        /// 数据库里输入的空日期（1900-01-01）
        /// </summary>
        public static DateTime EMPTY_TIME = new DateTime(1900, 1, 1);

        /// <summary>
        /// 数据库里输入的无穷时间（9999-12-31）
        /// </summary>
        public static DateTime INFINITE_TIME = new DateTime(9999, 12, 31);

        /// <summary>
        /// 取服务器当前时间
        /// </summary>
        public static object SERVER_NOW = new object();
    }

    /// <summary>
    /// 数据库函数
    /// </summary>
    public class DbFunction
    {
        /// <summary>
        /// 对象初始化
        /// </summary>
        /// <param name="func">函数名称</param>
        /// <param name="args">参数列表</param>
        public DbFunction(string func, params object[] args)
        {
            // Func is written into the SQL text verbatim by the builders below; each non-null Args
            // element becomes a positional parameter placeholder and each null one a literal NULL.
            Func = func;
            Args = args;
        }

        /// <summary>
        /// 函数名称
        /// </summary>
        public string Func { get; private set; }

        /// <summary>
        /// 参数列表
        /// </summary>
        public object[] Args { get; private set; }
    }

    /// <summary>
    /// 数据库连接抽象类
    /// </summary>
    public abstract class DbSession : IDisposable
    {
        /// <summary>
        /// One hour bucket of counters for one server/database key. ticks1 and times1 are fed by
        /// addDbLog, ticks2 and times2 by AddDbLog2. It is also the shape written to and read from
        /// the JSON backup file.
        /// </summary>
        public class DbLog
        {
            /// <summary>
            /// Packed hour key, the same value as this bucket's key in the inner dictionary.
            /// </summary>
            public int yMdH;
            public long ticks1;
            public long ticks2;
            /// <summary>
            /// Per-action counts of length SQL_LOG_ACT_SIZE, indexed by the SQL_LOG_ACT_*
            /// constants.
            /// </summary>
            public long[] times1;
            public long[] times2;
        }

        /// <summary>
        /// Report form of a DbLog built by DumpLogs. The count arrays are fresh copies, and the
        /// rates are derived from the counts and ticks.
        /// </summary>
        public class DbLogResult
        {
            /// <summary>
            /// Hour as zero-padded "yyyy/MM/dd HH:00" text.
            /// </summary>
            public string time;
            /// <summary>
            /// Calls per second over both counter sets together; rps1 and rps2 each cover one set
            /// alone.
            /// </summary>
            public long rps;
            public long rps1;
            public long rps2;
            public long[] times1;
            public long[] times2;
        }

        /// <summary>
        /// Starts false in the constructor; checkDisposed throws once it is true.
        /// </summary>
        protected bool _disposed; // 对象是否被释放的标志

        /// <summary>
        /// Actions are indexes 0 to 3 into times1 and times2. An act outside this range makes
        /// addDbLog or AddDbLog2 throw IndexOutOfRangeException.
        /// </summary>
        public const int SQL_LOG_ACT_SIZE = 4; // 操作的总数
        public const int SQL_LOG_ACT_QUERY = 0; // 查询的键
        public const int SQL_LOG_ACT_INSERT = 1; // 插入的键
        public const int SQL_LOG_ACT_UPDATE = 2; // 更新的键
        public const int SQL_LOG_ACT_DELETE = 3; // 删除的键
        
        // 线程安全的 SQL 执行过程
        protected object _sqlLock = new object();

        // 析构函数
        ~DbSession()
        {
            // The finalizer path passes false, unlike the public Dispose, which passes true.
            Dispose(false);
        }

        // 静态构造函数
        static DbSession()
        {
            // Any failure is swallowed, so an unreadable backup file or a directory that cannot be
            // created does not make the type initializer fail. Such a failure would break every
            // later use of DbSession.
            try
            {
                // Restores counters saved by an earlier run before any session records new ones.
                loadLogs();
                // Registered after loading, so the unload save writes the loaded and pruned data
                // plus everything added since.
                AppDomain.CurrentDomain.DomainUnload += onAppDomainUnload;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Guards _logsMap and every DbLog inside it. Every reader and writer takes it, including
        /// the file load and save.
        /// </summary>
        private static object _logsLock = new object();
        /// <summary>
        /// The outer key is the lowercased "server;database" string and the inner key is the packed
        /// hour. loadLogs replaces this whole instance while holding the lock.
        /// </summary>
        private static Dictionary<string, Dictionary<int, DbLog>> _logsMap =
            new Dictionary<string, Dictionary<int, DbLog>>();

        /// <summary>
        /// Adds one call of type act and its elapsed ticks to the current hour bucket for the
        /// server and database, creating the key and bucket on first use. Only ticks1 and times1
        /// change; a new bucket starts with ticks2 at 0 and an all-zero times2.
        /// </summary>
        protected static void addDbLog(string server, string database,long ticks, int act)
        {
            // Lowercasing merges keys that differ only in case; for example, "SRV1" and "Sales"
            // become "srv1;sales".
            string key = server.ToLower() + ";" + database.ToLower();
            DateTime now = DateTime.Now;
            // Packs the local hour as year<<14 | month<<10 | day<<5 | hour. Hour and day take 5
            // bits each and month takes 4, so the fields never overlap and a larger int is always
            // a later hour. Example: month 3, day 7, hour 14 give 3072+224+14 = 3310 above the
            // shifted year.
            int yMdH = (now.Year << 14) | (now.Month << 10) | (now.Day << 5) | (now.Hour);
            lock (_logsLock)
            {
                Dictionary<int, DbLog> logs;
                if (_logsMap.ContainsKey(key))
                {
                    logs = _logsMap[key];
                }
                else
                {
                    logs = new Dictionary<int,DbLog>();
                    _logsMap.Add(key, logs);
                }
                // An existing bucket is added to; otherwise a new bucket is created holding this
                // call as its first count.
                if (logs.ContainsKey(yMdH))
                {
                    DbLog log = logs[yMdH];
                    log.ticks1 += ticks;
                    log.times1[act]++;
                }
                else
                {
                    // A fresh bucket must allocate both arrays, because DumpLogs reads all
                    // SQL_LOG_ACT_SIZE entries of each one.
                    DbLog log = new DbLog();
                    log.yMdH = yMdH;
                    log.ticks1 = ticks;
                    log.ticks2 = 0;
                    log.times1 = new long[SQL_LOG_ACT_SIZE];
                    log.times1[act] = 1;
                    log.times2 = new long[SQL_LOG_ACT_SIZE];
                    logs.Add(yMdH, log);
                }
            }
        }

        /// <summary>
        /// Same as addDbLog, but accumulates into ticks2 and times2 and leaves ticks1 and times1
        /// untouched. It is public, whereas addDbLog is protected.
        /// </summary>
        public static void AddDbLog2(string server, string database,long ticks, int act)
        {
            string key = server.ToLower() + ";" + database.ToLower();
            DateTime now = DateTime.Now;
            // Uses the same packing as addDbLog, so both kinds of counts share one bucket per
            // hour.
            int yMdH = (now.Year << 14) | (now.Month << 10) | (now.Day << 5) | (now.Hour);
            lock (_logsLock)
            {
                Dictionary<int, DbLog> logs;
                if (_logsMap.ContainsKey(key))
                {
                    logs = _logsMap[key];
                }
                else
                {
                    logs = new Dictionary<int,DbLog>();
                    _logsMap.Add(key, logs);
                }
                if (logs.ContainsKey(yMdH))
                {
                    DbLog log = logs[yMdH];
                    log.ticks2 += ticks;
                    log.times2[act]++;
                }
                else
                {
                    DbLog log = new DbLog();
                    log.yMdH = yMdH;
                    log.ticks1 = 0;
                    log.ticks2 = ticks;
                    log.times1 = new long[SQL_LOG_ACT_SIZE];
                    log.times2 = new long[SQL_LOG_ACT_SIZE];
                    log.times2[act] = 1;
                    logs.Add(yMdH, log);
                }
            }
        }

        /// <summary>
        /// Reports every hour bucket at or after begin's hour for each key. It holds _logsLock for
        /// the whole walk, so no bucket changes mid-copy.
        /// </summary>
        public static Dictionary<string, List<DbLogResult>> DumpLogs(DateTime begin)
        {
            Dictionary<string, List<DbLogResult>> holder = new Dictionary<string, List<DbLogResult>>();
            // Truncates begin to its hour with the same packing, so begin's minutes and seconds
            // are ignored.
            int filter = (begin.Year << 14) | (begin.Month << 10) | (begin.Day << 5) | (begin.Hour);
            lock (_logsLock)
            {
                foreach (string key in _logsMap.Keys)
                {
                    List<DbLogResult> logList = new List<DbLogResult>();
                    Dictionary<int, DbLog> logMap = _logsMap[key];
                    foreach (int yMdH in logMap.Keys)
                    {
                        if (yMdH < filter) continue;
                        // Unpacks the fields: month uses 4 bits (&15), while day and hour use 5
                        // bits each (&31).
                        int y = (yMdH >> 14);
                        int M = (yMdH >> 10) & 15;
                        int d = (yMdH >> 5) & 31;
                        int H = (yMdH) & 31;
                        DbLog log = logMap[yMdH];
                        DbLogResult result = new DbLogResult();
                        // Zero-padded, fixed-width text such as ".../03/07 14:00", so string order
                        // matches time order for the sort below.
                        result.time = String.Format("{0:0000}/{1:00}/{2:00} {3:00}:00", y, M, d, H);
                        result.times1 = new long[SQL_LOG_ACT_SIZE];
                        result.times2 = new long[SQL_LOG_ACT_SIZE];
                        // c1 and c2 sum all actions of each counter set for the rate calculations.
                        long c1 = 0;
                        long c2 = 0;
                        for (int i = 0; i < SQL_LOG_ACT_SIZE; i++)
                        {
                            result.times1[i] = log.times1[i];
                            result.times2[i] = log.times2[i];
                            c1 += log.times1[i];
                            c2 += log.times2[i];
                        }
                        // Calls per second over the ticks spent. For example, 50 calls in
                        // 5,000,000 ticks (0.5 s) give 50*10,000,000/5,000,000 = 100. Integer
                        // division truncates, and zero ticks yield 0 instead of dividing by zero.
                        if (log.ticks1 > 0)
                            result.rps1 = c1 * TimeSpan.TicksPerSecond / log.ticks1;
                        else
                            result.rps1 = 0;
                        if (log.ticks2 > 0)
                            result.rps2 = c2 * TimeSpan.TicksPerSecond / log.ticks2;
                        else
                            result.rps2 = 0;
                        // The combined rate divides summed counts by summed ticks; it is not an
                        // average of rps1 and rps2.
                        if (log.ticks1 + log.ticks2 > 0)
                            result.rps = (c1 + c2) * TimeSpan.TicksPerSecond / (log.ticks1 + log.ticks2);
                        else
                            result.rps = 0;
                        logList.Add(result);
                    }
                    // Keys with no bucket in range are left out of the result.
                    if (logList.Count > 0)
                    {
                        logList.Sort(DbLogResultComp);
                        holder.Add(key, logList);
                    }
                }
            }
            return holder;
        }

        /// <summary>
        /// Compares the padded time strings, which orders each key's results oldest first.
        /// </summary>
        private static int DbLogResultComp(DbLogResult x, DbLogResult y)
        {
            return String.Compare(x.time, y.time);
        }

        // 进程退出时保存数据库访问数据
        private static void saveLogs()
        {
            // Writes the four marker characters "VLB3" followed by the whole map as JSON in a
            // length-prefixed string, the layout loadLogs reads back. FileMode.Create truncates
            // any older file, and every failure is ignored.
            try
            {
                using (FileStream strm = File.Open(getBkupPath(), FileMode.Create))
                {
                    using (BinaryWriter writer = new BinaryWriter(strm))
                    {
                        writer.Write("VLB3".ToCharArray());
                        // Serializing under the lock makes the JSON a consistent snapshot of all
                        // buckets.
                        lock (_logsLock)
                        {
                            writer.Write(JsonConvert.SerializeObject(_logsMap));
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        // 进程启动时加载数据库访问数据
        private static void loadLogs()
        {
            // Holds _logsLock for the whole load, so the deserialized map can be swapped in and
            // pruned before any counter is added.
            lock (_logsLock)
            {
                try
                {
                    // FileMode.Open throws when the file is absent; the catch below then leaves an
                    // empty map.
                    using (FileStream strm = File.Open(getBkupPath(), FileMode.Open))
                    {
                        using (BinaryReader reader = new BinaryReader(strm))
                        {
                            string magic = new String(reader.ReadChars(4));
                            // A wrong marker returns early and keeps the current map.
                            if (magic != "VLB3") return;
                            // BinaryReader.ReadString reads the length-prefixed string that
                            // BinaryWriter.Write(string) produced in saveLogs.
                            _logsMap = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<int, DbLog>>>(reader.ReadString());
                            // Buckets older than 24 hours before now are dropped by comparing
                            // packed hour keys. Keys left with no buckets are then dropped too.
                            DateTime dtFilter = DateTime.Now.AddHours(-24);
                            int filter = (dtFilter.Year << 14) | (dtFilter.Month << 10) | (dtFilter.Day << 5) | (dtFilter.Hour);
                            List<string> removes = new List<string>();
                            foreach (string key in _logsMap.Keys)
                            {
                                Dictionary<int, DbLog> logMap = _logsMap[key];
                                // Keys are gathered first and removed afterwards, because removing
                                // from a Dictionary while enumerating its Keys throws.
                                List<int> yMdHs = new List<int>();
                                foreach (int yMdH in logMap.Keys)
                                {
                                    if (yMdH < filter)
                                        yMdHs.Add(yMdH);
                                }
                                foreach (int yMdH in yMdHs)
                                {
                                    logMap.Remove(yMdH);
                                }
                                if (logMap.Count == 0)
                                    removes.Add(key);
                            }
                            foreach (string key in removes)
                            {
                                _logsMap.Remove(key);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any read or parse failure resets the map to empty rather than keeping
                    // partial data.
                    _logsMap = new Dictionary<string, Dictionary<int, DbLog>>();
                }
            }
        }

        // 取备份路径
        private static string getBkupPath()
        {
            // Creates the fixed directory if needed. The file name embeds HashString.ToMD5String
            // of the application's base directory, so applications in different directories keep
            // separate files.
            string dir = "D:/welnetia.webapp/";
            Directory.CreateDirectory(dir);
            return dir + "logs_dbsession_" + HashString.ToMD5String(AppDomain.CurrentDomain.BaseDirectory, false) + ".db";
        }

        // 进程退出时保存数据库访问数据
        private static void onAppDomainUnload(object sender, EventArgs e)
        {
            // Runs during AppDomain unload; saveLogs swallows its own errors, so unloading is not
            // interrupted.
            saveLogs();
        }

        /// <summary>
        /// 数据库链接字符串（Sql Server：前半部分连接服务器，后面部分连接数据库）
        /// </summary>
        public string ConnectionString { get; private set; }

        /// <summary>
        /// 对象初始化
        /// </summary>
        /// <param name="connectionString">数据库链接字符串（Sql Server：前半部分连接服务器，后面部分连接数据库）</param>
        public DbSession(string connectionString)
        {
            // ConnectionString can only be set here, so a session never changes its target after
            // construction.
            ConnectionString = connectionString;
            _disposed = false;
        }

        /// <summary>
        /// 完成对象生命（清理非托管代码）。
        /// </summary>
        public void Dispose()
        {
            // Suppresses the finalizer after explicit disposal, so Dispose(bool) is not run a
            // second time from the finalizer.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 完成对象生命（清理非托管代码）。
        /// </summary>
        /// <param name="disposing">清理非托管代码吗（缺省为否）</param>
        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// 检查对象是否已经清理
        /// </summary>
        protected void checkDisposed()
        {
            // Lets derived operations reject any use after disposal with
            // InvalidOperationException.
            if (_disposed)
                throw new InvalidOperationException("DbSession has been disposed");
        }

        /// <summary>
        /// 组建数据表（拷贝构造）
        /// </summary>
        /// <returns>数据库对象复制品</returns>
        public abstract DbSession Copy();

        /// <summary>
        /// 保持链接
        /// </summary>
        public abstract void ConnectionHold();
        
        /// <summary>
        /// 启用连接池
        /// </summary>
        public abstract void ConnectionRelease();

        /// <summary>
        /// 开启事务
        /// </summary>
        public abstract void TransactionBegin();

        /// <summary>
        /// 提交事务
        /// </summary>
        public abstract void TransactionCommit();

        /// <summary>
        /// 取消事务
        /// </summary>
        public abstract void TransactionRollback();

        /// <summary>
        /// 启动查询过程计时（目前无须校验 SQL 语句类型）
        /// </summary>
        protected abstract void commandStart();

        /// <summary>
        /// 启动查询过程计时（目前无须校验 SQL 语句类型）
        /// </summary>
        protected abstract void commandStart(string sqlCommandString);

        /// <summary>
        /// 完成查询过程计时
        /// </summary>
        protected abstract void commandFinish();

        /// <summary>
        /// 完成查询过程计时
        /// </summary>
        protected abstract void commandFailed();

        /// <summary>
        /// 在表格里删除数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>删除数量</returns>
        public int Delete(string tableName, string[] whereColumns, object[] whereValues)
        {
            // Forwards with null whereOps, which checkParams and makeWhereString treat as equality
            // on every column.
            return Delete(tableName, whereColumns, null, whereValues);
        }

        /// <summary>
        /// 在表格里删除数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>删除数量</returns>
        public abstract int Delete(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues);

        /// <summary>
        /// 在表格里执行写（更新、删除和插入）SQL 语句
        /// </summary>
        /// <param name="sqlCommand">SQL 语句（或用于更新、删除和插入）</param>
        /// <returns>更新纪录数</returns>
        public abstract int ExecuteSQL(string sqlCommand);

        /// <summary>
        /// 在表格里查询 SQL 语句（或存储过程）
        /// </summary>
        /// <param name="sqlCommand">SQL 语句（或用于查询）</param>
        /// <returns>查询返回的数据</returns>
        public DataTable QuerySQL(string sqlCommand)
        {
            // QueryDataTable(string) below is identical; both pass 300 as the timeout to the
            // abstract overload.
            return QuerySQL(sqlCommand, 300); // 缺省超时为 300s（5分钟）
        }

        /// <summary>
        /// 在表格里查询 SQL 语句（或存储过程）
        /// </summary>
        /// <param name="sqlCommand">SQL 语句（或用于查询）</param>
        /// <returns>查询返回的数据</returns>
        public DataTable QueryDataTable(string sqlCommand)
        {
            return QuerySQL(sqlCommand, 300);
        }

        /// <summary>
        /// 在表格里查询 SQL 语句（或存储过程）
        /// </summary>
        /// <param name="sqlCommand">SQL 语句（或用于查询）</param>
        /// <param name="timeout">超时秒数</param>
        /// <returns>查询返回的数据</returns>
        public abstract DataTable QuerySQL(string sqlCommand, int timeout);

        /// <summary>
        /// 在表格查询行数
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>符合条件数据行数</returns>
        public int QueryScaleData(string tableName, string[] whereColumns, object[] whereValues)
        {
            // Null selectColumns and whereOps are the forms makeSelectString and makeWhereString
            // turn into "*" and plain equality.
            return QueryScaleData(tableName, null, whereColumns, null, whereValues);
        }

        /// <summary>
        /// 在表格查询行数
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出列名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>符合条件数据行数</returns>
        public int QueryScaleData(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues)
        {
            // Same forwarding with caller-chosen output columns and equality conditions.
            return QueryScaleData(tableName, selectColumns, whereColumns, null, whereValues);
        }

        /// <summary>
        /// 在表格查询行数
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>符合条件数据行数</returns>
        public int QueryScaleData(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            // Same forwarding with all columns selected and caller-chosen operators.
            return QueryScaleData(tableName, null, whereColumns, whereOps, whereValues);
        }

        /// <summary>
        /// 在表格查询行数
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出列名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="whereOps">键比较符</param>
        /// <returns>符合条件数据行数</returns>
        public abstract int QueryScaleData(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues);

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] whereColumns, object[] whereValues)
        {
            // Every QuerySingleDataRow overload forwards to the six-argument abstract form,
            // passing null for whichever of selectColumns, whereOps or orderColumns it omits.
            return QuerySingleDataRow(tableName, null, whereColumns, null, whereValues, null);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            return QuerySingleDataRow(tableName, null, whereColumns, whereOps, whereValues, null);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出列名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues)
        {
            return QuerySingleDataRow(tableName, selectColumns, whereColumns, null, whereValues, null);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="orderColumns">排序字段名</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return QuerySingleDataRow(tableName, null, whereColumns, null, whereValues, orderColumns);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="orderColumns">排序字段名</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            return QuerySingleDataRow(tableName, null, whereColumns, whereOps, whereValues, orderColumns);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出列名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="orderColumns">排序字段名</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return QuerySingleDataRow(tableName, selectColumns, whereColumns, null, whereValues, orderColumns);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出列名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>查询结果数据</returns>
        public DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            return QuerySingleDataRow(tableName, selectColumns, whereColumns, whereOps, whereValues, null);
        }

        /// <summary>
        /// 在表格查询单行
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出列名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="orderColumns">排序字段名</param>
        /// <returns>查询结果数据</returns>
        public abstract DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns);

        /// <summary>
        /// 在数据库里插入数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="columns">插入字段名</param>
        /// <param name="values">插入字段值</param>
        public abstract void Insert(string tableName, string[] columns, object[] values);

        /// <summary>
        /// 在数据库里插入数据（读取 DataRow 中所有字段）
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="row">插入数据行</param>
        public void Insert(string tableName, DataRow row)
        {
            // Copies every column of the row's table, in table order, into parallel name and value
            // arrays. Empty fields come through as DBNull.Value rather than null, so
            // makeValueString gives them an @VAL_ placeholder instead of a literal NULL.
            int count = row.Table.Columns.Count;
            string[] columns = new string[count];
            object[] values = new object[count];
            int index = 0;
            foreach (DataColumn column in row.Table.Columns)
            {
                columns[index] = column.ColumnName;
                values[index] = row[column.ColumnName];
                ++index;
            }
            Insert(tableName, columns, values);
        }

        /// <summary>
        /// 在数据库里插入数据（找到键相同的记录则不插入）
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="columns">插入字段名</param>
        /// <param name="values">插入字段值</param>
        public void InsertIfNotExists(string tableName, string[] columns, object[] values)
        {
            // Every insert column doubles as an equality condition, so the row is inserted only
            // when no existing row matches all of the values.
            if (QueryScaleData(tableName, columns, values) == 0)
            {
                Insert(tableName, columns, values);
            }
        }

        /// <summary>
        /// 在数据库里查询数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>查询数据</returns>
        public DataTable QueryDataTable(string tableName, string[] whereColumns, object[] whereValues)
        {
            // Like the other QueryDataTable overloads, this fills omitted select columns,
            // operators and ordering with null before calling the abstract form.
            return QueryDataTable(tableName, null, whereColumns, null, whereValues, null);
        }

        /// <summary>
        /// 在数据库里查询数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出字段名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        /// <returns>查询数据</returns>
        public DataTable QueryDataTable(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues)
        {
            return QueryDataTable(tableName, selectColumns, whereColumns, null, whereValues, null);
        }

        /// <summary>
        /// Adds ordering while keeping plain equality and all columns.
        /// </summary>
        public DataTable QueryDataTable(string tableName, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return QueryDataTable(tableName, null, whereColumns, null, whereValues, orderColumns);
        }

        public DataTable QueryDataTable(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return QueryDataTable(tableName, selectColumns, whereColumns, null, whereValues, orderColumns);
        }

        public DataTable QueryDataTable(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            return QueryDataTable(tableName, null, whereColumns, whereOps, whereValues, null);
        }

        public DataTable QueryDataTable(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            return QueryDataTable(tableName, selectColumns, whereColumns, whereOps, whereValues, null);
        }

        /// <summary>
        /// 在数据库里查询数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="orderColumns">排序字段名</param>
        /// <returns>查询数据</returns>
        public DataTable QueryDataTable(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            return QueryDataTable(tableName, null, whereColumns, whereOps, whereValues, orderColumns);
        }

        /// <summary>
        /// 在数据库里查询数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="selectColumns">输出字段名</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        /// <param name="orderColumns">排序字段名</param>
        /// <returns>查询数据</returns>
        public abstract DataTable QueryDataTable(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns);

        /// <summary>
        /// 在数据库里更新数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="columns">更新字段名</param>
        /// <param name="values">更新字段值</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段值</param>
        public int Update(string tableName, string[] columns, object[] values, string[] whereColumns, object[] whereValues)
        {
            // Forwards with null whereOps, meaning equality on every where column.
            return Update(tableName, columns, values, whereColumns, null, whereValues);
        }

        /// <summary>
        /// 在数据库里更新数据（读取 DataRow 中所有字段）
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="row">更新数据行</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereValues">键字段名</param>
        public int Update(string tableName, DataRow row, string[] whereColumns, object[] whereValues)
        {
            // Builds the SET lists from every column of the row's table, so any key columns
            // present in the row are written too. As in Insert(DataRow), DBNull fields are passed
            // as values, not null.
            int count = row.Table.Columns.Count;
            string[] columns = new string[count];
            object[] values = new object[count];
            int index = 0;
            foreach (DataColumn column in row.Table.Columns)
            {
                columns[index] = column.ColumnName;
                values[index++] = row[column.ColumnName];
            }
            // Goes through the five-argument Update, which adds null whereOps.
            return Update(tableName, columns, values, whereColumns, whereValues);
        }

        /// <summary>
        /// 在数据库里更新数据
        /// </summary>
        /// <param name="tableName">表格名</param>
        /// <param name="columns">更新字段名</param>
        /// <param name="values">更新字段值</param>
        /// <param name="whereColumns">键字段名</param>
        /// <param name="whereOps">键比较符</param>
        /// <param name="whereValues">键字段值</param>
        public abstract int Update(string tableName, string[] columns, object[] values, string[] whereColumns, WhereOp[] whereOps, object[] whereValues);

        // 检验增删改查的入口参数
        protected static void checkParams(string tableName, string[] columns, object[] values)
        {
            // Null is checked before emptiness, so Length is never read on null. An empty
            // tableName, zero columns or values, or unequal counts each throw ArgumentException.
            if (tableName == null || columns == null || values == null)
                throw new System.ArgumentException("Input can't be null.");
            else if (tableName == "" || columns.Length < 1 || values.Length < 1)
                throw new System.ArgumentException("Input can't be empty.");
            else if (columns.Length != values.Length)
                throw new System.ArgumentException("Input WhereColumnNames or WhereValues length err.");
        }

        // 检验增删改查的入口参数
        protected static void checkParams(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            // whereOps is optional; when given, it must also be non-empty and match whereColumns
            // in length. Non-empty lists matter because makeWhereString strips a leading " AND "
            // from its result.
            if (tableName == null || whereColumns == null || whereValues == null)
                throw new System.ArgumentException("Input can't be null.");
            else
            {
                if (whereOps == null)
                {
                    if (tableName == "" || whereColumns.Length < 1 || whereValues.Length < 1)
                        throw new System.ArgumentException("Input can't be empty.");
                    else if (whereColumns.Length != whereValues.Length)
                        throw new System.ArgumentException("Input WhereColumnNames or WhereValues length err.");
                }
                else
                {
                    if (tableName == "" || whereColumns.Length < 1 || whereValues.Length < 1 || whereOps.Length < 1)
                        throw new System.ArgumentException("Input can't be empty.");
                    else if (whereColumns.Length != whereValues.Length || whereColumns.Length != whereOps.Length)
                        throw new System.ArgumentException("Input WhereColumnNames or WhereValues length err.");
                }
            }
        }

        // 组建列名字符串
        protected static string makeSelectString(string[] selectColumns)
        {
            // Null means all columns. Otherwise each name gets a leading comma and the first
            // character is cut, e.g. {"A","B"} -> ",A,B" -> "A,B"; names are inserted as given.
            if (selectColumns == null)
                return "*";
            else
            {
                StringBuilder selectColumnName = new StringBuilder();
                foreach (string columnName in selectColumns)
                {
                    selectColumnName.Append("," + columnName);
                }
                return selectColumnName.ToString().Remove(0, 1);
            }
        }

        // 组建比较运算字符串
        private static readonly string[] whereOpSymbols = new string[]
        {
            "=",    // EQ
            ">",    // GT
            ">=",   // GE
            "<",    // LT
            "<=",   // LE
            "<>",   // NE
            " LIKE ",   // LIKE
            " NOT LIKE ",   // NOTLIKE
            " IN ",     // IN
            " NOT IN ", // NOTIN
            "", // SKIP
        };

        /// <summary>
        /// Each value indexes whereOpSymbols by its int value, so the members here and that array
        /// must stay in the same order. SKIP drops its condition entirely in makeWhereString.
        /// </summary>
        public enum WhereOp
        {
            EQ,
            GT,
            GE,
            LT,
            LE,
            NE,
            LIKE,
            NOTLIKE,
            IN,
            NOTIN,
            SKIP,
        }

        // 组建 SQL 查询条件子句
        protected static string makeWhereString(string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            // Each condition is appended with a leading " AND ", and the first five characters are
            // removed at the end, so the method must produce at least one condition.
            StringBuilder strWhere = new StringBuilder();
            if (whereOps == null)
            {
                for (int i = 0; i < whereColumns.Length; ++i)
                {
                    // A null cannot be compared with =, so it becomes IS NULL.
                    if (whereValues[i] == null)
                        strWhere.Append(" AND " + whereColumns[i] + " IS NULL");
                    else if (whereValues[i] == DbDateTime.SERVER_NOW)
                        strWhere.Append(" AND " + whereColumns[i] + "=GETDATE()");
                    else if (whereValues[i] is DbFunction)
                    {
                        // Function arguments use @ARR_i_k names; e.g. new DbFunction("F", 1, null)
                        // at index 2 gives "col=F(@ARR_2_0,NULL)".
                        DbFunction dbf = whereValues[i] as DbFunction;
                        strWhere.Append(" AND " + whereColumns[i] + "=" + dbf.Func
                            + "(" + arrayWhereKeys(i, dbf.Args) + ")");
                    }
                    else if (whereValues[i] is IEnumerable && !(whereValues[i] is string))
                    {
                        IEnumerable enumeration = whereValues[i] as IEnumerable;
                        bool isEmpty = true;
                        // Only the first element is read, just to test for emptiness.
                        foreach (object item in enumeration)
                        {
                            isEmpty = false;
                            break;
                        }
                        if (isEmpty)
                        {
                            // An empty list becomes a condition that never matches, since SQL does
                            // not accept an empty IN ().
                            strWhere.Append(" AND 1=0");
                        }
                        else
                        {
                            // E.g. values {1, null, 3} at index 0 give "col IN
                            // (@ARR_0_0,NULL,@ARR_0_2)".
                            strWhere.Append(" AND " + whereColumns[i] + " IN (" + arrayWhereKeys(i, enumeration) + ")");
                        }
                    }
                    else
                        strWhere.Append(" AND " + whereColumns[i] + "=@COL_" + i);
                }
            }
            else
            {
                // count tracks the conditions that are not SKIP. If all are skipped, " AND 1=1"
                // keeps the final strip valid, and the filter then matches every row.
                int count = 0;
                for (int i = 0; i < whereColumns.Length; ++i)
                {
                    if (whereOps[i] == WhereOp.SKIP)
                        continue;
                    ++count;
                    // With a null value only EQ and NE are meaningful, becoming IS NULL and IS NOT
                    // NULL. Any other operator throws, quoting its symbol.
                    if (whereValues[i] == null)
                    {
                        switch (whereOps[i])
                        {
                            case WhereOp.EQ:
                                strWhere.Append(" AND " + whereColumns[i] + " IS NULL");
                                break;
                            case WhereOp.NE:
                                strWhere.Append(" AND " + whereColumns[i] + " IS NOT NULL");
                                break;
                            default:
                                throw new Exception("Invalid operator [" + whereOpSymbols[(int)whereOps[i]] + "] to NULL");
                        }
                    }
                    else if (whereValues[i] == DbDateTime.SERVER_NOW)
                        strWhere.Append(" AND " + whereColumns[i] + whereOpSymbols[(int)whereOps[i]] + "GETDATE()");
                    else if (whereValues[i] is DbFunction)
                    {
                        // The chosen operator sits between the column and the call; e.g. GE gives
                        // "col>=F(@ARR_i_0,...)".
                        DbFunction dbf = whereValues[i] as DbFunction;
                        strWhere.Append(" AND " + whereColumns[i] + whereOpSymbols[(int)whereOps[i]] + dbf.Func
                            + "(" + arrayWhereKeys(i, dbf.Args) + ")");
                    }
                    else if (whereValues[i] is IEnumerable && !(whereValues[i] is string))
                    {
                        IEnumerable enumeration = whereValues[i] as IEnumerable;
                        bool isEmpty = true;
                        foreach (object item in enumeration)
                        {
                            isEmpty = false;
                            break;
                        }
                        // Collections accept EQ or IN as membership and NE or NOTIN as
                        // non-membership.
                        switch (whereOps[i])
                        {
                            case WhereOp.EQ:
                            case WhereOp.IN:
                                if (isEmpty)
                                {
                                    strWhere.Append(" AND 1=0");
                                }
                                else
                                {
                                    strWhere.Append(" AND " + whereColumns[i] + " IN (" + arrayWhereKeys(i, enumeration) + ")");
                                }
                                break;
                            case WhereOp.NE:
                            case WhereOp.NOTIN:
                                if (isEmpty)
                                {
                                    // NOT IN an empty list excludes nothing, so the condition is
                                    // always true.
                                    strWhere.Append(" AND 1=1");
                                }
                                else
                                {
                                    strWhere.Append(" AND " + whereColumns[i] + " NOT IN (" + arrayWhereKeys(i, enumeration) + ")");
                                }
                                break;
                            default:
                                // GT, LIKE and the other operators have no list form and throw.
                                throw new Exception("Invalid operator [" + whereOpSymbols[(int)whereOps[i]] + "] to Array");
                        }
                    }
                    else
                        strWhere.Append(" AND " + whereColumns[i] + whereOpSymbols[(int)whereOps[i]] + "@COL_" + i);
                }
                if (count == 0)
                    strWhere.Append(" AND 1=1");
            }
            // Drops the five characters of the first " AND ".
            return strWhere.ToString().Remove(0, 5);
        }

        private static string arrayWhereKeys(int index, IEnumerable values)
        {
            List<string> listKeys = new List<string>();
            int k = 0;
            foreach (object item in values)
            {
                if (item == null)
                    listKeys.Add("NULL");
                else
                    listKeys.Add("@ARR_" + index + "_" + k);
                ++k;
            }
            return String.Join(",", listKeys);
        }

        private static string arrayValueKeys(int index, IEnumerable values)
        {
            List<string> listKeys = new List<string>();
            int k = 0;
            foreach (object item in values)
            {
                if (item == null)
                    listKeys.Add("NULL");
                else
                    listKeys.Add("@VARR_" + index + "_" + k);
                ++k;
            }
            return String.Join(",", listKeys);
        }

        private static string arraySetKeys(int index, IEnumerable values)
        {
            List<string> listKeys = new List<string>();
            int k = 0;
            foreach (object item in values)
            {
                if (item == null)
                    listKeys.Add("NULL");
                else
                    listKeys.Add("@SARR_" + index + "_" + k);
                ++k;
            }
            return String.Join(",", listKeys);
        }

        // 组建 SQL 查询排序子句
        protected static string makeOrderString(string[] orderColumns)
        {
            // Null gives an empty string; otherwise the entries are joined with commas exactly as
            // given, so any text inside an entry passes through.
            if (orderColumns != null)
            {
                List<string> listColumnName = new List<string>();
                foreach (string columnName in orderColumns)
                {
                    listColumnName.Add(columnName);
                }
                return String.Join(",", listColumnName);
            }
            return "";
        }

        // 组建 SQL 插入列名串
        protected static string makeColumnString(string[] columns)
        {
            // Joins names with commas for the INSERT column list, whose order must match the
            // values from makeValueString.
            List<string> listColumnName = new List<string>();
            foreach (string columnName in columns)
            {
                listColumnName.Add(columnName);
            }
            return String.Join(",", listColumnName);
        }

        // 组建 SQL 插入值串
        protected static string makeValueString(string[] columns, object[] values)
        {
            // Values are written by position: null as NULL, SERVER_NOW as GETDATE(), a DbFunction
            // as a call with @VARR_ arguments, and anything else as @VAL_i. E.g. {"x", null} gives
            // "@VAL_0,NULL".
            List<string> listColumnValue = new List<string>();
            for (int i = 0; i < columns.Length; ++i)
            {
                if (values[i] == null)
                    listColumnValue.Add("NULL");
                else if (values[i] == DbDateTime.SERVER_NOW)
                    listColumnValue.Add("GETDATE()");
                else if (values[i] is DbFunction)
                {
                    DbFunction dbf = values[i] as DbFunction;
                    listColumnValue.Add(dbf.Func
                        + "(" + arrayValueKeys(i, dbf.Args) + ")");
                }
                else
                    listColumnValue.Add("@VAL_" + i);
            }
            return String.Join(",", listColumnValue);
        }

        // 组建 SQL 更新值串
        protected static string makeSetString(string[] columns, object[] values)
        {
            // Uses the same cases as makeValueString but writes col=value pairs with @SET_i and
            // @SARR_ names. E.g. columns {"A","B"} with values {5, null} give "A=@SET_0,B=NULL".
            List<string> listColumnValue = new List<string>();
            for (int i = 0; i < columns.Length; ++i)
            {
                if (values[i] == null)
                    listColumnValue.Add(columns[i] + "=NULL");
                else if (values[i] == DbDateTime.SERVER_NOW)
                    listColumnValue.Add(columns[i] + "=GETDATE()");
                else if (values[i] is DbFunction)
                {
                    DbFunction dbf = values[i] as DbFunction;
                    listColumnValue.Add(columns[i] + "=" + dbf.Func
                        + "(" + arraySetKeys(i, dbf.Args) + ")");
                }
                else
                    listColumnValue.Add(columns[i] + "=@SET_" + i);
            }
            return String.Join(",", listColumnValue);
        }

        /// <summary>
        /// 取服务器时间
        /// </summary>
        public DateTime ServerTime
        {
            get
            {
                // Reads the server clock through QuerySQL with its default 300-second timeout.
                DataTable dt = QuerySQL("SELECT GETDATE()");
                // Returns the first non-null value; an empty or all-null result falls back to the
                // local clock.
                foreach (DataRow row in dt.Rows)
                    if (!row.IsNull(0))
                        return Convert.ToDateTime(row[0]);
                return DateTime.Now;
            }
        }
    }

}
