/*
 * IDType enumeration built on EnumType, created either with a database executor or with a null
 * string argument.
 */
using CALLANO.DBStructure;
using Sytetro.Data.EnumTypeCore;

namespace CALLANO.Data.GuestCore
{
    public class IDTypeEnumer : EnumType
    {
        public IDTypeEnumer(IDBExe DBExe)
            : base(DBExe, null)
        {
        }
        public IDTypeEnumer():
            base((string)null)
        { 
        }
    }
}
