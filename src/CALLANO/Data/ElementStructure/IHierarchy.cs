using System;
namespace CALLANO.Data.ElementStructure
{
    /// <summary>
    /// IHierarchy is the interface that handle parent and child relationship.
    /// 
    /// IHierarchy对父子结构的管理接口。
    /// </summary>
    public interface IHierarchy
    {            		
        /// <summary>
        /// 得到当前元素所有父元素的清单。
        /// </summary>
        /// <returns>父元素清单</returns>
        IElement[] GetParents();

        /// <summary>
        /// 得到当前元素具有指定类型的父元素清单。
        /// </summary>
        /// <param name="ParentsType">指定的元素类型</param>
        /// <returns>父元素清单</returns>
        IElement[] GetParents(Type[] ParentsType);    

        /// <summary>
        /// 得到当前元素的所有子元素的清单。
        /// </summary>
        /// <returns>子元素清单</returns>
        IElement[] GetChildren();

        /// <summary>
        /// 得到当前元素的具有指定类型的所有子元素的清单。
        /// </summary>
        /// <param name="ChildrenType">类型清单</param>
        /// <returns>子元素清单</returns>
        IElement[] GetChildren(Type[] ChildrenType);
             
        /// <summary>		
        /// 根据给定的顺序重整父子节点关系的order属性。
        /// </summary>
        /// <param name="Children">子元素清单</param>
        /// <returns>调整成功返回true，失败返回false</returns>
        bool SetOrder(IElement[] Children);

        /// <summary>
        /// 根据给定的顺序重整父子节点关系的order属性。
        /// </summary>
        /// <param name="ChildrenGUID">子元素GUID</param>
        /// <returns>调整成功返回true，失败返回false</returns>
        bool SetOrder(string[] ChildrenGUID);

		#region Hierarchy

        /// <summary>
        /// 返回属性所使用的数据列列清单；
        /// </summary>
        String[] HierarchyColumnNames
        {
            // This is the column list for the parent-child relation, kept apart from
            // AuthorityColumnNames. The SetOrder overloads take the children either as elements or
            // as GUID strings, and the order of the given array sets each child's order value. The
            // GetParents and GetChildren overloads filter by System.Type, whereas IElement exposes
            // ElementType as a string.
            get;
        }

		/// <summary>
		/// 在元素和当前元素间建立父子关系。
		/// </summary>
		/// <param name="Child">子元素</param>
		/// <returns>添加成功则返回true，添加失败则返回false</returns>
		bool AddChild(IElement Child);

        /// <summary>
        /// 删除父子关系
        /// </summary>
        /// <param name="Child">子元素</param>
        /// <returns>删除成功返回true，失败返回false</returns>
        bool DeleteHierarchy(IElement Child);

        #endregion
	}
}
