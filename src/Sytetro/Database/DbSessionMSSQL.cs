/*
 * Runs SQL Server commands for a DbSession through one connection, one reused command object and
 * at most one real transaction. ConnectionHold and ConnectionRelease count nested holds: the first
 * hold opens the connection and the last release closes it. Each TransactionBegin takes a hold,
 * and each TransactionCommit or TransactionRollback gives one back, so only the outermost pair
 * starts and ends the SQL transaction. Each data method takes _sqlLock, builds SQL text with
 * DbSession helpers, binds parameters with the static replace helpers, and runs commandStart, then
 * the execute, then commandFinish, and logs elapsed ticks on success. A failed command calls
 * commandFailed, which marks any open transaction so that the outermost commit rolls back instead.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Sytetro.Database
{
    public class DbSessionMSSQL : DbSession
    {
        #region private field
        /// <summary>
        /// Created once in the constructor and used for the session's whole life. It is open while
        /// _connectionHoldCount is above zero, or else only for the span of one command.
        /// </summary>
        SqlConnection _sqlConnection;
        /// <summary>
        /// Non-null only between the outermost TransactionBegin and its matching commit or
        /// rollback. commandStart enlists each command in it.
        /// </summary>
        SqlTransaction _sqlTransaction;

        /// <summary>
        /// Depth of ConnectionHold calls, including the one each TransactionBegin makes. The
        /// connection opens when this goes from 0 to 1 and closes when it goes from 1 to 0. At
        /// zero, every command opens and closes the connection by itself.
        /// </summary>
        int _connectionHoldCount;
        /// <summary>
        /// Depth of TransactionBegin nesting. For example, Begin, Begin, Commit leaves 1 and has
        /// not touched the database yet.
        /// </summary>
        int _transactionCount;
        /// <summary>
        /// Set by any nested rollback, or by a command that fails while a transaction is open. The
        /// outermost TransactionCommit then rolls back instead of committing. It is cleared only
        /// when a new outermost transaction begins.
        /// </summary>
        bool _transactionIsRollback;
        bool _transactionFailed;   // the last outermost TransactionBegin/TransactionCommit threw and released its hold itself

        /// <summary>
        /// One command shared by every data method. commandStart overwrites its parameters, timeout
        /// and text on each call, so every use happens inside _sqlLock.
        /// </summary>
        SqlCommand _sqlCommand;
        #endregion

        /// <summary>
        /// In seconds. Both commandStart overloads apply it, and QuerySQL then replaces it with its
        /// own timeout argument.
        /// </summary>
        private const int DEFAULT_COMMAND_TIMEOUT = 30;

        // ------------------------------------------------------------
        // constructor
        // ------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        public DbSessionMSSQL(string connectionString)
            : base(connectionString)
        {
            // The connection is only created here. It is opened later by ConnectionHold, or by
            // commandStart when no hold is outstanding.
            _sqlConnection    = new SqlConnection(connectionString);
            _sqlTransaction   = null;

            _connectionHoldCount = 0;
            _transactionCount    = 0;
            _transactionIsRollback   = false;

            // The command is tied to this connection once, so later calls only change its text,
            // parameters, timeout and transaction.
            _sqlCommand = _sqlConnection.CreateCommand();
        }

        /// <summary>
        /// Create the same DbSession
        /// </summary>
        /// <returns></returns>
        public override DbSession Copy()
        {
            // Builds a fresh session from the same connection string. Hold counts, transaction
            // state and the command object are not carried over.
            return new DbSessionMSSQL(ConnectionString);
        }

        // ------------------------------------------------------------
        // Connection management
        // ------------------------------------------------------------
        #region ConnectionHold, ConnectionRelease

        /// <summary>
        /// Connection hold
        /// Cannnected between "ConnectionHold/ConnectionRelease", "TransactionBegin/TransactionCommit" or "TransactionBegin/TransactionRollback"
        /// </summary>
        public override void ConnectionHold()
        {
            this.checkDisposed();

            // Only the first hold opens the connection; nested holds just raise the counter.
            if ( _connectionHoldCount == 0 )
            {
                try
                {
                    // If Open throws, the counter is not raised, so a failed hold needs no
                    // matching ConnectionRelease.
                    _sqlConnection.Open();
                }
                catch ( Exception ) { throw; }
            }
            _connectionHoldCount++;
        }
        /// <summary>
        /// Connection release
        /// Cannnected between "ConnectionHold/ConnectionRelease", "TransactionBegin/TransactionCommit" or "TransactionBegin/TransactionRollback"
        /// </summary>
        public override void ConnectionRelease()
        {
            if ( _connectionHoldCount == 0 )
            {
                // An unmatched release throws instead of letting the count go below zero.
                throw new InvalidOperationException("There is no corresponding 'ConnectionHold'");
            }

            _connectionHoldCount--;

            if ( _connectionHoldCount == 0 )
            {
                try
                {
                    // Close errors are swallowed, so the count is still lowered and a release ends
                    // normally once the hold existed.
                    _sqlConnection.Close();
                }
                catch ( Exception ) { }
            }
        }

        #endregion

        // ------------------------------------------------------------
        // transaction management
        // ------------------------------------------------------------
        /// <summary>
        /// Transaction begin
        /// </summary>
        public override void TransactionBegin()
        {
            try
            {
                // The hold comes first so the connection is open before BeginTransaction. If the
                // hold fails, _transactionFailed lets the caller's follow-up TransactionRollback
                // return quietly instead of throwing about an unmatched begin.
                this.ConnectionHold();
            }
            catch ( Exception )
            {
                _transactionFailed = true;
                throw;
            }
            // Only the outermost begin creates the SQL transaction; inner begins just nest.
            if ( _transactionCount == 0 )
            {
                try
                {
                    _sqlTransaction = _sqlConnection.BeginTransaction();
                }
                catch ( Exception )
                {
                    // Gives back the hold taken above and leaves _transactionCount unchanged, so
                    // the counters stay balanced after the failed begin.
                    _sqlTransaction = null;
                    this.ConnectionRelease();
                    _transactionFailed = true;
                    throw;
                }
                // A new outermost transaction starts clean, dropping any rollback mark or failure
                // left by the previous one.
                _transactionIsRollback = false;
                _transactionFailed = false;
            }
            _transactionCount++;
        }
        /// <summary>
        /// Transaction Commit
        /// All of transaction is commit or rollback
        /// When 'TransactionBegin' was done 3 times, 'Transaction' was done only at the third times.
        /// </summary>
        public override void TransactionCommit()
        {
            if ( _transactionCount == 0 )
            {
                throw new InvalidOperationException("There is no corresponding 'TransactionBegin'");
            }

            // After three begins, the first two commits only lower the count and release a hold;
            // the third does the real work.
            _transactionCount--;
            if ( _transactionCount == 0 )
            {
                // Transaction Commit
                if ( _sqlTransaction != null )
                {
                    try
                    {
                        // If a nested rollback or a failed command marked the transaction, the
                        // outermost commit rolls back and still returns normally.
                        if ( _transactionIsRollback )
                        {
                            _sqlTransaction.Rollback();
                        }
                        else
                        {
                            _sqlTransaction.Commit();
                        }
                    }
                    catch ( Exception )
                    {
                        // On failure, this path releases the outermost hold itself and sets
                        // _transactionFailed before rethrowing. The throw skips the release below,
                        // so the caller's follow-up TransactionRollback finds a count of zero and
                        // returns without error.
                        _sqlTransaction = null;
                        this.ConnectionRelease();
                        _transactionFailed = true;
                        throw;
                    }
                    _sqlTransaction = null;
                }
            }
            // Every commit, nested or outermost, gives back the hold that its TransactionBegin
            // took.
            this.ConnectionRelease();
        }
        /// <summary>
        /// Transaction Rollback
        /// All of transaction is commit or rollback
        /// When 'TransactionBegin' was done 3 times, 'Transaction' was done only at the third times.
        /// </summary>
        public override void TransactionRollback()
        {
            if ( _transactionCount == 0 )
            {
                // A count of zero is only accepted right after a begin or commit that threw; the
                // flag is cleared so a second stray rollback throws.
                if ( _transactionFailed )
                {
                    // the caller's rollback after a TransactionBegin/TransactionCommit that threw: nothing is left to undo
                    _transactionFailed = false;
                    return;
                }
                throw new InvalidOperationException("There is no corresponding 'TransactionBegin'");
            }

            // Even a nested rollback marks the whole transaction, so a later outermost commit will
            // roll back.
            _transactionCount--;
            _transactionIsRollback = true;
            if ( _transactionCount == 0 )
            {
                // Transaction Rollback
                if ( _sqlTransaction != null )
                {
                    try
                    {
                        // Rollback errors are swallowed so the transaction reference is cleared
                        // and the hold below is still released.
                        _sqlTransaction.Rollback();
                    }
                    catch ( Exception ) { }
                    _sqlTransaction = null;
                }
            }
            this.ConnectionRelease();
        }

        // ------------------------------------------------------------
        // protected method
        // ------------------------------------------------------------
        #region protected method

        /// <summary>
        /// Dispose method by "(IDisposable)DbSession"
        /// </summary>
        /// <param name="disposing">Disposing</param>
        protected override void Dispose(bool disposing)
        {
            if ( !_disposed )
            {
                // Rolls back one level at a time, and each level also releases the hold its begin
                // took. For example, with a count of 2 the first call only unwinds, and the second
                // performs the real rollback and closes the connection.
                while ( _transactionCount > 0 )
                {
                    this.TransactionRollback();
                }
                // Managed objects are disposed only on the Dispose path, not from a finalizer.
                if ( disposing )
                {
                    // dispose managed resources
                    _sqlCommand.Dispose();
                    if ( _sqlTransaction != null )
                    {
                        _sqlTransaction.Dispose();
                    }
                    _sqlConnection.Dispose();
                }
                // Later calls to Dispose do nothing; data methods call checkDisposed through
                // commandStart() or ConnectionHold.
                _disposed = true;
            }
        }

        protected override void commandStart()
        {
            checkDisposed();
            // Parameters from the previous command on the shared object are cleared first, so the
            // caller's bindings start from an empty set.
            _sqlCommand.Parameters.Clear();
            _sqlCommand.CommandTimeout = DEFAULT_COMMAND_TIMEOUT;

            // With no hold outstanding, the command opens the connection itself, and commandFinish
            // closes it again.
            if ( _connectionHoldCount == 0 )
            {
                _sqlConnection.Open();
            }
            // SqlClient requires a command on a connection with a pending local transaction to
            // carry that transaction, so it is attached here.
            if ( _sqlTransaction != null )
            {
                _sqlCommand.Transaction = _sqlTransaction;
            }
        }
        /// <summary>
        /// Same steps as commandStart(), and also sets the SQL text. The methods that build their
        /// statement before the call use this overload.
        /// </summary>
        protected override void commandStart(string sqlCommandString)
        {
            _sqlCommand.Parameters.Clear();
            _sqlCommand.CommandTimeout = DEFAULT_COMMAND_TIMEOUT;
            _sqlCommand.CommandText = sqlCommandString;
            if ( _connectionHoldCount == 0 )
            {
                _sqlConnection.Open();
            }
            if ( _sqlTransaction != null )
            {
                _sqlCommand.Transaction = _sqlTransaction;
            }
        }

        protected override void commandFinish()
        {
            // Closes only what commandStart opened; under a hold or a transaction, the connection
            // stays open for the next command.
            if ( _connectionHoldCount == 0 )
            {
                _sqlConnection.Close();
            }
        }

        protected override void commandFailed()
        {
            // Every catch block in the data methods calls this, so an error inside a transaction
            // turns the eventual outermost commit into a rollback.
            if ( _transactionCount > 0 )
            {
                _transactionIsRollback = true;
            }
            // Closes the connection when no hold is outstanding, the same as a successful finish.
            commandFinish();
        }
        #endregion

        // ------------------------------------------------------------
        // execute command (public method)
        // ------------------------------------------------------------
        #region Delete

        /// <summary>
        /// Row delete in table
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="whereColumns">Columns for search condition</param>
        /// <param name="whereOps">Operators for search condition</param>
        /// <param name="whereValues">Values for search condition</param>
        /// <returns>Deleted row count</returns>
        public override int Delete(
            string tableName,
            string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            // The WHERE text is built from the same arrays that replaceWhereParams binds below by
            // index, so both must be passed in the same order.
            string whereString = DbSession.makeWhereString(whereColumns, whereOps, whereValues);

            // The lock guards the shared _sqlCommand and the connection state for the whole start,
            // execute and finish sequence.
            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    // The table name is put in brackets and joined into the text; it is not bound
                    // as a parameter.
                    commandStart("DELETE FROM [" + tableName + "] WHERE " + whereString + ";");
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    int ret = _sqlCommand.ExecuteNonQuery();
                    commandFinish();
                    stopWatch.Stop();

                    // Logging happens only on success; the failure path skips it.
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_DELETE);
                    return ret;
                }
                catch ( Exception ex )
                {
                    // commandFailed runs before the rethrow, so the connection is closed when
                    // there is no hold and the transaction is marked.
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    // Stopping an already stopped Stopwatch has no effect, so the success path is
                    // unaffected.
                    stopWatch.Stop();
                }
            }
        }
        #endregion
        #region ExecuteSQL

        /// <summary>
        /// Excute SQL string
        /// </summary>
        /// <param name="sqlCommand">SQL string</param>
        /// <returns>Row count</returns>
        public override int ExecuteSQL(string sqlCommand)
        {
            // Text containing "sysobjects" in any letter case is rejected with an exception before
            // the lock is taken or a connection is opened.
            if ( sqlCommand.ToLower().IndexOf("sysobjects") != -1 )
            {
                // security
                throw new Exception("Injection");
            }

            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    commandStart(sqlCommand);
                    // ExecuteNonQuery returns -1 for statements other than INSERT, UPDATE and
                    // DELETE, so a SELECT passed here yields -1.
                    int ret = _sqlCommand.ExecuteNonQuery();
                    commandFinish();
                    stopWatch.Stop();

                    // Check
                    int eachWordIndex = sqlCommand.IndexOf(' ');
                    if ( eachWordIndex >= 0 )
                    {
                        string firstWord = sqlCommand.Substring(0, eachWordIndex).ToUpper();
                        switch ( firstWord )
                        {
                            case "SELECT":
                                DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_QUERY);
                                break;
                            case "UPDATE":
                                DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_UPDATE);
                                break;
                            case "INSERT":
                                DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_INSERT);
                                break;
                            case "DELETE":
                                DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_DELETE);
                                break;
                        }
                    }

                    return ret;
                }
                catch ( Exception ex )
                {
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }
        #endregion
        #region insert

        /// <summary>
        /// Insert row into table
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="columns">Columns</param>
        /// <param name="values">Values</param>
        public override void Insert(
            string tableName,
            string[] columns, object[] values)
        {
            DbSession.checkParams(tableName, columns, values);

            // These strings, together with the bound names @VAL_ and @VARR_ used by
            // replaceValueParams, make up the statement; both come from the same index order.
            string columnString = DbSession.makeColumnString(columns);
            string valueString  = DbSession.makeValueString(columns, values);

            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    // Unlike the other builders here, this statement is run with no trailing
                    // semicolon.
                    commandStart("INSERT INTO [" + tableName + "] (" + columnString + ") VALUES (" + valueString + ")");

                    // This call also trims string values inside the caller's values array.
                    replaceValueParams(_sqlCommand, columns, values);

                    DataTable ret = new DataTable();
                    _sqlCommand.ExecuteNonQuery();
                    commandFinish();

                    stopWatch.Stop();
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_INSERT);
                }
                catch ( Exception ex )
                {
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }

        #endregion

        #region QuerySQL

        /// <summary>
        /// Query by SQL
        /// </summary>
        /// <param name="sqlCommand">SQL</param>
        /// <param name="timeout">SQL timeout</param>
        /// <returns>Table for result</returns>
        public override DataTable QuerySQL(string sqlCommand, int timeout)
        {
            // Same "sysobjects" rejection as ExecuteSQL, applied before anything is opened.
            if ( sqlCommand.ToLower().IndexOf("sysobjects") != -1 )
            {
                // security
                throw new Exception("Injection");
            }

            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    DataTable ret = new DataTable();
                    // The overload without text is used because the text and timeout are set just
                    // below. The caller's timeout then replaces the default.
                    commandStart();

                    _sqlCommand.CommandType    = CommandType.Text;
                    _sqlCommand.CommandText    = sqlCommand;
                    _sqlCommand.CommandTimeout = timeout;

                    using ( SqlDataAdapter adpt = new SqlDataAdapter() )
                    {
                        adpt.SelectCommand = _sqlCommand;
                        // Fill runs the shared command and adds the result's columns and rows to
                        // ret.
                        adpt.Fill(ret);
                    }
                    commandFinish();

                    stopWatch.Stop();
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    return ret;
                }
                catch ( Exception ex )
                {
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }
        #endregion
        #region QueryScaleData

        /// <summary>
        /// The number of rows of a specified condition in a table
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="selectColumns">SELECT columns(Scale value</param>
        /// <param name="whereColumns">WHERE columns</param>
        /// <param name="whereOps">WHERE operator</param>
        /// <param name="whereValues">WHERE values</param>
        /// <returns>The number of rows</returns>
        public override int QueryScaleData(
            string tableName,
            string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            string selectString = DbSession.makeSelectString(selectColumns);
            string whereString  = DbSession.makeWhereString(whereColumns, whereOps, whereValues);

            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    // SQL Server's COUNT yields an int, which the cast on return unboxes. For
                    // example, 3 matching non-null values return 3.
                    commandStart("SELECT COUNT(" + selectString + ") FROM [" + tableName + "] WHERE " + whereString + ";");
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    // ExecuteScalar returns the first column of the first row, which is the COUNT
                    // value.
                    object retObj = _sqlCommand.ExecuteScalar();
                    commandFinish();
                    stopWatch.Stop();
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    return (int)retObj;
                }
                catch ( Exception ex )
                {
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }
        #endregion
        #region QuerySingleDataRow

        /// <summary>
        /// Query the first row that matches the condition
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="selectColumns">Columns of select</param>
        /// <param name="whereColumns">Columns of where</param>
        /// <param name="whereOps">Operators of where</param>
        /// <param name="whereValues">Values of where</param>
        /// <param name="orderColumns">Order columns</param>
        /// <returns>First row of result, or null</returns>
        public override DataRow QuerySingleDataRow(
            string tableName,
            string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            string selectString = DbSession.makeSelectString(selectColumns);
            string whereString  = DbSession.makeWhereString(whereColumns, whereOps, whereValues);
            string orderString = DbSession.makeOrderString(orderColumns);
            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    string sqlString;
                    // ORDER BY is added only when makeOrderString gives non-empty text. Without
                    // it, TOP 1 takes whatever row the server returns first.
                    if ( string.IsNullOrEmpty(orderString) )
                    {
                        sqlString = "SELECT TOP 1 " + selectString + " FROM [" + tableName + "] WHERE " + whereString + ";";
                    }
                    else
                    {
                        sqlString = "SELECT TOP 1 " + selectString + " FROM [" + tableName + "] WHERE " + whereString + " ORDER BY " + orderString + ";";
                    }
                    commandStart(sqlString);
                    // The WHERE bindings follow the same index rules as in Delete; TOP and ORDER
                    // BY use no parameters.
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    DataTable retTable = new DataTable();

                    using ( SqlDataAdapter adpt = new SqlDataAdapter() )
                    {
                        adpt.SelectCommand = _sqlCommand;
                        adpt.Fill(retTable);
                    }
                    commandFinish();

                    stopWatch.Stop();
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    // Returns null when nothing matches. The returned row still belongs to
                    // retTable, so its Table property reaches the columns.
                    if ( retTable != null && retTable.Rows.Count > 0 )
                    {
                        return retTable.Rows[0];
                    }
                    return null;
                }
                catch ( Exception ex )
                {
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }

        #endregion
        #region QueryDataTable

        /// <summary>
        /// Query the rows that match the condition
        /// </summary>
        /// <param name="tableName">table name</param>
        /// <param name="selectColumns">Columns of select</param>
        /// <param name="whereColumns">Columns of where</param>
        /// <param name="whereOps">Operators of where</param>
        /// <param name="whereValues">Values of where</param>
        /// <param name="orderColumns">Order columns</param>
        /// <returns>Result table</returns>
        public override DataTable QueryDataTable(
            string tableName,
            string[] selectColumns, string[] whereColumns, WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            string selectString = DbSession.makeSelectString(selectColumns);
            string whereString  = DbSession.makeWhereString(whereColumns, whereOps, whereValues);
            string orderString  = DbSession.makeOrderString(orderColumns);

            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    string sqlString;
                    // The same ORDER BY rule as QuerySingleDataRow applies, but all matching rows
                    // are returned.
                    if ( string.IsNullOrEmpty(orderString) )
                    {
                        sqlString = "SELECT " + selectString + " FROM [" + tableName + "] WHERE " + whereString + ";";
                    }
                    else
                    {
                        sqlString = "SELECT " + selectString + " FROM [" + tableName + "] WHERE " + whereString + " ORDER BY " + orderString + ";";
                    }

                    commandStart(sqlString);
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    DataTable retTable = new DataTable();
                    using ( SqlDataAdapter adpt = new SqlDataAdapter() )
                    {
                        adpt.SelectCommand = _sqlCommand;
                        adpt.Fill(retTable);
                    }
                    commandFinish();

                    stopWatch.Stop();
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_QUERY);
                    // An empty table with the result's columns is returned when nothing matches,
                    // never null.
                    return retTable;
                }
                catch ( Exception ex )
                {
                    commandFailed();
                    throw ex;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }

        #endregion
        #region Update

        /// <summary>
        /// Update row in table
        /// </summary>
        /// <param name="tableName">Target table name</param>
        /// <param name="columns">Target columns</param>
        /// <param name="values">Target values</param>
        /// <param name="whereColumns">Columns for search condition</param>
        /// <param name="whereOps">Operators for search condition</param>
        /// <param name="whereValues">Values for search condition</param>
        /// <returns>Updated row count</returns>
        public override int Update(
            string tableName,
            string[] columns, object[] values,
            string[] whereColumns, WhereOp[] whereOps, object[] whereValues)
        {
            // Both pairs are checked, because the SET values and WHERE values are separate arrays.
            DbSession.checkParams(tableName, columns, values);
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            // The SET text and WHERE text are built separately and joined into one statement.
            string setString   = DbSession.makeSetString(columns, values);
            string whereString = DbSession.makeWhereString(whereColumns, whereOps, whereValues);

            lock ( _sqlLock )
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    commandStart("UPDATE [" + tableName + "] SET " + setString + " WHERE " + whereString + ";");

                    // SET parameters use @SET_ and @SARR_, and WHERE parameters use @COL_ and
                    // @ARR_, so equal indexes can share one command. For example, SET column 0 and
                    // WHERE column 0 bind @SET_0 and @COL_0.
                    replaceSetParams(_sqlCommand, columns, values);
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    int ret = _sqlCommand.ExecuteNonQuery();
                    commandFinish();
                    stopWatch.Stop();
                    DbSession.addDbLog(_sqlConnection.DataSource, _sqlConnection.Database, stopWatch.ElapsedTicks, SQL_LOG_ACT_UPDATE);

                    return ret;
                }
                catch ( Exception sqlEx )
                {
                    commandFailed();
                    throw sqlEx;
                }
                finally
                {
                    stopWatch.Stop();
                }
            }
        }

        #endregion
        #region static methods

        /// <summary>
        /// Binds one parameter per WHERE value, named by its index in the arrays. The loop runs
        /// over columns.Length, so values must be at least that long or the indexing throws.
        /// </summary>
        private static void replaceWhereParams(SqlCommand sqlCommand, string[] columns, object[] values)
        {
            for ( int nIdx = 0 ; nIdx < columns.Length ; nIdx++ )
            {
                // Null values and the DbDateTime.SERVER_NOW instance get no parameter at all; the
                // SERVER_NOW check compares object references.
                if ( values[nIdx] == null ) continue;
                if ( values[nIdx] == DbDateTime.SERVER_NOW )
                {
                    continue;
                }
                if ( values[nIdx] is DbFunction )
                {
                    // Each DbFunction argument becomes @ARR_<index>_<n>, with n counting from 0 in
                    // argument order.
                    DbFunction dbf = values[nIdx] as DbFunction;
                    int pn = 0;
                    foreach ( object obj in dbf.Args )
                    {
                        sqlCommand.Parameters.AddWithValue("@ARR_" + nIdx.ToString() + "_" + pn.ToString(), obj);
                        pn++;
                    }
                }
                else if ( values[nIdx] is IEnumerable && !(values[nIdx] is string) )
                {
                    int pn = 0;
                    foreach ( object ar in (values[nIdx] as IEnumerable) )
                    {
                        sqlCommand.Parameters.AddWithValue("@ARR_" + nIdx.ToString() + "_" + pn.ToString(), ar);
                        pn++;
                    }
                }
                else
                {
                    // A single value binds as @COL_<index>; AddWithValue picks the SQL type from
                    // the value's runtime type.
                    sqlCommand.Parameters.AddWithValue("@COL_" + nIdx.ToString(), values[nIdx]);
                }
            }
        }

        private static void replaceValueParams(SqlCommand sqlCommand, string[] columns, object[] values)
        {
            // Strings are trimmed inside the caller's array itself, so the caller sees the trimmed
            // values after Insert returns.
            for ( int i = 0 ; i < values.Length ; i++ )
            {
                // TRIM
                if ( values[i] is string )
                {
                    values[i] = values[i].ToString().Trim();
                }
            }

            // Binding for INSERT values uses @VAL_<index> and @VARR_<index>_<n>. Unlike the WHERE
            // binding, sequences are not expanded; a sequence is passed to AddWithValue as one
            // value.
            for ( int nIdx = 0 ; nIdx < columns.Length ; nIdx++ )
            {
                // Null values and SERVER_NOW are skipped here too, so no parameter exists for
                // those indexes.
                if ( values[nIdx] == null ) continue;
                if ( values[nIdx] == DbDateTime.SERVER_NOW )
                {
                    continue;
                }
                if ( values[nIdx] is DbFunction )
                {
                    DbFunction dbf = values[nIdx] as DbFunction;
                    int pn = 0;
                    foreach ( object obj in dbf.Args )
                    {
                        sqlCommand.Parameters.AddWithValue("@VARR_" + nIdx.ToString() + "_" + pn.ToString(), obj);
                        pn++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@VAL_" + nIdx.ToString(), values[nIdx]);
                }
            }
        }

        private static void replaceSetParams(SqlCommand sqlCommand, string[] columns, object[] values)
        {
            for ( int nIdx = 0 ; nIdx < columns.Length ; nIdx++ )
            {
                // Null values and SERVER_NOW add no parameter, exactly as in the other two
                // binders.
                if ( values[nIdx] == null ) continue;
                if ( values[nIdx] == DbDateTime.SERVER_NOW )
                {
                    continue;
                }
                if ( values[nIdx] is DbFunction )
                {
                    DbFunction dbf = values[nIdx] as DbFunction;
                    int pn = 0;
                    foreach ( object obj in dbf.Args )
                    {
                        sqlCommand.Parameters.AddWithValue("@SARR_" + nIdx.ToString() + "_" + pn.ToString(), obj);
                        pn++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@SET_" + nIdx.ToString(), values[nIdx]);
                }
            }
        }
        #endregion
    }
}
