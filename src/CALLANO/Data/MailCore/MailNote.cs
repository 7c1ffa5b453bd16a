/*
 * An EnumType subclass with pass-through constructors; RemoveAll deletes, in one SQL statement,
 * every EnumType row whose Type is this class's full name.
 */
using Sytetro.Data.EnumTypeCore;
using System;
using CALLANO.DBStructure;

namespace CALLANO.Data.MailCore
{
    public class MailNoteEnumer : EnumType
    {
        public MailNoteEnumer(string TypeGuid = null) : base(TypeGuid) { }

        public MailNoteEnumer(IDBExe DBExe, string TypeGuid = null) : base(DBExe, TypeGuid) { }
        public static void RemoveAll(IDBExe DBExe)
        {
            DBExe.ExecuteSQL("delete EnumType where Type='CALLANO.Data.MailCore.MailNoteEnumer'");
        }
    }
}
