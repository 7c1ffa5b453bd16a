/*
 * Keeps a one-to-one map between names and integer values. It is seeded from the runtime type's
 * public static readonly int fields and, when given a database handle, also from table rows
 * filtered by a type key. Two dictionaries hold the map in both directions, and every method that
 * adds or removes entries updates both, so each name has one value and each value one name. The
 * type key is the optional custom identifier or, when that is null or empty, the runtime type's
 * full name. Save writes back only entries not declared as fields, inserting missing ones and
 * deleting stored ones no longer in memory, inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALLANO.DBStructure;
using System.Data;
using Sytetro.Database;
using System.Reflection;

namespace Sytetro.Data.EnumTypeCore
{
    /// <summary>
    /// 枚举类型操作类
    /// </summary>
    public class EnumType
    {
        /// <summary>
        /// Virtual so a subclass can point loading, saving and getAllType at another table, since
        /// every query here takes its table name from this call.
        /// </summary>
        public virtual string TableName()
        {
            return "EnumType";
        }
        /// <summary>
        /// 获取类型名或自定义Guid
        /// </summary>
        private string getTypeOrGuid
        {
            get
            {
                // This is the value stored in and matched against the Type column, and it falls
                // back to the runtime type's full name when no custom identifier was given.
                return string.IsNullOrEmpty(_TypeGuid) ? this.GetType().ToString() : _TypeGuid;
            }
        }

        #region 私有变量
        /// <summary>
        /// 以名称索引的哈希表
        /// </summary>
        private Dictionary<string, int> KeyHT = new Dictionary<string, int>();
        /// <summary>
        /// 以值索引的哈希表
        /// </summary>
        private Dictionary<int, string> ValueHT = new Dictionary<int, string>();
        #endregion

        /// <summary>
        /// Null or empty means the runtime type name is used as the type key.
        /// </summary>
        private string _TypeGuid = null;

        /// <summary>
        /// 用指定类型或类型名填充变量ValueHT和KeyHT(仅填充不存在的值)
        /// </summary>
        /// <param name="TypeGuid">自定义类型标识</param>
        public EnumType(string TypeGuid = null)
        {
            _TypeGuid = TypeGuid;
            // Reflection runs on the runtime type, so fields declared by a subclass are found;
            // only readonly fields are taken, while constants and mutable statics are skipped.
            BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.Public;
            FieldInfo[] fieldInfo = this.GetType().GetFields(bindingFlags);
            foreach (FieldInfo item in fieldInfo)
            {
                if (!item.IsInitOnly)
                {
                    continue;
                }

                string keyName = item.Name;
                if (!this.ContainsKey(keyName))
                {
                    // GetValue ignores the instance for static fields, and the unboxing cast needs
                    // the field to be an int or it throws InvalidCastException.
                    int value = (int)item.GetValue(this);
                    // Two fields with the same number are rejected, because the reverse map can
                    // hold only one name per value; with A = 1 and B = 1, whichever is reached
                    // second throws.
                    if (ValueHT.ContainsKey(value))
                    {
                        throw new Exception(keyName + "使用了相同的值 : " + value.ToString());
                    }
                    KeyHT.Add(keyName, value);
                    ValueHT.Add(value, keyName);
                }
            }
        }
        /// <summary>
        /// 用指定类型填充变量ValueHT和KeyHT(仅填充不存在的值)
        /// </summary>
        /// <param name="DBExe">数据库操作对象</param>
        /// <param name="TypeGuid">自定义类型标识</param>
        public EnumType(IDBExe DBExe, string TypeGuid = null)
        {
            _TypeGuid = TypeGuid;
            BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.Public;
            FieldInfo[] fieldInfo = this.GetType().GetFields(bindingFlags);
            foreach (FieldInfo item in fieldInfo)
            {
                if (!item.IsInitOnly)
                {
                    continue;
                }

                string keyName = item.Name;
                if (!this.ContainsKey(keyName))
                {
                    int value = (int)item.GetValue(this);
                    if (ValueHT.ContainsKey(value))
                    {
                        throw new Exception(keyName + "使用了相同的值 : " + value.ToString());
                    }
                    KeyHT.Add(keyName, value);
                    ValueHT.Add(value, keyName);
                }
            }

            // Stored rows are merged after the fields, so a row whose KeyName matches a field is
            // ignored and the field's value wins, while a row reusing a taken value under another
            // name throws.
            DataTable dt = DBExe.GetDataTable(TableName(), new string[] { "KeyName", "Value" }, new string[] { "Type" }, new object[] { getTypeOrGuid }, new string[] { "Value" });
            foreach (DataRow dr in dt.Rows)
            {
                string keyName = dr["KeyName"].ToString();
                if (!this.ContainsKey(keyName))
                {
                    // Unboxing requires the Value column to come back as Int32.
                    int value = (int)dr["Value"];
                    if (ValueHT.ContainsKey(value))
                    {
                        throw new Exception(keyName + "使用了相同的值 : " + value.ToString());
                    }
                    KeyHT.Add(keyName, value);
                    ValueHT.Add(value, keyName);
                }
            }
        }

        #region Dictionary成员
        public bool ContainsKey(string key)
        {
            return this.KeyHT.ContainsKey(key);
        }

        public bool ContainsValue(int Value)
        {
            return this.ValueHT.ContainsKey(Value);
        }

        public ICollection<string> Keys
        {
            get { return KeyHT.Keys; }
        }

        public bool TryGetValue(string key, out int value)
        {
            return KeyHT.TryGetValue(key, out value);
        }

        public ICollection<int> Values
        {
            // Read from the name-keyed map, so it holds the same numbers as the value-keyed map's
            // keys.
            get { return KeyHT.Values; }
        }

        public int this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown name, unlike the int indexer below.
                return KeyHT[key];
            }
        }

        public string this[int Value]
        {
            get
            {
                // An unknown value gives an empty string instead of throwing.
                if (ValueHT.ContainsKey(Value))
                    return ValueHT[Value];
                else
                    return "";
            }
        }

        public bool Add(string key, int value)
        {
            bool bAdd = false;
            // Refuses when either the name or the value is already taken, which keeps both maps
            // one-to-one; the result tells the caller whether anything changed.
            if (!KeyHT.ContainsKey(key) && !ValueHT.ContainsKey(value))
            {
                KeyHT.Add(key, value);
                ValueHT.Add(value, key);
                bAdd = true;
            }
            return bAdd;
        }

        public bool Remove(string key)
        {
            bool bRemove = false;
            if (KeyHT.ContainsKey(key))
            {
                // The value entry is removed first, found through the name, and the name is
                // removed only if that succeeded.
                if (ValueHT.Remove(KeyHT[key]))
                    bRemove = KeyHT.Remove(key);
            }
            return bRemove;
        }


        public bool Contains(KeyValuePair<string, int> item)
        {
            return KeyHT.Contains(item);
        }

        #endregion

        #region ICollection<KeyValuePair<string, int>> 成员


        public int Count
        {
            get { return KeyHT.Count; }
        }

        /// <summary>
        /// 保存到数据库(新插入或删除)
        /// </summary>
        /// <param name="dbSession"></param>
        /// <returns></returns>
        public bool Save(DbSession dbSession)
        {
            // Starts from every in-memory entry, then drops those declared as fields, so
            // code-defined entries are never inserted into the table.
            Dictionary<string, int> EnumAdd = new Dictionary<string, int>(KeyHT);
            Dictionary<string, int> EnumDel = new Dictionary<string, int>();

            #region 类型已有的值去除(新数据)
            BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.Public;
            FieldInfo[] fieldInfo = this.GetType().GetFields(bindingFlags);
            foreach (FieldInfo item in fieldInfo)
            {
                if (!item.IsInitOnly)
                {
                    continue;
                }

                string keyName = item.Name;
                if (this.ContainsKey(keyName))
                {
                    EnumAdd.Remove(keyName);
                }
            }
            #endregion

            try
            {
                dbSession.TransactionBegin();

                // For rows of this type key, names still in memory need no insert and names no
                // longer in memory are queued for deletion; a duplicate KeyName among the rows
                // makes EnumDel.Add throw, which rolls back and returns false.
                DataTable dt = dbSession.QueryDataTable(TableName(), new string[] { "KeyName", "Value" }, new string[] { "Type" }, new object[] { getTypeOrGuid });
                #region 以值排序
                dt.DefaultView.Sort = "Value";
                #endregion
                foreach (DataRow dr in dt.Rows)
                {
                    string keyName = dr["KeyName"].ToString();
                    if (ContainsKey(keyName))
                    {
                        EnumAdd.Remove(keyName);
                    }
                    else
                    {
                        int value = (int)dr["Value"];
                        EnumDel.Add(keyName, value);
                    }
                }
                // Single quotes are doubled so the key can sit inside a SQL string literal, and
                // names get the same treatment below.
                string type = getTypeOrGuid.Replace("'", "''");
                #region 数据库新插入数据
                if (EnumAdd.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("INSERT INTO [" + TableName() + "] ([KeyName], [Value], [Type]) VALUES ");
                    foreach (string key in EnumAdd.Keys)
                    {
                        // Builds one multi-row statement; for entries A=5 and B=6 it yields VALUES
                        // ('A',5, 't'),('B',6, 't') once the trailing comma is trimmed.
                        sb.Append("('" + key.Replace("'", "''") + "'," + EnumAdd[key].ToString() + ", '" + type + "'),");
                    }
                    dbSession.ExecuteSQL(sb.ToString().TrimEnd(','));
                }
                #endregion
                #region 数据库删除数据
                if (EnumDel.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // Deletion is scoped by type key as well as name, so rows of other types with
                    // the same names are left alone.
                    sb.Append("delete from " + TableName() + " where Type='" + type + "' and KeyName in (");
                    foreach (string key in EnumDel.Keys)
                    {
                        sb.Append("'" + key.Replace("'", "''") + "',");
                    }
                    dbSession.ExecuteSQL(sb.ToString().TrimEnd(',') + ")");
                }
                #endregion
                dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                // Any failure in the query, insert or delete undoes the whole transaction, and the
                // exception is swallowed so only false reaches the caller.
                dbSession.TransactionRollback();
                return false;
            }
            return true;
        }

        #endregion

        #region 扩展方法

            /// <summary>
            /// 获取所有类型名
            /// </summary>
            /// <returns></returns>
            public static string[] getAllType(IDBExe DBExe ,EnumType enumType)
            {
                List<string> r = new List<string>();
                // The instance only supplies the table name; the result lists every distinct type
                // key stored in that table, not just enumType's own.
                DataTable dt = DBExe.GetDataTable("select distinct(Type) as type from "+enumType.TableName());
                foreach (DataRow dr in dt.Rows)
                {
                    string type = dr["type"].ToString();
                    r.Add(type);
                }
                return r.ToArray();
            }
        #endregion
    }
}
