/*
 * An EnumType subclass that exposes one fixed code, Registered, equal to 0.
 */
using Sytetro.Data.EnumTypeCore;
using CALLANO.DBStructure;

namespace CALLANO.Data.MailCore
{
    public class MailType : EnumType
    {
        public static readonly int Registered = 0;
        public MailType(IDBExe DBExe) : base(DBExe) { }
        public MailType() : base() { }
    }
}
