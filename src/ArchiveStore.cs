/*
 * Builds a picture of what already sits under the card's done folder and keeps a hidden per-card
 * list of exception photo names. Scan walks done recursively and keeps only JPG and RAW files, as
 * judged by PhotoLibrary. It files each one twice: under its extension-less base name in ByBase,
 * and under the directory it sits in as a batch. ReadExceptions and WriteExceptions keep the
 * exception set in the card root as one trimmed name per line, and Scan loads that set before
 * looking at done. All name and folder lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace PhotoCull
{
    // done 里一张照片的归档详情（按同名文件名匹配，匹配方式固定为「文件名（不含扩展名）」同名）
    public class ArchivePhotoInfo
    {
        public string BaseName;                              // 文件名（去扩展名）
        public string Batch;                                 // 所在批次名「done（默认）」或相对 done 的子文件夹路径
        public string DestFolder;                            // 实际落盘目录
        /// <summary>
        /// Holds every JPG and RAW path found for this base name anywhere under done, so copies in
        /// several batches all appear here.
        /// </summary>
        public readonly List<string> JpgPaths = new List<string>();
        public readonly List<string> RawPaths = new List<string>();
    }

    // done 里的一个批次：按实际所在目录分组；done 根下的文件归为「done（默认）」
    public class ArchiveBatchInfo
    {
        public string Name;                                  // 批次名「done（默认）」或相对 done 的子文件夹路径
        public string Folder;                                // 批次所在目录
        public int FileCount;                                // 文件数
        /// <summary>
        /// Holds the distinct base names in this folder. PhotoCount counts these while FileCount
        /// counts files, so IMG_1.jpg plus IMG_1.CR3 gives 2 files but 1 photo.
        /// </summary>
        public readonly HashSet<string> Bases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int PhotoCount { get { return Bases.Count; } }
    }

    // 一次 done 归档扫描的完整结果
    public class ArchiveState
    {
        public string DoneRoot;                              // <卡>\done
        public readonly Dictionary<string, ArchivePhotoInfo> ByBase = new Dictionary<string, ArchivePhotoInfo>(StringComparer.OrdinalIgnoreCase);
        public readonly List<ArchiveBatchInfo> Batches = new List<ArchiveBatchInfo>();
        public HashSet<string> Exceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    // 扫描 done + 读写 <卡>\.photocull-exceptions（异常照片清单，隐藏文件）
    public static class ArchiveStore
    {
        public const string ExceptionsFileName = ".photocull-exceptions";

        /// <summary>
        /// Takes the card folder, not done itself. When done is missing or cannot be listed, it
        /// returns a state with Exceptions loaded but no photos or batches, never null.
        /// </summary>
        public static ArchiveState Scan(string folder)
        {
            var st = new ArchiveState();
            st.DoneRoot = Path.Combine(folder, "done");
            st.Exceptions = ReadExceptions(folder);

            if (!Directory.Exists(st.DoneRoot)) return st;

            string[] all;
            try { all = Directory.GetFiles(st.DoneRoot, "*", SearchOption.AllDirectories); }
            catch { return st; }

            for (int i = 0; i < all.Length; i++)
            {
                string path = all[i];
                bool isJpg = PhotoLibrary.IsJpg(path);
                bool isRaw = PhotoLibrary.IsRaw(path);
                if (!isJpg && !isRaw) continue;

                string baseName = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrEmpty(baseName)) continue;

                string relFile;
                // Builds the path relative to done: done\trip\IMG_1.CR3 gives trip\IMG_1.CR3, so
                // rel becomes trip, while a file directly in done leaves rel empty.
                try { relFile = path.Substring(st.DoneRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                catch { relFile = ""; }
                string rel = "";
                int lastSep = relFile.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                if (lastSep >= 0) rel = relFile.Substring(0, lastSep);

                string destFolder = string.IsNullOrEmpty(rel) ? st.DoneRoot : Path.Combine(st.DoneRoot, rel);
                // done 根下 → 「done（默认）」；子文件夹里 → 以相对路径为批次名
                string batchName = string.IsNullOrEmpty(rel) ? "done（默认）" : rel;

                ArchivePhotoInfo info;
                if (!st.ByBase.TryGetValue(baseName, out info))
                {
                    info = new ArchivePhotoInfo();
                    info.BaseName = baseName;
                    st.ByBase[baseName] = info;
                }
                // A base name found in several folders keeps the Batch and DestFolder of whichever
                // of its files was enumerated last, while its path lists collect every copy.
                info.Batch = batchName;
                info.DestFolder = destFolder;
                if (isJpg)
                {
                    if (!info.JpgPaths.Contains(path)) info.JpgPaths.Add(path);
                }
                else
                {
                    if (!info.RawPaths.Contains(path)) info.RawPaths.Add(path);
                }

                ArchiveBatchInfo batch = null;
                // Batches are keyed by folder, compared case-insensitively, and the name comes
                // from the first file seen in that folder.
                for (int b = 0; b < st.Batches.Count; b++)
                {
                    if (string.Equals(st.Batches[b].Folder, destFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        batch = st.Batches[b];
                        break;
                    }
                }
                if (batch == null)
                {
                    batch = new ArchiveBatchInfo();
                    batch.Name = batchName;
                    batch.Folder = destFolder;
                    st.Batches.Add(batch);
                }
                batch.FileCount++;
                batch.Bases.Add(baseName);
            }

            // Sorts by name in the current culture, ignoring case, so the batch order does not
            // depend on file enumeration order.
            st.Batches.Sort(delegate(ArchiveBatchInfo a, ArchiveBatchInfo b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return st;
        }

        /// <summary>
        /// Drops blank lines, trims the others, and collapses names that differ only in case into
        /// one entry; a missing or unreadable file yields an empty set.
        /// </summary>
        public static HashSet<string> ReadExceptions(string folder)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string file = Path.Combine(folder, ExceptionsFileName);
            try
            {
                if (!File.Exists(file)) return set;
                string[] lines = File.ReadAllLines(file, System.Text.Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0) continue;
                    set.Add(line);
                }
            }
            catch { /* 读不到就当没有异常照片 */ }
            return set;
        }

        public static void WriteExceptions(string folder, HashSet<string> exceptions)
        {
            string file = Path.Combine(folder, ExceptionsFileName);
            try
            {
                // An empty or null set removes the file instead of leaving an empty one;
                // attributes are reset first so a hidden or read-only file can be deleted.
                if (exceptions == null || exceptions.Count == 0)
                {
                    if (File.Exists(file))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    return;
                }
                var list = new List<string>(exceptions);
                list.Sort(StringComparer.CurrentCultureIgnoreCase);
                // Hidden is cleared before overwriting and set again afterwards; output is sorted
                // and written as UTF-8 without a byte order mark.
                if (File.Exists(file)) File.SetAttributes(file, FileAttributes.Normal);
                File.WriteAllLines(file, list.ToArray(), new System.Text.UTF8Encoding(false));
                File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.Hidden);
            }
            catch { /* 写不了就算了，别影响主流程 */ }
        }
    }
}
