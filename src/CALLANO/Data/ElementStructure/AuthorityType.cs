using System;
namespace CALLANO.Data.ElementStructure
{
	/// <summary>
	/// AuthorityType is the enum of a Authority List defined by CALLANO.
	/// The number is a DB code, you should never change the code. 
	/// If you want to add new enum,you must set the number that hasn't been defined.
	/// 
	/// AuthorityType是SLIS定义的权限。其中的数值是作为数据库代码使用的，
	/// 请不要改变数值，当然，允许追加新的类型，但必须是其他类型没有定义过的数值。
	/// </summary>
	
	[Serializable]
	public enum AuthorityType
	{
		/// <summary>
		/// Values are implicit and count up from zero in declaration order. Inserting or reordering
		/// members changes the stored codes.
		/// </summary>
		Read,		//Read权限

		Write,		//Write权限

		Control,	//Control权限

		Deny		//Deny权限
	}
}
