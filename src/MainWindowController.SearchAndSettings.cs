/*
 * Wires the main window's buttons, overlays, filmstrip and stage to their handlers, and implements
 * the search, settings and window-startup behaviour. Search parses pasted names into tokens,
 * normalizes them and the current photos' base names the same way, and matches them with several
 * fallbacks. It then marks the hits as selected, refreshes the stage, filmstrip and status, and
 * fills a preview grid whose thumbnails load on a worker thread. The zoom settings each change one
 * field, save all three values together through SettingsStore, and re-run the zoom animation when
 * zoom mode is on. Load and resize handlers lay out the stage and filmstrip once immediately and
 * again after the dispatcher's layout work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PhotoCull;

public partial class MainWindowController
{
    /// <summary>
    /// Runs once during setup, and every subscription here is additive, so a second call would
    /// attach each handler twice. The overlay backdrops compare OriginalSource with the layer
    /// itself, so only a click on the empty backdrop closes the overlay and a click inside its
    /// panel does not.
    /// </summary>
    void WireEvents()
    {
        _doneButton.Click += (_, _) => OpenArchiveDialog(null);
        _openButton.Click += (_, _) => OpenFolder();
        _rawModeToggle.Click += OnRawModeClick;
        _settingsButton.Click += (_, _) => ShowSettings();
        _searchButton.Click += (_, _) => ShowSearch();
        _searchCloseButton.Click += (_, _) => HideSearch();
        _searchMatchButton.Click += (_, _) => RunSearch();
        _searchContinueButton.Click += (_, _) => HideSearch();
        _searchArchiveButton.Click += (_, _) => { HideSearch(); OpenArchiveDialog(null); };
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                RunSearch();
                e.Handled = true;
            }
        };
        // Clicks on child controls report a child as OriginalSource and leave the search overlay
        // open.
        _searchLayer.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == _searchLayer) HideSearch(); };
        _settingsCloseButton.Click += (_, _) => HideSettings();
        _settingsResetButton.Click += (_, _) => ResetZoomSettings();
        _settingsLayer.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == _settingsLayer) HideSettings(); };
        // Holding Shift while clicking rotates the photo by -90 degrees instead of +90.
        _rotateButton.Click += (_, _) => RotateCurrent((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -90 : 90);
        // Each foreach iteration gets its own kv, so each button's lambda keeps its own key, such
        // as a percentage or a speed name.
        foreach (var kv in _zoomSizeButtons)
        {
            kv.Value.Click += (_, _) => SetZoomMaxPercent(kv.Key);
        }
        foreach (var kv in _zoomSpeedButtons)
        {
            kv.Value.Click += (_, _) => SetZoomSpeed(kv.Key);
        }
        foreach (var kv in _zoomRatioButtons)
        {
            kv.Value.Click += (_, _) => SetZoomFrameRatio(kv.Key);
        }
        _selectedPill.Click += (_, _) => ShowSelected();
        _selectedTabButton.Click += (_, _) => SetSelectedTab(false);
        _archivedTabButton.Click += (_, _) => SetSelectedTab(true);
        _selectedCloseButton.Click += (_, _) => HideSelected();
        _selectedClearButton.Click += (_, _) => ClearAllSelected();
        _selectedDoneButton.Click += (_, _) => { HideSelected(); OpenArchiveDialog(null); };
        _selectedLayer.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource == _selectedLayer) HideSelected();
        };
        // Clearing _archiveAfter on cancel drops whatever follow-up action was queued for the
        // archive run.
        _archiveCancelButton.Click += (_, _) => { HideArchiveDialog(); _archiveAfter = null; };
        _archiveStartButton.Click += (_, _) => StartArchive();
        _archiveNameBox.TextChanged += (_, _) => UpdateArchiveDestination();
        _archiveJpgCheck.Click += (_, _) => UpdateArchiveDestination();
        _filmScroll.PreviewMouseWheel += OnFilmWheel;
        _filmScroll.ScrollChanged += OnFilmScrollChanged;
        // Lays out at once with the current size, then queues the same steps again through
        // ScheduleFilmstripLayout so they repeat once the new size has settled.
        _filmScroll.SizeChanged += (_, _) =>
        {
            LayoutFilmstripCanvas();
            ScrollFilmToCurrent(animate: false);
            ScheduleFilmstripLayout();
        };
        _filmScroll.PreviewMouseLeftButtonDown += OnFilmMouseDown;
        _filmScroll.PreviewMouseMove += OnFilmMouseMove;
        _filmScroll.PreviewMouseLeftButtonUp += OnFilmMouseUp;
        // Losing capture, for example to another window, ends the filmstrip drag so later mouse
        // moves are not treated as drag input.
        _filmScroll.LostMouseCapture += (_, _) => _filmDown = false;
        _stage.MouseWheel += OnStageWheel;
        _stage.MouseLeftButtonDown += OnStageBackgroundClick;
    }

    /// <summary>
    /// By the time this runs the click has already flipped IsChecked. During a commit the handler
    /// only calls UpdateRawModeUi, which sets the toggle back to the stored _rawMove without saving
    /// anything.
    /// </summary>
    void OnRawModeClick(object sender, RoutedEventArgs e)
    {
        if (_committing)
        {
            UpdateRawModeUi();
            return;
        }

        _rawMove = _rawModeToggle.IsChecked == true;
        SettingsStore.SaveMoveRaw(_rawMove);
        UpdateRawModeUi();
    }

    /// <summary>
    /// Single place that syncs the toggle's checked state, label and tooltip with _rawMove. The
    /// texts say whether RAW files are moved or copied when archiving, and that checked JPGs follow
    /// the same mode.
    /// </summary>
    void UpdateRawModeUi()
    {
        _rawModeToggle.IsChecked = _rawMove;
        _rawModeToggle.Content = _rawMove ? "RAW：移动" : "RAW：复制";
        _rawModeToggle.ToolTip = _rawMove
            ? "归档时会移动 RAW（JPG 勾选后同样移动）"
            : "归档时会复制 RAW（JPG 勾选后同样复制）";
    }

    /// <summary>
    /// Maps a speed key to a zoom step factor and an animation length in milliseconds. A slower
    /// setting pairs a smaller step with a longer animation, for example "slow" gives 1.1 and 260
    /// ms.
    /// </summary>
    void ApplyZoomSpeed(string key)
    {
        _zoomSpeedKey = key;
        switch (key)
        {
            case "slow":
                _zoomStep = 1.1;
                _zoomAnimMs = 260;
                break;
            case "normal":
                _zoomStep = 1.2;
                _zoomAnimMs = 220;
                break;
            case "veryfast":
                _zoomStep = 1.4;
                _zoomAnimMs = 150;
                break;
            // An unknown or null key falls back to "fast" and overwrites _zoomSpeedKey, so the
            // value saved afterwards is always one of the four known keys.
            default:
                _zoomSpeedKey = "fast";
                _zoomStep = 1.3;
                _zoomAnimMs = 180;
                break;
        }
    }

    /// <summary>
    /// Does nothing while a commit is running.
    /// </summary>
    void ShowSettings()
    {
        if (_committing)
        {
            return;
        }

        _settingsVisible = true;
        // Updates the button highlights before the layer becomes visible, so the panel never shows
        // stale choices.
        UpdateSettingsUi();
        _settingsLayer.Visibility = Visibility.Visible;
        // Clearing the old animation first is needed because an active or held WPF animation
        // overrides the local Opacity value. Without it, setting 0 would have no effect and there
        // would be no fade from transparent.
        _settingsLayer.BeginAnimation(UIElement.OpacityProperty, null);
        _settingsLayer.Opacity = 0;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140));
        _settingsLayer.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    void HideSettings()
    {
        _settingsVisible = false;
        _settingsLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens only when no commit is running and no other overlay (archive, modal or selected list)
    /// is showing. Each time it opens it clears the previous query, results and preview, and resets
    /// the buttons to their "search and select" and "cancel" state.
    /// </summary>
    void ShowSearch()
    {
        if (_committing || _archiveVisible || _modalVisible || _selectedVisible)
        {
            return;
        }

        _searchVisible = true;
        _searchLayer.Visibility = Visibility.Visible;
        _searchBox.Text = "";
        _searchResultText.Text = "";
        _searchResultGrid.Children.Clear();
        _searchResultScroll.Visibility = Visibility.Collapsed;
        _searchContinueButton.Visibility = Visibility.Collapsed;
        _searchArchiveButton.Visibility = Visibility.Collapsed;
        _searchMatchButton.Content = "搜索并选择";
        _searchCloseButton.Content = "取消";
        var primaryStyle = _root.TryFindResource("PrimaryButton") as Style;
        if (primaryStyle != null)
        {
            _searchMatchButton.Style = primaryStyle;
        }

        _searchLayer.BeginAnimation(UIElement.OpacityProperty, null);
        _searchLayer.Opacity = 0;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140));
        _searchLayer.BeginAnimation(UIElement.OpacityProperty, fade);
        _searchBox.Focus();
    }

    void HideSearch()
    {
        _searchVisible = false;
        _searchLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Turns pasted text into unique bare names. For example, the piece "IMG_0123.JPG (best)" is
    /// trimmed of quotes and full stops or colons, cut at the first ASCII or full-width parenthesis
    /// to "IMG_0123.JPG", and reduced to a file name. Because PhotoLibrary accepts it as a JPG or
    /// RAW name, it becomes "IMG_0123".
    /// </summary>
    static List<string> ParseSearchTokens(string text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        var parts = text.Split(SearchSeparators, StringSplitOptions.RemoveEmptyEntries);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < parts.Length; i++)
        {
            var t = parts[i].Trim().Trim('"', '\'', '。', '.', ':', '：');
            if (t.Length is 0)
            {
                continue;
            }

            // A parenthesis at index 0 is not cut, so "(x)" stays as it is rather than becoming
            // empty.
            var paren = t.IndexOfAny(new[] { '(', '（' });
            if (paren > 0)
            {
                t = t.Substring(0, paren).Trim();
            }

            if (t.Length is 0)
            {
                continue;
            }

            // Removes any directory part, so a pasted full path still yields the file name.
            t = System.IO.Path.GetFileName(t);
            if (PhotoLibrary.IsJpg(t) || PhotoLibrary.IsRaw(t))
            {
                t = System.IO.Path.GetFileNameWithoutExtension(t);
            }

            if (t.Length is 0)
            {
                continue;
            }

            // Duplicates are dropped ignoring case, and the first spelling is kept.
            if (seen.Add(t))
            {
                tokens.Add(t);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased with invariant culture, so separators and case do
    /// not affect matching: "img_0123" and "IMG-0123" both become "IMG0123". Null or empty input
    /// gives "".
    /// </summary>
    static string NormalizeName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        var sb = new System.Text.StringBuilder(name.Length);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToUpperInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the run of ASCII digits at the end of an already-normalized name: "IMG0123" gives
    /// "0123", and "IMG" gives "".
    /// </summary>
    static string TrailingDigits(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
        {
            return "";
        }

        var end = normalized.Length;
        while (end > 0)
        {
            var c = normalized[end - 1];
            if (c is < '0' or > '9')
            {
                break;
            }

            end--;
        }

        return normalized.Substring(end);
    }

    /// <summary>
    /// Compares two digit strings as numbers by skipping leading zeros, but always keeps at least
    /// the last character. For example, "0123" and "123" both reduce to "123" and are equal, while
    /// "000" and "0" both reduce to "0".
    /// </summary>
    static bool NumbersEqual(string a, string b)
    {
        var sa = 0;
        while (sa < a.Length - 1 && a[sa] == '0')
        {
            sa++;
        }

        var sb = 0;
        while (sb < b.Length - 1 && b[sb] == '0')
        {
            sb++;
        }

        var ra = a.Length - sa;
        var rb = b.Length - sb;
        if (ra != rb)
        {
            return false;
        }

        for (var i = 0; i < ra; i++)
        {
            if (a[sa + i] != b[sb + i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Matching is tried in order: an exact normalized match; the base ending with a token of at
    /// least 3 characters (token "0123" matches "IMG0123"); and the same letter prefix with
    /// numerically equal trailing digits of at least 3 digits each (token "IMG123" matches base
    /// "IMG0123"). An empty base never matches.
    /// </summary>
    static bool NameMatches(string normalizedToken, string normalizedBase)
    {
        var b = normalizedBase;
        if (b.Length is 0)
        {
            return false;
        }

        if (b == normalizedToken)
        {
            return true;
        }

        if (normalizedToken.Length >= 3 && b.EndsWith(normalizedToken))
        {
            return true;
        }

        var digitsToken = TrailingDigits(normalizedToken);
        var digitsBase = TrailingDigits(b);
        if (digitsToken.Length >= 3 && digitsBase.Length >= 3)
        {
            var preToken = normalizedToken.Substring(0, normalizedToken.Length - digitsToken.Length);
            var preBase = b.Substring(0, b.Length - digitsBase.Length);
            if (preToken == preBase && NumbersEqual(digitsToken, digitsBase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// normalizedBases must be index-aligned with _viewPhotos and at least as long, because it is
    /// read at the same index i. A token that normalizes to nothing returns no hits.
    /// </summary>
    List<PhotoItem> FindPhotosByName(string token, List<string> normalizedBases)
    {
        var result = new List<PhotoItem>();
        var normalizedToken = NormalizeName(token);
        if (normalizedToken.Length is 0)
        {
            return result;
        }

        var n = _viewPhotos.Count;
        for (var i = 0; i < n; i++)
        {
            if (NameMatches(normalizedToken, normalizedBases[i]))
            {
                result.Add(_viewPhotos[i]);
            }
        }

        if (result.Count > 0)
        {
            return result;
        }

        // Looser fallback, used only when nothing matched above: the last three digits of the
        // token are compared with the end of each base's trailing digits. For example, "DSC12345"
        // would pick up "IMG0345". Because of this, one token can return several photos.
        var digits = TrailingDigits(normalizedToken);
        if (digits.Length >= 3)
        {
            var tail = digits.Substring(digits.Length - 3);
            for (var i = 0; i < n; i++)
            {
                var digitsBase = TrailingDigits(normalizedBases[i]);
                if (digitsBase.Length >= 3 && digitsBase.EndsWith(tail))
                {
                    result.Add(_viewPhotos[i]);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Stops with a message when the folder has no photos or the text has no usable tokens.
    /// Otherwise it can first clear every selection, including archived photos, when the clear box
    /// is checked. It then normalizes each base name once and reuses the list for every token.
    /// </summary>
    void RunSearch()
    {
        if (_viewPhotos.Count is 0)
        {
            _searchResultText.Text = "当前文件夹没有照片。";
            return;
        }

        var tokens = ParseSearchTokens(_searchBox.Text);
        if (tokens.Count is 0)
        {
            _searchResultText.Text = "请先粘贴照片名。";
            return;
        }

        if (_searchClearCheck.IsChecked == true)
        {
            for (var k = 0; k < _viewPhotos.Count; k++)
            {
                _viewPhotos[k].Selected = false;
            }
        }

        var n = _viewPhotos.Count;
        var normalizedBases = new List<string>(n);
        for (var i = 0; i < n; i++)
        {
            normalizedBases.Add(NormalizeName(_viewPhotos[i].BaseName));
        }

        var matched = new List<PhotoItem>();
        // Hits are de-duplicated by base name ignoring case, so two tokens that reach the same
        // photo add it once. Archived hits are only counted as skipped and are never selected.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unmatched = new List<string>();
        for (var t = 0; t < tokens.Count; t++)
        {
            var hits = FindPhotosByName(tokens[t], normalizedBases);
            if (hits.Count is 0)
            {
                unmatched.Add(tokens[t]);
                continue;
            }

            for (var h = 0; h < hits.Count; h++)
            {
                var photo = hits[h];
                if (photo.Archived)
                {
                    skipped.Add(photo.BaseName);
                    continue;
                }

                if (added.Add(photo.BaseName))
                {
                    matched.Add(photo);
                }
            }
        }

        for (var i = 0; i < matched.Count; i++)
        {
            matched[i].Selected = true;
        }

        UpdateStageSelection();
        // Restyles every filmstrip item so the new selection marks show there as well.
        for (var i = 0; i < _filmItems.Count; i++)
        {
            ApplyFilmItemStyle(_filmItems[i], false);
        }

        UpdateTop();
        UpdateStatus();

        var sb = new System.Text.StringBuilder();
        sb.Append("已选中 ").Append(matched.Count).Append(" 张符合要求的照片");
        if (skipped.Count > 0)
        {
            sb.Append("（跳过 ").Append(skipped.Count).Append(" 张已归档）");
        }

        if (unmatched.Count > 0)
        {
            sb.Append("；未匹配 ").Append(unmatched.Count).Append(" 个：");
            // Lists at most six unmatched tokens, joined with the Chinese enumeration comma. An
            // ellipsis is added when there are more than six.
            for (var u = 0; u < unmatched.Count && u < 6; u++)
            {
                if (u > 0)
                {
                    sb.Append("、");
                }

                sb.Append(unmatched[u]);
            }

            if (unmatched.Count > 6)
            {
                sb.Append("…");
            }
        }

        _searchResultText.Text = sb.ToString();
        BuildSearchPreview(matched);

        // After a successful search the match button becomes the plain style, and the continue and
        // archive buttons appear. With no hits, the match button stays primary for another try.
        var hasMatched = matched.Count > 0;
        _searchCloseButton.Content = hasMatched ? "关闭" : "取消";
        _searchContinueButton.Visibility = hasMatched ? Visibility.Visible : Visibility.Collapsed;
        _searchArchiveButton.Visibility = hasMatched ? Visibility.Visible : Visibility.Collapsed;
        var ghostStyle = _root.TryFindResource("GhostButton") as Style;
        var primaryStyle = _root.TryFindResource("PrimaryButton") as Style;
        if (ghostStyle != null && primaryStyle != null)
        {
            _searchMatchButton.Style = hasMatched ? ghostStyle : primaryStyle;
        }
    }

    /// <summary>
    /// Shows at most 60 tiles, each a fixed 80-pixel-high rounded frame with the file name below.
    /// With 75 matches, for example, 60 tiles plus a "15 more" note are shown.
    /// </summary>
    void BuildSearchPreview(List<PhotoItem> photos)
    {
        _searchResultGrid.Children.Clear();
        if (photos.Count is 0)
        {
            _searchResultScroll.Visibility = Visibility.Collapsed;
            return;
        }

        _searchResultScroll.Visibility = Visibility.Visible;
        const int maxPreview = 60;
        var show = Math.Min(photos.Count, maxPreview);
        // Capture per-tile Image refs so the bg thumbnail load doesn't have to walk
        // the WrapPanel's element list every time a thumb arrives.
        var tiles = new List<Image>(show);
        var paths = new List<string>(show);
        for (var i = 0; i < show; i++)
        {
            var photo = photos[i];
            var panel = new StackPanel
            {
                Width = ThumbWidth * 0.6,
                Margin = new Thickness(0, 0, 8, 10),
            };
            const double PreviewThumbWidth = ThumbWidth * 0.6;
            const double PreviewThumbHeight = 80;
            var border = new Border
            {
                Width = PreviewThumbWidth,
                Height = PreviewThumbHeight,
                CornerRadius = new CornerRadius(8),
                Background = PlaceholderBrush,
                ClipToBounds = true,
                BorderBrush = IdleBorderBrush,
                BorderThickness = new Thickness(1),
            };
            var image = new Image { Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.LowQuality);
            border.Child = image;
            var caption = new TextBlock
            {
                Text = photo.FileName,
                FontSize = 10,
                Foreground = MutedBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 4, 0, 0),
            };
            panel.Children.Add(border);
            panel.Children.Add(caption);
            _searchResultGrid.Children.Add(panel);
            tiles.Add(image);
            paths.Add(photo.JpgPath);
        }

        if (photos.Count > maxPreview)
        {
            var more = new TextBlock
            {
                Text = "还有 " + (photos.Count - maxPreview) + " 张…",
                FontSize = 11,
                Foreground = MutedBrush,
                Margin = new Thickness(4, 30, 0, 0),
            };
            _searchResultGrid.Children.Add(more);
        }

        // The worker tries cached thumbnail, cached preview, embedded thumbnail, and finally a
        // full decode at 220 pixels. A failed decode is logged and that tile keeps its
        // placeholder. Each result is posted to the UI thread, because Image.Source must be set
        // there.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                var thumb = GetCachedThumb(path);
                if (thumb is null) thumb = GetCachedPreview(path);
                if (thumb is null) thumb = ImageLoader.TryGetEmbeddedThumbnail(path, 220);
                if (thumb is null)
                {
                    try
                    {
                        thumb = ImageLoader.Load(path, 220);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("search-thumb:" + path, ex);
                    }
                }

                if (thumb is null)
                {
                    continue;
                }

                // Copies the loop index so each queued callback updates its own tile rather than
                // the final value of i.
                var tileIndex = i;
                _ = _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (tileIndex < tiles.Count)
                    {
                        tiles[tileIndex].Source = thumb;
                    }
                }));
            }
        });
    }

    /// <summary>
    /// Highlights the one button in each group whose key equals the current setting. A button whose
    /// key matches nothing stays unhighlighted.
    /// </summary>
    void UpdateSettingsUi()
    {
        foreach (var kv in _zoomSizeButtons)
        {
            ApplyTabStyle(kv.Value, kv.Key == _zoomMaxPercent);
        }

        foreach (var kv in _zoomSpeedButtons)
        {
            ApplyTabStyle(kv.Value, kv.Key == _zoomSpeedKey);
        }

        foreach (var kv in _zoomRatioButtons)
        {
            ApplyTabStyle(kv.Value, kv.Key == _zoomFrameRatio);
        }
    }

    /// <summary>
    /// Clamps to 50–100 percent, so 30 becomes 50 and 120 becomes 100. The change is animated when
    /// zoom mode is on and otherwise just refreshes the zoom controls.
    /// </summary>
    void SetZoomMaxPercent(int value)
    {
        if (value < 50) value = 50;
        if (value > 100) value = 100;
        _zoomMaxPercent = value;
        SettingsStore.SaveZoom(_zoomMaxPercent, _zoomSpeedKey, _zoomFrameRatio);
        UpdateSettingsUi();
        if (_zoomMode)
        {
            AnimateZoom(_zoomAnimMs);
        }
        else
        {
            UpdateZoomUi();
        }
    }

    void SetZoomSpeed(string key)
    {
        ApplyZoomSpeed(key);
        SettingsStore.SaveZoom(_zoomMaxPercent, _zoomSpeedKey, _zoomFrameRatio);
        UpdateSettingsUi();
    }

    /// <summary>
    /// Unknown keys are stored as "original". In zoom mode the centre frame is resized for the new
    /// ratio before the zoom animation runs.
    /// </summary>
    void SetZoomFrameRatio(string key)
    {
        _zoomFrameRatio = NormalizeFrameRatio(key);
        SettingsStore.SaveZoom(_zoomMaxPercent, _zoomSpeedKey, _zoomFrameRatio);
        UpdateSettingsUi();
        if (_zoomMode)
        {
            ResizeCenterForRatio();
            AnimateZoom(_zoomAnimMs);
        }
    }

    /// <summary>
    /// Restores the defaults of 96 percent, "original" ratio and "fast" speed, then saves and
    /// refreshes them like the individual setters.
    /// </summary>
    void ResetZoomSettings()
    {
        _zoomMaxPercent = 96;
        _zoomFrameRatio = "original";
        ApplyZoomSpeed("fast");
        SettingsStore.SaveZoom(_zoomMaxPercent, _zoomSpeedKey, _zoomFrameRatio);
        UpdateSettingsUi();
        if (_zoomMode)
        {
            ResizeCenterForRatio();
            AnimateZoom(_zoomAnimMs);
        }
        else
        {
            UpdateZoomUi();
        }
    }

    static string NormalizeFrameRatio(string key)
    {
        switch (key)
        {
            case "1:1":
            case "4:3":
            case "3:2":
            case "16:9":
            case "2.35:1":
                return key;
            default:
                return "original";
        }
    }

    /// <summary>
    /// Returns width divided by height, for example "3:2" gives 1.5. "original" and any
    /// unrecognized key give 0.0.
    /// </summary>
    static double FrameRatioValue(string key)
    {
        switch (key)
        {
            case "1:1": return 1.0;
            case "4:3": return 4.0 / 3.0;
            case "3:2": return 3.0 / 2.0;
            case "16:9": return 16.0 / 9.0;
            case "2.35:1": return 2.35;
            default: return 0.0;
        }
    }

    /// <summary>
    /// Asks DWM to set window attribute 20 to 1, and tries attribute 19 when that call returns a
    /// non-zero HRESULT. Any exception is ignored so the window still opens.
    /// </summary>
    void OnSourceInitialized(object sender, EventArgs e)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
            var value = 1;
            var hr = DwmSetWindowAttribute(hwnd, 20, ref value, 4);
            if (hr != 0)
            {
                DwmSetWindowAttribute(hwnd, 19, ref value, 4);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lays out the stage and filmstrip, then loads a folder passed in before the window existed.
    /// _pendingFolder is cleared before queuing, so the load is queued only once. Background
    /// priority lets the window appear first. _pendingInitialFile is read when the callback runs,
    /// not when it is queued.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        LayoutStage(false);
        LayoutFilmstripCanvas();
        LayoutFilmstrip(false);
        ScrollFilmToCurrent(animate: false);
        UpdateFilmVisibleRange();
        _window.Activate();

        var pending = _pendingFolder;
        if (pending is null)
        {
            return;
        }

        _pendingFolder = null;
        _window.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => LoadFolder(pending, _pendingInitialFile)));
    }

    /// <summary>
    /// Same layout steps as on load, followed by a deferred repeat through ScheduleFilmstripLayout.
    /// </summary>
    void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        LayoutStage(false);
        LayoutFilmstripCanvas();
        LayoutFilmstrip(false);
        ScrollFilmToCurrent(animate: false);
        UpdateFilmVisibleRange();
        ScheduleFilmstripLayout();
    }

    /// <summary>
    /// Queued at Loaded priority, so it runs after the dispatcher has processed higher-priority
    /// layout work. It repeats the filmstrip canvas layout, item layout, scroll to the current
    /// photo and visible-range update.
    /// </summary>
    void ScheduleFilmstripLayout()
    {
        _window.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                LayoutFilmstripCanvas();
                LayoutFilmstrip(false);
                ScrollFilmToCurrent(animate: false);
                UpdateFilmVisibleRange();
            }));
    }
}
