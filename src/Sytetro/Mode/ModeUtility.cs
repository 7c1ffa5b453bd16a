/*
 * Answers per-community settings by matching an identifier against fixed arrays and switch cases,
 * and reads one value from the central database. Each method stands alone, and the static arrays
 * are never changed after they are set. The one-argument service center overload opens its own
 * central session for callers who don't have one.
 */
namespace Sytetro.Mode
{
    using System;
    using System.Data;
    using Sytetro.Database;
    using Sytetro.Database.DbProvider;

    public class ModeUtility
    {
        private static string[] OfficeBuildingGUIDs = new string[] { "FF3yJoVVY0OHyUma0dSdsQ", "-PiidXqkDkieA7xZ4L-s9A" };
        private static string[] SchoolGUIDs = new string[] { "e_ciTAYjMUm_1M82cBMeUg", "8fYmsDxqBkO_xQIosQVlYQ" };

        public static bool isOfficeBuilding(string communityGuid)
        {
            // Matching is exact and case-sensitive; a null communityGuid matches no entry, so the
            // result is false.
            foreach (string str in OfficeBuildingGUIDs)
            {
                if (str.Equals(communityGuid))
                {
                    return true;
                }
            }
            return false;
        }

        public static string getServiceCenterName(string communityGuid)
        {
            // Opens a new central session on every call.
            return getServiceCenterName(communityGuid, CentralDB.NewSession());
        }

        public static string getServiceCenterName(string communityGuid, DbSession centralSession)
        {
            // A null identifier, a missing row and any exception all return the same default
            // title, so callers never see a failure.
            if (communityGuid == null)
            {
                return "管理中心";
            }
            try
            {
                // Reads Value from the single ExtentedData row whose ValueType is
                // "ServiceCenterTitle" and whose SourceGUID equals communityGuid.
                DataRow row = centralSession.QuerySingleDataRow("ExtentedData", new string[] { "Value" }, new string[] { "ValueType", "SourceGUID" }, new object[] { "ServiceCenterTitle", communityGuid });
                if (row == null)
                {
                    return "管理中心";
                }
                return row["Value"].ToString();
            }
            catch (Exception)
            {
                return "管理中心";
            }
        }

        public static int TokenForFood(string communityGuid)
        {
            // A null communityGuid goes to the default, so it returns 2; only the three listed
            // identifiers return 1.
            switch (communityGuid)
            {
                case "e_ciTAYjMUm_1M82cBMeUg":
                    return 1;

                case "z6rxc-vAFkaAh-K3-QId1Q":
                    return 1;

                case "EF4QbcSgPUCSMxKVyDSvNA":
                    return 1;
            }
            return 2;
        }

        public static string TokenNameForFood(string communityGuid)
        {
            switch (communityGuid)
            {
                case "e_ciTAYjMUm_1M82cBMeUg":
                    // Each result holds three names separated by semicolons; this community's
                    // names are bracketed.
                    return "[回饋點數];[加購點數];[點數]";

                case "EF4QbcSgPUCSMxKVyDSvNA":
                    return "回饋點數;建商回饋點數;點數";
            }
            return "回饋點數;加購點數;點數";
        }

        public static bool isMovableDeviceImportExportDisplay(string communityCode)
        {
            // Takes a community code, not a GUID; only these two codes return true.
            switch (communityCode)
            {
                case "NTP220001":
                case "NTP251002":
                    return true;
            }
            return false;
        }

        public static bool isPlatformSchool(string communityGuid)
        {
            // Uses the same exact, case-sensitive match as isOfficeBuilding.
            foreach (string str in SchoolGUIDs)
            {
                if (str.Equals(communityGuid))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
