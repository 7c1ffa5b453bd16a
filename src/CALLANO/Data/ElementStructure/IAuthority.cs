using System;

namespace CALLANO.Data.ElementStructure
{
	/// <summary>
	/// IAuthority interface handles the Element's authority problem.
	/// It is used for Groups for example.
	/// 
	/// IAuthority接口对元素的权限进行管理，例如权限组，就应该继承该接口。
	/// </summary>
	public interface IAuthority
	{

		#region 属性

        /// <summary>
        /// 返回属性所使用的数据列列清单；
        /// </summary>
        String[] AuthorityColumnNames
        {
            // AAuthority returns ElementGUID, ElementType, GroupGUID, Authority and IsLive, in
            // that order. The Authority arguments below are free strings. AAuthority's Read,
            // Write, Control and Admin properties supply the named values, and nothing here
            // restricts callers to them.
            get;
        }

		#endregion

		#region 方法

		/// <summary>
		/// 增加权限。
		/// </summary>
		/// <param name="Group">权限组</param>
		/// <param name="Authority">权限类型</param>
        /// <returns>权限添加成功返回true，失败返回false</returns>
		bool AddAuthority(IGroup Group,string Authority);

		/// <summary>
		/// 删除权限。
		/// </summary>
		/// <param name="Group">权限组</param>
		/// <param name="Authority">权限类型</param>
        /// <returns>删除成功返回true，失败返回false</returns>
		bool DeleteAuthority(IGroup Group,string Authority);

		/// <summary>
		/// 检查元素是否包含指定权限组的指定权限。
		/// </summary>
		/// <param name="Group">权限组</param>
		/// <param name="Authority">权限类型</param>
        /// <returns>元素具有指定权限组的指定权限返回true，否则返回false</returns>
		bool ContainsAuthority(IGroup Group,string Authority);

		/// <summary>
		/// 检查元素是否包含指定权限组的指定权限。
		/// </summary>
		/// <param name="Group">权限组</param>
        /// <returns>元素具有指定权限组的指定权限返回true，否则返回false</returns>
		bool ContainsAuthority(IGroup Group);

		/// <summary>
		/// 检查元素是否包含指定权限组的指定权限。
		/// </summary>
		/// <param name="Groups">权限组</param>
		/// <param name="Authority">权限类型</param>
        /// <returns>元素具有指定权限组的指定权限返回true，否则返回false</returns>
		bool ContainsAuthority(IGroup[] Groups, string Authority );

		/// <summary>
		/// 检查元素是否包含指定权限组的指定权限。
		/// </summary>
		/// <param name="Groups">权限组</param>
        /// <returns>元素具有指定权限组的指定权限返回true，否则返回false</returns>
		bool ContainsAuthority(IGroup[] Groups );

		#endregion

	}
}
