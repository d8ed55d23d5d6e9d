/*
 * Tests for PhotoLibrary. Scan pairs the files in one folder by base name, Commit copies or moves
 * chosen photos into a done batch folder, and SafeBatchName cleans the batch name used for that
 * folder. The Commit tests call Scan first and pass its LibraryScan plus a subset of its Photos,
 * so the scan result is Commit's input.
 */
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
                // notes.txt is skipped and sub/IMG_4.jpg is not listed, so Scan looks only at the
                // top folder.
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
                // A RAW-only item's JpgPath holds its RAW file path rather than null.
                Assert.Equal(Path.Combine(t.Path, "IMG_3.NEF"), rawOnly.JpgPath);
                // Counts traced: JPG items are IMG_10 and IMG_2; the RAW-only item is IMG_3; RAW
                // files are CR2, dng and NEF; two of them match IMG_10's JPG; the NEF has no JPG.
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
            // The path under Home is never created, so Scan meets a missing folder.
            Assert.Throws<DirectoryNotFoundException>(() => PhotoLibrary.Scan(Path.Combine(TempFolder.Home, "missing")));
        }

        // 归档（CommitAsync 的调用方式）：复制模式、不归档 JPG → 有 RAW 的只放 RAW，只有 JPG 的放 JPG；再来一次全部跳过
        [Fact]
        public void CommitCopiesRawsAndJpgOnlyPhotosIntoBatchAndSkipsExisting()
        {
            using (var t = new TempFolder())
            {
                t.File("A.jpg");
                t.File("A.CR2");
                t.File("A.ARW");
                t.File("B.jpg");
                t.File("C.jpg");
                LibraryScan lib = PhotoLibrary.Scan(t.Path);
                // C is left out, so its JPG must stay outside the batch.
                var selected = lib.Photos.Where(p => p.BaseName != "C").ToList();
                var steps = new List<string>();

                // The progress callback gets a 1-based index, the total and a name; the test
                // records them as i/total.
                CommitSummary summary = PhotoLibrary.Commit(lib, selected, false, false, "客户 1",
                    (i, total, name) => steps.Add(i + "/" + total));

                string batch = Path.Combine(t.Path, "done", "客户 1");
                Assert.Equal(batch, summary.DoneFolder);
                // A's JPG is not copied because A has RAWs, while B has no RAW, so its JPG goes in
                // and is counted as NoRaw below.
                Assert.Equal(new[] { "A.ARW", "A.CR2", "B.jpg" }, Directory.GetFiles(batch).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                // The source CR2 is still present, so this run copied rather than moved.
                Assert.True(File.Exists(Path.Combine(t.Path, "A.CR2")));
                Assert.Equal(2, summary.SelectedPhotos);
                Assert.Equal(1, summary.JpgFiles);
                Assert.Equal(2, summary.RawFiles);
                Assert.Equal(1, summary.JpgCopied);
                Assert.Equal(2, summary.RawCopied);
                Assert.Equal(1, summary.NoRaw);
                Assert.Equal(0, summary.Moved);
                Assert.Equal(new[] { "1/3", "2/3", "3/3" }, steps);

                // A second identical run with a null callback finds all three targets already
                // present: SkippedExisting is 3, nothing is copied and there are no errors.
                CommitSummary again = PhotoLibrary.Commit(lib, selected, false, false, "客户 1", null);
                Assert.Equal(3, again.SkippedExisting);
                Assert.Equal(0, again.Copied);
                Assert.Empty(again.Errors);
            }
        }

        [Fact]
        public void CommitInMoveModeMovesTheFilesIntoDone()
        {
            using (var t = new TempFolder())
            {
                t.File("A.jpg");
                t.File("A.NEF");
                LibraryScan lib = PhotoLibrary.Scan(t.Path);

                CommitSummary summary = PhotoLibrary.Commit(lib, lib.Photos, true, true, "", null);

                // An empty batch name puts the files straight into done instead of a subfolder.
                Assert.Equal(Path.Combine(t.Path, "done"), summary.DoneFolder);
                Assert.Equal(1, summary.JpgMoved);
                Assert.Equal(1, summary.RawMoved);
                Assert.True(File.Exists(Path.Combine(t.Path, "done", "A.jpg")));
                Assert.True(File.Exists(Path.Combine(t.Path, "done", "A.NEF")));
                Assert.False(File.Exists(Path.Combine(t.Path, "A.jpg")));
                Assert.False(File.Exists(Path.Combine(t.Path, "A.NEF")));
            }
        }

        [Fact]
        public void CommitCountsPhotoWhoseFilesAreGoneAsNoFiles()
        {
            using (var t = new TempFolder())
            {
                string jpg = t.File("A.jpg");
                string raw = t.File("A.CR2");
                LibraryScan lib = PhotoLibrary.Scan(t.Path);
                File.Delete(jpg);
                File.Delete(raw);

                // The files are deleted after Scan, so Commit works from a stale list; the photo
                // counts as NoFiles and done is never created.
                CommitSummary summary = PhotoLibrary.Commit(lib, lib.Photos, false, true, "b", null);

                Assert.Equal(1, summary.NoFiles);
                Assert.Equal(0, summary.JpgFiles + summary.RawFiles);
                Assert.False(Directory.Exists(Path.Combine(t.Path, "done")));
            }
        }

        // 批次名不能把归档带出 done
        [Fact]
        public void SafeBatchNameKeepsTheBatchInsideDone()
        {
            // done need not exist here, because only path arithmetic is checked.
            string done = Path.Combine(TempFolder.Home, "card", "done");
            Assert.Equal("", PhotoLibrary.SafeBatchName(".."));
            Assert.Equal("", PhotoLibrary.SafeBatchName("  "));
            Assert.Equal("客户 1", PhotoLibrary.SafeBatchName("  客户 1  "));
            // Each name tries to leave done through parent segments, a rooted path, backslashes or
            // a NUL.
            foreach (string name in new[] { "../../x", "/etc", "a/../../b", "..\\..\\y", "x\0y" })
            {
                string safe = PhotoLibrary.SafeBatchName(name);
                Assert.NotEqual("", safe);
                Assert.DoesNotContain("/", safe);
                Assert.DoesNotContain("\0", safe);
                string full = Path.GetFullPath(Path.Combine(done, safe));
                // Appending the separator rules out a result equal to done itself, or a sibling
                // such as done2 that shares the prefix.
                Assert.StartsWith(done + Path.DirectorySeparatorChar, full);
            }
            // An 80-character name is cut to 60 characters.
            Assert.Equal(60, PhotoLibrary.SafeBatchName(new string('a', 80)).Length);
        }
    }
}
