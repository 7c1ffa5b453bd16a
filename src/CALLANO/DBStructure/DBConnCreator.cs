/*
 * Maps a DBType to its IDBExe executor: MSSQL returns a DBExeMSSQL built on the connection string,
 * and any other value throws.
 */
using System;

namespace CALLANO.DBStructure
{
    [Serializable]
    public class DBConnCreator
    {
        public static IDBExe GetIDBExe(DBType dbtype, string ConnStr)
        {
            switch (dbtype)
            {
                case DBType.MSSQL:
                    return new DBExeMSSQL(ConnStr);
                default: throw new Exception("This DBType not implement yet.");
            }
        }
    }
}
