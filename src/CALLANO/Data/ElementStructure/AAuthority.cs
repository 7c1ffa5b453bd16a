namespace CALLANO.Data.ElementStructure
{
	/// <summary>
	/// Implements IAuthority but leaves all six add, delete and check members abstract. It supplies
	/// only the authority name strings and the column list.
	/// </summary>
	public abstract class AAuthority:IAuthority
	{
        #region Abstract Function

        /// <summary>
        /// Add Auth
        /// </summary>
        /// <param name="Group">Group</param>
        /// <param name="Authority">Authority</param>
        /// <returns>bool</returns>
        public abstract bool AddAuthority(IGroup Group, string Authority);

        /// <summary>
        /// Delete Authority
        /// </summary>
        /// <param name="Group">Group</param>
        /// <param name="Authority">Authority</param>
        /// <returns>bool</returns>
        public abstract bool DeleteAuthority(IGroup Group, string Authority);

        /// <summary>
        /// Contains Auth
        /// </summary>
        /// <param name="Group">Group</param>
        /// <param name="Authority">Authority</param>
        /// <returns>bool</returns>
        public abstract bool ContainsAuthority(IGroup Group, string Authority);

        /// <summary>
        /// Contains Auth
        /// </summary>
        /// <param name="Group">Group</param>
        /// <returns>bool</returns>
        public abstract bool ContainsAuthority(IGroup Group);

        /// <summary>
        /// Contains Auth
        /// </summary>
        /// <param name="Groups">Groups</param>
        /// <param name="Authority">Authority</param>
        /// <returns>bool</returns>
        public abstract bool ContainsAuthority(IGroup[] Groups, string Authority);

        /// <summary>
        /// Contains Auth
        /// </summary>
        /// <param name="Groups">Groups</param>
        /// <returns>bool</returns>
        public abstract bool ContainsAuthority(IGroup[] Groups);
        #endregion
        /// <summary>
        /// Read,查看权限
        /// </summary>
        public static string Read
        {
            // These names are plain strings, not AuthorityType values. Admin has no AuthorityType
            // member, and Deny has no string here.
            get{ return "Read"; }
        }

		/// <summary>
		/// Write,编辑权限
		/// </summary>
		public static string Write
		{
			get{ return "Write"; }
		}

		/// <summary>
		/// Control,互斥权限（数据只能被具有该权限的一个操作员所锁定）
		/// </summary>
		public static string Control
		{
			get{ return "Control"; }
		}

		/// <summary>
		/// Admin，完全的权限
		/// </summary>
		public static string Admin
		{
			get{ return "Admin"; }
		}

        /// <summary>
        /// 返回属性所使用的数据列列清单；
        /// </summary>
        public string[] AuthorityColumnNames
        {
            get
            {
                // A new array is built on every call, so a caller that edits the result does not
                // change later results.
                string[] sColumns = { "ElementGUID", "ElementType", "GroupGUID", "Authority", "IsLive" };
                return sColumns; ;
            }
        }
	}
}
