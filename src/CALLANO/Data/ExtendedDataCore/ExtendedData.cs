/*
 * Loads, holds and writes back a list of typed, ordered, categorized string values that belong to
 * one source, keyed by its GUID and type, in the ExtentedData table. A constructor either reads
 * every row for the source, ordered by UpdateTime, or takes a list it is given. Callers then edit
 * that in-memory list through AddValue, RemoveValue or SetValues and save it with AddToDB,
 * UpdateToDB or DeleteToDB. Every query is built as text with single quotes doubled, and Value is
 * written as an N'' literal. ValueObj stamps its own UpdateTime whenever its Value changes.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using System.Security.Cryptography;

namespace CALLANO.Data.ExtendedDataCore
{
    public class ExtendedData
    {
        #region 變數
        private IDBExe _dbexe;
        /// <summary>
        /// A public field read by every query. Because field initializers run before the
        /// constructor body, the load always uses this default name, and a later change only
        /// affects writes.
        /// </summary>
        public string TableName = "ExtentedData";
        public string SourceGUID;
        public string SourceType;
        private List<ValueObj> _values;
        #endregion

        #region 建構
        /// <summary>
        /// With a null dbexe, the executor of the source element is used. Loaded rows keep the
        /// database order by UpdateTime, not by OrderNO.
        /// </summary>
        public ExtendedData(AElement source, IDBExe dbexe = null)
        {
            if (dbexe == null)
            { _dbexe = source.DBexe; }
            else
            {
                _dbexe = dbexe;
            }
            SourceGUID = source.ElementGUID;
            SourceType = source.ElementType;
            string sql = "SELECT * FROM " + TableName + " WHERE SourceGUID = '" +
                SourceGUID.Replace("'", "''") + "' AND SourceType = '" + SourceType.Replace("'", "''") + "' ORDER BY UpdateTime";
            DataTable dt = _dbexe.GetDataTable(sql);
            _values = new List<ValueObj>();
            foreach (DataRow dr in dt.Rows)
            {
                _values.Add(new ValueObj(dr["ValueType"].ToString(), dr["Value"].ToString(),
                    Convert.ToInt32(dr["OrderNO"]), dr["Category"].ToString(), Convert.ToDateTime(dr["UpdateTime"])));
            }
        }
        /// <summary>
        /// Runs the same load as the element constructor, but for callers that hold only the key
        /// strings and an executor.
        /// </summary>
        public ExtendedData(string source_guid, string source_type, IDBExe dbexe)
        {
            _dbexe = dbexe;
            SourceGUID = source_guid;
            SourceType = source_type;
            string sql = "SELECT * FROM " + TableName + " WHERE SourceGUID = '" +
                SourceGUID.Replace("'", "''") + "' AND SourceType = '" + SourceType.Replace("'", "''") + "' ORDER BY UpdateTime";
            DataTable dt = dbexe.GetDataTable(sql);
            _values = new List<ValueObj>();
            foreach (DataRow dr in dt.Rows)
            {
                _values.Add(new ValueObj(dr["ValueType"].ToString(), dr["Value"].ToString(),
                    Convert.ToInt32(dr["OrderNO"]), dr["Category"].ToString(),Convert.ToDateTime(dr["UpdateTime"])));
            }
        }
        /// <summary>
        /// Keeps a reference to the caller's list and does not read the database, so later changes
        /// to either side show up in both.
        /// </summary>
        public ExtendedData(AElement source, List<ValueObj> Values)
        {
            _dbexe = source.DBexe;
            SourceGUID = source.ElementGUID;
            SourceType = source.ElementType;
            _values = Values;
        }
        #endregion

        /// <summary>
        /// Replaces everything stored for the source: it deletes all its rows, then inserts the
        /// whole list in one multi-row INSERT. An empty list returns before the delete, so the
        /// stored rows stay.
        /// </summary>
        public void AddToDB()
        {
            if (_values.Count == 0)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            foreach (ValueObj v in _values)
            {
                // Each value becomes a quoted tuple followed by a comma, and TrimEnd drops the
                // last comma. A null Category is written as an empty string, and OrderNO is sent
                // as a quoted literal.
                sb.Append("('" + SourceGUID.Replace("'", "''") + "','" + SourceType.Replace("'", "''") + "','" + v.ValueType.Replace("'", "''") +
                    "','" + v.OrderNO.ToString() + "',N'" + v.Value.Replace("'", "''") + "','" + (v.Category ?? "").Replace("'", "''") + "','" + v.UpdateTime.ToString("yyyy/MM/dd HH:mm:ss") + "'),");
            }
            string sql = "INSERT INTO " + TableName + "(SourceGUID, SourceType, ValueType, OrderNO, Value, Category, UpdateTime) VALUES" +
                sb.ToString().TrimEnd(new char[] { ',' });
            // The delete runs first so the insert does not add duplicates of rows already stored.
            DeleteToDB();
            _dbexe.ExeSql(sql);
        }
        /// <summary>
        /// Appends the given values without deleting anything and leaves _values untouched, so the
        /// in-memory list does not gain them.
        /// </summary>
        public void AddToDB(List<ValueObj> valueObjs)
        {
            if (valueObjs.Count == 0)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            foreach (ValueObj v in valueObjs)
            {
                sb.Append("('" + SourceGUID.Replace("'", "''") + "','" + SourceType.Replace("'", "''") + "','" + v.ValueType.Replace("'", "''") +
                    "','" + v.OrderNO.ToString() + "',N'" + v.Value.Replace("'", "''") + "','" + (v.Category ?? "").Replace("'", "''") + "','" + v.UpdateTime.ToString("yyyy/MM/dd HH:mm:ss") + "'),");
            }
            string sql = "INSERT INTO " + TableName + "(SourceGUID, SourceType, ValueType, OrderNO, Value, Category, UpdateTime) VALUES" +
                sb.ToString().TrimEnd(new char[] { ',' });
            _dbexe.ExeSql(sql);
        }

        /// <summary>
        /// Stamps the passed object with the current time, then changes only Value and UpdateTime
        /// on the row with the same source, ValueType and OrderNO. If no row matches, nothing is
        /// inserted.
        /// </summary>
        public void UpdateToDB(ValueObj value)
        {
            value.UpdateTime = DateTime.Now;
            string sql = "UPDATE " + TableName + " SET Value = N'" + value.Value.Replace("'", "''") + "', UpdateTime = '" + value.UpdateTime.ToString("yyyy/MM/dd HH:mm:ss") +"' WHERE SourceGUID = '" + SourceGUID.Replace("'", "''") +
                "' AND SourceType = '" + SourceType.Replace("'", "''") + "' AND ValueType = '" + value.ValueType.Replace("'", "''") + "' AND OrderNO = '" + value.OrderNO.ToString() + "'";
            _dbexe.ExeSql(sql);
        }

        public void UpdateToDB(string category)
        {
            UpdateToDB(new string[] { category });
        }

        /// <summary>
        /// Replaces the stored rows of the listed categories with the in-memory values in those
        /// categories. For categories {"A","B"} the delete filter is Category IN ('A','B').
        /// </summary>
        public void UpdateToDB(string[] categories)
        {
            // 收集所有 category 的資料
            IEnumerable<ValueObj> query = _values.Where(V => categories.Contains(V.Category));
            ValueObj[] vs = query.ToArray();
            StringBuilder sb = new StringBuilder();
            foreach (string category in categories)
            {
                sb.Append("'" + (category ?? "").Replace("'", "''") + "',");
            }
            // 刪除 db
            string sql =
                "DELETE FROM " + TableName + " WHERE SourceGUID = '" + SourceGUID.Replace("'", "''") +
                "' AND SourceType = '" + SourceType.Replace("'", "''") + "' AND Category IN (" + sb.ToString().TrimEnd(new char[] { ',' }) + ")";
            // The delete runs even when no in-memory value matches, so a category emptied in
            // memory is also emptied in the table.
            _dbexe.ExeSql(sql);
            // Returning here avoids building an INSERT with an empty VALUES list.
            if (vs.Length == 0)
            {
                return;
            }
            // 新增
            StringBuilder sb2 = new StringBuilder();
            foreach (ValueObj v in vs)
            {
                sb2.Append("('" + SourceGUID.Replace("'", "''") + "','" + SourceType.Replace("'", "''") + "','" + v.ValueType.Replace("'", "''") +
                    "','" + v.OrderNO.ToString() + "',N'" + v.Value.Replace("'", "''") + "','" + (v.Category ?? "").Replace("'", "''") + "','" + v.UpdateTime.ToString("yyyy/MM/dd HH:mm:ss") + "'),");
            }
            string sql2 = "INSERT INTO " + TableName + "(SourceGUID, SourceType, ValueType, OrderNO, Value, Category, UpdateTime) VALUES" +
                sb2.ToString().TrimEnd(new char[] { ',' });
            _dbexe.ExeSql(sql2);
        }

        /// <summary>
        /// Removes every row of the source, whatever its category.
        /// </summary>
        public void DeleteToDB()
        {
            string sql = "DELETE FROM " + TableName + " WHERE SourceGUID = '" +
                SourceGUID.Replace("'", "''") + "' AND SourceType = '" + SourceType.Replace("'", "''") + "'";
            _dbexe.ExeSql(sql);
        }

        /// <summary>
        /// The default empty category matches any category, and any other argument, null included,
        /// must equal Category exactly. Results keep the order of the list.
        /// </summary>
        public ValueObj[] GetTypeValue(string valueType, string category = "")
        {
            if (category == "")
            {
                IEnumerable<ValueObj> query = _values.Where(V => V.ValueType == valueType);
                return query.ToArray();
            }
            else
            {
                IEnumerable<ValueObj> query = _values.Where(V => V.ValueType == valueType && V.Category == category);
                return query.ToArray();
            }
        }

        public void AddValue(string valueType, string value, string category)
        {
            ValueObj[] vs = GetTypeValue(valueType);
            // The new OrderNO is the count of existing values of that type across all categories.
            // With MailAccept values at 0 and 1, the new one gets 2.
            _values.Add(new ValueObj(valueType, value, vs.Length, category,DateTime.Now));
        }

        /// <summary>
        /// Removes values by reference, then renumbers from zero, in list order, only the remaining
        /// values of valueArr[0]'s type. For example, OrderNO 0,1,2 with 1 removed becomes 0,1.
        /// </summary>
        public void RemoveValue(ValueObj[] valueArr)
        {
            if (valueArr.Length == 0)
            {
                return;
            }
            foreach (ValueObj value in valueArr)
            {
                _values.Remove(value);
            }
            ValueObj[] vs = GetTypeValue(valueArr[0].ValueType);
            int i = 0;
            foreach (ValueObj v in vs)
            {
                v.OrderNO = i++;
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made to it edit this object's
        /// state.
        /// </summary>
        public List<ValueObj> GetValues()
        {
            return _values;
        }

        public void SetValues(List<ValueObj> values)
        {
            _values = values;
        }

        #region static

        /// <summary>
        /// Reads, at once through dbexe, the data stored under a fixed source GUID with source type
        /// CALLANO.Data.UserCore.User.
        /// </summary>
        public static ExtendedData getCentralExtendedData(IDBExe dbexe)
        {
            ExtendedData ed = new ExtendedData("rwD0Ch9OgECcQrK_xlu7IA", "CALLANO.Data.UserCore.User", dbexe);
            return ed;
        }

        #endregion
    }

    /// <summary>
    /// Holds one stored value. OrderNO orders values of the same ValueType, and UpdateTime follows
    /// the latest change to Value.
    /// </summary>
    public class ValueObj
    {
        #region 變數
        public string ValueType;
        private string _value = "";
        public int OrderNO;
        public string Category = "";
        public DateTime UpdateTime;
        #endregion
        #region 建構
        public ValueObj(string valueType, string value, int order, string category, DateTime updateTime)
        {
            ValueType = valueType;
            // Value goes through the property before UpdateTime is set, so the given updateTime
            // overrides the stamp the setter makes.
            Value = value;
            OrderNO = order;
            Category = category;
            UpdateTime = updateTime;
        }
        public ValueObj()
        {
        }
        #endregion

        #region 屬性
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // The comparison is ordinal string equality, so assigning the same text leaves
                // UpdateTime unchanged.
                if (_value != value)
                {
                    UpdateTime = DateTime.Now;
                }
                _value = value;
            }
        }
        #endregion
    }
}
