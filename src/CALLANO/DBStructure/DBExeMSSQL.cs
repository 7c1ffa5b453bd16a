/*
 * Runs deletes, inserts, updates, row counts and selects on single tables against SQL Server
 * through ADO.NET, and also runs raw SQL text. Each table-level call validates its arguments and
 * builds its SQL text with the shared IDBExe string helpers. It then opens a fresh connection
 * through commandStart, binds values with the replace*Params helpers and executes. On success it
 * closes through commandFinish and logs the timing via DbSession.AddDbLog2; on failure it tears
 * down through commandFailed before rethrowing. The only state kept between calls is the
 * connection string, held in a lazily created IDBConn.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Sytetro.Database;
using System.Collections.Generic;

namespace CALLANO.DBStructure
{
    /// <summary>
    /// SQL Server implementation of IDBExe. It keeps no open connection between calls, only the
    /// connection string, so each public call opens its own connection.
    /// </summary>
    public class DBExeMSSQL : IDBExe
    {
        /// <summary>
        /// In seconds, as SqlCommand.CommandTimeout expects, so each command gets five minutes.
        /// QuerySQL replaces this with its own timeout argument.
        /// </summary>
        private const int DEFAULT_COMMAND_TIMEOUT = 300; //SQL Command timeout

        /// <summary>
        /// Created on the first read of Conn. The constructor makes that first read, so this field
        /// is set for the object's whole life after construction.
        /// </summary>
        private IDBConn _DBConn;

        /// <summary>
        /// Writing through Conn rather than a field makes the lazy getter create the MSSQLDBConn
        /// that stores the string.
        /// </summary>
        public DBExeMSSQL(string connectionString)
        {
            Conn.ConnectionString = connectionString;
        }

        /// <summary>
        /// Builds a fresh connection and command for callers that set the command text themselves,
        /// as QuerySQL does. Open runs last, so if it throws, no pack is returned and the caller's
        /// pack variable stays null.
        /// </summary>
        protected override object commandStart()
        {
            ConnectPack pack = new ConnectPack();
            pack.Connection = new System.Data.SqlClient.SqlConnection(Conn.ConnectionString);
            pack.Command = pack.Connection.CreateCommand();
            pack.Command.CommandTimeout = DEFAULT_COMMAND_TIMEOUT;
            pack.Connection.Open();
            return pack;
        }

        /// <summary>
        /// Same as the parameterless overload, but with the command text already set. Callers add
        /// parameters after this returns, on the already open connection.
        /// </summary>
        protected override object commandStart(string sqlCommandString)
        {
            ConnectPack pack = new ConnectPack();
            pack.Connection = new System.Data.SqlClient.SqlConnection(Conn.ConnectionString);
            pack.Command = pack.Connection.CreateCommand();
            pack.Command.CommandTimeout = DEFAULT_COMMAND_TIMEOUT;
            pack.Command.CommandText = sqlCommandString;
            pack.Connection.Open();
            return pack;
        }

        /// <summary>
        /// Called on the success path. With SqlClient's default pooling, closing hands the
        /// connection back to the pool. Any exception from Close, including one from a null pack,
        /// is swallowed, so a command that already ran still returns and gets logged.
        /// </summary>
        protected override void commandFinish(object pack)
        {
            try
            {
                (pack as ConnectPack).Connection.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called from catch blocks, where pack is still null if commandStart threw. The resulting
        /// NullReferenceException is caught here, so the exception the caller rethrows is the
        /// original one. Unlike commandFinish, this also disposes the connection and clears the
        /// reference.
        /// </summary>
        protected override void commandFailed(object pack)
        {
            try
            {
                ConnectPack connectPack = (ConnectPack)pack;
                connectPack.Connection.Close();
                connectPack.Connection.Dispose();
                connectPack.Connection = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Holder for the connection string. DBType and DBAssemblyName return fixed strings naming
        /// this implementation.
        /// </summary>
        private class MSSQLDBConn : IDBConn
        {
            public string DBType
            {
                get
                {
                    return "CALLANO.DBStructure.IDBExe_MSSQL";
                }
            }

            public string ConnectionString
            {
                get { return _ConnStr; }
                set { _ConnStr = value; }
            }

            public string DBAssemblyName
            {
                get { return "CALLANO.DBStructure"; }
            }

            /// <summary>
            /// Starts empty rather than null, so reading ConnectionString before any assignment
            /// yields an empty string.
            /// </summary>
            private string _ConnStr = string.Empty;
        }

        /// <summary>
        /// Returns the same MSSQLDBConn on every read. Setting ConnectionString through it changes
        /// the connection that every later command opens.
        /// </summary>
        public override IDBConn Conn
        {
            get
            {
                if (_DBConn == null)
                    _DBConn = new MSSQLDBConn();
                return _DBConn;
            }
        }

        /// <summary>
        /// The copy gets its own MSSQLDBConn holding the same string. Changing the clone's
        /// connection string later leaves this instance untouched.
        /// </summary>
        public override IDBExe Clone()
        {
            return new DBExeMSSQL(this.Conn.ConnectionString);
        }

        public override int Delete(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            IDBExe.checkParams(tableName, whereColumns, whereOps, whereValues);

            string where = IDBExe.makeWhereString(whereColumns, whereOps, whereValues);

            ConnectPack pack = null;
            // Started before commandStart, so the logged time includes opening the connection as
            // well as execution.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                pack = (ConnectPack)commandStart("DELETE FROM [" + tableName + "] WHERE " + where + ";");
                replaceWhereParams(pack.Command, whereColumns, whereValues);
                int ret = pack.Command.ExecuteNonQuery();
                commandFinish(pack);
                sw.Stop();

                // ElapsedTicks counts Stopwatch ticks, whose length depends on
                // Stopwatch.Frequency; they are not 100-ns TimeSpan ticks. The last argument is
                // the operation code used throughout this class: 0 select, 1 insert, 2 update, 3
                // delete.
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 3); // DELETE
                return ret;
            }
            catch (System.Exception ex)
            {
                commandFailed(pack);
                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        public override int ExecuteSQL(string sqlCommand)
        {
            // The text is lowered first, so the match ignores case. For example, "select * from
            // SysObjects" throws before any connection is opened.
            if (!sqlCommand.ToLower().IndexOf("sysobjects").Equals(-1))
            {
                throw new System.Exception("Injection");
            }

            ConnectPack pack = null;
            Stopwatch sw = Stopwatch.StartNew();
            int ret;
            try
            {
                pack = (ConnectPack)commandStart(sqlCommand);
                ret = pack.Command.ExecuteNonQuery();
                commandFinish(pack);


                sw.Stop();
                // Logging keys off the text before the first space, uppercased; for example
                // "delete from T" gives DELETE and code 3. Text with no space, with a leading
                // space, or starting with another word such as EXEC is still executed but not
                // logged. A verb followed by a newline is also not recognised.
                int pos = sqlCommand.IndexOf(' ');
                if (pos >= 0)
                {
                    string verb = sqlCommand.Substring(0, pos).ToUpper();
                    switch (verb)
                    {
                        case "SELECT":
                            Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 0);
                            break;
                        case "UPDATE":
                            Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 2);
                            break;
                        case "INSERT":
                            Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 1);

                            break;
                        case "DELETE":
                            Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 3);

                            break;
                    }
                }

                return ret;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                commandFailed(pack);
                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Forwards to ExecuteSQL, so both names share the sysobjects check and the verb-based
        /// logging.
        /// </summary>
        public override int ExeSql(string sqlCommand)
        {
            return this.ExecuteSQL(sqlCommand);
        }

        public override void Insert(string tableName, string[] columns, object[] values)
        {
            IDBExe.checkParams(tableName, columns, values);

            string columnString = IDBExe.makeColumnString(columns);
            string valueString = IDBExe.makeValueString(columns, values);

            ConnectPack pack = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {

                pack = (ConnectPack)commandStart("INSERT INTO [" + tableName + "] (" + columnString + ") VALUES (" + valueString + ")");
                replaceValueParams(pack.Command, columns, values);
                System.Data.DataTable dt = new System.Data.DataTable();
                pack.Command.ExecuteNonQuery();
                commandFinish(pack);

                sw.Stop();
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 1); // INSERT

            }
            catch (System.Exception ex)
            {
                commandFailed(pack);

                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Runs any SQL text and returns every row. The caller's timeout, in seconds, replaces the
        /// 300-second default; under ADO.NET rules 0 means no limit.
        /// </summary>
        public override System.Data.DataTable QuerySQL(string sqlCommand, int timeout)
        {
            if (!sqlCommand.ToLower().IndexOf("sysobjects").Equals(-1))
            {
                throw new System.Exception("Injection");
            }

            ConnectPack pack = null;

            Stopwatch sw = Stopwatch.StartNew();
            try
            {

                DataTable sqlTable = new DataTable();

                pack = (ConnectPack)commandStart();

                pack.Command.CommandType = System.Data.CommandType.Text;
                pack.Command.CommandText = sqlCommand;
                pack.Command.CommandTimeout = timeout;

                // Fill finds the connection already open and leaves it open, so commandFinish
                // still has to close it afterwards.
                using (System.Data.SqlClient.SqlDataAdapter sqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter())
                {
                    sqlDataAdapter.SelectCommand = pack.Command;

                    sqlDataAdapter.Fill(sqlTable);
                }
                commandFinish(pack);



                sw.Stop();
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 0); // SELECT

                return sqlTable;
            }
            catch (System.Exception ex)
            {
                commandFailed(pack);
                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Returns the COUNT(*) of matching rows. The unboxing cast to int works because SQL
        /// Server's COUNT yields an int.
        /// </summary>
        public override int QueryScaleData(string tableName, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            IDBExe.checkParams(tableName, whereColumns, whereOps, whereValues);

            string where = IDBExe.makeWhereString(whereColumns, whereOps, whereValues);

            ConnectPack pack = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {


                pack = (ConnectPack)commandStart("SELECT COUNT(*) FROM [" + tableName + "] WHERE " + where + ";");
                replaceWhereParams(pack.Command, whereColumns, whereValues);
                object ret = pack.Command.ExecuteScalar();
                commandFinish(pack);

                sw.Stop();
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 0); // SELECT

                return (int)ret;
            }
            catch (System.Exception ex)
            {
                commandFailed(pack);

                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Returns the first matching row, or null when nothing matches. The row stays attached to
        /// a DataTable created inside this call.
        /// </summary>
        public override DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            IDBExe.checkParams(tableName, whereColumns, whereOps, whereValues);

            string select = IDBExe.makeSelectString(selectColumns);
            string where = IDBExe.makeWhereString(whereColumns, whereOps, whereValues);
            string orderBy = IDBExe.makeOrderString(orderColumns);

            ConnectPack pack = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                string command;
                // Without ORDER BY, TOP 1 lets SQL Server return any matching row. Callers that
                // need a specific row must pass orderColumns.
                if (string.IsNullOrEmpty(orderBy))
                {
                    command = "SELECT TOP 1 " + select + " FROM [" + tableName + "] WHERE " + where + ";";
                }
                else
                {
                    command = "SELECT TOP 1 " + select + " FROM [" + tableName + "] WHERE " + where + " ORDER BY " + orderBy + ";";
                }
                pack = (ConnectPack)commandStart(command);
                replaceWhereParams(pack.Command, whereColumns, whereValues);
                DataTable table = new DataTable();
                using (System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter())
                {
                    adapter.SelectCommand = pack.Command;
                    adapter.Fill(table);
                }
                commandFinish(pack);

                sw.Stop();
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 0); // SELECT

                if (table != null && table.Rows.Count > 0)
                {
                    return table.Rows[0];
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                commandFailed(pack);
                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }
        /// <summary>
        /// Same query shape as QuerySingleDataRow but without TOP 1. When nothing matches, it
        /// returns an empty table, not null.
        /// </summary>
        public override DataTable GetDataTable(string tableName, string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            IDBExe.checkParams(tableName, whereColumns, whereOps, whereValues);

            string select = IDBExe.makeSelectString(selectColumns);
            string where = IDBExe.makeWhereString(whereColumns, whereOps, whereValues);
            string orderBy = IDBExe.makeOrderString(orderColumns);

            ConnectPack pack = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                string command;
                if (string.IsNullOrEmpty(orderBy))
                {
                    command = "SELECT " + select + " FROM [" + tableName + "] WHERE " + where + ";";
                }
                else
                {
                    command = "SELECT " + select + " FROM [" + tableName + "] WHERE " + where + " ORDER BY " + orderBy + ";";
                }
                pack = (ConnectPack)commandStart(command);
                replaceWhereParams(pack.Command, whereColumns, whereValues);
                DataTable table = new DataTable();
                using (System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter())
                {
                    adapter.SelectCommand = pack.Command;
                    adapter.Fill(table);
                }
                commandFinish(pack);


                sw.Stop();
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 0); // SELECT

                return table;
            }
            catch (System.Exception ex)
            {
                commandFailed(pack);
                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Passes the same connection string to a new DbSessionMSSQL; nothing else is shared with
        /// this instance.
        /// </summary>
        public override DbSession ToSession()
        {
            return new DbSessionMSSQL(this.Conn.ConnectionString);
        }



        public override void Update(string tableName, string[] columns, object[] values, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            IDBExe.checkParams(tableName, columns, values);
            IDBExe.checkParams(tableName, whereColumns, whereOps, whereValues);

            string set = IDBExe.makeSetString(columns, values);
            string where = IDBExe.makeWhereString(whereColumns, whereOps, whereValues);

            ConnectPack pack = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                pack = (ConnectPack)commandStart("UPDATE [" + tableName + "] SET " + set + " WHERE " + where + ";");
                replaceSetParams(pack.Command, columns, values);
                replaceWhereParams(pack.Command, whereColumns, whereValues);
                pack.Command.ExecuteNonQuery();
                commandFinish(pack);

                sw.Stop();
                Sytetro.Database.DbSession.AddDbLog2(pack.Connection.DataSource, pack.Connection.Database, sw.ElapsedTicks, 2); // UPDATE

            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                commandFailed(pack);
                throw ex;
            }
            finally
            {
                sw.Stop();
            }
        }

        private static void replaceWhereParams(System.Data.SqlClient.SqlCommand sqlCommand, string[] columns, object[] values)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }
                else if (values[i] == DbDateTime.SERVER_NOW)
                {
                    continue;
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction dbFunc = values[i] as DbFunction;

                    var idx = 0;
                    foreach (var v in dbFunc.Args)
                    {
                        sqlCommand.Parameters.AddWithValue("@ARR_" + i.ToString() + "_" + idx.ToString(), v);
                        idx++;
                    }
                }
                else if (values[i] is System.Collections.IEnumerable && !(values[i] is System.String))
                {
                    var idx = 0;
                    foreach (var v in values[i] as IEnumerable)
                    {
                        sqlCommand.Parameters.AddWithValue("@ARR_" + i.ToString() + "_" + idx.ToString(), v);
                        idx++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@COL_" + i.ToString(), values[i]);
                }
            }
        }

        private static void replaceValueParams(System.Data.SqlClient.SqlCommand sqlCommand, string[] columns, object[] values)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }
                else if (values[i] == DbDateTime.SERVER_NOW)
                {
                    continue;
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction dbFunc = values[i] as DbFunction;

                    var idx = 0;
                    foreach (var v in dbFunc.Args)
                    {
                        sqlCommand.Parameters.AddWithValue("@VARR_" + i.ToString() + "_" + idx.ToString(), v);
                        idx++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@VAL_" + i.ToString(), values[i]);
                }
            }
        }

        private static void replaceSetParams(System.Data.SqlClient.SqlCommand sqlCommand, string[] columns, object[] values)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }
                else if (values[i] == DbDateTime.SERVER_NOW)
                {
                    continue;
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction dbFunc = values[i] as DbFunction;

                    var idx = 0;
                    foreach (var v in dbFunc.Args)
                    {
                        sqlCommand.Parameters.AddWithValue("@SARR_" + i.ToString() + "_" + idx.ToString(), v);
                        idx++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@SET_" + i.ToString(), values[i]);
                }
            }
        }

        /// <summary>
        /// Pairs a connection with its command. One is created per call and passed as object
        /// between commandStart, commandFinish and commandFailed.
        /// </summary>
        public class ConnectPack
        {
            public System.Data.SqlClient.SqlConnection Connection;
            public System.Data.SqlClient.SqlCommand Command;

            public ConnectPack()
            {

            }
        }
    }
}
