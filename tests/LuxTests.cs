using System;
using Xunit;

namespace MuteApp.Tests
{
    public class LuxTests
    {
        // LuxControl is internal, and Mono cannot read the program's InternalsVisibleTo beside
        // its WPF ThemeInfo attribute, so the test reaches it through reflection.
        private static readonly Type LuxControlType = typeof(LuxPatterns).Assembly.GetType("MuteApp.lux.LuxControl", true);

        private static bool Ask(object control, string method)
        {
            return (bool)LuxControlType.GetMethod(method).Invoke(control, null);
        }

        [Fact]
        public void PatternsAreFoundById()
        {
            var patterns = new LuxPatterns();

            Assert.Equal("Police", patterns.GetPatternById(5).Title);
            Assert.Null(patterns.GetPatternById(999));
        }

        [Fact]
        public void NoDeviceAttachedAfterScan()
        {
            var control = LuxControlType.GetProperty("Instance").GetValue(null);
            LuxControlType.GetMethod("Scan").Invoke(control, null);

            Assert.False(Ask(control, "DeviceFound"));
            Assert.False(Ask(control, "HasMute"));
            Assert.False(Ask(control, "GetCachedMuteButtonDown"));
        }
    }
}
