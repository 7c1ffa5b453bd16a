using System.IO;
using Microsoft.Win32;
using Sytetro.Data.CommunityCore;
using Xunit;
using static CALLANO.Tests.WorkingDirectory;

namespace CALLANO.Tests.Data
{
    // 023 CommunityLicense against the Center server stand-in that test.sh starts (stubs/CenterServer on 127.0.0.1:80, where
    // the shipped _resources/preference.xml points /app/CommunityCode/AgentService). The stand-in refuses every machine.
    [Collection(WorkingDirectory.Name)]
    public class CommunityLicenseTests
    {
        const string OFFLINE = @"Software\Sytetro\OffLine";

        [Fact]
        public void CenterRefusesEveryMachine()
        {
            // the offline cache's place in HKCU, empty: a refusal removes it
            Registry.CurrentUser.CreateSubKey(OFFLINE).Close();

            string message;
            CommunityLicense license = CommunityLicense.GetCommunityByMachine("TP100001", "BFEBFBFF000906EA", "WD-1234", "Center:1.0", out message);
            Assert.Equal(new object[] { "授權無效", null, System.DateTime.MinValue, false },
                new object[] { message, license.Community, license.InvalidTime, license.FromOffline });
            Assert.Null(Registry.CurrentUser.OpenSubKey(OFFLINE));

            string conn;
            license = CommunityLicense.GetCommunityLicense2(null, "BFEBFBFF000906EA", "WD-1234", "Center:1.0", out conn, out message);
            Assert.Equal(new object[] { "授權無效", null, "" }, new object[] { message, license.Community, conn });

            Assert.Empty(CommunityLicense.GetCommunitiesByMachine("BFEBFBFF000906EA", "WD-1234", "Center:1.0"));
        }

        [Fact]
        public void UnreachableCenterAndNoOfflineCacheGiveNothing()
        {
            // the Center host set to an address of this machine where nothing listens
            string dir = NewDirectory();
            Resource(dir, "preference.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><app><CommunityCode><AgentService>127.0.0.2</AgentService></CommunityCode></app>");

            Assert.Equal("True|True|0", Run(dir, () =>
            {
                string message;
                CommunityLicense license = CommunityLicense.GetCommunityByMachine("TP100001", "BFEBFBFF000906EA", "WD-1234", "Center:1.0", out message);
                Result(license == null, message.StartsWith("線上授權失敗，嘗試取得離線授權"),
                    CommunityLicense.GetCommunitiesByMachine("BFEBFBFF000906EA", "WD-1234", "Center:1.0").Length);
            }));
            Directory.Delete(dir, true);
        }
    }
}
