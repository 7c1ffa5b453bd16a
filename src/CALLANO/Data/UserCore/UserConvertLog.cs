/*
 * Holds only the UserConvertLog table name and its four column-name constants; the class keeps no
 * instance state and its constructor does nothing.
 */
using System;
using CALLANO.DBStructure;
using Sytetro.Database;

namespace CALLANO.Data.UserCore
{
    public class UserConvertLog
    {
        public static readonly string TABLE_NAME = "UserConvertLog";
        public static readonly string COL_0_FROMGUID = "FromGuid";
        public static readonly string COL_1_TOGUID = "ToGuid";
        public static readonly string COL_2_VERSION = "Version";
        public static readonly string COL_3_CONVERTTIME = "ConvertTime";
        public UserConvertLog() { }
    }
}
