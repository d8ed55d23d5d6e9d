/*
 * Tests for ArchiveStore. Each test builds a done tree or an exceptions file inside its own
 * TempFolder, then calls Scan, WriteExceptions or ReadExceptions and checks the resulting batches,
 * per-photo lookups and exception set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PhotoCull.Tests
{
    public class ArchiveStoreTests
    {
        // done 根下的文件归「done（默认）」，子文件夹各成一个批次
        [Fact]
        public void ScanGroupsDoneFilesIntoBatches()
        {
            using (var t = new TempFolder())
            {
                t.File("done/A.jpg");
                t.File("done/A.CR2");
                t.File("done/客户/B.NEF");
                t.File("done/客户/C.jpg");
                // readme.txt is neither an image nor a RAW, so the 客户 batch counts only B.NEF and
                // C.jpg and gets FileCount 2.
                t.File("done/客户/readme.txt");

                ArchiveState st = ArchiveStore.Scan(t.Path);

                Assert.Equal(new[] { "done（默认）", "客户" }, st.Batches.Select(b => b.Name).OrderBy(n => n, StringComparer.Ordinal));
                ArchiveBatchInfo root = st.Batches.Single(b => b.Name == "done（默认）");
                Assert.Equal(Path.Combine(t.Path, "done"), root.Folder);
                Assert.Equal(2, root.FileCount);
                Assert.Equal(new[] { "A" }, root.Bases);
                ArchiveBatchInfo sub = st.Batches.Single(b => b.Name == "客户");
                Assert.Equal(2, sub.FileCount);
                Assert.Equal(new[] { "B", "C" }, sub.Bases.OrderBy(b => b, StringComparer.Ordinal));
                // Looking up lowercase "a" finds photo A, so ByBase ignores case, and A's JPG and
                // CR2 share one entry.
                ArchivePhotoInfo a = st.ByBase["a"];
                Assert.Equal("done（默认）", a.Batch);
                Assert.Single(a.JpgPaths);
                Assert.Single(a.RawPaths);
                Assert.Equal(Path.Combine(t.Path, "done", "客户"), st.ByBase["B"].DestFolder);
            }
        }

        // 恢复的照片记在 .photocull-exceptions；清空后文件被删掉
        [Fact]
        public void ExceptionsRoundTripAndEmptySetRemovesTheFile()
        {
            using (var t = new TempFolder())
            {
                ArchiveStore.WriteExceptions(t.Path, new HashSet<string> { "IMG_2", "IMG_1" });

                Assert.Equal(new[] { "IMG_1", "IMG_2" }, ArchiveStore.ReadExceptions(t.Path).OrderBy(n => n, StringComparer.Ordinal));
                // Scan also exposes the exceptions set, and the lowercase lookup shows that this
                // set ignores case too.
                Assert.Contains("img_1", ArchiveStore.Scan(t.Path).Exceptions);

                ArchiveStore.WriteExceptions(t.Path, new HashSet<string>());

                Assert.False(File.Exists(Path.Combine(t.Path, ArchiveStore.ExceptionsFileName)));
                // ReadExceptions on a missing file returns an empty set instead of failing.
                Assert.Empty(ArchiveStore.ReadExceptions(t.Path));
            }
        }
    }
}
