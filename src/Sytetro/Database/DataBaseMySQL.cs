using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Sytetro.Utility;

namespace Sytetro.Database
{
    /// <summary>
    /// MySQL 데이터베이스를 사용하기 위한 클래스입니다.
    /// </summary>
    public class DbSessionMySQL : DbSession
    {
        #region 생성자

        /// <summary>
        /// MySQL 타입으로 데이터베이스 세션을 초기화합니다.
        /// </summary>
        /// <param name="connectionString">연결 정보를 가지는 문자열</param>
        public DbSessionMySQL(string connectionString) : base(connectionString)
        {
            // The connection is not opened here; ConnectionHold or each command opens it as
            // needed.
            _sqlConnection = new MySqlConnection(connectionString);
            _sqlTransaction = null;
            _connectionHoldCount = 0;
            _transactionCount = 0;
            _transactionIsRollback = false;
            // One command object is reused by every statement on this session.
            _sqlCommand = _sqlConnection.CreateCommand();
        }

        #endregion // 생성자

        #region 메소드

        /// <summary>
        /// 현재 데이터베이스 세션을 복사하여 새 세션을 반환합니다.
        /// </summary>
        /// <returns>새로 생성된 세션</returns>
        public override DbSession Copy()
        {
            // Only the connection string carries over; the copy starts with no hold, no
            // transaction and its own connection.
            return new DbSessionMySQL(ConnectionString);
        }

        /// <summary>
        /// 데이터베이스와의 연결을 유지합니다. ConnectionHold ~ ConnectionRelease 함수를 사용하여 연결을 유지하여 주시기 바랍니다.
        /// </summary>
        public override void ConnectionHold()
        {
            checkDisposed();

            // Only the first hold opens the connection; nested holds just count, so Hold, Hold,
            // Release leaves it open.
            if (_connectionHoldCount == 0)
            {
                // _sqlConnectionLock is static, so Open calls from every session in the process
                // wait on one another.
                lock (_sqlConnectionLock)
                {
                    try
                    {
                        _sqlConnection.Open();
                    }
                    catch (Exception)
                    {
                        // When Open throws, the count is not raised, so no ConnectionRelease is
                        // owed.
                        throw;
                    }
                }
            }

            _connectionHoldCount++;
        }

        /// <summary>
        /// 데이터베이스와의 연결 유지 상태를 해지합니다.
        /// </summary>
        public override void ConnectionRelease()
        {
            // An unmatched Release throws instead of letting the count go negative.
            if (_connectionHoldCount == 0)
            {
                throw new InvalidOperationException("There is no corresponding 'ConnectionHold'");
            }

            _connectionHoldCount--;

            if (_connectionHoldCount == 0)
            {
                // The count is already zero here, so a failing Close is ignored.
                try
                {
                    _sqlConnection.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 데이터베이스에 대한 하나의 트랜잭션을 시작합니다.
        /// </summary>
        public override void TransactionBegin()
        {
            try
            {
                // Each TransactionBegin takes one hold that its matching Commit or Rollback gives
                // back.
                ConnectionHold();
            }
            catch (Exception)
            {
                // No count was taken, so the flag lets the caller's following TransactionRollback
                // return quietly instead of throwing.
                _transactionFailed = true;
                throw;
            }

            // Only the outermost Begin opens a server transaction; Begin, Begin, Commit, Commit
            // commits once, at the second Commit.
            if (_transactionCount == 0)
            {
                try
                {
                    _sqlTransaction = _sqlConnection.BeginTransaction();
                }
                catch (Exception)
                {
                    _sqlTransaction = null;
                    // The hold taken above is given back because the transaction count will not be
                    // raised.
                    ConnectionRelease();
                    _transactionFailed = true;
                    throw;
                }
                
                // A new outermost transaction starts with no pending rollback and no failure
                // recorded.
                _transactionIsRollback = false;
                _transactionFailed = false;
            }

            _transactionCount++;
        }

        /// <summary>
        /// 데이터베이스에 대한 하나의 트랜잭션을 종료하며, 하나의 커밋을 수행합니다. 
        /// 단, 최종 커밋만 실제로 수행되며 그 이전 커밋은 리턴됩니다. 즉 중첩된 커밋을 가질 시 최하단부부터만 실제 수행됩니다.
        /// </summary>
        public override void TransactionCommit()
        {
            if (_transactionCount == 0)
            {
                throw new InvalidOperationException("There is no corresponding 'TransactionBegin'");
            }

            _transactionCount--;

            if (_transactionCount == 0)
            {
                // 실제 커밋 수행
                if (_sqlTransaction != null)
                {
                    try
                    {
                        // One inner rollback or failed command marks the whole transaction, so
                        // Begin, Begin, Rollback, Commit ends in a server rollback.
                        if (_transactionIsRollback)
                        {
                            // 명시적으로 롤백 처리되어 있던 상황이면 롤백 처리함
                            _sqlTransaction.Rollback();
                        }
                        else
                        {
                            _sqlTransaction.Commit();
                        }
                    }
                    catch (Exception)
                    {
                        // The count is already zero, so the hold is released here and the flag
                        // lets a later TransactionRollback return without throwing.
                        _sqlTransaction = null;
                        ConnectionRelease();
                        _transactionFailed = true;
                        throw;
                    }

                    _sqlTransaction = null;
                }
            }

            // Every Commit gives back the one hold its Begin took, even when the server commit is
            // deferred.
            ConnectionRelease();
        }

        /// <summary>
        /// 데이터베이스에 대한 하나의 트랜잭션을 종료하며, 하나의 롤백을 수행합니다. 
        /// 단, 최종 롤백만 실제로 수행되며 그 이전 롤백은 리턴됩니다. 즉 중첩된 롤백을 가질 시 최하단부부터만 실제 수행됩니다.
        /// </summary>
        public override void TransactionRollback()
        {
            if (_transactionCount == 0)
            {
                if (_transactionFailed)
                {
                    // the caller's rollback after a TransactionBegin/TransactionCommit that threw: nothing is left to undo
                    _transactionFailed = false;
                    return;
                }
                throw new InvalidOperationException("There is no corresponding 'TransactionBegin'");
            }

            _transactionCount--;
            // Set even for an inner rollback so that the outermost Commit rolls back instead of
            // committing.
            _transactionIsRollback = true;

            if (_transactionCount == 0)
            {
                // 실제 롤백 수행
                if (_sqlTransaction != null)
                {
                    try
                    {
                        // Rollback errors are ignored; the transaction reference is cleared either
                        // way.
                        _sqlTransaction.Rollback();

                    }
                    catch (Exception)
                    {
                    }

                    _sqlTransaction = null;
                }
            }

            ConnectionRelease();
        }

        /// <summary>
        /// 리소스를 해제하고 커넥션을 닫습니다.
        /// </summary>
        /// <param name="disposing">관리되는 개체를 해지하려면 true, 관리되지 않는 리소스만 해지하려면 false</param>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Open transactions are unwound one level at a time; each TransactionRollback also
                // gives back one hold.
                while(_transactionCount > 0)
                {
                    TransactionRollback();
                }

                // When disposing is false, the command, transaction and connection objects are
                // left alone.
                if (disposing)
                {
                    _sqlCommand.Dispose();
                    if(_sqlTransaction != null)
                    {
                        _sqlTransaction.Dispose();
                    }
                    _sqlConnection.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// SQL 명령을 시작하기 전에 호출되어야 하는 함수
        /// </summary>
        protected override void commandStart()
        {
            checkDisposed();

            // Parameters are cleared because the shared command still holds the previous
            // statement's ones.
            _sqlCommand.Parameters.Clear();
            // Each command starts with the 30-second default; QuerySQL overrides it for that one
            // call only.
            _sqlCommand.CommandTimeout = DEFAULT_COMMAND_TIMEOUT; // 기본 30초

            // Without a hold each command opens the connection here and commandFinish closes it.
            if (_connectionHoldCount == 0)
            {
                lock (_sqlConnectionLock)
                {
                    _sqlConnection.Open();
                }
            }

            if (_sqlTransaction != null)
            {
                _sqlCommand.Transaction = _sqlTransaction;
            }
        }

        /// <summary>
        /// SQL 명령을 시작하기 전에 호출되어야 하는 함수
        /// </summary>
        /// <param name="sqlCommandString">SQL 명령문</param>
        protected override void commandStart(string sqlCommandString)
        {
            _sqlCommand.Parameters.Clear();
            _sqlCommand.CommandTimeout = DEFAULT_COMMAND_TIMEOUT; // 기본 30초
            _sqlCommand.CommandText = sqlCommandString;

            if (_connectionHoldCount == 0)
            {
                lock (_sqlConnectionLock)
                {
                    _sqlConnection.Open();
                }
            }

            if (_sqlTransaction != null)
            {
                _sqlCommand.Transaction = _sqlTransaction;
            }
        }

        /// <summary>
        /// SQL 명령 수행이 끝나면 호출되어야 하는 함수
        /// </summary>
        protected override void commandFinish()
        {
            // Mirrors commandStart: the connection is closed only when no hold keeps it open.
            if (_connectionHoldCount == 0)
            {
                _sqlConnection.Close();
            }
        }

        /// <summary>
        /// SQL 명령 수행이 실패 했을 경우 호출되어야 하는 함수
        /// </summary>
        protected override void commandFailed()
        {
            // A failed statement inside a transaction forces the outermost Commit to roll back.
            if (_transactionCount > 0)
            {
                _transactionIsRollback = true;
            }

            commandFinish();
        }

        /// <summary>
        /// 지정한 테이블의 자료를 삭제합니다.
        /// 함수 호출 예 DbSession session; session.Delete("CustomSchema.Test", new string[]{"a1", "b2"}, new DbSession.WhereOp[]{DbSession.WhereOp.EQ}, new object[]{10});
        /// </summary>
        /// <param name="tableName">테이블 이름</param>
        /// <param name="whereColumns">Where 문의 조건 열 이름 지정</param>
        /// <param name="whereOps">Where 문의 조건 열 연산자 지정</param>
        /// <param name="whereValues">Where 문의 조건 연산자 값 지정</param>
        /// <returns>삭제 성공 Row 개수</returns>
        public override int Delete(string tableName, string[] whereColumns, DbSession.WhereOp[] whereOps, object[] whereValues)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);
            string whereClause = DbSession.makeWhereString(whereColumns, whereOps, whereValues);

            // All statements on this session run under _sqlLock because they share one command
            // object.
            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    commandStart("DELETE FROM " + tableName + " WHERE " + whereClause + ";");
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);
                    int deleted = _sqlCommand.ExecuteNonQuery();

                    string db = _sqlConnection.Database;
                    string host = _sqlConnection.DataSource;

                    commandFinish();

                    stat.Stop();

                    // ElapsedTicks are Stopwatch ticks, whose length depends on
                    // Stopwatch.Frequency, not TimeSpan ticks.
                    DbSession.addDbLog(host, db, stat.ElapsedTicks, SQL_LOG_ACT_DELETE);

                    return deleted;
                }
                catch (Exception e)
                {
                    // Closes the connection if no hold is active and marks any open transaction
                    // for rollback.
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// SQL 명령을 직접 수행합니다.
        /// </summary>
        /// <param name="sqlCommand">SQL 명령문</param>
        /// <returns>리턴 값</returns>
        public override int ExecuteSQL(string sqlCommand)
        {
            // Any statement containing "sysobjects" in any letter case is refused before it runs,
            // even inside a string literal.
            if (sqlCommand.ToLower().IndexOf("sysobjects") != -1)
            {
                throw new Exception("Injection");
            }

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    commandStart(sqlCommand);
                    int retValue = _sqlCommand.ExecuteNonQuery();

                    string db = _sqlConnection.Database;
                    string host = _sqlConnection.DataSource;

                    commandFinish();

                    stat.Stop();

                    // 데이터베이스 로그 입력
                    int spaceIndex = sqlCommand.IndexOf(' ');

                    // A statement with no space at all is not logged.
                    if (spaceIndex >= 0)
                    {
                        int type = 0;
                        
                        switch (sqlCommand.Substring(0, spaceIndex).ToUpper())
                        {
                            case "SELECT":
                                type = 0;
                                break;
                            case "UPDATE":
                                type = 2;
                                break;
                            case "INSERT":
                                type = 1;
                                break;
                            case "DELETE":
                                type = 3;
                                break;
                        }

                        DbSession.addDbLog(host, db, stat.ElapsedTicks, type);
                    }

                    return retValue;
                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// 지정된 테이블에 새로운 Row를 삽입합니다.
        /// 함수 호출 예 DbSession session; session.Insert("CustomSchema.Test", new string[]{"a1", "b2"}, new object[]{10, "TestString"});
        /// </summary>
        /// <param name="tableName">테이블 이름</param>
        /// <param name="columns">열 이름</param>
        /// <param name="values">열 값</param>
        public override void Insert(string tableName, string[] columns, object[] values)
        {
            DbSession.checkParams(tableName, columns, values);

            string columnString = DbSession.makeColumnString(columns);
            string valueString = DbSession.makeValueString(columns, values);

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    commandStart("INSERT INTO " + tableName + " (" + columnString + ") VALUES (" + valueString + ")");
                    replaceValueParams(_sqlCommand, columns, values);
                    DataTable table = new DataTable();
                    _sqlCommand.ExecuteNonQuery();

                    string db = _sqlConnection.Database;
                    string host = _sqlConnection.DataSource;

                    commandFinish();

                    stat.Stop();

                    // 데이터베이스 로그 입력
                    DbSession.addDbLog(host, db, stat.ElapsedTicks, SQL_LOG_ACT_INSERT);
                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// SQL 명령 쿼리를 통해 데이터 테이블을 반환합니다.
        /// </summary>
        /// <param name="sqlCommand">SQL 쿼리 명령</param>
        /// <param name="timeout">시간 초과 시간(단위: 초)</param>
        /// <returns>데이터 테이블</returns>
        public override DataTable QuerySQL(string sqlCommand, int timeout)
        {
            if (sqlCommand.ToLower().IndexOf("sysobjects") != -1)
            {
                throw new Exception("Injection");
            }

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    DataTable table = new DataTable();

                    // This overload checks for disposal and leaves CommandText to the lines below.
                    commandStart();
                    _sqlCommand.CommandType = CommandType.Text;
                    _sqlCommand.CommandText = sqlCommand;
                    // timeout is in seconds and replaces the default only until the next
                    // commandStart.
                    _sqlCommand.CommandTimeout = timeout;

                    using (MySqlDataAdapter adapter = new MySqlDataAdapter())
                    {
                        adapter.SelectCommand = _sqlCommand;
                        adapter.Fill(table);
                    }

                    string host = _sqlConnection.DataSource;
                    string database = _sqlConnection.Database;

                    commandFinish();

                    stat.Stop();

                    DbSession.addDbLog(host, database, stat.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    return table;
                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// 지정된 필드를 조회합니다.
        /// </summary>
        /// <param name="tableName">테이블 이름</param>
        /// <param name="selectColumns">조회할 Column</param>
        /// <param name="whereColumns">Where 문에 포함되는 Column 이름</param>
        /// <param name="whereOps">Where 문에 포함되는 Column에 대한 조건 연산자 (per Column)</param>
        /// <param name="whereValues">Where 문에 포함되는 Column에 대한 조건 값 (per Column)</param>
        /// <returns>조회된 스칼라 형식의 데이터</returns>
        public override int QueryScaleData(string tableName, string[] selectColumns, string[] whereColumns, DbSession.WhereOp[] whereOps, object[] whereValues)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);
            
            string selectClause = DbSession.makeSelectString(selectColumns);
            string whereClause = DbSession.makeWhereString(whereColumns, whereOps, whereValues);

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    // Returns a count: selectColumns go inside COUNT(...), not a selected value.
                    commandStart("SELECT COUNT(" + selectClause + ") FROM " + tableName + " WHERE " + whereClause + ";");
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    object retValue = _sqlCommand.ExecuteScalar();
                    string host = _sqlConnection.DataSource;
                    string database = _sqlConnection.Database;

                    commandFinish();

                    stat.Stop();

                    DbSession.addDbLog(host, database, stat.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    // Throws OverflowException if the count exceeds int.MaxValue.
                    return Convert.ToInt32(retValue);
                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// 지정된 필드를 조회합니다.
        /// </summary>
        /// <param name="tableName">테이블 이름</param>
        /// <param name="selectColumns">조회할 Column</param>
        /// <param name="whereColumns">Where 문에 포함되는 Column 이름</param>
        /// <param name="whereOps">Where 문에 포함되는 Column에 대한 조건 연산자 (per Column)</param>
        /// <param name="whereValues">Where 문에 포함되는 Column에 대한 조건 값 (per Column)</param>
        /// <param name="orderColumns">Order 문에 포함되는 Column 이름</param>
        /// <returns>조회된 DataRow</returns>
        public override DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, DbSession.WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            string selectClause = DbSession.makeSelectString(selectColumns);
            string whereClause = DbSession.makeWhereString(whereColumns, whereOps, whereValues);
            string orderClause = DbSession.makeOrderString(orderColumns);

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    string commandString;

                    // Without an order clause, LIMIT 1 may return any matching row.
                    if (string.IsNullOrEmpty(orderClause))
                    {
                        commandString = "SELECT " + selectClause + " FROM " + tableName + " WHERE " + whereClause + " LIMIT 1;";
                    }
                    else
                    {
                        commandString = "SELECT " + selectClause + " FROM " + tableName + " WHERE " + whereClause + " ORDER BY " + orderClause + " LIMIT 1;";
                    }

                    commandStart(commandString);
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    DataTable table = new DataTable();

                    using (MySqlDataAdapter adapter = new MySqlDataAdapter())
                    {
                        adapter.SelectCommand = _sqlCommand;
                        adapter.Fill(table);
                    }

                    string host = _sqlConnection.DataSource;
                    string database = _sqlConnection.Database;

                    commandFinish();
                    
                    stat.Stop();

                    DbSession.addDbLog(host, database, stat.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    // Returns null when no row matches.
                    if (table != null && table.Rows.Count > 0)
                    {
                        return table.Rows[0];
                    }
                    else
                    {
                        return null;
                    }

                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// 지정된 필드를 조회합니다.
        /// </summary>
        /// <param name="tableName">테이블 이름</param>
        /// <param name="selectColumns">조회할 Column</param>
        /// <param name="whereColumns">Where 문에 포함되는 Column 이름</param>
        /// <param name="whereOps">Where 문에 포함되는 Column에 대한 조건 연산자 (per Column)</param>
        /// <param name="whereValues">Where 문에 포함되는 Column에 대한 조건 값 (per Column)</param>
        /// <param name="orderColumns">Order 문에 포함되는 Column 이름</param>
        /// <returns>조회된 DataTable</returns>
        public override DataTable QueryDataTable(string tableName, string[] selectColumns, string[] whereColumns, DbSession.WhereOp[] whereOps, object[] whereValues, string[] orderColumns)
        {
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);
            
            string selectClause = DbSession.makeSelectString(selectColumns);
            string whereClause = DbSession.makeWhereString(whereColumns, whereOps, whereValues);
            string orderClause = DbSession.makeOrderString(orderColumns);

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    string commandString;

                    if (string.IsNullOrEmpty(orderClause))
                    {
                        commandString = "SELECT " + selectClause + " FROM " + tableName + " WHERE " + whereClause + ";";
                    }
                    else
                    {
                        commandString = "SELECT " + selectClause + " FROM " + tableName + " WHERE " + whereClause + " ORDER BY " + orderClause + ";";
                    }

                    commandStart(commandString);
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);

                    DataTable table = new DataTable();

                    using (MySqlDataAdapter adapter = new MySqlDataAdapter())
                    {
                        adapter.SelectCommand = _sqlCommand;
                        adapter.Fill(table);
                    }

                    string host = _sqlConnection.DataSource;
                    string database = _sqlConnection.Database;

                    commandFinish();

                    stat.Stop();

                    DbSession.addDbLog(host, database, stat.ElapsedTicks, SQL_LOG_ACT_QUERY);

                    return table;
                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        /// <summary>
        /// 지정된 테이블에 Row를 변경합니다.
        /// 함수 호출 예 DbSession session; session.Update("CustomSchema.Test", new string[]{"c1", "c3"}, new object[]{10, "NewString"}, new string[]{"a2"}, new WhereOp[]{DbSession.WhereOp.EqualOrGreater}, new object[]{-123});
        /// </summary>
        /// <param name="tableName">테이블 이름</param>
        /// <param name="columns">Column 이름</param>
        /// <param name="values">Column 값</param>
        /// <param name="whereColumns">Where 문의 Column 이름</param>
        /// <param name="whereOps">Where 문의 Column 조건</param>
        /// <param name="whereValues">Where 문의 Column 값</param>
        /// <returns>변경된 Row 개수</returns>
        public override int Update(string tableName, string[] columns, object[] values, string[] whereColumns, DbSession.WhereOp[] whereOps, object[] whereValues)
        {
            DbSession.checkParams(tableName, columns, values);
            DbSession.checkParams(tableName, whereColumns, whereOps, whereValues);

            string setClause = DbSession.makeSetString(columns, values);
            string whereClause = DbSession.makeWhereString(whereColumns, whereOps, whereValues);

            lock (_sqlLock)
            {
                Stopwatch stat = Stopwatch.StartNew();

                try
                {
                    commandStart("UPDATE " + tableName + " SET " + setClause + " WHERE " + whereClause + ";");
                    // SET parameters are bound before WHERE ones; their prefixes differ, so the
                    // same index in both lists does not clash.
                    replaceSetParams(_sqlCommand, columns, values);
                    replaceWhereParams(_sqlCommand, whereColumns, whereValues);
                    int updated = _sqlCommand.ExecuteNonQuery();

                    string host = _sqlConnection.DataSource;
                    string database = _sqlConnection.Database;

                    commandFinish();

                    stat.Stop();

                    DbSession.addDbLog(host, database, stat.ElapsedTicks, SQL_LOG_ACT_UPDATE);

                    return updated;
                }
                catch (Exception e)
                {
                    commandFailed();
                    throw e;
                }
                finally
                {
                    stat.Stop();
                }
            }
        }

        #endregion // 메소드

        #region 개인 메소드

        /// <summary>
        /// SQL 명령 객체의 Parameter 들을 대체합니다.
        /// </summary>
        /// <param name="sqlCommand">SQL 명령</param>
        /// <param name="columns">Where 문의 열 이름</param>
        /// <param name="values">Where 문의 열 값</param>
        private static void replaceWhereParams(MySqlCommand sqlCommand, string[] columns, object[] values)
        {
            // i is the column's position, so a scalar at index 2 binds as @COL_2; null and
            // SERVER_NOW values bind no parameter.
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }

                // Reference comparison: only the SERVER_NOW instance itself is skipped.
                if (values[i] == DbDateTime.SERVER_NOW)
                {
                    continue;
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction func = values[i] as DbFunction;
                    int index = 0;

                    foreach (object item in func.Args)
                    {
                        sqlCommand.Parameters.AddWithValue("@ARR_" + i.ToString() + "_" + index.ToString(), item);
                        index++;
                    }
                }
                else if (values[i] is System.Collections.IEnumerable && !(values[i] is string))
                {
                    int index = 0;

                    // Strings are excluded above because they enumerate as characters; any other
                    // sequence binds one parameter per element, so {5, 7} at index 1 gives
                    // @ARR_1_0 and @ARR_1_1.
                    foreach (object item in values[i] as System.Collections.IEnumerable)
                    {
                        sqlCommand.Parameters.AddWithValue("@ARR_" + i.ToString() + "_" + index.ToString(), item);
                        index++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@COL_" + i.ToString(), values[i]);
                }
            }
        }

        /// <summary>
        /// SQL 명령 객체의 Parameter 들을 대체합니다.
        /// </summary>
        /// <param name="sqlCommand">SQL 명령</param>
        /// <param name="columns">Insert 문의 열 이름</param>
        /// <param name="values">Insert 문의 열 값</param>
        private static void replaceValueParams(MySqlCommand sqlCommand, string[] columns, object[] values)
        {
            // Insert binds @VAL_i and @VARR_i_j; with no sequence branch here, a list binds as a
            // single parameter.
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }

                if (values[i] == DbDateTime.SERVER_NOW)
                {
                    continue;
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction func = values[i] as DbFunction;
                    int index = 0;

                    foreach (object item in func.Args)
                    {
                        sqlCommand.Parameters.AddWithValue("@VARR_" + i.ToString() + "_" + index.ToString(), item);
                        index++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@VAL_" + i.ToString(), values[i]);
                }
            }
        }

        /// <summary>
        /// SQL 명령 객체의 Parameter 들을 대체합니다.
        /// </summary>
        /// <param name="sqlCommand">SQL 명령</param>
        /// <param name="columns">Update 문의 열 이름</param>
        /// <param name="values">Update 문의 열 값</param>
        private static void replaceSetParams(MySqlCommand sqlCommand, string[] columns, object[] values)
        {
            // Update binds @SET_i and @SARR_i_j, names apart from the WHERE parameters bound on
            // the same command.
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }

                if (values[i] == DbDateTime.SERVER_NOW)
                {
                    continue;
                }
                else if(values[i] is DbFunction)
                {
                    DbFunction func = values[i] as DbFunction;
                    int index = 0;

                    foreach (object item in func.Args)
                    {
                        sqlCommand.Parameters.AddWithValue("@SARR_" + i.ToString() + "_" + index.ToString(), item);
                        index++;
                    }
                }
                else
                {
                    sqlCommand.Parameters.AddWithValue("@SET_" + i.ToString() , values[i]);
                }
            }
        }

        #endregion // 개인 메소드

        #region 멤버 변수

        // Connection을 Lock하기 위한 변수입니다.
        private static object _sqlConnectionLock = new object();

        // SQL 연결 객체
        private MySqlConnection _sqlConnection;

        // SQL 트랜잭션 객체
        private MySqlTransaction _sqlTransaction;

        // Connection hold 카운트
        private int _connectionHoldCount;

        // SQL 트랜잭션 카운트
        private int _transactionCount;

        // SQL 트랜잭션을 롤백했는지 여부
        private bool _transactionIsRollback;
        private bool _transactionFailed;   // the last outermost TransactionBegin/TransactionCommit threw and released its hold itself

        // SQL 명령 실행 객체
        private MySqlCommand _sqlCommand;

        // SQL 명령 실행 시의 기본 time-out 값입니다.
        private const int DEFAULT_COMMAND_TIMEOUT = 30;

        #endregion // 멤버 변수
    }
}
