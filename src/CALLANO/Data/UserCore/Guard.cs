/*
 * Represents a user's guard identity, stored as a UserStatus row whose status type is this class's
 * full type name. GuardGUID is another name for ElementGUID, and GetGuard finds a user's live
 * guard row.
 */
using CALLANO.DBStructure;
using System.Data;

namespace CALLANO.Data.UserCore
{
    /// <summary>
    /// 社區警衛
    /// </summary>
    public class Guard : UserStatus
    {
        public string GuardGUID
        {
            get
            {
                return this.ElementGUID;
            }
            set
            {
                this.ElementGUID = value;
            }
        }
        public Guard(IDBExe dbexe) : base(dbexe) { }
        public Guard(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }
        public Guard(string GuardGUID, IDBExe dbexe) : base(GuardGUID, dbexe) { }

        /// <summary>
        /// 取得使用者的警衛身分，沒有則回傳null
        /// </summary>
        public static Guard GetGuard(string UserGUID, IDBExe dbexe)
        {
            // The status-type filter is the text typeof(Guard).ToString(), that is
            // "CALLANO.Data.UserCore.Guard", so renaming or moving the class changes which rows
            // match. IsLive must be "1", and only the first matching row is used.
            var dt = DBUtil.GetDataTable(TABLE_NAME, dbexe, new string[] { COL_6_UserGUID, COL_9_UserStatusType, COL_A_IsLive },
                                    new object[] { UserGUID, typeof(Guard).ToString(), "1" });
            if (dt.Rows.Count > 0)
                return new Guard(dt.Rows[0], dbexe);
            else
                return null;
        }
    }
}
