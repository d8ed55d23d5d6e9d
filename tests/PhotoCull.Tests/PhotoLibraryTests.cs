using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PhotoCull.Tests
{
    public class PhotoLibraryTests
    {
        // 打开文件夹：JPG 按文件名配 RAW，RAW-only 也列出，LoadFolder / UpdateTop 用的计数
        [Fact]
        public void ScanPairsJpgWithRawByNameAndCounts()
        {
            using (var t = new TempFolder())
            {
                t.File("IMG_10.JPG");
                t.File("IMG_10.CR2");
                t.File("IMG_10.dng");
                t.File("IMG_2.jpg");
                t.File("IMG_3.NEF");
                t.File("notes.txt");
                t.File("sub/IMG_4.jpg");

                LibraryScan lib = PhotoLibrary.Scan(t.Path);

                Assert.Equal(new[] { "IMG_10", "IMG_2", "IMG_3" }, lib.Photos.Select(p => p.BaseName).OrderBy(b => b, StringComparer.Ordinal));
                PhotoItem paired = lib.Photos.Single(p => p.BaseName == "IMG_10");
                Assert.True(paired.HasJpg);
                Assert.Equal("IMG_10.JPG", paired.FileName);
                Assert.Equal(new[] { "IMG_10.CR2", "IMG_10.dng" }, paired.RawPaths.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                PhotoItem rawOnly = lib.Photos.Single(p => p.BaseName == "IMG_3");
                Assert.True(rawOnly.IsRawOnly);
                Assert.False(rawOnly.HasJpg);
                Assert.Equal(Path.Combine(t.Path, "IMG_3.NEF"), rawOnly.JpgPath);
                Assert.Equal(2, lib.JpgItemCount);
                Assert.Equal(1, lib.RawOnlyItemCount);
                Assert.Equal(3, lib.RawFileCount);
                Assert.Equal(2, lib.MatchedRawCount);
                Assert.Equal(1, lib.RawWithoutJpgCount);
            }
        }

        [Fact]
        public void ScanOfMissingFolderThrows()
        {
            Assert.Throws<DirectoryNotFoundException>(() => PhotoLibrary.Scan(Path.Combine(TempFolder.Home, "missing")));
        }
    }
}
