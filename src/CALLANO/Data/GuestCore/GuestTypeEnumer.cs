/*
 * Guest type enumeration built on EnumType, created either with a database executor or without
 * one.
 */
using Sytetro.Data.EnumTypeCore;
using CALLANO.DBStructure;

namespace CALLANO.Data.GuestCore
{
    public class GuestTypeEnumer : EnumType
    {
        public GuestTypeEnumer(IDBExe DBExe)
            : base(DBExe, null)
        {
        }
        public GuestTypeEnumer():
            base((string)null){}
    }
}
