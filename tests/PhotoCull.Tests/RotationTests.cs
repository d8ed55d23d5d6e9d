/*
 * Tests for rotation state. RotationStore saves per-photo quarter turns in a file inside the
 * folder, and ImageLoader keeps a manual rotation per path; both tests check which angles survive.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PhotoCull.Tests
{
    public class RotationTests
    {
        // .photocull-rotations 只保存 90 / 180 / 270；全部转回 0 时文件删除
        [Fact]
        public void StoreKeepsOnlyQuarterTurns()
        {
            using (var t = new TempFolder())
            {
                RotationStore.Write(t.Path, new Dictionary<string, int> { { "A", 90 }, { "B", 180 }, { "C", 270 }, { "D", 45 }, { "E", 0 }, { "f=2.8", 90 } });
                // These hand-written lines test parsing: -90 comes back as 270, while 360, a
                // non-number and a line without = are dropped.
                File.AppendAllText(Path.Combine(t.Path, RotationStore.FileName), "F=-90\nG=360\nH=abc\nbroken\n");

                Dictionary<string, int> read = RotationStore.Read(t.Path);

                // Five entries remain (A, B, C, f=2.8 and F), while D at 45, E at 0, G, H and the
                // broken line are gone.
                Assert.Equal(5, read.Count);
                Assert.Equal(90, read["f=2.8"]);
                // Reading "a" finds the entry written as "A", so keys ignore case.
                Assert.Equal(90, read["a"]);
                Assert.Equal(180, read["B"]);
                Assert.Equal(270, read["C"]);
                Assert.Equal(270, read["F"]);

                RotationStore.Write(t.Path, new Dictionary<string, int>());

                Assert.False(File.Exists(Path.Combine(t.Path, RotationStore.FileName)));
                Assert.Empty(RotationStore.Read(t.Path));
            }
        }

        // RotateCurrent 交给 ImageLoader 的手动旋转：角度归一，0 即移除
        [Fact]
        public void ManualRotationIsNormalised()
        {
            // The file is never created; only the path string is used.
            string path = Path.Combine(TempFolder.Home, "rot", "A.jpg");
            ImageLoader.SetManualRotation(path, -90);
            Assert.Equal(270, ImageLoader.GetManualRotation(path));
            ImageLoader.SetManualRotation(path, 450);
            Assert.Equal(90, ImageLoader.GetManualRotation(path));
            ImageLoader.SetManualRotation(path, 45);
            Assert.Equal(0, ImageLoader.GetManualRotation(path));
            ImageLoader.SetManualRotation(path, 180);
            // Setting 360 over an existing 180 clears the entry rather than adding to it.
            ImageLoader.SetManualRotation(path, 360);
            Assert.Equal(0, ImageLoader.GetManualRotation(path));
        }
    }
}
