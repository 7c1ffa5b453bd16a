/*
 * Static helpers that send table-level insert, soft delete, hard delete, update and select calls
 * to an IDBExe, plus two connection checks and a GUID table-variable script builder. The write
 * helpers return true on success and rethrow on failure, so callers never see false from them.
 * Update and Delete both treat the first column/value pair as the row key. CheckSQLConn tests
 * whether a SQL connection can be opened, and CheckConnectionHost tests whether a TCP connect to a
 * host and port succeeds. BuildTempdbObj returns a script and its table variable name together in
 * a TempdbObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Threading;

namespace CALLANO.DBStructure
{
    public class DBUtil
    {
        /// <summary>
        /// Inserts one row through IDBExe.Insert, with ColumnNames and Values paired by index; any
        /// exception from the executor is rethrown, so the only value ever returned is true.
        /// </summary>
        public static bool Add(string TableName, IDBExe DBExe, string[] ColumnNames, object[] Values)
        {
            bool flag = false;
            try
            {
                DBExe.Insert(TableName, ColumnNames, Values);

                flag = true;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return flag;
        }

        /// <summary>
        /// Soft delete: the row is updated, not removed. The WHERE uses only ColumnNames[0] =
        /// Values[0], and the other values are ignored. IsLive is set to the string "False", and if
        /// a column name equals "updatetime" ignoring case, that column is also set to
        /// DateTime.Now. Example: ColumnNames {"ID","Name","UpdateTime"} with Values {5,"a",x} sets
        /// IsLive and UpdateTime where ID = 5.
        /// </summary>
        public static bool Delete(string TableName, IDBExe DBExe, string[] ColumnNames, object[] Values)
        {
            bool flag = false;
            try
            {
                string[] strArray = new string[] { ColumnNames[0] };
                object[] values = new object[] { Values[0] };
                List<string> list = new List<string>();
                List<object> list2 = new List<object>();
                list.Add("IsLive");
                list2.Add("False");
                int num = 0;
                // The break stops at the first updatetime match, so that column is added to the
                // SET list at most once.
                foreach (string str in ColumnNames)
                {
                    if (str.ToLower() == "updatetime")
                    {
                        list.Add(str);
                        list2.Add(DateTime.Now);
                        break;
                    }
                    num++;
                }
                // Uses the Update overload that passes a null operator array for the single key
                // condition.
                DBExe.Update(TableName, list.ToArray(), list2.ToArray(), strArray, values);

                flag = true;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return flag;
        }

        /// <summary>
        /// Hard delete by one column. The string value goes in a string[], and C# array covariance
        /// lets that array stand in for the object[] that IDBExe.Delete takes.
        /// </summary>
        public static bool RealDelete(string TableName, IDBExe DBExe, string ColumnName, string Value)
        {
            bool flag = false;
            try
            {
                DBExe.Delete(TableName, new string[] { ColumnName }, new string[] { Value });

                flag = true;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return flag;
        }

        /// <summary>
        /// Hard delete where every ColumnNames[i] is matched against Values[i], so the two arrays
        /// must line up by index.
        /// </summary>
        public static bool RealDelete(string TableName, IDBExe DBExe, string[] ColumnNames, object[] Values)
        {
            bool flag = false;
            try
            {
                DBExe.Delete(TableName, ColumnNames, Values);

                flag = true;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return flag;
        }

        /// <summary>
        /// The first pair is the key and the rest are the columns to set. Example: ColumnNames
        /// {"ID","Name","Age"} with Values {7,"Ann",30} updates Name and Age where ID = 7. With one
        /// pair there is nothing left to set, and empty arrays fail when an array of length -1 is
        /// allocated.
        /// </summary>
        public static bool Update(string TableName, IDBExe DBExe, string[] ColumnNames, object[] Values)
        {
            bool flag = false;
            try
            {
                string[] columns = new string[ColumnNames.Length - 1];
                object[] values = new object[Values.Length - 1];
                // Copying from index 1 drops the key pair, so the key is not written into the SET
                // list as well.
                Array.Copy(ColumnNames, 1, columns, 0, columns.Length);
                Array.Copy(Values, 1, values, 0, values.Length);
                DBExe.Update(TableName, columns, values, new string[] { ColumnNames[0] }, new object[] { Values[0] });

                flag = true;
            }
            catch (Exception)
            {
                // Any failure, whether from the copy or from the executor, is replaced by a new
                // Exception whose message lists every name and value, e.g. " ColumnNames---ID,Name
                // Values---7,Ann".
                string message = string.Format(" ColumnNames---{0} Values---{1}", string.Join(",", ColumnNames), string.Join(",", Values));
                throw new Exception(message);
            }
            return flag;
        }

        /// <summary>
        /// The four GetDataTable overloads forward to IDBExe.GetDataTable. The single-column forms
        /// wrap their name, value and order column in one-element arrays.
        /// </summary>
        public static DataTable GetDataTable(string TableName, IDBExe DBExe, string[] WhereColumnNames, object[] WhereValues)
        {
            return DBExe.GetDataTable(TableName, WhereColumnNames, WhereValues);
        }

        public static DataTable GetDataTable(string TableName, IDBExe DBExe, string[] WhereColumnNames, object[] WhereValues, string[] OrderColumnNames)
        {
            return DBExe.GetDataTable(TableName, WhereColumnNames, WhereValues, OrderColumnNames);
        }

        public static DataTable GetDataTable(string TableName, IDBExe DBExe, string WhereColumnName, object WhereValue)
        {
            return DBExe.GetDataTable(TableName, new string[] { WhereColumnName }, new object[] { WhereValue });
        }

        public static DataTable GetDataTable(string TableName, IDBExe DBExe, string WhereColumnName, object WhereValue, string OrderColumnName)
        {
            return DBExe.GetDataTable(TableName, new string[] { WhereColumnName }, new object[] { WhereValue }, new string[] { OrderColumnName });
        }

        /// <summary>
        /// Returns whether a SqlConnection can be opened. Appending Connection Timeout=6 makes an
        /// unreachable server fail after about six seconds rather than the default wait. Both paths
        /// close and dispose the connection.
        /// </summary>
        public static bool CheckSQLConn(string Connstr)
        {
            bool flag = false;
            Connstr = Connstr + ";Connection Timeout=6";
            SqlConnection connection = new SqlConnection(Connstr);
            try
            {
                connection.Open();
                flag = true;
                connection.Close();
                connection.Dispose();
                connection = null;
            }
            catch
            {
                flag = false;
                connection.Close();
                connection.Dispose();
                connection = null;
            }
            return flag;
        }

        /// <summary>
        /// Checks whether a TCP connect succeeds for a "host,port" string such as "db1,1444";
        /// without a port, 1433 is used. The literal host "localhost" returns true without
        /// connecting.
        /// </summary>
        public static bool CheckConnectionHost(string connection)
        {
            TcpClient client = new TcpClient();
            
            try
            {
                var obj = connection.Split(',');
                string host = obj[0];
                int port = 1433;
                if (host == "localhost")
                {
                    return true;
                }

                if (obj.Length > 1)
                {
                    // If the port text is not a number, TryParse sets port to 0.
                    int.TryParse(obj[1], out port);
                }

                var connected = false;
                // BeginConnect starts the connect without blocking, and the loop then checks
                // Connected once a second, three times. A host that has not accepted within about
                // three seconds counts as unreachable.
                client.BeginConnect(host, port, null, null);
                for (int i = 0; i < 3; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (client.Connected)
                    {
                        connected = true;
                        break;
                    }
                }

                return connected;
            }
            catch
            {
                // Any exception, for example a host name that cannot be resolved, yields false.
                return false;
            }
            finally
            {
                // The finally block runs on every exit, including the localhost early return, so
                // the TcpClient is always closed.
                client.Close();
            }
        }
        /// <summary>
        /// Builds a T-SQL script that declares a table variable with one VARCHAR(38) GUID column
        /// and fills it from GuidArr. The name is "t" plus the current tick count. An empty array
        /// gives an empty SqlStr, but a name is still returned.
        /// </summary>
        public static TempdbObj BuildTempdbObj(string[] GuidArr)
        {
            var tableName = "t" + System.DateTime.Now.Ticks.ToString();
            System.Text.StringBuilder joinSqlStr = new System.Text.StringBuilder();
            if (GuidArr.Length > 0)
            {
                joinSqlStr.Append("DECLARE @" + tableName + " AS TABLE([GUID] VARCHAR(38));");
                // Groups values by index / 999, so each INSERT carries at most 999 rows and stays
                // under SQL Server's 1000-row limit for a VALUES list. Example: 2500 GUIDs form
                // chunks of 999, 999 and 502, which gives three INSERT statements.
                var segment = from s in GuidArr.Select((s, i) => new { Value = s, Index = i })
                              group s.Value by s.Index / 999 into grp
                              select grp.ToArray();
                foreach (var insertGuidArr in segment)
                {
                    // Each value is wrapped as ('...') with single quotes doubled, so ab'c becomes
                    // ('ab''c'). A null entry stays null, and string.Join writes it as empty,
                    // giving ('').
                    joinSqlStr.Append("INSERT INTO @" + tableName + " values ('" + string.Join("'),('", insertGuidArr.Select(g => g == null ? g : g.Replace("'", "''"))) + "')");
                }
            }
            return new TempdbObj(tableName, joinSqlStr.ToString());


        }
    }
    /// <summary>
    /// Holds the table variable name, stored without the @, and the script from BuildTempdbObj. A
    /// table variable lives only within its batch, so SqlStr must run in the same batch as any
    /// statement that uses it.
    /// </summary>
    public class TempdbObj
    {
        public string TableName;
        public string SqlStr;
        public TempdbObj(string tableName, string sqlStr)
        {
            this.TableName = tableName;
            this.SqlStr = sqlStr;
        }
    }
}
