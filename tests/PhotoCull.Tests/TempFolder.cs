/*
 * A per-run Home under the system temp directory holds one GUID-named folder per instance. The
 * static constructor points the XDG config and data homes into Home, and both Dispose and domain
 * unload delete folders while ignoring any failure.
 */
using System;
using System.IO;

namespace PhotoCull.Tests
{
    // 临时照片文件夹；第一次用到时把 %AppData% / %LocalAppData%（Mono 下即 XDG_CONFIG_HOME / XDG_DATA_HOME）
    // 指到本次运行的临时目录，测试不写真实的用户目录
    internal sealed class TempFolder : IDisposable
    {
        public static readonly string Home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "photocull-tests-" + Guid.NewGuid().ToString("N"));

        static TempFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Home, "data"));
            // Home is removed on unload even when a test never disposed its folder.
            AppDomain.CurrentDomain.DomainUnload += delegate { try { Directory.Delete(Home, true); } catch { } };
        }

        public readonly string Path = System.IO.Path.Combine(Home, Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        // 建一个文件（相对路径，可带子文件夹），返回完整路径
        public string File(string relative, byte[] content = null)
        {
            string full = System.IO.Path.Combine(Path, relative);
            // Parent folders are created first, so a path such as done/客户/B.NEF works in one call.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllBytes(full, content ?? new byte[] { 1, 2, 3 });
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
