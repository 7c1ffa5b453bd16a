using CALLANO.DBStructure;
using Sytetro.Data.EnumTypeCore;

namespace Sytetro.Data.TodoCore
{
    /// <summary>
    /// 包裹種類：值取自 EnumType 表 (Type = Sytetro.Data.TodoCore.PackageType)；Community.PackageType2 以 Assembly.Load("Sytetro.Data.TodoCore") 取用
    /// </summary>
    public class PackageType : EnumType
    {
        /// <summary>
        /// Only the IDBExe is taken; EnumType always receives null as its second argument.
        /// </summary>
        public PackageType(IDBExe DBExe)
            : base(DBExe, null)
        {
        }
    }
}
