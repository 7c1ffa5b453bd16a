/*
 * Tests CALDERIX.Utility's strings, language and preferences, each against a fresh working
 * directory from the WorkingDirectory helpers. Resource places a named file in the directory. Run
 * executes code there and returns what Result joined with "|". The collection attribute keeps
 * these tests from running in parallel with others in the same collection. Two Run calls on one
 * directory stand for two starts of a program, so what the first saves must come back from disk in
 * the second.
 */
using System;
using System.IO;
using System.Xml;
using CALDERIX.Utility;
using Xunit;
using static CALLANO.Tests.WorkingDirectory;

namespace CALLANO.Tests
{
    [Collection(WorkingDirectory.Name)]
    public class CalderixUtilityTests
    {
        /// <summary>
        /// Sets locale en and region US, which brings the strings-en and strings-en-US files into
        /// play.
        /// </summary>
        const string Language = "<muf><language locate=\"en\" region=\"US\"/></muf>";

        [Fact]
        public void StringsAndLanguageComeFromResources()
        {
            var dir = NewDirectory();
            Resource(dir, "language.xml", Language);
            Resource(dir, "strings.xml", "<value><string name=\"hello\" value=\"Hello\"/><string name=\"greet\" value=\"Hi {0}\"/>"
                + "<string name=\"pair\" value=\"{0} and {1}, {0}\"/></value>");

            // Placeholders are filled by position, and {0} may repeat. The unknown name "none"
            // gives an empty string, which is why the expected text ends in "|".
            Assert.Equal("en|US|Hello|Hi Ann|tea and cake, tea|", Run(dir, () => Result(LanguageUtility.Locate, LanguageUtility.Region,
                StringUtility.String("hello"), StringUtility.String("greet", "Ann"), StringUtility.String("pair", "tea", "cake"), StringUtility.String("none"))));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LanguageFilesOverrideInOrderAndOtherElementsAreSkipped()
        {
            var dir = NewDirectory();
            Resource(dir, "language.xml", Language);
            Resource(dir, "strings.xml", "<value><group><string name=\"hidden\" value=\"x\"/></group><string name=\"color\" value=\"base\"/>"
                + "<string name=\"title\" value=\"base\"/></value>");
            Resource(dir, "strings-en.xml", "<value><string name=\"color\" value=\"colour\"/><string name=\"title\" value=\"Title\"/></value>");
            Resource(dir, "strings-en-US.xml", "<value><string name=\"color\" value=\"color\"/></value>");

            // strings-en-US overrides strings-en, which overrides strings.xml: color comes from
            // en-US and title from en. A string nested inside another element is not read, so
            // "hidden" comes back empty.
            Assert.Equal("color|Title|", Run(dir, () => Result(StringUtility.String("color"), StringUtility.String("title"), StringUtility.String("hidden"))));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ShippedResourcesLetAProgramStart()
        {
            // Runs in the test output directory with its shipped resources; the stored preference
            // value wins over the default passed in.
            Assert.Equal("zh|TW|掛號|127.0.0.1", Run(AppDomain.CurrentDomain.BaseDirectory, () => Result(LanguageUtility.Locate,
                LanguageUtility.Region, StringUtility.String("post/type0"), Pref.GetString("/app/CommunityCode/AgentService", "license-api.example"))));
        }

        [Fact]
        public void PrefSavesValuesThatTheNextStartReadsBack()
        {
            var dir = NewDirectory();
            Resource(dir, "preference.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><app><CommunityCode><AgentService>center.example</AgentService></CommunityCode></app>");

            Run(dir, () =>
            {
                Pref.SetString("/app/CommunityCode/AgentService", "127.0.0.1");
                // Bare names such as AutoUpdate and Port are stored under /app, as the later reads
                // with /app/ paths show.
                Pref.SetBoolean("AutoUpdate", true);
                Pref.SetInteger("Port", 8080);
                // Nothing persists without Save; the second Run must read the values from the
                // saved file, with the boolean coming back as True.
                Pref.Save();
            });

            Assert.Equal("127.0.0.1|True|8080", Run(dir, () => Result(Pref.GetString("/app/CommunityCode/AgentService", null),
                Pref.GetBoolean("/app/AutoUpdate", false), Pref.GetInteger("/app/Port", 0))));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PrefWithoutAPreferenceFileSavesValuesThatTheNextStartReadsBack()
        {
            var dir = NewDirectory();
            // Only an empty _resources folder exists, so Save has to create the preference file
            // itself.
            Directory.CreateDirectory(Path.Combine(dir, "_resources"));

            Run(dir, () =>
            {
                Pref.SetInteger("Port", 8080);
                Pref.Save();
            });

            Assert.Equal("8080", Run(dir, () => Result(Pref.GetInteger("/app/Port", 0))));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PrefGivesDefaultsForMissingValuesAndRejectsBadOnes()
        {
            var dir = NewDirectory();
            Resource(dir, "preference.xml", "<app><Flag>yes</Flag><Count>many</Count><Empty/></app>");

            // A missing path gives its default, and an empty element also gives its default
            // (true). A non-boolean or non-integer text throws, with a message that names the bad
            // value.
            Assert.Equal("d|True|7|無效的布林值：yes|無效的整數值：many", Run(dir, () =>
            {
                string flag, count;
                // Each failure's message is caught into a string so that all five outcomes fit
                // into one Result.
                try { Pref.GetBoolean("Flag", false); flag = "no error"; } catch (Exception e) { flag = e.Message; }
                try { Pref.GetInteger("Count", 0); count = "no error"; } catch (Exception e) { count = e.Message; }
                Result(Pref.GetString("/app/None", "d"), Pref.GetBoolean("Empty", true), Pref.GetInteger("/app/None", 7), flag, count);
            }));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UISettingIsWrittenAtOnceAndReadAtTheNextStart()
        {
            var dir = NewDirectory();
            Directory.CreateDirectory(Path.Combine(dir, "_resources"));

            // SetStringFromUISetting writes setting.xml at once; no Save is called.
            Run(dir, () => Pref.SetStringFromUISetting("Theme", "dark"));
            var written = new XmlDocument();
            written.LoadXml(File.ReadAllText(Path.Combine(dir, "_resources", "setting.xml")));

            // A newly made setting.xml also holds AutoLock set to false next to the value that was
            // set.
            Assert.Equal("false|dark", written.SelectSingleNode("/app/AutoLock").InnerText + "|" + written.SelectSingleNode("/app/Theme").InnerText);
            Assert.Equal("dark", Run(dir, () => Result(Pref.GetStringFromUISetting("/app/Theme", "none"))));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UISettingWithoutXmlDeclarationKeepsItsValuesAcrossStarts()
        {
            var dir = NewDirectory();
            Resource(dir, "setting.xml", "<app><AutoLock>true</AutoLock></app>");

            Run(dir, () => Pref.SetStringFromUISetting("Theme", "dark"));

            // An existing file without an XML declaration keeps AutoLock true after the write.
            Assert.Equal("true|dark", Run(dir, () => Result(Pref.GetStringFromUISetting("/app/AutoLock", "none"),
                Pref.GetStringFromUISetting("/app/Theme", "none"))));
            Directory.Delete(dir, true);
        }
    }
}
