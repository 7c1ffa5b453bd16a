using System;
namespace CALLANO.Data.ElementStructure
{
    /// <summary>
    /// IElementNocache marks an element that is never kept in the element pool.
    /// 
    /// IElementNocache標示不放入快取的元素。
    /// </summary>
    public interface IElementNocache
    {
    }
}
