using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using CALLANO.DBStructure;
using Sytetro.Database;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Net.Sockets;
namespace CALLANO.Data.ElementStructure
{
    /// <summary>
    /// Element 的摘述描述。
    /// </summary>
    public abstract class AElement : IElement, IHierarchy, IComparable
    {
        private static System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        protected bool IsLive = true;
        public DateTime  CreateTime = DateTime.Now;
        private string _ElementGUID;
        private IDBExe _DBexe = null;

        private static Dictionary<string, IElement> _Pool=new Dictionary<string, IElement>();
        private static Dictionary<string, int  > _PoolTimes=new Dictionary<string, int>();
        private static object _PoolLock = new object();
        private static object _ChildrenPoolLock = new object();
        private static object _ParentsPoolLock = new object();
        private static object _DbLock = new object();

        /// <summary>
        /// getAssembly and the other Assembly.Load calls pass the namespace part of a stored type
        /// name. When any type in this assembly has exactly that namespace, this handler answers
        /// with this assembly. Returning null for other names leaves the normal load failure in
        /// place.
        /// </summary>
        static AElement()
        {
            // 各 namespace 原為獨立 assembly，現併入本 assembly：Assembly.Load(namespace) 由本 assembly 回應
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => Array.Exists(typeof(AElement).Assembly.GetTypes(), t => t.Namespace == new AssemblyName(e.Name).Name) ? typeof(AElement).Assembly : null;
        }

        public abstract void SetDR(DataRow dr);
        public abstract void SetDR(IElement ie);
        public abstract string ElementTitle { get; }
        public abstract string ElementType { get; }
        public abstract string TableName { get; }
        protected abstract string[] ColumnNames { get; }
        protected abstract object[] Values { get; }

        /// <summary>
        /// SetValues 讀取資料的起始位置
        /// </summary>
        public static class PackFrom
        {
            public const int Full = 1;
        }

        #region 建構式
        public AElement()
        {
        }
        /// <summary>
        /// Gives the element a new GUID. The static readers also use this constructor to build
        /// throwaway instances for reading TableName and ColumnNames. Subclasses need (IDBExe),
        /// (DataRow, IDBExe) and (string, IDBExe) constructors, because Activator calls all three.
        /// </summary>
        public AElement(IDBExe dbexe)
        {
            this._ElementGUID = Sytetro.GuidUtility.GuidString.New();
            this.IsLive = true;
            this.CreateTime = DateTime.Now;

            if (dbexe != null)
                this._DBexe = dbexe.Clone();
        }
        /// <summary>
        /// DR[0] must hold the GUID column, that is ColumnNames[0]. The row is cached only when
        /// dbexe is given, because the pool key reads its connection string.
        /// </summary>
        public AElement(DataRow DR, IDBExe dbexe)
        {
            this._ElementGUID = DR[0].ToString();

            if (dbexe != null)
                this._DBexe = dbexe.Clone();

            this.IsLive = true;
            SetDR(DR);
            if (!(this is IElementNocache) && dbexe != null)AddToPool();
        }
        /// <summary>
        /// Loads the live row for ElementGUID. When none exists it throws an exception whose
        /// message contains UnknowElementGUIDExceptionStr. IElementNocache types read the database
        /// directly. Other types try the pool first and add the loaded row to it.
        /// </summary>
        public AElement(string ElementGUID, IDBExe dbexe)
        {
            _ElementGUID = ElementGUID;
            if (dbexe != null)
                _DBexe = dbexe.Clone();
            IsLive = true;

            if (this is IElementNocache)
            {
                //直接查db
                DataRow DR = _DBexe.QuerySingleDataRow(TableName, new string[] { ColumnNames[0], "IsLive" }, new object[] { ElementGUID, true });
                if (DR == null)
                    throw new Exception(UnknowElementGUIDExceptionStr);

                SetDR(DR);
            }
            else
            {
                IElement ie = GetByPool();
                if (ie == null)
                {
                    try
                    {
                        DataRow DR = _DBexe.QuerySingleDataRow(TableName, new string[] { ColumnNames[0], "IsLive" }, new object[] { ElementGUID, true });
                        if (DR != null)
                        {
                            SetDR(DR);
                            AddToPool();
                        }
                        else
                            throw new Exception(UnknowElementGUIDExceptionStr + " '" + ElementGUID + "'");
                    }
                    catch (Exception ex)
                    {
                        // ExceptionProcess always throws, so a failed load never returns a
                        // half-filled element.
                        ExceptionProcess(ex, this);
                    }
                }
                else
                    SetDR(ie);
            }
        }
        #endregion

        /// <summary>
        /// Callers tell a missing row from other failures by searching exception text for this
        /// string: SaveToDB checks the inner exception's message and GetParents with exclusions
        /// checks ex.ToString(). Changing the text changes both checks.
        /// </summary>
        protected string UnknowElementGUIDExceptionStr
        {
            get
            {
                return "unknow element guid";
            }
        }

        #region Pool
        const int remoteInterval = 10;

        /// <summary>
        /// Elements without a GUID are not cached. A repeated key replaces the cached instance, and
        /// _PoolTimes counts how many times that key was added.
        /// </summary>
        public void AddToPool()
        {
            if (_ElementGUID != null)
            {
                #region 本機快取
                lock (_PoolLock)
                {
                    string key = poolkey (_DBexe);
                    if (!_Pool.ContainsKey(key))
                    {
                        _Pool.Add(key, this);
                        _PoolTimes.Add(key, 1);
                    }
                    else
                    {
                        _Pool[key] = this;
                        _PoolTimes[key]++;
                    }
                }
                #endregion

            }
        }

        private static DateTime lastUpdateTime = DateTime.Now;
        private static TimeSpan remoteServerTimeSpan = new TimeSpan(0, 0, 10);

        public IElement GetByPool()
        {
            return null;
        }

        public void RemoveByPool(IDBExe dbExe)
        {
        }

        public static void ClearPool()
        {
            lock (_PoolLock)
            {
                _Pool.Clear();
                _PoolTimes.Clear();
            }
        }
        #endregion

        #region Exception Processing
        /// <summary>
        /// Always throws, prefixing ElementType and GUID to the full text of the original
        /// exception. In callers, the code after a call to this runs only on success.
        /// </summary>
        protected static void ExceptionProcess(Exception err, AElement thisAElement)
        {
            throw new Exception(thisAElement.ElementType + ":" + thisAElement.ElementGUID + "--" + err.ToString());
        }

        protected static void ExceptionProcess(Exception err)
        {
            throw new Exception(err.ToString());
        }
        #endregion

        #region Properties
        /// <summary>
        /// Write-once. It can be set while null or empty, and setting the same value again is
        /// allowed. A different value after that throws. ForceSetElementGUID bypasses this rule.
        /// </summary>
        public string ElementGUID
        {
            get
            {
                return _ElementGUID;
            }
            set
            {
                if (string.IsNullOrEmpty(_ElementGUID))
                {
                    _ElementGUID = value;
                }
                else if(!_ElementGUID.Equals(value))
                {
                    throw new Exception("無法對已初始化的 ElementGUID 覆寫新的內容");
                }
            }
        }

        public IDBExe DBexe
        {
            get
            {
                return _DBexe;
            }
            set
            {
                _DBexe = value;
            }
        }
        #endregion

        #region SetOrder
        /// <summary>
        /// Each child's array index becomes its OrderNo. For [A, B, C], A gets 0, B gets 1 and C
        /// gets 2. Only existing live or soft-deleted rows for this parent are updated, and no rows
        /// are inserted.
        /// </summary>
        public bool SetOrder(IElement[] Children)
        {
            bool flag = false;
            try
            {
                for (int i = 0; i < Children.Length; i++)
                {
                    DBexe.Update(
                        "Hierarchy",
                        new string[] { "OrderNo" },
                        new object[] { i.ToString()},
                        new string[] { "ParentGUID", "ElementGUID" },
                        new object[] { this.ElementGUID, Children[i].ElementGUID });
                }
                flag = true;
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
            return flag;
        }

        public bool SetOrder(string[] ChildrenGUID)
        {
            bool flag = false;
            try
            {
                for (int i = 0; i < ChildrenGUID.Length; i++)
                {
                    DBexe.Update(
                        "Hierarchy",
                        new string[] { "OrderNo" },
                        new object[] { i.ToString() },
                        new string[] { "ParentGUID", "ElementGUID" },
                        new object[] { this.ElementGUID, ChildrenGUID[i] });
                }
                flag = true;
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
            return flag;
        }
        #endregion

        #region GetParents
        /// <summary>
        /// Parent types come from the distinct ParentType values stored in Hierarchy. They must be
        /// full type names whose namespace resolves to an assembly.
        /// </summary>
        public IElement[] GetParents()
        {
            try
            {
                DataTable dt = DBexe.GetDataTable("Select DISTINCT(ParentType) from Hierarchy where ElementGUID='" + this.ElementGUID.Replace("'", "''") + "' and ElementType='" + this.ElementType.Replace("'", "''") + "' and IsLive=1");
                List<Type> theL = new List<Type>();
                foreach (DataRow dr in dt.Rows)
                {
                    string type = dr["ParentType"].ToString();
                    //讀取 Assembly
                    Assembly assembly = getAssembly(type);

                    //找出指定型別
                    Type aType = assembly.GetType(type);
                    theL.Add(aType);
                }
                dt.Clear();
                return GetParents(theL.ToArray());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Two passes. The first loads every parent per type and keys it by GUID, dropping any
        /// whose ElementTitle is null or empty. The second reads Hierarchy ordered by OrderNo and
        /// emits parents in that order. A parent that appears in several matching Hierarchy rows is
        /// emitted once per row.
        /// </summary>
        public IElement[] GetParents(Type[] ParentsType)
        {
            List<IElement> theL = new List<IElement>();
            if (ParentsType.Length != 0) 
            {
                Dictionary<string, IElement> theHT = new Dictionary<string, IElement>();
                try
                {
                    foreach (Type type in ParentsType)
                    {
                        foreach (IElement ie in GetParents(type))
                        {
                            if (!theHT.ContainsKey(ie.ElementGUID))
                            {
                                if (!String.IsNullOrEmpty(ie.ElementTitle))
                                    theHT.Add(ie.ElementGUID, ie);
                            }
                        }
                    }

                    // Builds a quoted IN list of full type names. For two types this gives
                    // 'A.X','A.Y' once the trailing comma is trimmed. An empty ParentsType never
                    // gets here because of the length check.
                    string theTypes = "";
                    foreach (Type type in ParentsType)
                    {
                        theTypes += "'" + type.ToString() + "',";
                    }
                    theTypes = theTypes.TrimEnd(new char[] { ',' });

                    lock (_DbLock)
                    {
                        DataTable dt = DBexe.GetDataTable("Select * from Hierarchy where ElementGUID='" + this.ElementGUID.Replace("'", "''") + "' and ElementType='" + this.ElementType.Replace("'", "''") + "' and ParentType in (" + theTypes + ") and IsLive=1 order by OrderNo");
                        foreach (DataRow dr in dt.Rows)
                        {
                            string parentguid = dr["ParentGUID"].ToString();
                            if (theHT.ContainsKey(parentguid))
                            {
                                theL.Add(theHT[parentguid]);
                            }
                        }
                        dt.Clear();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                theHT.Clear();
                theHT = null;
            }
            return theL.ToArray();
        }

        /// <summary>
        /// Returns parents of one type in the element table's row order, not in Hierarchy OrderNo.
        /// The Type[] overload re-sorts by OrderNo.
        /// </summary>
        public IElement[] GetParents(Type ParentType)
        {
            List<IElement> theL = new List<IElement>();

            StringWriter sw = new StringWriter();
            string parentguid = "";
            string keypre = poolkey(_DBexe);
            string sqlStr = "";
            #region 取出所有的 parentguid
            try
            {
                //讀取 Assembly
                string type = ParentType.ToString();

                Assembly assembly = getAssembly(type);
                string theTypes = "'" + ParentType.ToString() + "'";
                // _DbLock is static, so these Hierarchy and element-table reads are serialized
                // across all elements in the process.
                lock (_DbLock)
                {
                    sqlStr = "Select * from Hierarchy where ElementGUID='" + this.ElementGUID.Replace("'", "''") + "' and ElementType='" + this.ElementType.Replace("'", "''") + "' and ParentType in (" + theTypes + ") and IsLive=1 order by OrderNo";
                    DataTable dt = DBexe.GetDataTable(sqlStr);
                    foreach (DataRow dr in dt.Rows)
                    {
                        parentguid = dr["ParentGUID"].ToString();
                        sw.Write("'" + parentguid + "',");
                    }
                    dt.Clear();
                }
                #region 查本機或DB
                // parentguid keeps only the last GUID read and serves as a "at least one row"
                // flag. Without it an empty IN () list would reach the second query.
                if (parentguid != "")
                {
                    //找出指定型別
                    Type aType = assembly.GetType(type);
                    // This instance is built through the (IDBExe) constructor only to read
                    // TableName and ColumnNames[0] for the element-table query.
                    AElement tmpElement = (AElement)System.Activator.CreateInstance(aType, new object[] { DBexe });
                    if (tmpElement != null)
                    {
                        lock (_DbLock)
                        {
                            DataTable dt2 = DBexe.GetDataTable("Select * from [" + tmpElement.TableName + "] where " + tmpElement.ColumnNames[0] + " in (" + sw.ToString().TrimEnd(new char[] { ',' }) + ") and IsLive=1");
                            lock (_ParentsPoolLock)
                            {
                                foreach (DataRow dr in dt2.Rows)
                                {
                                    AElement anElement = getAElement(dr[0].ToString(), aType, dr, DBexe);
                                    theL.Add(anElement);
                                }
                            }
                            dt2.Clear();
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                throw new Exception("SqlStr : " + sqlStr + "--" + ex.Message);
            }
            #endregion
            return theL.ToArray();
        }

        /// <summary>
        /// Exclusion is by GUID. Sort followed by BinarySearch both go through
        /// IComparable.CompareTo, which compares ElementGUID, so the two calls must keep using the
        /// same comparer.
        /// </summary>
        public IElement[] GetParents(Type[] ParentsType, IElement[] ExcludeElements)
        {
            List<IElement> theL = new List<IElement>();
            try
            {
                List<IElement> theExcudeList = new List<IElement> (ExcludeElements);
                theExcudeList.Sort();
                string theTypes = "";
                foreach (Type type in ParentsType)
                {
                    theTypes += "'" + type.ToString() + "',";
                }
                theTypes = theTypes.TrimEnd(new char[] { ',' });

                string sqlStr = "Select * from Hierarchy where ElementGUID='" + this.ElementGUID.Replace("'", "''") + "' and ElementType='" + this.ElementType.Replace("'", "''") + "' and ParentType in (" + theTypes + ") and IsLive=1 order by OrderNo";
                DataTable dt = DBexe.GetDataTable(sqlStr);
                foreach (DataRow dr in dt.Rows)
                {
                    string ParentType = dr["ParentType"].ToString();
                    // The stored type name must contain a dot. Without one, LastIndexOf returns -1
                    // and Substring throws.
                    string assName = ParentType.Substring(0, ParentType.LastIndexOf('.'));
                    //讀取 Assembly
                    Assembly assembly = Assembly.Load(assName);

                    //找出指定型別
                    Type aType = assembly.GetType(ParentType);

                    //讀取屬性
                    string parentguid = dr["ParentGUID"].ToString();

                    try
                    {
                        IElement ie = (IElement)System.Activator.CreateInstance(aType, new object[] { parentguid, DBexe });
                        if (theExcudeList.BinarySearch(ie) < 0)
                            theL.Add(ie);
                    }
                    catch (Exception ex)
                    {
                        // A parent whose row is missing or not live is skipped. Any other load
                        // failure is rethrown with this element's type and GUID.
                        if (ex.ToString().IndexOf(UnknowElementGUIDExceptionStr) < 0)
                            ExceptionProcess(ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
            return theL.ToArray();
        }
        #endregion

        #region GetChildren
        public IElement[] GetChildren()
        {
                 try
	            {	        
                    DataTable dt = DBexe.GetDataTable("Select DISTINCT(ElementType) from Hierarchy where ParentGUID='" + this.ElementGUID.Replace("'", "''") + "' and ParentType='" + this.ElementType.Replace("'", "''") + "' and IsLive=1");
                    List<Type> theL = new List<Type>();
			foreach (DataRow dr in dt.Rows)
			{
				string type = dr["ElementType"].ToString ();
				//讀取 Assembly
				Assembly assembly = getAssembly (type) ;

				//找出指定型別
				Type aType = assembly.GetType (type);
                                theL.Add(aType);
			}
                        dt.Clear();
                        return GetChildren(theL.ToArray());
	            }
	            catch (Exception ex)
	            {
		            throw ex;
	            }
        }

        public IElement[] GetChildren(Type[] ChildrenType)
        {
            List<IElement> theL = new List<IElement>();
            if (ChildrenType.Length != 0)
            {
                Dictionary<string, IElement> theHT = new Dictionary<string,IElement>();
                try
                {
                    foreach (Type type in ChildrenType)
                    {
                        foreach (IElement ie in GetChildren(type))
                        {
                            if (!theHT.ContainsKey(ie.ElementGUID))
                            {
                                if (!String.IsNullOrEmpty(ie.ElementTitle))
                                    theHT.Add(ie.ElementGUID, ie);
                            }
                        }
                    }

                    string theTypes = "";
                    foreach (Type type in ChildrenType)
                    {
                        theTypes += "'" + type.ToString() + "',";
                    }
                    theTypes = theTypes.TrimEnd(new char[] { ',' });

                    DataTable dt = DBexe.GetDataTable("Select * from Hierarchy where ParentGUID='" + this.ElementGUID.Replace("'", "''") + "' and ParentType='" + this.ElementType.Replace("'", "''") + "' and ElementType in (" + theTypes + ") and IsLive=1 order by OrderNo");
                    foreach (DataRow dr in dt.Rows)
                    {
                        string elementguid = dr["ElementGUID"].ToString();
                        if (theHT.ContainsKey(elementguid))
                        {
                            theL.Add(theHT[elementguid]);
                        }
                    }
                    dt.Clear();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                theHT.Clear();
                theHT = null;
            }
            return theL.ToArray();
        }

        /// <summary>
        /// The pool key is the last remoteInterval (10) characters of the connection string, then
        /// ElementType, then the GUID. With a 30-character connection string, Substring(20) keeps
        /// characters 20 to 29. A connection string shorter than 10 characters makes Substring
        /// throw ArgumentOutOfRangeException. A null dbExe throws before that, so every caller
        /// needs _DBexe set.
        /// </summary>
        private string poolkey(IDBExe dbExe)
        {
            return dbExe.Conn.ConnectionString.Substring(dbExe.Conn.ConnectionString.Length - remoteInterval) + ElementType + _ElementGUID;
        }

        public IElement[] GetChildren(Type ChildrenType)
        {
            List<IElement> theL = new List<IElement>();

            bool isNocache = false;

            StringWriter sw = new StringWriter();
            string childguid = "";
            string keypre = poolkey(_DBexe);
            #region 取出所有的 childguid
            try
            {
                string type = ChildrenType.ToString();

                string theTypes = "'" + ChildrenType.ToString() + "'";
                if (!isNocache)
                {
                    DataTable dt = DBexe.GetDataTable("Select * from Hierarchy where ParentGUID='" + this.ElementGUID.Replace("'", "''") + "' and ParentType='" + this.ElementType.Replace("'", "''") + "' and ElementType in (" + theTypes + ") and IsLive=1 order by OrderNo");
                    foreach (DataRow dr in dt.Rows)
                    {
                        childguid = dr["ElementGUID"].ToString();
                        sw.Write("'" + childguid + "',");
                    }
                    dt.Clear();
                }
                #region 查DB或快取
                if (childguid != "")
                {
                    AElement tmpElement = (AElement)System.Activator.CreateInstance(ChildrenType, new object[] { DBexe });
                    if (tmpElement != null)
                    {
                        lock (_DbLock)
                        {
                            DataTable dt2 = DBexe.GetDataTable("Select * from [" + tmpElement.TableName + "] where " + tmpElement.ColumnNames[0] + " in (" + sw.ToString().TrimEnd(new char[] { ',' }) + ") and IsLive=1");
                            lock (_ChildrenPoolLock)
                            {
                                foreach (DataRow dr in dt2.Rows)
                                {
                                    AElement anElement = getAElement(dr[0].ToString(), ChildrenType, dr, DBexe);
                                    theL.Add(anElement);
                                }
                            }
                            dt2.Clear();
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
            return theL.ToArray();
        }

        public IElement[] GetChildren(Type[] ChildrenType, IElement[] ExcludeElements)
        {
            List<IElement> theL = new List<IElement>();
            try
            {
                List<IElement> theExcudeList = new List<IElement>(ExcludeElements);
                theExcudeList.Sort();
                string theTypes = "";
                foreach (Type type in ChildrenType)
                {
                    theTypes += "'" + type.ToString() + "',";
                }
                theTypes = theTypes.TrimEnd(new char[] { ',' });
                DataTable dt = DBexe.GetDataTable("Select * from Hierarchy where ParentGUID='" + this.ElementGUID.Replace("'", "''") + "' and ParentType='" + this.ElementType.Replace("'", "''") + "' and ElementType in (" + theTypes + ") and IsLive=1 order by OrderNo");
                foreach (DataRow dr in dt.Rows)
                {
                    string type = dr["ElementType"].ToString();
                    string assName = type.Substring(0, type.LastIndexOf('.'));
                    //讀取 Assembly
                    Assembly assembly = Assembly.Load(assName);

                    //找出指定型別
                    Type aType = assembly.GetType(type);

                    //讀取屬性
                    string childguid = dr["ElementGUID"].ToString();
                    IElement ie = (IElement)System.Activator.CreateInstance(aType, new object[] { childguid, DBexe });

                    if (!String.IsNullOrEmpty(ie.ElementTitle))
                        if (theExcudeList.BinarySearch(ie) < 0)
                            theL.Add(ie);
                }
                dt.Clear();
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
            return theL.ToArray();
        }
        #endregion

        #region FOR Contains Child

        public bool AddChild(IElement Child)
        {
            bool flag = false;
            try
            {
                string tableName = "Hierarchy";
                // The count of live children of the same type becomes the new row's OrderNo, which
                // appends it after existing siblings. For three live children the new one gets
                // OrderNo 3.
                int amount = GetChildren(new Type[] { Child.GetType() }).Length;
                if (amount < 0)
                    amount = 0;
                // ContainsChild ignores IsLive, so a link that was soft-deleted earlier is revived
                // here, not inserted again. The revived row keeps its old OrderNo, and only
                // UpdateTime and IsLive change.
                if (ContainsChild(Child))
                {
                    // Indices follow HierarchyColumnNames: 6 is UpdateTime, 7 is IsLive, 0 is
                    // ElementGUID and 2 is ParentGUID.
                    DBexe.Update(tableName, new string[] { HierarchyColumnNames[6], HierarchyColumnNames[7] }, new object[] { DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "true" },
                        new string[] { HierarchyColumnNames[0], HierarchyColumnNames[2] }, new object[] { Child.ElementGUID, ElementGUID });
                }
                else
                {
                    // Values must stay in the same order as HierarchyColumnNames, since Insert
                    // pairs them by position.
                    object[] hierarchyValues = new object[] { Child.ElementGUID, Child.ElementType, ElementGUID, ElementType, amount.ToString(), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "true" };
                    DBexe.Insert(tableName, HierarchyColumnNames, hierarchyValues);// insert
                }
                flag = true;
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }

            RemoveByPool(_DBexe);

            return flag;
        }

        /// <summary>
        /// Soft delete. The Hierarchy row stays with IsLive false, which lets a later AddChild
        /// revive it.
        /// </summary>
        public bool DeleteHierarchy(IElement Child)
        {
            bool flag = false;
            try
            {
                string tableName = "Hierarchy";
                int amount = GetChildren(new Type[] { Child.GetType() }).Length;
                if (amount < 0)
                    amount = 0;
                DBexe.Update(tableName, new string[] { HierarchyColumnNames[6], HierarchyColumnNames[7] }, new object[] { DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "false" },
                    new string[] { HierarchyColumnNames[0], HierarchyColumnNames[2] }, new object[] { Child.ElementGUID, ElementGUID });
                flag = true;
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }

            RemoveByPool(_DBexe);
            
            return flag;
        }

        public bool DeleteChild(IElement Child)
        {
            return DeleteHierarchy(Child);
        }

        /// <summary>
        /// Moves this element to Parent as its only parent of that type. It returns false when the
        /// element is already a live child of Parent. Otherwise it detaches the element from every
        /// parent of Parent's type and then links it to Parent. Any exception also returns false.
        /// </summary>
        public bool AddMonoParent(AElement Parent)
        {
            try
            {
                if (Parent.ContainsLiveChild(this))
                {
                    return false;
                }
                IElement[] AllParent = GetParents(Parent.GetType());
                foreach (AElement each in AllParent)
                {
                    each.DeleteChild(this);
                }
                Parent.AddChild(this);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool DeleteParent( Type parent_type)
        {
            try
            {
                IElement[] AllParent = GetParents(parent_type);
                foreach (AElement each in AllParent)
                {
                    each.DeleteChild(this);
                }
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Counts a link whether it is live or soft-deleted. AddChild relies on this to revive old
        /// rows.
        /// </summary>
        public bool ContainsChild(IElement Element)
        {
            bool flag = false;
            try
            {
                string tableName = "Hierarchy";
                string sqlString = "Select * from [" + tableName + "] where ElementGUID='" + Element.ElementGUID.Replace("'", "''") + "' and ParentGUID='" + this.ElementGUID.Replace("'", "''") + "'";
                DataTable dt = DBexe.GetDataTable(sqlString);
                if (dt.Rows.Count > 0)
                {
                    flag = true;
                }
                dt.Clear();
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
            return flag;
        }

        /// <summary>
        /// Counts only links with IsLive set.
        /// </summary>
        public bool ContainsLiveChild(IElement Element)
        {
            bool flag = false;
            try
            {
                string tableName = "Hierarchy";
                string sqlString = "Select * from [" + tableName + "] where ElementGUID='" + Element.ElementGUID.Replace("'", "''") + "' and ParentGUID='" + this.ElementGUID.Replace("'", "''") + "' and IsLive='1'";
                DataTable dt = DBexe.GetDataTable(sqlString);
                if (dt.Rows.Count > 0)
                {
                    flag = true;
                }
                dt.Clear();
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
            return flag;
        }
        #endregion

        #region Methods
        /// <summary>
        /// GUID order is used by Sort and BinarySearch on exclusion lists.
        /// </summary>
        public int CompareTo(IElement other)
        {
            return ElementGUID.CompareTo(other.ElementGUID);
        }

        public int Compare(IElement x, IElement y)
        {
            return x.ElementGUID.CompareTo(y.ElementGUID);
        }

        int IComparable.CompareTo(object obj)
        {
            return ElementGUID.CompareTo(((IElement)obj).ElementGUID);
        }

        /// <summary>
        /// A new array is built on each call, so callers cannot change the column list for others.
        /// Other methods use positions 0, 2, 6 and 7, so the order must stay fixed.
        /// </summary>
        public string[] HierarchyColumnNames
        {
            get
            {
                string[] hierarchyColumnNames = {"ElementGUID","ElementType","ParentGUID","ParentType","OrderNo","CreateTime","UpdateTime","IsLive"}; 
                return hierarchyColumnNames;
            }
        }
        public virtual void AddToDB()
        {
            AddToDB(this._DBexe);
        }

        public virtual void AddToDB(IDBExe dbExe)
        {
            try
            {
                Type theType = this.GetType();
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // NonPublic | Instance finds the protected Values and ColumnNames overrides on the
                // runtime type. TableName is read through its public getter method.
                PropertyInfo piValue = theType.GetProperty("Values", flags);
                PropertyInfo piColName = theType.GetProperty("ColumnNames", flags);
                object[] tmpValues = piValue.GetValue(this, null) as object[];
                string[] tmpColumnNames = piColName.GetValue(this, null) as string[];
                string tmpTableName = theType.GetMethod("get_TableName").Invoke(this, null) as string;

                DBUtil.Add(tmpTableName, dbExe, tmpColumnNames, tmpValues);

                theType = theType.BaseType;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public virtual void AddToDB(DbSession dbSession)
        {
            try
            {
                Type theType = this.GetType();
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                PropertyInfo piValue = theType.GetProperty("Values", flags);
                PropertyInfo piColName = theType.GetProperty("ColumnNames", flags);
                object[] tmpValues = piValue.GetValue(this, null) as object[];
                string[] tmpColumnNames = piColName.GetValue(this, null) as string[];
                string tmpTableName = theType.GetMethod("get_TableName").Invoke(this, null) as string;
                dbSession.Insert(tmpTableName, tmpColumnNames, tmpValues);
                theType = theType.BaseType;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public virtual void UpdateToDB()
        {
            UpdateToDB(this._DBexe);
        }

        public virtual void UpdateToDB(IDBExe dbExe)
        {
            Type theType = this.GetType();
            string[] tmpColumnNames = new string[] {};
            object[] tmpValues = new object[] {};
            RemoveByPool(dbExe);

            try
            {
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // Failures report the column names and values that were read, to help locate the
                // mismatch.
                PropertyInfo piValue = theType.GetProperty("Values", flags);
                PropertyInfo piColName = theType.GetProperty("ColumnNames", flags);
                tmpValues = piValue.GetValue(this, null) as object[];
                tmpColumnNames = piColName.GetValue(this, null) as string[];
                string tmpTableName = theType.GetMethod("get_TableName").Invoke(this, null) as string;

                DBUtil.Update(tmpTableName, dbExe, tmpColumnNames, tmpValues);

                theType = theType.BaseType;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString() + "--tmpColumnNames:" + string.Join(",", tmpColumnNames) + "--tmpValues:" + string.Join(",", tmpValues));
            }
        }

        public virtual void UpdateToDB(DbSession dbSession)
        {
            Type theType = this.GetType();
            RemoveByPool(_DBexe);

            try
            {
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                PropertyInfo piValue = theType.GetProperty("Values", flags);
                PropertyInfo piColName = theType.GetProperty("ColumnNames", flags);
                object[] tmpValues = piValue.GetValue(this, null) as object[];
                string[] tmpColumnNames = piColName.GetValue(this, null) as string[];
                string tmpTableName = theType.GetMethod("get_TableName").Invoke(this, null) as string;
                // The first column is treated as the key. It goes into the WHERE clause and the
                // remaining columns are SET. With 4 columns, 3 are updated where column 0 equals
                // value 0. An empty ColumnNames gives a length of -1, and creating the array
                // throws OverflowException.
                string[] updateCols = new string[tmpColumnNames.Length - 1];
                object[] updateValues = new object[tmpValues.Length - 1];
                Array.Copy(tmpColumnNames, 1, updateCols, 0, updateCols.Length);
                Array.Copy(tmpValues, 1, updateValues, 0, updateValues.Length);
                dbSession.Update(tmpTableName, updateCols, updateValues, new string[] { tmpColumnNames[0] }, new object[] { tmpValues[0] });
                theType = theType.BaseType;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public virtual void SaveToDB()
        {
            SaveToDB(_DBexe);
        }

        /// <summary>
        /// Chooses insert or update by trying to load this GUID through the (string, IDBExe)
        /// constructor. A thrown "unknow element guid" means no live row exists yet, so the element
        /// is added. A successful load means the row exists, so it is updated.
        /// </summary>
        public virtual void SaveToDB(IDBExe dbExe)
        {
                bool isAdd = false;
            try
            {
                //讀取 Assembly
                Assembly assembly = getAssembly(ElementType);

                //找出指定型別
                Type aType = assembly.GetType(ElementType);
                // The loaded instance is discarded. Only whether the constructor throws matters
                // here.
                AElement anElement = (AElement)System.Activator.CreateInstance(aType, new object[] { ElementGUID, dbExe });
            }
            catch (Exception ex)
            {
                // Activator.CreateInstance wraps a constructor's exception in
                // TargetInvocationException, so the constructor's message is found on
                // InnerException. The constructor's wrapping in ExceptionProcess still keeps the
                // searched text inside that message.
                if (ex.InnerException!=null)
                {
                    if (ex.InnerException.Message.IndexOf(UnknowElementGUIDExceptionStr) > -1)
                    {
                        isAdd = true;
                    }
                }
                else
                    throw new Exception(ex.ToString());
            }
            try
            {
                if (isAdd)
                {
                    AddToDB(dbExe);
                }
                else
                {
                    UpdateToDB(dbExe);
                }
            }
            catch (Exception ex)
            {    
                throw new Exception(ex.ToString());
            }
        }

        public virtual void DeleteToDB()
        {
            Type theType = this.GetType();
            RemoveByPool(_DBexe);

            try
            {
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                PropertyInfo piValue = theType.GetProperty("Values", flags);
                PropertyInfo piColName = theType.GetProperty("ColumnNames", flags);
                object[] tmpValues = piValue.GetValue(this, null) as object[];
                string[] tmpColumnNames = piColName.GetValue(this, null) as string[];
                string tmpTableName = theType.GetMethod("get_TableName").Invoke(this, null) as string;

                // Child links are soft-deleted before the element's own row is removed.
                foreach (AElement ie in GetChildren())
                    DeleteChild(ie);

                DBUtil.Delete(tmpTableName, _DBexe, tmpColumnNames, tmpValues);

	            theType = theType.BaseType;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Detaches this element from every live parent before deleting it and its child links.
        /// </summary>
        public virtual void DeleteToDbWithParentHierarchy()
        {
            foreach (AElement parent in GetParents())
            {
                parent.DeleteHierarchy(this);
            }
            DeleteToDB();
        }
        #endregion

        /// <summary>
        /// Loads the live row for GUID into t. It returns false when the row is missing and does
        /// not throw.
        /// </summary>
        public static bool VerifyGUID<T>(ref T t, string GUID) where T : AElement
        {
            if (t is IElementNocache)
            {
                //直接查db
                DataRow DR = t.DBexe.QuerySingleDataRow(t.TableName, new string[] { t.ColumnNames[0], "IsLive" }, new object[] { GUID, true });
                if (DR != null)
                {
                    t.SetDR(DR);
                    return true;
                }
                else
                    return false;
            }
            else
            {
                // The GUID is set before GetByPool because the pool key is built from it.
                t._ElementGUID = GUID;
                IElement ie = t.GetByPool();
                if (ie == null)
                {
                    DataRow DR = t.DBexe.QuerySingleDataRow(t.TableName, new string[] { t.ColumnNames[0], "IsLive" }, new object[] { GUID, true });
                    if (DR != null)
                    {
                        t.SetDR(DR);
                        t.AddToPool();
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Returns the element for the first live row only, or null when there is none.
        /// </summary>
        public static T getElement<T>(string elementGUID, IDBExe DBexe) where T : AElement
        {
            Type type = typeof(T);
            // Built through the (IDBExe) constructor only to supply TableName and ColumnNames[0].
            T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
            DataTable dt = theT._DBexe.GetDataTable(theT.TableName, new string[] { theT.ColumnNames[0], "IsLive" }, new object[] { elementGUID, "1" });
            foreach (DataRow dr in dt.Rows)
            {
                theT = (T)Activator.CreateInstance(type, new object[] { dr, DBexe });
                return theT;
            }
            return null;
        }

        /// <summary>
        /// All rows are read first and then sorted in memory by CreateTime, newest first, so the
        /// table must have a CreateTime column.
        /// </summary>
        public static T[] GetAll<T>(IDBExe DBexe, bool CheckIsLive = true) where T : AElement
        {
            try
            {
                Type type = typeof(T);
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                DataTable dt;
                if (CheckIsLive)
                    dt = DBexe.GetDataTable((string)type.GetMethod("get_TableName").Invoke(theT, null), new string[] { "IsLive" }, new object[] { "1" });
                else
                    dt = DBexe.GetDataTable("select * from " + (string)type.GetMethod("get_TableName").Invoke(theT, null));
                dt.DefaultView.Sort = "CreateTime desc";
                dt = dt.DefaultView.ToTable();
                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)getAElement(dr[0].ToString(), type, dr, DBexe);
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string FlagColumn, int Flag) where T : AElement
        {
            try
            {
                Type type = typeof(T);
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                // Bit-flag filter: a row matches when every bit of Flag is set in the column. With
                // Flag 6, a value of 7 matches (7 & 6 = 6) and a value of 4 does not. Flag 0
                // matches every live row.
                string theSql = "select * from [" + (string)type.GetMethod("get_TableName").Invoke(theT, null) + "] where IsLive=1 and " + quoteIdentifier(FlagColumn) + " & " + Flag.ToString() + " = " + Flag.ToString() + " order by CreateTime desc";
                DataTable dt = DBexe.GetDataTable(theSql);
                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)getAElement(dr[0].ToString(), type, dr, DBexe);
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] WhereColumnNames, string[] WhereColumnValues, string[] OrderColumnNames, bool IsOrderByAsc) where T : AElement
        {
            try
            {
                Type type = typeof(T);
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                List<string> theWhereColumnNames = new List<string>(WhereColumnNames);
                List<string> theWhereColumnValues = new List<string>(WhereColumnValues);
                // IsLive=1 is added unless the caller already filters on IsLive. This lets callers
                // pass IsLive themselves without the condition being added twice.
                if (!theWhereColumnNames.Contains("IsLive"))
                {
                    theWhereColumnNames.Add("IsLive");
                    theWhereColumnValues.Add("1");
                }

                DataTable dt = DBexe.GetDataTable((string)type.GetMethod("get_TableName").Invoke(theT, null), theWhereColumnNames.ToArray(), theWhereColumnValues.ToArray());
                if (OrderColumnNames != null)
                {
                    string orders = "";
                    foreach (string col in OrderColumnNames)
                    {
                        orders += col + ",";
                    }
                    orders = orders.TrimEnd(new char[] { ',' });
                    // " desc" is appended once, after the last column. DataView applies it only to
                    // that column, so "A,B desc" sorts A ascending and B descending.
                    if (!IsOrderByAsc)
                        orders += " desc";
                    dt.DefaultView.Sort = orders;
                    dt = dt.DefaultView.ToTable();
                }

                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)getAElement(dr[0].ToString(), type, dr, DBexe);
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] WhereColumnNames, string[] WhereColumnValues, string GreaterThanColumnName, string GreaterThanValue, string LessthanColumnName, string LessthanValue, string[] OrderColumnNames, bool IsOrderByAsc) where T : AElement
        {
            try
            {
                Type type = typeof(T);
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                List<string> theWhereColumnNames = new List<string>(WhereColumnNames);
                List<string> theWhereColumnValues = new List<string>(WhereColumnValues);
                List<IDBExe.WhereOp> options = new List<IDBExe.WhereOp>();
                if (!theWhereColumnNames.Contains("IsLive"))
                {
                    theWhereColumnNames.Add("IsLive");
                    theWhereColumnValues.Add("1");
                }

                // One EQ is added per equality column before any GT or LT, so options stays
                // index-aligned with theWhereColumnNames and theWhereColumnValues.
                for(int i=0;i<theWhereColumnNames.Count;i++)
                {
                    options.Add(IDBExe.WhereOp.EQ);
                }

                // A range bound is applied only when both its column name and its value are
                // non-empty.
                if (!String.IsNullOrEmpty(GreaterThanColumnName) && !String.IsNullOrEmpty(GreaterThanValue))
                {
                    theWhereColumnNames.Add(GreaterThanColumnName);
                    options.Add(IDBExe.WhereOp.GT);
                    theWhereColumnValues.Add(GreaterThanValue );
                }
                if (!String.IsNullOrEmpty(LessthanColumnName) && !String.IsNullOrEmpty(LessthanValue))
                {
                    theWhereColumnNames.Add(LessthanColumnName );
                    options.Add(IDBExe.WhereOp.LT);
                    theWhereColumnValues.Add(LessthanValue );
                }

                DataTable dt = DBexe.GetDataTable((string)type.GetMethod("get_TableName").Invoke(theT, null), null, theWhereColumnNames.ToArray(), options.ToArray(), theWhereColumnValues.ToArray(), null);
                if (OrderColumnNames != null)
                {
                    string orders = "";
                    foreach (string col in OrderColumnNames)
                    {
                        orders += col + ",";
                    }
                    orders = orders.TrimEnd(new char[] { ',' });
                    if (!IsOrderByAsc)
                        orders += " desc";
                    dt.DefaultView.Sort = orders;
                    dt = dt.DefaultView.ToTable();
                }

                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)getAElement(dr[0].ToString(), type, dr, DBexe);
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] WhereColumnNames, string[] WhereColumnValues, string GreaterThanColumnName, string GreaterThanValue, string LessthanColumnName, string LessthanValue) where T : AElement
        {
            return GetAll<T>(DBexe, WhereColumnNames, WhereColumnValues, GreaterThanColumnName, GreaterThanValue, LessthanColumnName, LessthanValue, null, false);
        }  

        public static T[] GetAll<T>(IDBExe DBexe, string WhereColumnName, string WhereColumnValue, string GreaterThanColumnName, string GreaterThanValue, string LessthanColumnName, string LessthanValue) where T : AElement
        {
            return GetAll<T>(DBexe, new string[] { WhereColumnName }, new string[] { WhereColumnValue }, GreaterThanColumnName, GreaterThanValue, LessthanColumnName, LessthanValue, null, false);
        }

        public static T[] GetAll<T>(IDBExe DBexe,  string GreaterThanColumnName, string GreaterThanValue, string LessthanColumnName, string LessthanValue) where T : AElement
        {
            return GetAll<T>(DBexe, new string[]{}, new string[]{}, GreaterThanColumnName, GreaterThanValue, LessthanColumnName, LessthanValue);
        }        

        public static T[] GetAll<T>(IDBExe DBexe, string WhereColumnName, string WhereColumnValue,string OrderColumnName, bool IsOrderByAsc) where T : AElement
        {
            return GetAll<T>(DBexe, new string[] { WhereColumnName }, new string[] { WhereColumnValue }, new string[] { OrderColumnName }, IsOrderByAsc);
        }

        public static T[] GetAll<T>(IDBExe DBexe, string WhereColumnName, string WhereColumnValue) where T : AElement
        {
            return GetAll<T>(DBexe, new string[] { WhereColumnName }, new string[] { WhereColumnValue },new string[]{"CreateTime"}, false);
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] OrderColumnNames, bool IsOrderByAsc) where T : AElement
        {
            return GetAll<T>(DBexe, new string[] { "IsLive" }, new string[] { "1" }, OrderColumnNames, IsOrderByAsc);
        }

        public static T[] GetAll<T>(IDBExe DBexe, string OrderColumnName, bool IsOrderByAsc) where T : AElement
        {
            return GetAll<T>(DBexe, new string[] { "IsLive" }, new string[] { "1" }, new string[] { OrderColumnName }, IsOrderByAsc);
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] GUIDArr) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                DataTable dt = DBexe.GetDataTable("select * from [" + theT.TableName + "] where IsLive=1 and " + theT.ColumnNames[0] + " in ('" + string.Join("','", Array.ConvertAll(GUIDArr, escapeSql)) + "')");
                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)Activator.CreateInstance(type, new object[] { dr, DBexe });
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string GUIDColumnName, string[] GUIDArr) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                DataTable dt = DBexe.GetDataTable("select * from [" + theT.TableName + "] where IsLive=1 and " + quoteIdentifier(GUIDColumnName) + " in ('" + string.Join("','", Array.ConvertAll(GUIDArr, escapeSql)) + "')");
                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)Activator.CreateInstance(type, new object[] { dr, DBexe });
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] WhereColumns, IDBExe.WhereOp[] WhereOptions, object[] WhereValues) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                List<string> theWhereColumns = new List<string>(WhereColumns);
                theWhereColumns.Add("IsLive");
                List<IDBExe.WhereOp> theWhereOptions = new List<IDBExe.WhereOp>(WhereOptions);
                theWhereOptions.Add(IDBExe.WhereOp.EQ);
                List<object> theWhereValues = new List<object>(WhereValues);
                theWhereValues.Add(1);

                DataTable dt = DBexe.GetDataTable(theT.TableName, null, theWhereColumns.ToArray(), theWhereOptions.ToArray(), theWhereValues.ToArray(), null);
                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)Activator.CreateInstance(type, new object[] { dr, DBexe });
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static T[] GetAll<T>(IDBExe DBexe, string[] GUIDArr, string GreaterThanColumnName, string GreaterThanValue) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                DataTable dt = DBexe.GetDataTable("select * from [" + theT.TableName + "] where IsLive=1 and " + quoteIdentifier(GreaterThanColumnName) + " > '" + escapeSql(GreaterThanValue) + "' and " + theT.ColumnNames[0] + " in ('" + string.Join("','", Array.ConvertAll(GUIDArr, escapeSql)) + "')");
                List<T> theL = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    T anElement = (T)Activator.CreateInstance(type, new object[] { dr, DBexe });
                    theL.Add(anElement);
                }
                return theL.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static int GetAllCount<T>(IDBExe DBexe) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                DataTable dt = DBexe.GetDataTable("select count(*) from [" + theT.TableName + "] where IsLive=1");
                List<T> theL = new List<T>();
                if (dt.Rows.Count > 0)
                    return Convert.ToInt32(dt.Rows[0][0]);
                else
                    return 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static int GetAllCount<T>(IDBExe DBexe, string[] WhereColumns, object[] WhereValues) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                List<string> theWhereColumns = new List<string>(WhereColumns);
                theWhereColumns.Add("IsLive");
                List<object> theWhereValues = new List<object>(WhereValues);
                theWhereValues.Add(1);
                return DBexe.QueryScaleData(theT.TableName, theWhereColumns.ToArray(), theWhereValues.ToArray());
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public static int GetAllCount<T>(IDBExe DBexe, string GreaterThanColumnName, string GreaterThanValue, string LessthanColumnName, string LessthanValue) where T : AElement
        {
            Type type = typeof(T);
            try
            {
                T theT = (T)Activator.CreateInstance(type, new object[] { DBexe });
                return DBexe.QueryScaleData(theT.TableName, new string[] { GreaterThanColumnName, LessthanColumnName ,"IsLive"}, new IDBExe.WhereOp[] { IDBExe.WhereOp.GT, IDBExe.WhereOp.LT,IDBExe.WhereOp.EQ }, new object[] { GreaterThanValue, LessthanValue,1 });
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }        

        public static int GetAllCount<T>(IDBExe DBexe, string WhereColumn, object WhereValue) where T : AElement
        {
            return GetAllCount<T>(DBexe, new string[1] { WhereColumn }, new object[1] { WhereValue });
        }

        /// <summary>
        /// groups must not be empty. The empty string from no groups makes Remove(0, 1) throw, and
        /// that failure is rethrown through ExceptionProcess.
        /// </summary>
        public static IElement[] GetAuthority(IGroup[] groups, IDBExe DBexe)
        {
            List<IElement> theL = new List<IElement>();
            try
            {
                string theGroup = "";

                foreach (IGroup dr in groups)
                {
                    theGroup += ",'" + dr.GroupGUID.Replace("'", "''") + "'";
                }
                // Drops the leading comma left by the loop.
                theGroup = theGroup.Remove(0, 1);

                string ASQLString = "ElementAuthority";
                DataTable dt = DBexe.GetDataTable("Select * from [" + ASQLString + "] where GroupGUID in (" + theGroup + ") and IsLive=1");

                foreach (DataRow dr in dt.Rows)
                {
                    string type = dr["ElementType"].ToString ();
                    string eGUID = dr["ElementGUID"].ToString ();
                    //讀取 Assembly
                    string assName = type.Substring(0, type.LastIndexOf('.'));
                    Assembly assembly = Assembly.Load(assName);

                    //找出指定型別
                    Type aType = assembly.GetType(type);

                    IElement aIElement = (IElement)System.Activator.CreateInstance(aType, new object[] { eGUID, DBexe }); 

                    // Elements whose ElementTitle is null or empty are left out, matching the
                    // hierarchy readers.
                    if (!String.IsNullOrEmpty(aIElement.ElementTitle))
                        theL.Add(aIElement);
                }
                dt.Clear();
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex);
            }
            return theL.ToArray();
        }

        public static bool DeleteElement(string ElementGUID, string ElementType, IDBExe DBexe)
        {
            bool flag = false;
            try
            {
                string assName = ElementType.Substring(0, ElementType.LastIndexOf('.'));
                //讀取 Assembly
                Assembly assembly = Assembly.Load(assName);
                //找出指定型別
                Type aType = assembly.GetType(ElementType);
                AElement anElement = (AElement)System.Activator.CreateInstance(aType, new object[] { ElementGUID, DBexe });
                anElement.DeleteToDB();
                flag = true;
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex);
            }
            return flag;
        }

        private static Assembly getAssembly(string Type)
        {
            try
            {
                string assName = Type.Substring(0, Type.LastIndexOf('.'));
                return Assembly.Load(assName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds an element from a row that was already read, without querying again.
        /// IElementNocache types are not added to the pool.
        /// </summary>
        private static AElement getAElement(string ElementGUID, Type ElementType, DataRow DR, IDBExe DBexe)
        {
            try
            {
                AElement tmpElement = (AElement)Activator.CreateInstance(ElementType, new object[] { DBexe });
                tmpElement._ElementGUID = ElementGUID;
                ElementType.GetMethod("SetDR", new Type[] { typeof(DataRow) }).Invoke(tmpElement, new object[] { DR });
                if (!(tmpElement is IElementNocache))
                {
                    ElementType.GetMethod("AddToPool").Invoke(tmpElement, null);
                }
                return tmpElement;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a quoted SQL literal. Null passes
        /// through unchanged.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Strips one surrounding pair of brackets, then doubles any closing bracket inside.
        /// "[Flags]" and "Flags" both give "[Flags]", "a]b" gives "[a]]b]", and null gives "[]".
        /// </summary>
        private static string quoteIdentifier(string name)
        {
            string plain = name ?? "";
            if (plain.Length > 1 && plain.StartsWith("[") && plain.EndsWith("]"))
                plain = plain.Substring(1, plain.Length - 2);
            return "[" + plain.Replace("]", "]]") + "]";
        }

        #region 遠程
        static RemotePool remotePool
        {
            get
            {
                if (initRemotePool)
                {

                }
                return _remotePool;
            }
        }
        static RemotePool _remotePool = null;

        static DateTime recheckRemotTime = DateTime.MaxValue;
        static string remotHost = "remotepool.example";
        const int remotePort = 8085;
        static string _initRemotePool = null;
        static bool initRemotePool
        {
            get
            {
                // Probes the remote host on first use and again once recheckRemotTime has passed.
                if (_initRemotePool == null || recheckRemotTime < DateTime.Now)
                {
                    // The recheck time is reset before probing, so only a failed probe, through
                    // CheckTcpHost, schedules another one.
                    recheckRemotTime = DateTime.MaxValue;
                    _initRemotePool = "true";

                    try
                    {
                        if (CheckTcpHost(remotHost, remotePort))
                        {
                            TcpClientChannel chan = new TcpClientChannel();
                            ChannelServices.RegisterChannel(chan, false);
                            _remotePool = (RemotePool)Activator.GetObject(System.Type.GetType("CALLANO.Data.ElementStructure.RemotePool"), "tcp://" + remotHost + ":" + remotePort.ToString() + "/RemotePool");
                        }
                    }
                    catch
                    {
                        _remotePool = null;
                    }
                }
                return bool.Parse(_initRemotePool);
            }
        }
#endregion
        #region 本機
        #region pool
        private static void _poolRemove(string key)
        {
            _Pool.Remove(key);
            _PoolTimes.Remove(key);
        }
        #endregion

        #endregion

        /// <summary>
        /// Logs the first address of the local host's DNS entry, or an empty string when it has
        /// none.
        /// </summary>
        private void addErrorLog(string Event, string Annotation)
        {
            System.Net.IPHostEntry ipe = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            string remoteIP = ipe.AddressList.Length != 0 ? ipe.AddressList[0].ToString() : "";

            DBexe.Insert("LogRecord",
                new string[] { "LogGUID", "Event", "TriggerGUID","TriggerType", "CreateTime", "IP", "Annotation", "IsLive" },
                new object[] { Sytetro.GuidUtility.GuidString.New(), Event, this.ElementGUID, this.ElementType, DateTime.Now, remoteIP, Annotation, true });
        }

        #region 比較介面
        /// <summary>
        /// Equality is by GUID and holds only for objects whose direct base type is AElement.
        /// Objects of deeper subclasses never compare equal here.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType().BaseType != typeof(AElement))
                return false;
            else
            {
                AElement anElement = (AElement )obj;
                return anElement.ElementGUID.Equals(this.ElementGUID);
            }
        }

        /// <summary>
        /// Hashes the GUID to match Equals, so ElementGUID must not be null when an element is
        /// hashed.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ElementGUID.GetHashCode();
        }
        #endregion

        /// <summary>
        /// Blocks for up to about 3 seconds, polling once a second. When no connection is made, it
        /// schedules the next remote-pool check 30 minutes later. The client is always closed in
        /// finally.
        /// </summary>
        public static bool CheckTcpHost(string Host, int Port)
        {
            TcpClient tcp = new TcpClient();
            try
            {
                bool flag = false;
                tcp.BeginConnect(Host, Port, null, null);
                for (int i = 0; i < 3; i++)
                {
                    System.Threading.Thread.Sleep(1000);

                    if (tcp.Connected)
                    {
                        flag = true;
                        break;
                    }
                }
                if (!flag)
                {
                    recheckRemotTime = DateTime.Now.AddMinutes(30);
                }
                return flag;
            }
            catch
            {
                return false;
            }
            finally
            {
                tcp.Close();
            }
        }

        public void ForceSetElementGUID(string GUID)
        {
            this._ElementGUID = GUID;
        }

        /// <summary>
        /// Maps each element GUID to one parent GUID. Two live rows for the same element and parent
        /// type make Dictionary.Add throw ArgumentException. A null ElementGUIDs gives an empty
        /// map.
        /// </summary>
        public static Dictionary<string, string> GetParentGUIDHT(string[] ElementGUIDs, string ElementType, string ParentType, IDBExe DBexe)
        {
            Dictionary<string, string> theHT = new Dictionary<string, string>();
            if (ElementGUIDs != null)
            {
                DataTable dt = DBexe.GetDataTable("Select * from [Hierarchy] where ElementType='" + escapeSql(ElementType) + "' and ParentType='" + escapeSql(ParentType) + "' and ElementGUID in ('" + string.Join("','", Array.ConvertAll(ElementGUIDs, escapeSql)) + "')  and IsLive=1");
                foreach (DataRow dr in dt.Rows)
                {
                    theHT.Add(dr["ElementGUID"].ToString(), dr["ParentGUID"].ToString());
                }
            }
            return theHT;
        }
    }
}
