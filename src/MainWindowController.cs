/*
 * Builds and runs the main photo-culling window. The constructor loads stored move-raw and zoom
 * settings and parses the embedded XAML into a root Grid. It hosts that Grid in a new Window sized
 * to the work area, resolves every named element into a field, wires events and builds the stage.
 * It then starts three thumbnail worker threads and one preview worker thread, and stores the
 * folder and initial file from the launch path in pending fields. The caches and job lists below
 * are shared with those background threads through `_cacheLock`, `_previewLock`, `_previewSignal`
 * and `_thumbQueue`.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace PhotoCull
{
    // EasyCull 主界面。
    public partial class MainWindowController
    {
        private const int PreviewWidth = 1000;
        private const int ThumbWidth = 180;
        private const int GridThumbWidth = 300;
        private const int HiresWidth = 4000;
        private const int FilmStep = 64;
        private const int FilmThumbSize = 84;
        private const int FilmWindowRadius = 12;
        private const double FilmBaseTop = 26.0;
        private const double FilmCurrentY = -24.0;
        private const double FilmSelectedY = -12.0;
        private const double FilmArchivedY = 22.0;
        private const double ZoomBoxWidth = 0.82;
        private const double ZoomBoxHeight = 0.92;
        /// <summary>
        /// Standard file-dialog filter: description and pattern alternate, separated by '|'. The
        /// first entry matches JPEG and a long list of raw extensions, and the second matches every
        /// file.
        /// </summary>
        internal const string PhotoDialogFilter = "照片 (*.jpg;*.jpeg;*.jpe;*.jfif;*.cr2;*.cr3;*.nef;*.nrw;*.arw;*.sr2;*.srf;*.raf;*.orf;*.rw2;*.raw;*.dng;*.pef;*.srw;*.rwl;*.3fr;*.iiq;*.x3f;*.mef;*.erf;*.mos;*.kdc;*.dcr;*.dcs)|*.jpg;*.jpeg;*.jpe;*.jfif;*.cr2;*.cr3;*.nef;*.nrw;*.arw;*.sr2;*.srf;*.raf;*.orf;*.rw2;*.raw;*.dng;*.pef;*.srw;*.rwl;*.3fr;*.iiq;*.x3f;*.mef;*.erf;*.mos;*.kdc;*.dcr;*.dcs|所有文件 (*.*)|*.*";

        private readonly Grid _root;
        private readonly Window _window;
        private Canvas _stage;
        private ScrollViewer _filmScroll;
        private Canvas _filmCanvas;
        private TextBlock _folderText;
        private TextBlock _countText;
        private TextBlock _statusText;
        private TextBlock _statsText;
        private TextBlock _fileText;
        private TextBlock _zoomText;
        private Button _doneButton;
        private Button _openButton;
        private Button _selectedPill;
        private Button _settingsButton;
        private Button _rotateButton;
        private ToggleButton _rawModeToggle;
        private Image _backdropA;
        private Image _backdropB;
        /// <summary>
        /// Picks which of the two stacked backdrop images counts as current; it starts with A.
        /// </summary>
        private bool _backdropAActive = true;
        private string _backdropPath;
        private Canvas _flyLayer;
        private Grid _selectedLayer;
        private Border _selectedSheet;
        private Button _selectedTabButton;
        private Button _archivedTabButton;
        private Button _selectedDoneButton;
        private Button _selectedClearButton;
        private Button _selectedCloseButton;
        private ScrollViewer _selectedScroll;
        private ScrollViewer _archivedScroll;
        private WrapPanel _selectedGrid;
        private StackPanel _archivedList;
        private bool _selectedVisible;
        private bool _selectedTabArchived;
        private int _selectedGridGeneration;
        /// <summary>
        /// Item records for the selected grid, owned by this controller and filled on the UI side.
        /// </summary>
        private readonly List<SelectedGridItem> _selectedItems = new List<SelectedGridItem>();
        private Grid _archiveLayer;
        private TextBlock _archiveSummaryText;
        private TextBlock _archivePathText;
        private TextBlock _archiveHintText;
        private TextBox _archiveNameBox;
        private CheckBox _archiveJpgCheck;
        private Button _archiveCancelButton;
        private Button _archiveStartButton;
        private bool _archiveVisible;
        private Action _archiveAfter;
        private Grid _modalLayer;
        private Border _modalCard;
        private StackPanel _modalButtons;
        private ProgressBar _modalProgress;
        private TextBlock _modalTitle;
        private TextBlock _modalBody;
        private TextBlock _modalProgressText;
        private Grid _searchLayer;
        private TextBox _searchBox;
        private CheckBox _searchClearCheck;
        private TextBlock _searchResultText;
        private ScrollViewer _searchResultScroll;
        private WrapPanel _searchResultGrid;
        private Button _searchButton;
        private Button _searchCloseButton;
        private Button _searchMatchButton;
        private Button _searchContinueButton;
        private Button _searchArchiveButton;
        private bool _searchVisible;
        private Grid _settingsLayer;
        private Button _settingsCloseButton;
        private readonly Dictionary<int, Button> _zoomSizeButtons = new Dictionary<int, Button>();
        private readonly Dictionary<string, Button> _zoomSpeedButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Button> _zoomRatioButtons = new Dictionary<string, Button>();
        private Button _settingsResetButton;
        private bool _settingsVisible;

        private LibraryScan _lib;
        private string _folder;
        private List<PhotoItem> _allPhotos = new List<PhotoItem>();
        private List<PhotoItem> _viewPhotos = new List<PhotoItem>();
        /// <summary>
        /// Integer indices, kept apart from the photo lists themselves.
        /// </summary>
        private List<int> _activeIndices = new List<int>();
        private ArchiveState _archiveState = new ArchiveState();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so the same path spelled with different letter
        /// case maps to one stored rotation.
        /// </summary>
        private Dictionary<string, int> _rotationStore = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 means no photo is current yet; it stays that way until a folder has been loaded.
        /// </summary>
        private int _currentIndex = -1;
        private string _tempArchivedBase;
        private string _cutoffBase;
        private bool _rawMove;
        private bool _committing;
        private bool _allowClose;
        private bool _modalVisible;
        private bool _modalAllowEsc = true;

        private BitmapSource _fullBitmap;
        private string _fullPath;
        private bool _fullLoading;
        private int _generation;
        private int _folderGeneration;

        /// <summary>
        /// Case-insensitive set of paths, like the caches below, so two spellings of one file count
        /// once.
        /// </summary>
        private readonly HashSet<string> _attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<StageSlot> _slots = new List<StageSlot>();
        private readonly List<FilmItem> _filmItems = new List<FilmItem>();
        private int _filmVisibleStart;
        /// <summary>
        /// With start 0 and end -1 the visible film range is empty at startup, because end is below
        /// start.
        /// </summary>
        private int _filmVisibleEnd = -1;
        private double _filmPad = 36.0;
        /// <summary>
        /// Both ends start at -1, so no film window is considered built yet.
        /// </summary>
        private int _filmWindowStart = -1;
        private int _filmWindowEnd = -1;

        private bool _filmDown;
        private bool _filmDragMoved;
        private Point _filmDragStart;
        private double _filmDragStartOffset;
        private int _filmDownIndex = -1;
        private DispatcherTimer _scrollTimer;
        private double _scrollStart;
        private double _scrollTarget;
        private double _scrollElapsed;
        private bool _autoScrolling;
        private DispatcherTimer _wheelTimer;
        private int _wheelTargetPos;
        private bool _wheelScheduled;
        private bool _zoomMode;
        private bool _zoomAnimating;
        private double _zoomTotal = 1.0;
        private double _zoomFrameScale = 1.0;
        private double _zoomInner = 1.0;
        private Point _pan;
        private Point _frameShift;
        private bool _panning;
        private bool _panMoved;
        private Point _panStart;
        private Point _panStartPan;
        private bool _stagePressed;
        private StageSlot _stagePressSlot;
        private DateTime _stagePressTime;
        private Point _stagePressPoint;
        private bool _stagePressMoved;
        private DateTime _filmDownTime;
        private DateTime _lastKeyNav = DateTime.MinValue;
        private DispatcherTimer _zoomLockTimer;

        /// <summary>
        /// These defaults are overwritten in the constructor: the max percent and frame ratio come
        /// from stored zoom settings, and the speed key goes through ApplyZoomSpeed.
        /// </summary>
        private int _zoomMaxPercent = 96;
        private string _zoomSpeedKey = "fast";
        private string _zoomFrameRatio = "original";
        private double _zoomStep = 1.30;
        private int _zoomAnimMs = 180;
        private string _centerHiresPath;
        private DispatcherTimer _thumbGateTimer;
        /// <summary>
        /// Marked volatile so the background worker threads read the latest value written by
        /// another thread without taking a lock.
        /// </summary>
        private volatile bool _thumbGateOpen = true;
        private string _pendingFolder;
        private string _pendingInitialFile;

        /// <summary>
        /// Plain Dictionary and List instances are not thread-safe. This lock guards the cache
        /// collections below, which both the UI and the worker threads can reach.
        /// </summary>
        private readonly object _cacheLock = new object();
        private readonly Dictionary<string, BitmapSource> _previewCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Order list paired with `_previewCache`. `_thumbOrder` and `_hiresOrder` pair the same
        /// way with their caches, while `_gridThumbCache` has no order list.
        /// </summary>
        private readonly List<string> _previewOrder = new List<string>();
        private readonly Dictionary<string, BitmapSource> _thumbCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _thumbOrder = new List<string>();
        private readonly Dictionary<string, BitmapSource> _gridThumbCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BitmapSource> _hiresCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _hiresOrder = new List<string>();
        private readonly HashSet<string> _hiresLoading = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Initial count of 2, so at most two callers can hold the gate at once.
        /// </summary>
        private readonly SemaphoreSlim _hiresGate = new SemaphoreSlim(2);
        private readonly Dictionary<string, int> _nativeWidthCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Separate lock for the preview job list and its queued-path set, so job bookkeeping does
        /// not contend with the cache lock.
        /// </summary>
        private readonly object _previewLock = new object();
        private readonly List<PreviewJob> _previewJobs = new List<PreviewJob>();
        private readonly HashSet<string> _previewQueued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created unsignaled. Each Set releases one waiting thread and then resets automatically,
        /// so repeated Sets before a wait collapse into one wake-up.
        /// </summary>
        private readonly AutoResetEvent _previewSignal = new AutoResetEvent(false);
        /// <summary>
        /// Default BlockingCollection is backed by a ConcurrentQueue, giving first-in-first-out
        /// order. Consumers taking from it block while it is empty.
        /// </summary>
        private readonly BlockingCollection<FilmItem> _thumbQueue = new BlockingCollection<FilmItem>();

        public MainWindowController(string launchPath)
        {
            // Settings are read before the UI exists so the later UpdateRawModeUi and UpdateZoomUi
            // calls show the stored values. The frame ratio passes through NormalizeFrameRatio
            // before it is kept.
            _rawMove = SettingsStore.LoadMoveRaw();
            ZoomSettings zs = SettingsStore.LoadZoom();
            _zoomMaxPercent = zs.MaxPercent;
            _zoomFrameRatio = NormalizeFrameRatio(zs.FrameRatio);
            ApplyZoomSpeed(zs.SpeedKey);
            // The tree must be loaded and set as content before BindNames, because Find searches
            // `_root` and throws on any missing name.
            _root = LoadXaml();
            _window = new Window();
            _window.Content = _root;
            // 任务栏/系统对话框（关闭程序时）用的「产品名」。
            _window.Title = "易选 EasyCull";
            // 打开时按工作区占一定比例，但不硬套下限——笔记本分辨率高、可用高度小，
            // 保底 800×600 会把窗口顶出工作区，导致顶部按钮/关闭按钮看不见。
            System.Windows.Rect wa = System.Windows.SystemParameters.WorkArea;
            // Worked example: a 1920×1040 work area gives width min(1400, max(760, 1888)) = 1400
            // and height min(900, max(520, 1008)) = 900. A 1280×680 area gives 1248×648.
            _window.Width = Math.Min(1400, Math.Max(760, wa.Width - 32));
            _window.Height = Math.Min(900, Math.Max(520, wa.Height - 32));
            // Minimums are capped at the initial size, so they never exceed it. With a 648 height
            // the minimum stays 640; with 520 it drops to 520.
            _window.MinWidth = Math.Min(960, _window.Width);
            _window.MinHeight = Math.Min(640, _window.Height);
            _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _window.Background = new SolidColorBrush(Color.FromRgb(11, 12, 15));
            _window.SourceInitialized += OnSourceInitialized;
            _window.Closing += OnClosing;
            _window.PreviewKeyDown += OnKeyDown;
            _window.Loaded += OnLoaded;
            _window.SizeChanged += OnWindowSizeChanged;
            // BindNames fills every element field, so it must run before WireEvents, BuildStage
            // and the two UI updates that follow.
            BindNames();
            WireEvents();
            BuildStage();
            UpdateRawModeUi();
            UpdateZoomUi();
            // Three thumbnail threads consume the shared thumbnail queue in parallel, while a
            // single thread serves preview jobs. All are background threads, so they do not keep
            // the process alive once the foreground thread ends.
            for (int i = 0; i < 3; i++)
            {
                Thread t = new Thread(ThumbWorker);
                t.IsBackground = true;
                t.Start();
            }
            Thread previewThread = new Thread(PreviewWorker);
            previewThread.IsBackground = true;
            previewThread.Start();
            string folder = null;
            string initialFile = null;
            // A directory path is used as the folder. An existing file yields its parent directory
            // plus the file itself as the initial selection. An empty or nonexistent path falls
            // back to the current directory.
            if (!string.IsNullOrEmpty(launchPath))
            {
                if (Directory.Exists(launchPath)) folder = launchPath;
                else if (File.Exists(launchPath))
                {
                    folder = System.IO.Path.GetDirectoryName(launchPath);
                    initialFile = launchPath;
                }
            }
            if (string.IsNullOrEmpty(folder)) folder = Environment.CurrentDirectory;
            // Nothing is loaded here; the resolved folder and file are only stored in the pending
            // fields.
            _pendingFolder = folder;
            _pendingInitialFile = initialFile;
        }

        public Window Window { get { return _window; } }

        /// <summary>
        /// Win32 DWM call that returns an HRESULT. The attribute value is passed by reference
        /// together with its byte size.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread. The same instance is
        /// returned so the call can wrap a new brush inline.
        /// </summary>
        private static SolidColorBrush FreezeBrush(SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Diagonal gradient at 45 degrees from a lighter to a darker blue-gray, frozen so one
        /// instance can be shared.
        /// </summary>
        private static Brush CreatePlaceholderBrush()
        {
            LinearGradientBrush gradient = new LinearGradientBrush(Color.FromRgb(32, 37, 46), Color.FromRgb(17, 21, 27), 45.0);
            gradient.Freeze();
            return gradient;
        }

        /// <summary>
        /// Resolves the layout from assembly resources. It tries the exact name "MainWindow.xaml"
        /// first, then falls back to the first resource name ending in ".xaml" (any case) in
        /// enumeration order, and throws if neither exists.
        /// </summary>
        private static Grid LoadXaml()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream stream = assembly.GetManifestResourceStream("MainWindow.xaml");
            if (stream == null)
            {
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                    {
                        stream = assembly.GetManifestResourceStream(name);
                        break;
                    }
                }
            }
            if (stream == null) throw new InvalidOperationException("找不到 MainWindow.xaml 资源");
            // The stream is read as UTF-8 and disposed after parsing. The root is cast to Grid, so
            // a XAML file whose root element is another type throws InvalidCastException.
            using (stream)
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return (Grid)XamlReader.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Every lookup goes through Find, so a renamed or missing element fails at startup with
        /// its name in the message instead of surfacing later as a null field.
        /// </summary>
        private void BindNames()
        {
            _stage = Find<Canvas>("Stage");
            _filmScroll = Find<ScrollViewer>("FilmScroll");
            _filmCanvas = Find<Canvas>("FilmCanvas");
            _folderText = Find<TextBlock>("FolderText");
            _countText = Find<TextBlock>("CountText");
            _statusText = Find<TextBlock>("StatusText");
            _statsText = Find<TextBlock>("StatsText");
            _fileText = Find<TextBlock>("FileText");
            _zoomText = Find<TextBlock>("ZoomText");
            _zoomText.ToolTip = "百分比按原图像素计算，和 Windows 照片查看器同口径；最大 800%";
            _doneButton = Find<Button>("DoneButton");
            _openButton = Find<Button>("OpenButton");
            _selectedPill = Find<Button>("SelectedPill");
            _rawModeToggle = Find<ToggleButton>("RawModeToggle");
            _settingsButton = Find<Button>("SettingsButton");
            _searchButton = Find<Button>("SearchButton");
            _searchLayer = Find<Grid>("SearchLayer");
            _searchBox = Find<TextBox>("SearchBox");
            _searchClearCheck = Find<CheckBox>("SearchClearCheck");
            _searchResultText = Find<TextBlock>("SearchResultText");
            _searchResultScroll = Find<ScrollViewer>("SearchResultScroll");
            _searchResultGrid = Find<WrapPanel>("SearchResultGrid");
            _searchCloseButton = Find<Button>("SearchCloseButton");
            _searchMatchButton = Find<Button>("SearchMatchButton");
            _searchContinueButton = Find<Button>("SearchContinueButton");
            _searchArchiveButton = Find<Button>("SearchArchiveButton");
            _rotateButton = Find<Button>("RotateButton");
            _settingsLayer = Find<Grid>("SettingsLayer");
            _settingsCloseButton = Find<Button>("SettingsCloseButton");
            _settingsResetButton = Find<Button>("SettingsResetButton");
            // Size buttons are keyed by percent (70 to 100), and the 96 default of
            // `_zoomMaxPercent` is one of these keys.
            _zoomSizeButtons[70] = Find<Button>("ZoomSize70");
            _zoomSizeButtons[82] = Find<Button>("ZoomSize82");
            _zoomSizeButtons[92] = Find<Button>("ZoomSize92");
            _zoomSizeButtons[96] = Find<Button>("ZoomSize96");
            _zoomSizeButtons[100] = Find<Button>("ZoomSize100");
            // Speed keys are the same strings held in `_zoomSpeedKey`, whose default "fast" is
            // among them.
            _zoomSpeedButtons["slow"] = Find<Button>("ZoomSpeedSlow");
            _zoomSpeedButtons["normal"] = Find<Button>("ZoomSpeedNormal");
            _zoomSpeedButtons["fast"] = Find<Button>("ZoomSpeedFast");
            _zoomSpeedButtons["veryfast"] = Find<Button>("ZoomSpeedVeryFast");
            // Ratio keys are the frame-ratio strings, with "original" matching the
            // `_zoomFrameRatio` default.
            _zoomRatioButtons["original"] = Find<Button>("ZoomRatioOriginal");
            _zoomRatioButtons["1:1"] = Find<Button>("ZoomRatio1x1");
            _zoomRatioButtons["4:3"] = Find<Button>("ZoomRatio4x3");
            _zoomRatioButtons["3:2"] = Find<Button>("ZoomRatio3x2");
            _zoomRatioButtons["16:9"] = Find<Button>("ZoomRatio16x9");
            _zoomRatioButtons["2.35:1"] = Find<Button>("ZoomRatio235");
            _backdropA = Find<Image>("BackdropA");
            _backdropB = Find<Image>("BackdropB");
            _flyLayer = Find<Canvas>("FlyLayer");
            _selectedLayer = Find<Grid>("SelectedLayer");
            _selectedSheet = Find<Border>("SelectedSheet");
            _selectedTabButton = Find<Button>("SelectedTabButton");
            _archivedTabButton = Find<Button>("ArchivedTabButton");
            _selectedDoneButton = Find<Button>("SelectedDoneButton");
            _selectedClearButton = Find<Button>("SelectedClearButton");
            _selectedCloseButton = Find<Button>("SelectedCloseButton");
            _selectedScroll = Find<ScrollViewer>("SelectedScroll");
            _archivedScroll = Find<ScrollViewer>("ArchivedScroll");
            _selectedGrid = Find<WrapPanel>("SelectedGrid");
            _archivedList = Find<StackPanel>("ArchivedList");
            _archiveLayer = Find<Grid>("ArchiveLayer");
            _archiveSummaryText = Find<TextBlock>("ArchiveSummaryText");
            _archivePathText = Find<TextBlock>("ArchivePathText");
            _archiveHintText = Find<TextBlock>("ArchiveHintText");
            _archiveNameBox = Find<TextBox>("ArchiveNameBox");
            _archiveJpgCheck = Find<CheckBox>("ArchiveJpgCheck");
            _archiveCancelButton = Find<Button>("ArchiveCancelButton");
            _archiveStartButton = Find<Button>("ArchiveStartButton");
            _modalLayer = Find<Grid>("ModalLayer");
            _modalCard = Find<Border>("ModalCard");
            _modalButtons = Find<StackPanel>("ModalButtons");
            _modalProgress = Find<ProgressBar>("ModalProgress");
            _modalProgressText = Find<TextBlock>("ModalProgressText");
            _modalTitle = Find<TextBlock>("ModalTitle");
            _modalBody = Find<TextBlock>("ModalBody");
        }

        /// <summary>
        /// The `as` cast yields null both when the name is absent and when the element has another
        /// type, so both cases throw the same missing-element error.
        /// </summary>
        private T Find<T>(string name) where T : class
        {
            T element = _root.FindName(name) as T;
            if (element == null) throw new InvalidOperationException("界面元素缺失：" + name);
            return element;
        }

    }
}
