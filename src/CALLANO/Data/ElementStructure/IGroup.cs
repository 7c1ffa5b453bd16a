using System;
namespace CALLANO.Data.ElementStructure
{
	/// <summary>
	/// IGroup is the interface that managed the element which "owners" other element.
	/// 
	/// IGroup对用户组进行管理的接口。
	/// </summary>
	public interface IGroup
    { 
		/// <summary>
		/// 返回血缘组的GUID。
		/// </summary>
		String GroupGUID
		{
			get;
		}

		/// <summary>
		/// 血缘组所有者的类型
		/// </summary>
		String[] OwnerTypes
		{
			// OwnerTypes and OwnerGUIDs are separate settable arrays. Nothing here ties their
			// lengths or order together.
			get;
			set;
		}

		/// <summary>
		/// 血缘组所有者的GUID。
		/// </summary>
        String[] OwnerGUIDs
		{
			get;
			set;
		}
    }
}
