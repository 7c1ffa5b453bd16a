/*
 * Checks the Sytetro.GuidUtility helpers against fixed expected strings: short GUID strings, MD5
 * and SHA digests, and Chinese numeral text.
 */
using Sytetro.GuidUtility;
using Xunit;

namespace CALLANO.Tests
{
    public class GuidUtilityTests
    {
        [Fact]
        public void ShortGuidsAreUrlSafe()
        {
            var guid = GuidString.New();

            // A short GUID is 22 characters and holds neither '+' nor '/'.
            Assert.Equal(22, guid.Length);
            Assert.DoesNotContain("+", guid);
            Assert.DoesNotContain("/", guid);
            Assert.Equal("ABEiM0RVZneImaq7zN3u_w", GuidString.ConvertToNew("00112233-4455-6677-8899-AABBCCDDEEFF"));
            // Text that is not a GUID comes back unchanged.
            Assert.Equal("short", GuidString.ConvertToNew("short"));
        }

        [Fact]
        public void Hashes()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HashString.ToMD5String("abc"));
            // With true as the second argument the expected digest is upper-case hex; the MD5
            // result above is lower-case.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", HashString.ToSHAString("abc", true));
        }

        [Theory]
        [InlineData("10203.45", false, "一萬零二百零三又四分五厘")]
        [InlineData("100000000", true, "壹億")]
        [InlineData("-12.5", false, "負一十二又五分")]
        public void ChineseNumerals(string number, bool upper, string expected)
        {
            Assert.Equal(expected, NumberString.ToChinese(number, upper));
        }
    }
}
