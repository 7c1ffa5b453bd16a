using System;
using CALLANO.DBStructure;

namespace CALLANO.Data.ElementStructure
{
	/// <summary>
	/// IElement is the interface of a basic element.
	/// Elements is the only part of CALLANO that your concern with.
	/// Any Live Data in CALLANO is managed by elements.
	/// 
	/// IElement接口是SLIS中基本元素的接口。那些用户可见的数据对象（基本类型，临时的集合方式）称为
	/// 元素，例如：课程、学生、教师等等。所有的元素在SLIS中都是无缝连接的。而在SLIS中的数据又都
	/// 通过元素表现。
	/// </summary>
	public interface IElement
    {
		#region 属性

		/// <summary>
		/// 返回元素的GUID。
		/// </summary>
		String ElementGUID
		{
			// ElementGUID and ElementType share their names with the first two authority columns.
			get;
		}
		
		/// <summary>
		/// 返回元素的类型。
		/// </summary>
		String ElementType
		{
			get;
		}

		/// <summary>
		/// 返回当前元素的标题。
		/// </summary>
		String ElementTitle
		{
			get;
		}

		/// <summary>
		/// 操作数据库的执行者
		/// </summary>
		IDBExe DBexe
		{
			// Read-only, so an element cannot be switched to another executor through this
			// interface.
			get;
		}

		#endregion

	}
}
