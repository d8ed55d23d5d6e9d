/*
 * Turns one card folder into a list of logical photos and later copies or moves the chosen ones
 * into done. Scan reads only the top level, pairs each JPG with RAW files of the same
 * extension-less name, makes unpaired RAW groups RAW-only items and sorts everything naturally.
 * Commit takes a selection of those items and decides per photo which files to queue. It then
 * removes duplicate sources, creates the target folder once and processes files in order,
 * reporting progress and tallying outcomes into a CommitSummary. NaturalStringComparer supplies
 * digit-aware ordering through the Windows shell API.
 */
using System;
using System.Collections.Generic;
using System.IO;



namespace PhotoCull
{
    // 单张照片（按同名 JPG 唯一）
    public class PhotoItem
    {
        public string JpgPath;
        public string JpgName { get { return FileName; } }
        /// <summary>
        /// Scan sorts this naturally; for a RAW-only item it holds the whole group and JpgPath
        /// points at its first entry.
        /// </summary>
        public List<string> RawPaths = new List<string>();
        public string FileName;
        public string BaseName;
        public bool Selected;      // 是否进入 done
        public bool HasJpg;        // true=有 JPG；false=RAW-only
        public bool IsRawOnly;     // 是否仅有 RAW
        // ---------- 归档状态（由 ArchiveStore 扫描 done 子文件夹填充） ----------
        public bool Archived;            // done 子文件夹里已有该照片
        public string ArchiveBatch;      // 归档批次名；空=未归档
        public string ArchiveDest;       // 实际落盘目录（仅 Archived=true 时有意义）
        public bool FromDone;            // 本次扫描就来自 done 文件夹
    }

    // 文件夹扫描结果（一张卡 = 一个文件夹）
    public class LibraryScan
    {
        public string Folder;             // 卡根目录 D:\DCIM\100CANON
        public int RawFileCount;          // RAW 文件数量（按文件计）
        /// <summary>
        /// Counted per RAW file; a RAW group attached to two JPGs with the same base name, such as
        /// .jpg and .jpeg, is counted once for each JPG.
        /// </summary>
        public int MatchedRawCount;       // 有 JPG 配对的 RAW 文件数量
        public int RawWithoutJpgCount;    // RAW-only 的 RAW 文件数量
        public int JpgItemCount;          // 按 JPG 为单位的照片数量（有 JPG 的）
        public int RawOnlyItemCount;      // RAW-only 的逻辑照片数量
        public List<PhotoItem> Photos = new List<PhotoItem>();
    }

    // 提交（commit）结果汇总 → 界面弹窗用
    public class CommitSummary
    {
        public int SelectedPhotos;
        public int JpgFiles;
        public int RawFiles;
        /// <summary>
        /// Once the target folder exists, Copied, Moved, SkippedExisting and Errors together
        /// account for every queued file, so their sum equals JpgFiles plus RawFiles.
        /// </summary>
        public int Copied;
        public int Moved;
        public int SkippedExisting;
        public int JpgCopied;
        public int JpgMoved;
        public int JpgSkipped;
        public int RawCopied;
        public int RawMoved;
        public int RawSkipped;
        public int NoRaw;          // 没有可用 RAW（仅归档 JPG）
        public int NoJpg;          // 没有 JPG（仅归档 RAW）
        /// <summary>
        /// Counted per selected photo; a photo with neither file goes only into NoFiles, never into
        /// NoRaw or NoJpg.
        /// </summary>
        public int NoFiles;        // 无任何可提交文件
        public string DoneFolder;
        public string BatchName;   // 本次归档批次名（空=done 根下）
        /// <summary>
        /// When set, nothing was copied or moved and the outcome counters stay zero, though
        /// JpgFiles and RawFiles still show what was queued.
        /// </summary>
        public bool DoneFolderFailed;
        public string DoneFolderError;
        public readonly List<string> Errors = new List<string>();   // 复制/移动失败项
    }

    // JPG+RAW 扫描 / commit 逻辑
    public static class PhotoLibrary
    {
        public static readonly string[] JpgExtensions = { ".jpg", ".jpeg", ".jpe", ".jfif" };
        public static readonly string[] RawExtensions = {
            ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".sr2", ".srf", ".raf",
            ".orf", ".rw2", ".raw", ".dng", ".pef", ".srw", ".rwl", ".3fr",
            ".iiq", ".x3f", ".mef", ".erf", ".mos", ".kdc", ".dcr", ".dcs"
        };

        /// <summary>
        /// Keyed on the extension with its dot and ignoring case, so .JPG and .Cr3 match, and a
        /// path without an extension never does.
        /// </summary>
        static readonly HashSet<string> JpgSet = new HashSet<string>(JpgExtensions, StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> RawSet = new HashSet<string>(RawExtensions, StringComparer.OrdinalIgnoreCase);

        public static bool IsJpg(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path);
            return JpgSet.Contains(ext);
        }

        public static bool IsRaw(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path);
            return RawSet.Contains(ext);
        }

        // 扫描：只看文件夹顶层 JPG/RAW，不递归
        public static LibraryScan Scan(string folder)
        {
            // Unlike ArchiveStore.Scan, this throws on a missing folder or a listing failure,
            // wrapping the latter in IOException, so callers must catch.
            if (string.IsNullOrEmpty(folder)) throw new ArgumentNullException("folder");
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("文件夹不存在：" + folder);

            var ls = new LibraryScan();
            ls.Folder = folder;

            string[] all;
            try
            {
                all = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                throw new IOException("无法读取文件夹：" + ex.Message, ex);
            }

            var jpgPaths = new List<string>();
            // 按 basename 收集 RAW（可能多格式）
            var rawByBase = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (string path in all)
            {
                string ext = Path.GetExtension(path);
                if (JpgSet.Contains(ext))
                {
                    jpgPaths.Add(path);
                }
                else if (RawSet.Contains(ext))
                {
                    ls.RawFileCount++;
                    string baseName = Path.GetFileNameWithoutExtension(path);
                    List<string> list;
                    if (!rawByBase.TryGetValue(baseName, out list))
                    {
                        list = new List<string>();
                        rawByBase[baseName] = list;
                    }
                    list.Add(path);
                }
            }

            // JPG 名称排序（自然排序）
            jpgPaths.Sort(new NaturalStringComparer());

            // Holds only bases that had a RAW match, which is what the RAW-only pass below skips;
            // JPGs without RAW need no entry because they have no group.
            var emittedBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 先处理有 JPG 的（单一 JPG-based 列表；图片预览就用这个列表）
            foreach (string jpg in jpgPaths)
            {
                var pi = new PhotoItem();
                pi.JpgPath = jpg;
                pi.FileName = Path.GetFileName(jpg);
                pi.BaseName = Path.GetFileNameWithoutExtension(jpg);
                pi.HasJpg = true;
                pi.IsRawOnly = false;

                List<string> rawList;
                if (rawByBase.TryGetValue(pi.BaseName, out rawList))
                {
                    rawList.Sort(new NaturalStringComparer());
                    pi.RawPaths.AddRange(rawList);
                    emittedBases.Add(pi.BaseName);
                    ls.MatchedRawCount += rawList.Count;
                }

                ls.JpgItemCount++;
                ls.Photos.Add(pi);
            }

            // 再处理只有 RAW 的分组
            foreach (var kv in rawByBase)
            {
                string baseName = kv.Key;
                if (emittedBases.Contains(baseName)) continue;

                var rawList = kv.Value;
                rawList.Sort(new NaturalStringComparer());

                var pi = new PhotoItem();
                // After the natural sort IMG_5.CR3 comes before IMG_5.DNG, so the first RAW names
                // the item; HasJpg false keeps Commit from queuing this path as a JPG.
                pi.JpgPath = rawList[0]; // 只是为了让名称非空，不当成真实 JPG 显示
                pi.FileName = Path.GetFileName(rawList[0]);
                pi.BaseName = baseName;
                pi.HasJpg = false;
                pi.IsRawOnly = true;
                pi.RawPaths.AddRange(rawList);

                ls.RawOnlyItemCount++;
                ls.RawWithoutJpgCount += rawList.Count;
                ls.Photos.Add(pi);
            }

            // 整体按 BaseName 自然排序（混排时更稳定）
            ls.Photos.Sort(delegate(PhotoItem a, PhotoItem b)
            {
                int c = NaturalStringComparer.Instance.Compare(a.BaseName, b.BaseName);
                if (c != 0) return c;
                return NaturalStringComparer.Instance.Compare(a.FileName, b.FileName);
            });

            return ls;
        }

        // 清理用户输入的批次文件夹名（去掉 Windows 非法字符、路径分隔符、首尾空白）
        public static string SafeBatchName(string name)
        {
            // Example: '  ../My:Batch. ' loses the invalid '/' and ':' to give '..MyBatch.', then
            // the edge trim of dots leaves 'MyBatch'; an empty result means the done root.
            if (string.IsNullOrEmpty(name)) return "";
            string n = name.Trim();
            var bad = Path.GetInvalidFileNameChars();
            for (int i = 0; i < bad.Length; i++)
                n = n.Replace(bad[i].ToString(), "");
            // 顺带去掉 . / \ 与首尾空白，避免建出奇怪的名字或把 done 跳出去
            n = n.Trim().Trim(new[] { '.', ' ', '\\', '/' });
            // The result is then cut to 60 characters and trimmed again so the cut cannot leave
            // trailing spaces.
            if (n == "." || n == "..") return "";
            if (n.Length > 60) n = n.Substring(0, 60).Trim();
            return n;
        }

        // commit：把 JPG + 配对 RAW 复制/移动到 done
        // archiveJpg=false 时，当同名照片存在有效 RAW，就不归档 JPG。
        public static CommitSummary Commit(LibraryScan scan, IList<PhotoItem> selected, bool moveFiles, bool archiveJpg, string batchName,
                                           Action<int, int, string> progress)
        {
            var summary = new CommitSummary();
            // A null scan yields an all-zero summary with no folder; a null selection gives zero
            // selected photos and no jobs, so nothing is created.
            if (scan == null) return summary;

            summary.SelectedPhotos = selected == null ? 0 : selected.Count;

            string safeBatch = SafeBatchName(batchName);
            summary.BatchName = safeBatch;

            string donePath = Path.Combine(scan.Folder, "done");
            // The target is done under the card folder or a sanitized subfolder of it, the same
            // layout ArchiveStore.Scan reads back as batches.
            string destDir = string.IsNullOrEmpty(safeBatch) ? donePath : Path.Combine(donePath, safeBatch);
            summary.DoneFolder = destDir;

            var jobs = new List<FileJob>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (selected != null)
            {
                foreach (var p in selected)
                {
                    var validRaws = new List<string>();
                    if (p.RawPaths != null)
                    {
                        for (int r = 0; r < p.RawPaths.Count; r++)
                        {
                            string rp = p.RawPaths[r];
                            // Existence is checked now, so files deleted or moved since the scan
                            // drop out here instead of failing later.
                            if (!string.IsNullOrEmpty(rp) && File.Exists(rp))
                                validRaws.Add(rp);
                        }
                    }

                    bool jpgValid = p.HasJpg && !string.IsNullOrEmpty(p.JpgPath) && File.Exists(p.JpgPath);

                    if (!jpgValid && validRaws.Count == 0)
                    {
                        summary.NoFiles++;
                        continue;
                    }
                    if (!jpgValid) summary.NoJpg++;
                    if (validRaws.Count == 0) summary.NoRaw++;

                    // With archiveJpg false the JPG is only a fallback: IMG_1.jpg with IMG_1.CR3
                    // queues only the CR3, while IMG_2.jpg with no RAW still queues the JPG.
                    bool queueJpg = jpgValid && (archiveJpg || validRaws.Count == 0);
                    bool queueRaw = validRaws.Count > 0;

                    if (queueJpg)
                        AddJob(jobs, seen, p.JpgPath, destDir, true);
                    if (queueRaw)
                    {
                        for (int i = 0; i < validRaws.Count; i++)
                            AddJob(jobs, seen, validRaws[i], destDir, false);
                    }
                }
            }

            // 实际表内文件统计（在 AddJob 之后，以真正要处理的 jobs 为准）
            for (int i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].IsJpg) summary.JpgFiles++;
                else summary.RawFiles++;
            }

            // When no files are queued, done is never created.
            if (jobs.Count == 0)
                return summary;

            try
            {
                // Created once up front; if this fails the method returns before any file is
                // copied or moved.
                Directory.CreateDirectory(destDir);
            }
            catch (Exception ex)
            {
                summary.DoneFolderFailed = true;
                summary.DoneFolderError = ex.Message;
                return summary;
            }

            int total = jobs.Count;
            int idx = 0;
            foreach (var job in jobs)
            {
                idx++;
                // Reported before each file with a 1-based index, so the last call is (total,
                // total) and comes before that file is handled.
                if (progress != null) progress(idx, total, Path.GetFileName(job.Source));

                try
                {
                    // An existing target is never overwritten: the file counts as skipped, and in
                    // move mode the source stays where it was.
                    if (File.Exists(job.Dest))
                    {
                        summary.SkippedExisting++;
                        if (job.IsJpg) summary.JpgSkipped++; else summary.RawSkipped++;
                        continue;
                    }

                    if (moveFiles)
                    {
                        File.Move(job.Source, job.Dest);
                        summary.Moved++;
                        if (job.IsJpg) summary.JpgMoved++; else summary.RawMoved++;
                    }
                    else
                    {
                        File.Copy(job.Source, job.Dest, false);
                        summary.Copied++;
                        if (job.IsJpg) summary.JpgCopied++; else summary.RawCopied++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure is recorded and the loop goes on with the next file.
                    summary.Errors.Add(Path.GetFileName(job.Source) + "：" + ex.Message);
                }
            }

            return summary;
        }

        private class FileJob
        {
            public string Source;
            public string Dest;
            public bool IsJpg;
        }

        /// <summary>
        /// Deduplicates by full source path, so a RAW shared by two same-named JPG items is queued
        /// once; the destination keeps only the file name. Missing or malformed paths are skipped
        /// silently.
        /// </summary>
        static void AddJob(List<FileJob> jobs, HashSet<string> seen, string source, string destDir, bool isJpg)
        {
            try
            {
                if (!File.Exists(source)) return;
                string full = Path.GetFullPath(source);
                if (!seen.Add(full)) return; // 去重（同一 RAW 被多组引用的极端情况）
                var job = new FileJob();
                job.Source = source;
                job.Dest = Path.Combine(destDir, Path.GetFileName(source));
                job.IsJpg = isJpg;
                jobs.Add(job);
            }
            catch
            {
                // 非法路径等：跳过
            }
        }
    }

    // 自然排序：让 "IMG_1.jpg" < "IMG_2.jpg" < "IMG_10.jpg"
    public class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

        /// <summary>
        /// Nulls sort first. StrCmpLogicalW compares digit runs as numbers, putting IMG_2 before
        /// IMG_10 where ordinal order would put IMG_10 first; if the call fails, ordinal
        /// case-insensitive order is used.
        /// </summary>
        public int Compare(string x, string y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            try
            {
                return StrCmpLogicalW(x, y);
            }
            catch
            {
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }

        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string x, string y);
    }

    // 放大镜设置 → %AppData%\PhotoCull\settings.ini
    public class ZoomSettings
    {
        /// <summary>
        /// These defaults apply when settings.ini lacks or rejects a key; SettingsStore.LoadZoom
        /// clamps MaxPercent to 50-100 and accepts only the listed speed and ratio strings.
        /// </summary>
        public int MaxPercent = 96;           // 50-100
        public string SpeedKey = "fast";    // slow / normal / fast / veryfast
        public string FrameRatio = "original"; // original / 1:1 / 4:3 / 3:2 / 16:9 / 2.35:1
    }
}
