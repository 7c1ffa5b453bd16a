using CALLANO.DBStructure;
using Sytetro.GuidUtility;

namespace CALLANO.Tests.Data
{
    /// <summary>A community's own database, as Community.ConnString names one (it gets schema/Community.sql).</summary>
    static class Db
    {
        /// <summary>
        /// The community database these tests write to. AnExpiredCodeIsDispatchedAgain derives a
        /// sibling database by replacing "CommunityTests" in this string.
        /// </summary>
        public const string COMMUNITY = "server=centraldb.example,7366;uid=sa;pwd=YOUR_PASSWORD;database=CommunityTests";

        public static IDBExe Community() { return new DBExeMSSQL(COMMUNITY); }

        /// <summary>
        /// Every test keys its rows by fresh GUIDs like this one, so repeated runs never match each
        /// other's data.
        /// </summary>
        public static string New() { return GuidString.New(); }
    }
}
