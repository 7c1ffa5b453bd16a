/*
 * Abstract base for database executors: subclasses supply the core insert, update, delete, query
 * and session operations, and this class adds overloads that fill in defaults and forward to them.
 * The forwarding overloads pass null for operators, select columns or ordering. The protected
 * builders read those nulls as plain equality, "*" and an empty order list. The static builders
 * turn column arrays into SQL fragments whose parameter placeholders are named from each column's
 * position, such as @COL_1 or @SET_0, so code that binds values must use the same names and
 * indexes. commandStart returns an object that is later passed to commandFinish or commandFailed
 * for the same execution.
 */
using Sytetro.Database;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace CALLANO.DBStructure
{
    /// <summary>
    /// 資料庫執行
    /// </summary>
    public abstract class IDBExe
    {

        /// <summary>
        /// 比對運算子。
        /// </summary>
        public enum WhereOp
        {
            /// <summary>
            /// 等於
            /// </summary>
            EQ,
            /// <summary>
            /// 大於
            /// </summary>
            GT,
            /// <summary>
            /// 大於等於
            /// </summary>
            GE,
            /// <summary>
            /// 小於
            /// </summary>
            LT,
            /// <summary>
            /// 小於等於
            /// </summary>
            LE,
            /// <summary>
            /// LIKE
            /// </summary>
            LIKE,
            /// <summary>
            /// NOT LIKE
            /// </summary>
            NOTLIKE,
            /// <summary>
            /// 不等於
            /// </summary>
            NE,
            /// <summary>
            /// IN
            /// </summary>
            IN,
            /// <summary>
            /// NOT IN
            /// </summary>
            NOTIN
        }

        private static readonly string[] whereOpSymbols = new string[] {
            "=", ">", ">=", "<", "<=", " LIKE ", " NOT LIKE ", "<>", " IN ", " NOTIN " };

        /// <summary>
        /// Default timeout passed by QuerySQL(string) and GetDataTable(string). Because it is
        /// static, every executor instance shares it.
        /// </summary>
        private static int _Time = 30000; //?nSQL指令逾時


        public abstract int Delete(string tableName, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues);
        /// <summary>
        /// Forwards with a null operator array. In this class's where builders, null operators mean
        /// equality, with a null value written as IS NULL and a non-string collection as IN.
        /// </summary>
        public int Delete(string tableName, string[] whereColumns, object[] whereValues)
        {
            return this.Delete(tableName, whereColumns, null, whereValues);
        }

        /// <summary>
        /// 執行指定的SQL敘述，回傳受影響的記錄筆數
        /// </summary>
        /// <param name="sqlCommand">要執行的SQL語法描述</param>
        public abstract int ExecuteSQL(string sqlCommand);
        public abstract int ExeSql(string sqlCommand);

        public abstract void Insert(string tableName, string[] columns, object[] values);
        /// <summary>
        /// Inserts a DataRow by copying every column of its table, in column order, into parallel
        /// name and value arrays. The DataTable's column names are used as the target table's
        /// column names, so the two schemas must match.
        /// </summary>
        public void Insert(string tableName, DataRow row)
        {
            int length = row.Table.Columns.Count;
            string[] columns = new string[length];
            object[] values = new object[length];

            int i = 0;
            foreach (DataColumn col in row.Table.Columns)
            {
                columns[i] = col.ColumnName;
                // An empty cell yields DBNull.Value, which is not a C# null, so it does not take
                // the builders' null branch.
                values[i] = row[col.ColumnName];
                i++;
            }

            this.Insert(tableName, columns, values);

        }


        /// <summary>
        /// 連線物件
        /// </summary>
        public abstract IDBConn Conn { get; }

        /// <summary>
        /// 複製一個新的物件
        /// </summary>
        /// <returns></returns>
        public abstract IDBExe Clone();

        #region protected 方法
        /// <summary>
        /// SQL執行前準備，並回傳一個可以用來意識別本次執行的物件（以供CommandFinish使用）。
        /// </summary>
        /// <returns>意識別本次執行的物件（以供CommandFinish使用）</returns>
        protected abstract object commandStart();

        protected abstract object commandStart(string sqlCommandString);

        /// <summary>
        /// SQL執行完成後，使用CommandStart()的回傳值（本次的專屬物件）來釋放、關閉相關的元件及連線。
        /// </summary>
        /// <param name="pack">本次的專屬物件</param>
        protected abstract void commandFinish(object pack);

        protected abstract void commandFailed(object pack);
        #endregion

        /// <summary>
        /// 執行SELECT語法，回傳查詢到的資料集
        /// </summary>
        /// <param name="sqlCommand">要執行的select指令</param>
        /// <param name="timeout"> 執行所需超時時間（以second單位）</param>
        /// <returns>回傳查詢到的資料集</returns>
        public abstract DataTable QuerySQL(string sqlCommand, int timeout);
        /// <summary>
        /// The two single-argument query forms do the same thing and use the shared _Time timeout.
        /// </summary>
        public DataTable QuerySQL(string sqlCommand)
        {
            return this.QuerySQL(sqlCommand, _Time);
        }
        public DataTable GetDataTable(string sqlCommand)
        {
            return this.QuerySQL(sqlCommand, _Time);
        }

        /// <summary>
        /// 取出資料筆數
        /// </summary>
        /// <param name="tableName">資料表名稱。</param>
        /// <param name="whereColumns">欄位名稱陣列。</param>
        /// <param name="whereValues">數值陣列。</param>
        /// <returns>0表示不存在，-1表示有一個以上的陣列；其餘則回傳筆數</returns>
        public int QueryScaleData(string tableName, string[] whereColumns, object[] whereValues)
        {
            // Forwards with a null operator array, the same way the Delete overload does.
            return this.QueryScaleData(tableName, whereColumns, null, whereValues);
        }

        public abstract int QueryScaleData(string tableName, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues);



        /// <summary>
        /// These overloads pass null for whatever they omit. In this class's builders, null
        /// selectColumns becomes "*", null orderColumns becomes an empty string, and null operators
        /// mean equality.
        /// </summary>
        public DataRow QuerySingleDataRow(string tableName, string[] whereColumns, object[] whereValues)
        {
            return this.QuerySingleDataRow(tableName, null, whereColumns, null, whereValues, null);
        }
        public DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues)
        {
            return this.QuerySingleDataRow(tableName, selectColumns, whereColumns, null, whereValues, null);
        }
        public DataRow QuerySingleDataRow(string tableName, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return this.QuerySingleDataRow(tableName, null, whereColumns, null, whereValues, orderColumns);
        }
        public DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return this.QuerySingleDataRow(tableName, selectColumns, whereColumns, null, whereValues, orderColumns);
        }
        public abstract DataRow QuerySingleDataRow(string tableName, string[] selectColumns, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues, string[] orderColumns);

        public DataTable GetDataTable(string tableName, string[] whereColumns, object[] whereValues)
        {
            return this.GetDataTable(tableName, null, whereColumns, null, whereValues, null);
        }
        /// <summary>
        /// The leading string[] is what tells this four-argument form apart from the (tableName,
        /// whereColumns, whereValues, orderColumns) overload below.
        /// </summary>
        public DataTable GetDataTable(string[] selectColumns, string tableName, string[] whereColumns, object[] whereValues)
        {
            return this.GetDataTable(tableName, selectColumns, whereColumns, null, whereValues, null);
        }
        public DataTable GetDataTable(string tableName, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return this.GetDataTable(tableName, null, whereColumns, null, whereValues, orderColumns);
        }

        public DataTable GetDataTable(string tableName, string[] selectColumns, string[] whereColumns, object[] whereValues, string[] orderColumns)
        {
            return this.GetDataTable(tableName, selectColumns, whereColumns, null, whereValues, orderColumns);
        }
        public DataTable GetDataTable(string tableName, string[] selectColumns, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues)
        {
            return this.GetDataTable(tableName, selectColumns, whereColumns, whereOps, whereValues, null);
        }
        public abstract DataTable GetDataTable(string tableName, string[] selectColumns, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues, string[] orderColumns);


        public abstract DbSession ToSession();

        public abstract void Update(string tableName, string[] columns, object[] values, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues);
        /// <summary>
        /// Forwards with a null operator array, so each condition uses the equality rules.
        /// </summary>
        public void Update(string tableName, string[] columns, object[] values, string[] whereColumns, object[] whereValues)
        {
            this.Update(tableName, columns, values, whereColumns, null, whereValues);
        }

        /// <summary>
        /// Every column of the row's table goes into the SET list, including any key column also
        /// named in whereColumns. The WHERE comes only from whereColumns and whereValues.
        /// </summary>
        public void Update(string tableName, DataRow row, string[] whereColumns, object[] whereValues)
        {
            int length = row.Table.Columns.Count;
            string[] columns = new string[length];
            object[] values = new object[length];

            int i = 0;
            foreach (DataColumn col in row.Table.Columns)
            {
                columns[i] = col.ColumnName;
                values[i] = row[col.ColumnName];
                i++;
            }

            this.Update(tableName, columns, values, whereColumns, whereValues);

        }



        #region 內部方法
        /// <summary>
        /// 檢查輸入參數值是否為空；若為空值會拋出ArgumentException。
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereColumns"></param>
        /// <param name="whereValues"></param>
        protected static void checkParams(string tableName, string[] whereColumns, object[] whereValues)
        {
            if (tableName == null || whereColumns == null || whereValues == null)
                throw new System.ArgumentException("Input can't be null.");

            if (tableName == "" || whereColumns.Length < 1 || whereValues.Length < 1)
                throw new System.ArgumentException("Input can't be empty.");

            if (whereColumns.Length != whereValues.Length)
                throw new System.ArgumentException("Input WhereColumnNames or WhereValues length err.");
        }

        /// <summary>
        /// 檢查輸入參數值是否為空；若為空值會拋出ArgumentException。
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereColumns"></param>
        /// <param name="whereOps"></param>
        /// <param name="whereValues"></param>
        protected static void checkParams(string tableName, string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues)
        {
            if (tableName == null || whereColumns == null || whereValues == null)
                throw new System.ArgumentException("Input can't be null.");

            if (whereOps == null)
            {
                if (tableName == "" || whereColumns.Length < 1 || whereValues.Length < 1)
                    throw new System.ArgumentException("Input can't be empty.");

                if (whereColumns.Length != whereValues.Length)
                    throw new System.ArgumentException("Input WhereColumnNames or WhereValues length err.");
            }
            else
            {
                if (tableName == "" || whereColumns.Length < 1 || whereValues.Length < 1 || whereOps.Length < 1)
                    throw new System.ArgumentException("Input can't be empty.");

                if (whereColumns.Length != whereValues.Length || whereColumns.Length != whereOps.Length)
                    throw new System.ArgumentException("Input WhereColumnNames or WhereValues length err.");
            }
        }

        /// <summary>
        /// Null gives "*". Otherwise each name is prefixed with a comma and the first character is
        /// removed ("1".Length is 1), so {"A","B"} becomes ",A,B" and then "A,B". An empty array
        /// leaves an empty string, and Remove(0, 1) on it throws ArgumentOutOfRangeException.
        /// </summary>
        protected static string makeSelectString(string[] selectColumns)
        {
            if (selectColumns == null)
            {
                return "*";
            }

            System.Text.StringBuilder output = new System.Text.StringBuilder();
            foreach (string column in selectColumns)
            {
                output.Append("," + column);
            }

            return output.ToString().Remove(0, "1".Length);
        }

        /// <summary>
        /// 產生WHERE條件式。
        /// </summary>
        /// <param name="whereColumns"></param>
        /// <returns></returns>
        protected static string makeWhereString(string[] whereColumns)
        {
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            foreach (string column in whereColumns)
            {
                output.Append(" AND " + column + "=@" + column);
            }
            return output.ToString().Remove(0, " AND ".Length);
        }

        /// <summary>
        /// 用來串WHERE條件式。
        /// </summary>
        /// <param name="whereColumns"></param>
        /// <param name="whereOps"></param>
        /// <param name="whereValues"></param>
        /// <returns></returns>
        protected static string makeWhereString(string[] whereColumns, IDBExe.WhereOp[] whereOps, object[] whereValues)
        {
            StringBuilder output = new StringBuilder();
            if (whereOps == null)
            {
                for (int i = 0; i < whereColumns.Length; i++)
                {
                    if (whereValues[i] == null)
                    {
                        output.Append(" AND " + whereColumns[i] + " IS NULL");
                    }
                    else if (whereValues[i] == DbDateTime.SERVER_NOW)
                    { //是GetDate
                        output.Append(" AND " + whereColumns[i] + "=GETDATE()");
                    }
                    else if (whereValues[i] is DbFunction)
                    {
                        DbFunction func = whereValues[i] as DbFunction;
                        // A DbFunction is written inline as Func(args), and its arguments get
                        // @ARR_i_j names like array elements.
                        output.Append(" AND " + whereColumns[i] + "=" + func.Func + "(" + arrayWhereKeys(i, func.Args) + ")");
                    }
                    else if (whereValues[i] is IEnumerable && !(whereValues[i] is String))
                    {
                        // Example without operators: columns {"A","B","C"} with values {null, 5,
                        // new[]{1,2}} give "A IS NULL AND B=@COL_1 AND C IN (@ARR_2_0,@ARR_2_1)".
                        output.Append(" AND " + whereColumns[i] + " IN (" + arrayWhereKeys(i, whereValues[i] as IEnumerable) + ")");
                    }
                    else
                    {
                        output.Append(" AND " + whereColumns[i] + "=@COL_" + i);
                    }
                }
            }
            else
            {

                for (int i = 0; i < whereColumns.Length; i++)
                {
                    if (whereValues[i] == null)
                    {
                        // With operators, null can only be tested for equality or inequality: EQ
                        // gives IS NULL, NE gives IS NOT NULL, and any other operator throws.
                        switch (whereOps[i])
                        {
                            case IDBExe.WhereOp.EQ:
                                {
                                    output.Append(" AND " + whereColumns[i] + " IS NULL");
                                    break;
                                }
                            case IDBExe.WhereOp.NE:
                                {
                                    output.Append(" AND " + whereColumns[i] + " IS NOT NULL");
                                    break;
                                }
                            default:
                                {
                                    throw new Exception("Invalid operator [" + whereOpSymbols[(int)whereOps[i]] + "] to NULL");
                                }
                        }
                    }
                    else if (whereValues[i] == DbDateTime.SERVER_NOW)
                    { //是GetDate
                        // GETDATE() and DbFunction conditions take any operator from the symbol
                        // table; e.g. GE gives "Col>=GETDATE()".
                        output.Append(" AND " + whereColumns[i] + whereOpSymbols[(int)whereOps[i]] + "GETDATE()");
                    }
                    else if (whereValues[i] is DbFunction)
                    {
                        DbFunction func = whereValues[i] as DbFunction;
                        output.Append(" AND " + whereColumns[i] + whereOpSymbols[(int)whereOps[i]] + func.Func + "(" + arrayWhereKeys(i, func.Args) + ")");
                    }
                    else if (whereValues[i] is IEnumerable && !(whereValues[i] is String))
                    {
                        // Collections allow only set membership: EQ and IN map to IN, NE and NOTIN
                        // map to NOT IN, and every other operator throws.
                        switch (whereOps[i])
                        {
                            case IDBExe.WhereOp.EQ:
                            case IDBExe.WhereOp.IN:
                                {
                                    output.Append(" AND " + whereColumns[i] + " IN (" + arrayWhereKeys(i, whereValues[i] as IEnumerable) + ")");
                                    break;
                                }
                            case IDBExe.WhereOp.NE:
                            case IDBExe.WhereOp.NOTIN:
                                {
                                    output.Append(" AND " + whereColumns[i] + " NOT IN (" + arrayWhereKeys(i, whereValues[i] as IEnumerable) + ")");
                                    break;
                                }
                            default:
                                {
                                    throw new Exception("Invalid operator [" + whereOpSymbols[(int)whereOps[i]] + "] to Array");
                                }
                        }
                    }
                    else
                    {
                        // Scalars use the operator symbol directly; e.g. LIKE at position 0 gives
                        // "Name LIKE @COL_0".
                        output.Append(" AND " + whereColumns[i] + whereOpSymbols[(int)whereOps[i]] + "@COL_" + i);
                    }
                }
            }

            // Strips the " AND " in front of the first condition. With no conditions the string is
            // empty and Remove throws; checkParams rejects empty column arrays.
            return output.ToString().Remove(0, " AND ".Length);
        }

        private static string arrayWhereKeys(int index, IEnumerable values)
        {
            List<string> keys = new List<string>();
            int subIndex = 0;
            foreach (object val in values)
            {
                if (val == null)
                {
                    keys.Add("NULL");
                }
                else
                {
                    keys.Add("@ARR_" + index + "_" + subIndex);

                }
                subIndex++;
            }

            return string.Join(",", keys);
        }

        private static string arrayValueKeys(int index, IEnumerable values)
        {
            List<string> keys = new List<string>();
            int subIndex = 0;
            foreach (object val in values)
            {
                if (val == null)
                {
                    keys.Add("NULL");
                }
                else
                {
                    keys.Add("@VARR_" + index + "_" + subIndex);

                }
                subIndex++;
            }

            return string.Join(",", keys);
        }

        private static string arraySetKeys(int index, IEnumerable values)
        {
            List<string> keys = new List<string>();
            int subIndex = 0;
            foreach (object val in values)
            {
                if (val == null)
                {
                    keys.Add("NULL");
                }
                else
                {
                    keys.Add("@SARR_" + index + "_" + subIndex);
                }
                subIndex++;
            }

            return string.Join(",", keys);
        }

        /// <summary>
        /// 用來串order條件式。
        /// </summary>
        /// <param name="orderColumns"></param>
        /// <returns></returns>
        protected static string makeOrderString(string[] orderColumns)
        {
            if (orderColumns != null)
            {
                System.Text.StringBuilder output = new System.Text.StringBuilder();
                foreach (string column in orderColumns)
                {
                    output.Append("," + column);
                }
                return output.ToString().Remove(0, "1".Length);
            }
            else
                return "";
        }

        /// <summary>
        /// 產生insert欄位
        /// </summary>
        /// <param name="columns">欄位名稱陣列</param>
        /// <returns>回傳產生好的字串 (欄位1,欄位1,欄位1)</returns>
        protected static string makeColumnString(string[] columns)
        {
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            foreach (string column in columns)
            {
                output.Append("," + column);
            }
            return output.ToString().Remove(0, "1".Length);
        }

        protected static string makeValueString(string[] columns, object[] values)
        {
            List<string> output = new List<string>();

            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    output.Add("NULL");
                }
                else if (values[i] == DbDateTime.SERVER_NOW)
                {
                    output.Add("GETDATE()");
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction func = values[i] as DbFunction;
                    output.Add(func.Func + "(" + arrayValueKeys(i, func.Args) + ")");
                }
                else
                {
                    output.Add("@VAL_" + i);
                }
            }

            return string.Join(",", output);
        }

        protected static string makeSetString(string[] columns, object[] values)
        {
            List<string> output = new List<string>();
            for (int i = 0; i < columns.Length; i++)
            {
                if (values[i] == null)
                {
                    output.Add(columns[i] + "=NULL");
                }
                else if (values[i] == DbDateTime.SERVER_NOW)
                {
                    output.Add(columns[i] + "=GETDATE()");
                }
                else if (values[i] is DbFunction)
                {
                    DbFunction func = values[i] as DbFunction;
                    output.Add(columns[i] + "=" + func.Func + "(" + arraySetKeys(i, func.Args) + ")");
                }
                else
                {
                    output.Add(columns[i] + "=@SET_" + i);
                }
            }

            return string.Join(",", output);
        }
        #endregion
    }
}
