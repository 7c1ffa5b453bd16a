/*
 * Constructors forward to EnumType, and RemoveAll issues one DELETE on the EnumType rows whose
 * Type is this class's full name.
 */
using Sytetro.Data.EnumTypeCore;
using System;
using CALLANO.DBStructure;

namespace CALLANO.Data.MailCore
{
    public class MailPositionEnumer : EnumType
    {
        public MailPositionEnumer(string TypeGuid = null) : base(TypeGuid) { }

        public MailPositionEnumer(IDBExe DBExe, string TypeGuid = null) : base(DBExe, TypeGuid) { }
        public static void RemoveAll(IDBExe DBExe)
        {
            DBExe.ExecuteSQL("delete EnumType where Type='CALLANO.Data.MailCore.MailPositionEnumer'");
        }
    }
}
