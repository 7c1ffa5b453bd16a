/*
 * Checks that EnumDescription maps a SYNCLogState value to its DescriptionAttribute text and a
 * text back to its value, and that a text with no matching value throws ArgumentException.
 */
using System;
using System.ComponentModel;
using Sytetro.EnumUtility;
using Xunit;

namespace CALLANO.Tests
{
    public class EnumDescriptionTests
    {
        [Fact]
        public void DescriptionsBothWays()
        {
            Assert.Equal("失敗", EnumDescription.GetDescription<DescriptionAttribute>(SYNCLogState.Fail));
            Assert.Equal(SYNCLogState.SYNCSuccess, EnumDescription.GetValueFromDescription<SYNCLogState>("同步成功"));
            Assert.Throws<ArgumentException>(() => EnumDescription.GetValueFromDescription<SYNCLogState>("nothing"));
        }
    }
}
