/*
 * Shows the startup window where a photo folder or file is chosen. The layout is parsed from an
 * embedded XAML resource and placed in a fixed 900×600 window that asks for a dark title bar. A
 * choice can come from a drag-drop or from a file dialog opened by clicking the drop card. The
 * choice is stored in SelectedTarget and announced through TargetSelected; opening the photos is
 * left to subscribers. Dropped folders take priority over files, and only JPG or RAW files are
 * accepted.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace PhotoCull
{
    public class WelcomeController
    {
        /// <summary>
        /// Returns an HRESULT, where 0 means success.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        private readonly Grid _root;
        private readonly Window _window;
        private readonly Border _dropCard;
        private readonly Rectangle _dropDashedBorder;
        private readonly TextBlock _errorText;
        private static readonly SolidColorBrush AccentBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(76, 154, 255)));
        private static readonly SolidColorBrush DefaultStrokeBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(58, 111, 174)));
        private static readonly SolidColorBrush DefaultCardBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(15, 17, 22)));
        private static readonly SolidColorBrush HoverCardBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(20, 26, 36)));

        public string SelectedTarget { get; private set; }

        public event Action<string> TargetSelected;

        public Window Window { get { return _window; } }

        /// <summary>
        /// The three FindName lookups throw if the XAML lacks DropCard, DropDashedBorder or
        /// ErrorText, so construction fails early rather than later in a handler.
        /// </summary>
        public WelcomeController()
        {
            _root = LoadXaml();
            _window = new Window();
            _window.Content = _root;
            _window.Title = "易选 EasyCull";
            _window.Width = 900;
            _window.Height = 600;
            _window.ResizeMode = ResizeMode.NoResize;
            _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _window.Background = new SolidColorBrush(Color.FromRgb(11, 12, 15));
            _window.AllowDrop = true;
            _window.SourceInitialized += OnSourceInitialized;
            _window.DragOver += OnDragOver;
            _window.DragLeave += OnDragLeave;
            _window.Drop += OnDrop;

            _dropCard = Find<Border>("DropCard");
            _dropDashedBorder = Find<Rectangle>("DropDashedBorder");
            _errorText = Find<TextBlock>("ErrorText");

            _dropCard.MouseLeftButtonDown += delegate { PickFolder(); };
        }

        /// <summary>
        /// Looks the name up in the root's name scope and throws with the element name when it is
        /// missing or of another type.
        /// </summary>
        private T Find<T>(string name) where T : class
        {
            T element = _root.FindName(name) as T;
            if (element == null) throw new InvalidOperationException("界面元素缺失：" + name);
            return element;
        }

        /// <summary>
        /// Freezing makes the shared static brushes read-only, so every window can use them and
        /// they can cross threads.
        /// </summary>
        private static SolidColorBrush FreezeBrush(SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Tries the exact resource name first, then any manifest name ending in it, ignoring case,
        /// to cover namespace-prefixed names. Throws if nothing matches. The text is read as UTF-8,
        /// and the cast throws if the XAML root is not a Grid.
        /// </summary>
        private static Grid LoadXaml()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream stream = assembly.GetManifestResourceStream("WelcomeWindow.xaml");
            if (stream == null)
            {
                string[] names = assembly.GetManifestResourceNames();
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith("WelcomeWindow.xaml", StringComparison.OrdinalIgnoreCase))
                    {
                        stream = assembly.GetManifestResourceStream(names[i]);
                        break;
                    }
                }
            }
            if (stream == null)
                throw new InvalidOperationException("找不到 WelcomeWindow.xaml 资源");
            using (stream)
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                return (Grid)XamlReader.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Runs once the window handle exists. Any exception from the native call is swallowed,
        /// which leaves the default title bar.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                    IntPtr hwnd = new WindowInteropHelper(_window).Handle;
                    int dark = 1;
                    // 先尝试 DWMWA_USE_IMMERSIVE_DARK_MODE=20，失败时回落到 19
                    int hr = DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
                    if (hr != 0)
                        DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// Copy effect and highlight apply only to file drops. Marking the event handled keeps the
        /// effect chosen here.
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            { e.Effects = DragDropEffects.Copy; SetHighlight(true); }
            else { e.Effects = DragDropEffects.None; SetHighlight(false); }
            e.Handled = true;
        }

        private void OnDragLeave(object sender, DragEventArgs e) { SetHighlight(false); }

        /// <summary>
        /// The first directory anywhere in the drop wins, whatever its position. Otherwise the
        /// first existing JPG or RAW file wins. For a drop of a.txt, b.jpg and a folder, the folder
        /// is selected.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            SetHighlight(false);
            string[] items = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (items == null || items.Length == 0) { ShowError("请拖入 JPG / RAW 照片或文件夹"); e.Handled = true; return; }
            for (int i = 0; i < items.Length; i++)
            {
                if (Directory.Exists(items[i])) { SelectTarget(items[i]); e.Handled = true; return; }
            }
            for (int i = 0; i < items.Length; i++)
            {
                if (File.Exists(items[i]) && (PhotoLibrary.IsJpg(items[i]) || PhotoLibrary.IsRaw(items[i])))
                { SelectTarget(items[i]); e.Handled = true; return; }
            }
            ShowError("请拖入 JPG / RAW 照片或文件夹"); e.Handled = true;
        }

        private void SetHighlight(bool highlight)
        {
            if (_dropDashedBorder == null || _dropCard == null) return;
            _dropDashedBorder.Stroke = highlight ? AccentBrush : DefaultStrokeBrush;
            _dropDashedBorder.StrokeThickness = highlight ? 2.5 : 1.5;
            _dropCard.Background = highlight ? HoverCardBrush : DefaultCardBrush;
        }

        /// <summary>
        /// Validation is relaxed so a typed name that is not an existing file is still returned.
        /// The dialog starts in the last saved folder only if that folder still exists, and a
        /// cancelled dialog selects nothing.
        /// </summary>
        private void PickFolder()
        {
            using (System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog())
            {
                f.Title = "打开照片（自动扫描所在文件夹）";
                // 宽松过滤下，按默认过滤只会显示已识别格式；想看全文件就切到"所有文件"
                f.Filter = MainWindowController.PhotoDialogFilter;
                f.CheckFileExists = false;
                f.ValidateNames = false;
                f.DereferenceLinks = false;
                string last = SettingsStore.LoadLastFolder();
                if (!string.IsNullOrEmpty(last) && Directory.Exists(last)) f.InitialDirectory = last;
                if (f.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                SelectTarget(f.FileName);
            }
        }

        /// <summary>
        /// Empty targets are ignored. The property is set before the event is raised, so handlers
        /// can read SelectedTarget, and any earlier error text is hidden.
        /// </summary>
        private void SelectTarget(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            SelectedTarget = target;
            _errorText.Visibility = Visibility.Collapsed;
            if (TargetSelected != null) TargetSelected(target);
        }

        /// <summary>
        /// The message stays visible until a later successful selection hides it.
        /// </summary>
        private void ShowError(string text)
        {
            _errorText.Text = text;
            _errorText.Visibility = Visibility.Visible;
        }
    }
}
