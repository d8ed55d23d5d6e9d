/*
 * Stores user preferences as key=value lines in settings.ini under the roaming AppData PhotoCull
 * folder, and appends error reports beside it. Each Load and Save goes through ReadAll and
 * WriteAll inside one lock. Every Save reads the whole file, changes its keys and rewrites
 * everything, so unrelated keys survive and saves within this process cannot drop each other's
 * changes. Read and write failures are swallowed, leaving defaults in effect.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PhotoCull
{
    // 用户偏好持久化 → %AppData%\PhotoCull\settings.ini
    public static class SettingsStore
    {
        static readonly object SettingsLock = new object();

        public static string AppDataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoCull"); }
        }

        static string SettingsPath
        {
            get { return Path.Combine(AppDataDir, "settings.ini"); }
        }

        static Dictionary<string, string> ReadAll()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(SettingsPath)) return map;
                string[] lines = File.ReadAllLines(SettingsPath, System.Text.Encoding.UTF8);
                foreach (string raw in lines)
                {
                    // Splits on the first '=', unlike the rotation file, so values may contain
                    // '='; keys ignore case and a later duplicate key overwrites an earlier one.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq).Trim();
                    string val = raw.Substring(eq + 1).Trim();
                    if (key.Length == 0) continue;
                    map[key] = val;
                }
            }
            catch { /* 读不到就返回已有的 */ }
            return map;
        }

        static void WriteAll(Dictionary<string, string> map)
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                var list = new List<string>();
                foreach (var kv in map) list.Add(kv.Key + "=" + kv.Value);
                // Keys are written sorted, so the file order does not depend on dictionary order.
                list.Sort(StringComparer.OrdinalIgnoreCase);
                File.WriteAllLines(SettingsPath, list.ToArray(), new System.Text.UTF8Encoding(false));
            }
            catch { /* 写不了就算了，别影响主流程 */ }
        }

        // ---------- RAW 归档方式 ----------
        public static bool LoadMoveRaw()
        {
            lock (SettingsLock)
            {
                var map = ReadAll();
                string v;
                // Only the word move, in any case, selects moving; any other stored value means
                // copy.
                if (map.TryGetValue("RawAction", out v))
                    return string.Equals(v, "move", StringComparison.OrdinalIgnoreCase);
                return false; // 默认复制
            }
        }

        public static void SaveMoveRaw(bool move)
        {
            lock (SettingsLock)
            {
                var map = ReadAll();
                map["RawAction"] = move ? "move" : "copy";
                WriteAll(map);
            }
        }

        // ---------- 最近一次使用的文件夹 ----------
        public static string LoadLastFolder()
        {
            lock (SettingsLock)
            {
                var map = ReadAll();
                string v;
                // Returns null only when the key is absent; after SaveLastFolder(null) it returns
                // an empty string.
                return map.TryGetValue("LastOpenFolder", out v) ? v : null;
            }
        }

        public static void SaveLastFolder(string folder)
        {
            lock (SettingsLock)
            {
                var map = ReadAll();
                map["LastOpenFolder"] = folder ?? "";
                WriteAll(map);
            }
        }

        // ---------- 放大镜 ----------
        public static ZoomSettings LoadZoom()
        {
            lock (SettingsLock)
            {
                var s = new ZoomSettings();
                var map = ReadAll();
                string v;
                int n;
                if (map.TryGetValue("ZoomMaxPercent", out v))
                {
                    // Out-of-range numbers are clamped, so 120 gives 100 and 30 gives 50; text
                    // that is not an integer keeps the default 96.
                    if (int.TryParse(v, out n))
                    {
                        if (n < 50) n = 50;
                        if (n > 100) n = 100;
                        s.MaxPercent = n;
                    }
                }
                if (map.TryGetValue("ZoomSpeed", out v))
                {
                    // Unknown speed or ratio strings keep the defaults; speed is lower-cased
                    // first, so FAST is accepted, but ratios must match exactly.
                    v = v.Trim().ToLowerInvariant();
                    if (v == "slow" || v == "normal" || v == "fast" || v == "veryfast")
                        s.SpeedKey = v;
                }
                if (map.TryGetValue("ZoomFrameRatio", out v))
                {
                    v = v.Trim();
                    if (v == "original" || v == "1:1" || v == "4:3" || v == "3:2" || v == "16:9" || v == "2.35:1")
                        s.FrameRatio = v;
                }
                return s;
            }
        }

        public static void SaveZoom(int maxPercent, string speedKey, string frameRatio)
        {
            lock (SettingsLock)
            {
                var map = ReadAll();
                // Values are stored without checks; LoadZoom filters them on the next read.
                map["ZoomMaxPercent"] = maxPercent.ToString();
                map["ZoomSpeed"] = speedKey;
                map["ZoomFrameRatio"] = frameRatio;
                WriteAll(map);
            }
        }
    }

    // 极简运行时日志（写 %AppData%\PhotoCull\error.log）
    public static class AppLog
    {
        public static void Error(string context, Exception ex)
        {
            try
            {
                // Each call appends a local timestamp and context line, the full exception text
                // when one is given, and a blank separator line; any failure is ignored.
                Directory.CreateDirectory(SettingsStore.AppDataDir);
                string path = Path.Combine(SettingsStore.AppDataDir, "error.log");
                var sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.Append("  ");
                sb.Append(context);
                sb.AppendLine();
                if (ex != null) sb.AppendLine(ex.ToString());
                sb.AppendLine();
                File.AppendAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { /* 日志失败绝不影响主流程 */ }
        }
    }
}
