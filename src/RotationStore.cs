/*
 * Persists per-file rotation angles for one folder in a hidden text file of key=degrees lines,
 * keeping only non-zero quarter turns.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace PhotoCull
{
    // <文件夹>\.photocull-rotations：键=角度，只保存 90/180/270（隐藏文件）
    public static class RotationStore
    {
        public const string FileName = ".photocull-rotations";

        public static Dictionary<string, int> Read(string folder)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string file = Path.Combine(folder, FileName);
            try
            {
                if (!File.Exists(file)) return map;
                string[] lines = File.ReadAllLines(file, System.Text.Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string raw = lines[i];
                    int eq = raw.LastIndexOf('='); // 文件名里可能有 =，角度在最后一个 = 之后
                    // A line with no '=' or starting with '=' is skipped.
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq).Trim();
                    string val = raw.Substring(eq + 1).Trim();
                    int deg;
                    if (key.Length == 0) continue;
                    if (!int.TryParse(val, out deg)) continue;
                    // 归一化成 0-359
                    deg %= 360;
                    if (deg < 0) deg += 360;
                    if (deg != 90 && deg != 180 && deg != 270) continue;
                    map[key] = deg;
                }
            }
            catch { /* 读不到就当没有旋转 */ }
            return map;
        }

        public static void Write(string folder, Dictionary<string, int> rotations)
        {
            string file = Path.Combine(folder, FileName);
            try
            {
                // An empty map deletes the file, so no rotations means no file; attributes are
                // reset first so a hidden file can be removed or overwritten.
                if (rotations == null || rotations.Count == 0)
                {
                    if (File.Exists(file))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    return;
                }
                var list = new List<string>();
                foreach (var kv in rotations)
                {
                    if (kv.Key.Length == 0) continue;
                    // Values other than 90/180/270 are left out, so writing 0 for a key clears its
                    // rotation.
                    if (kv.Value != 90 && kv.Value != 180 && kv.Value != 270) continue; // 只写非 0
                    list.Add(kv.Key + "=" + kv.Value);
                }
                // Output is sorted, written as UTF-8 without a byte order mark and re-hidden; if
                // every entry was filtered out, an empty file is still written.
                list.Sort(StringComparer.CurrentCultureIgnoreCase);
                if (File.Exists(file)) File.SetAttributes(file, FileAttributes.Normal);
                File.WriteAllLines(file, list.ToArray(), new System.Text.UTF8Encoding(false));
                File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.Hidden);
            }
            catch { /* 写不了就算了 */ }
        }
    }
}
