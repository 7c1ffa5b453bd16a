using Sytetro.GuidUtility;
using Xunit;

namespace CALLANO.Tests
{
    public class GuidUtilityTests
    {
        [Fact]
        public void Md5()
        {
            Assert.Equal(32, HashString.ToMD5String("abc").Length);
        }
    }
}
