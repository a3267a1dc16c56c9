/*
 * Checks every setting's default and that only synced settings carry the admin-only tag. Set
 * returns the value stored after assignment, so out-of-range input comes back changed: recoil 150
 * becomes 100 and zoom move speed 0 becomes 10. A magnification of 2.5 is kept as given.
 */
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace ImprovedCrossbows.Tests
{
    public class StartTests : World
    {
        [Fact]
        public void LoadedPluginBindsItsSettingsWithRangesAndSyncFlags()
        {
            foreach (var setting in Settings)
            {
                ConfigEntryBase entry = Plugin.Config[setting.Section, setting.Key];
                Assert.Equal(setting.Default, entry.DefaultValue);
                Assert.Equal(setting.Synced, entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly));
            }

            Assert.Equal(100, Set("PercentRecoil", 150));
            Assert.Equal(10, Set("PercentMoveSpeedWhileZooming", 0));
            Assert.Equal(1.5f, Set("ZoomMagnification", 5f));
            Assert.Equal(2.5f, Set("ZoomMagnification", 2.5f));
        }
    }
}
