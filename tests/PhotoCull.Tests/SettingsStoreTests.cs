/*
 * Tests for SettingsStore: values round-trip through settings.ini under AppDataDir, and LoadZoom
 * handles hand-written values that are out of range or unknown.
 */
using System.IO;
using Xunit;

namespace PhotoCull.Tests
{
    public class SettingsStoreTests
    {
        // settings.ini：RAW 归档方式、最近文件夹、放大设置存了再读回来
        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            // The folder itself is unused; creating it runs TempFolder's static constructor, which
            // points XDG_CONFIG_HOME at the test Home.
            using (new TempFolder())
            {
                SettingsStore.SaveMoveRaw(true);
                SettingsStore.SaveLastFolder("/cards/100CANON");
                SettingsStore.SaveZoom(82, "slow", "4:3");

                Assert.True(SettingsStore.LoadMoveRaw());
                Assert.Equal("/cards/100CANON", SettingsStore.LoadLastFolder());
                ZoomSettings zoom = SettingsStore.LoadZoom();
                Assert.Equal(82, zoom.MaxPercent);
                Assert.Equal("slow", zoom.SpeedKey);
                Assert.Equal("4:3", zoom.FrameRatio);

                SettingsStore.SaveMoveRaw(false);
                Assert.False(SettingsStore.LoadMoveRaw());
                // Saving MoveRaw again leaves LastFolder intact, so each save updates its own key
                // and keeps the others.
                Assert.Equal("/cards/100CANON", SettingsStore.LoadLastFolder());
            }
        }

        // 越界的尺寸钳到 50-100，不认识的速度 / 比例保持默认
        [Fact]
        public void ZoomValuesOutOfRangeAreClampedOrKeepDefaults()
        {
            using (new TempFolder())
            {
                // The directory is created here because the test writes settings.ini by hand,
                // before any save.
                Directory.CreateDirectory(SettingsStore.AppDataDir);
                string ini = Path.Combine(SettingsStore.AppDataDir, "settings.ini");

                File.WriteAllText(ini, "ZoomMaxPercent=20\nZoomSpeed=turbo\nZoomFrameRatio=5:4\n");
                ZoomSettings low = SettingsStore.LoadZoom();
                Assert.Equal(50, low.MaxPercent);
                Assert.Equal("fast", low.SpeedKey);
                Assert.Equal("original", low.FrameRatio);

                // This file has no ZoomFrameRatio line, and the speed value is expected back
                // trimmed and lower-cased as veryfast.
                File.WriteAllText(ini, "ZoomMaxPercent=150\nZoomSpeed= VeryFast \n");
                ZoomSettings high = SettingsStore.LoadZoom();
                Assert.Equal(100, high.MaxPercent);
                Assert.Equal("veryfast", high.SpeedKey);
            }
        }
    }
}
