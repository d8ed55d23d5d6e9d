/*
 * Starts the WPF application either straight into the main window, when a path is passed on the
 * command line, or through a welcome window that hands a chosen target to the main window.
 * Shutdown is explicit, so each path decides when the process ends. Closing the main window shuts
 * down, and closing the welcome window does so only if no main window was opened from it.
 */
using System;
using System.IO;
using System.Windows;

namespace PhotoCull
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var app = new Application();
            // With explicit shutdown, the Closed handlers below are the only way the process
            // exits.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                AppLog.Error("dispatcher", e.Exception);
                MessageBox.Show("程序遇到错误：\n" + e.Exception.Message, "易选 EasyCull", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after a UI-thread exception
                // has been logged and shown.
                e.Handled = true;
            };

            try
            {
                if (args != null && args.Length > 0)
                {
                    // 直接把照片路径/文件夹当启动参数打开
                    var target = ResolveArg(args[0]);
                    if (target == null) return;
                    var main = new MainWindowController(target);
                    app.MainWindow = main.Window;
                    main.Window.Closed += delegate { app.Shutdown(); };
                    app.Run(main.Window);
                    return;
                }

                var welcome = new WelcomeController();
                bool mainOpened = false;
                welcome.TargetSelected += delegate(string target)
                {
                    try
                    {
                        if (ResolveArg(target) == null) return; // 对话框里手输了不存在的名字
                        var main = new MainWindowController(target);
                        app.MainWindow = main.Window;
                        main.Window.Closed += delegate { app.Shutdown(); };
                        main.Window.Show();
                        // Set before closing the welcome window, because its Closed handler reads
                        // this flag and would otherwise shut the app down.
                        mainOpened = true;
                        welcome.Window.Close();
                    }
                    catch (Exception openEx)
                    {
                        AppLog.Error("open-main", openEx);
                        // On failure the welcome window stays open so another target can be
                        // picked.
                        MessageBox.Show("打开文件夹失败：\n" + openEx.Message, "易选 EasyCull", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                welcome.Window.Closed += delegate
                {
                    if (!mainOpened) app.Shutdown();
                };
                app.MainWindow = welcome.Window;
                app.Run(welcome.Window);
            }
            catch (Exception ex)
            {
                AppLog.Error("startup", ex);
                MessageBox.Show("启动失败：\n" + ex.Message, "易选 EasyCull", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 校验启动参数指向的文件/文件夹是否存在，失败则提示
        private static string ResolveArg(string path)
        {
            // Accepts either a file or a folder; otherwise it warns the user and returns null,
            // which both callers treat as cancel.
            if (File.Exists(path) || Directory.Exists(path)) return path;
            MessageBox.Show("找不到要打开的文件或文件夹：\n" + path, "易选 EasyCull",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }
}
