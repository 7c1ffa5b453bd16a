/*
 * An EnumType subclass with two fixed source codes: Post, which is 0, and Other, which is 99.
 */
using Sytetro.Data.EnumTypeCore;
using CALLANO.DBStructure;

namespace CALLANO.Data.MailCore
{
    public class MailSource : EnumType
    {
        public static readonly int Post = 0;
        public static readonly int Other = 99;
        public MailSource(IDBExe DBExe) : base(DBExe) { }
        public MailSource() : base() { }
    }
}
