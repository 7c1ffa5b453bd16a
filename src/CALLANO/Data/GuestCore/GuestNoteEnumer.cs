/*
 * EnumType for guest note values. RemoveAll deletes every EnumType row whose Type equals this
 * class's full name.
 */
using System;

using CALLANO.DBStructure;
using Sytetro.Data.EnumTypeCore;
namespace CALLANO.Data.GuestCore
{
    public class GuestNoteEnumer : EnumType
    {
        public GuestNoteEnumer(string TypeGuid = null) : base(TypeGuid) { }
        public GuestNoteEnumer(IDBExe DBExe, string TypeGuid = null) : base(DBExe, TypeGuid) { }

        public static void RemoveAll(IDBExe DBExe)
        {
            DBExe.ExecuteSQL("delete EnumType where Type='CALLANO.Data.GuestCore.GuestNoteEnumer'");
        }
    }

}
