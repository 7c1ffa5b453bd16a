/*
 * Feeds fixed community identifiers and codes to ModeUtility and checks the switches, food token
 * count and token-name text it returns for each, including null.
 */
using Sytetro.Mode;
using Xunit;

namespace CALLANO.Tests
{
    public class ModeUtilityTests
    {
        /// <summary>
        /// The all-lowercase row is the first row's identifier in lower case, yet it gets the
        /// defaults, so matching is case-sensitive; null also gets the defaults.
        /// </summary>
        [Theory]
        [InlineData("FF3yJoVVY0OHyUma0dSdsQ", true, false, 2, "回饋點數;加購點數;點數")]
        [InlineData("-PiidXqkDkieA7xZ4L-s9A", true, false, 2, "回饋點數;加購點數;點數")]
        [InlineData("e_ciTAYjMUm_1M82cBMeUg", false, true, 1, "[回饋點數];[加購點數];[點數]")]
        [InlineData("8fYmsDxqBkO_xQIosQVlYQ", false, true, 2, "回饋點數;加購點數;點數")]
        [InlineData("EF4QbcSgPUCSMxKVyDSvNA", false, false, 1, "回饋點數;建商回饋點數;點數")]
        [InlineData("z6rxc-vAFkaAh-K3-QId1Q", false, false, 1, "回饋點數;加購點數;點數")]
        [InlineData("ff3yjovvy0ohyuma0dsdsq", false, false, 2, "回饋點數;加購點數;點數")]
        [InlineData(null, false, false, 2, "回饋點數;加購點數;點數")]
        public void CommunitySwitches(string guid, bool office, bool school, int tokenForFood, string tokenNames)
        {
            Assert.Equal(office, ModeUtility.isOfficeBuilding(guid));
            Assert.Equal(school, ModeUtility.isPlatformSchool(guid));
            Assert.Equal(tokenForFood, ModeUtility.TokenForFood(guid));
            Assert.Equal(tokenNames, ModeUtility.TokenNameForFood(guid));
        }

        /// <summary>
        /// Only the two codes listed as true turn the import/export display on; a code one digit
        /// away from the first does not.
        /// </summary>
        [Theory]
        [InlineData("NTP220001", true)]
        [InlineData("NTP251002", true)]
        [InlineData("NTP220002", false)]
        public void MovableDeviceImportExportIsShownForTwoCommunities(string code, bool shown)
        {
            Assert.Equal(shown, ModeUtility.isMovableDeviceImportExportDisplay(code));
        }

        [Fact]
        public void ServiceCenterNameOfNoCommunityIsTheDefault()
        {
            // With null for both arguments the fixed default name comes back instead of an
            // exception.
            Assert.Equal("管理中心", ModeUtility.getServiceCenterName(null, null));
        }
    }
}
