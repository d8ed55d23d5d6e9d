/*
 * Builds the archived-batches panel and loads thumbnails for it, keeps the in-memory bitmap
 * caches, and runs background loading of previews, high-resolution images and grid thumbnails. It
 * also plays the fly-to-pill and pulse animations and reads an image's displayed width. Preview,
 * hires and full images go into `_previewCache`, `_hiresCache` and the single `_fullBitmap` slot,
 * all under `_cacheLock`. Preview and hires have size caps and drop the least recently used entry
 * first. Each background result carries a generation number (`_folderGeneration` or
 * `_selectedGridGeneration`) and is thrown away if that number has changed. Finished results go
 * back to the UI through `_window.Dispatcher.BeginInvoke`, which changes slots and brushes on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PhotoCull.Services;

namespace PhotoCull
{
    public partial class MainWindowController
    {
        /// <summary>
        /// Rebuilds the archived-batches list from `_archiveState`, with one card per batch and one
        /// clickable thumbnail chip per base name that matches a loaded photo.
        /// </summary>
        private void RebuildArchivedList()
        {
            // The generation goes up before anything is cleared, so grid-thumb loads still running
            // from an earlier build see a different number and leave their old targets alone.
            _selectedGridGeneration++;
            int generation = _selectedGridGeneration;
            _archivedList.Children.Clear();
            _selectedItems.Clear();
            _selectedDoneButton.IsEnabled = false;
            _selectedClearButton.IsEnabled = false;
            // With no batches, a single muted empty-state message is shown and no cards are built.
            if (_archiveState.Batches.Count == 0)
            {
                TextBlock empty = new TextBlock { Text = "还没有归档照片", Foreground = MutedBrush, FontSize = 13, Margin = new Thickness(8, 18, 8, 18) };
                _archivedList.Children.Add(empty);
                return;
            }
            for (int i = 0; i < _archiveState.Batches.Count; i++)
            {
                ArchiveBatchInfo batch = _archiveState.Batches[i];
                Border card = new Border { Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(16), Background = FreezeBrush(new SolidColorBrush(Color.FromRgb(17, 20, 26))), BorderBrush = IdleBorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
                StackPanel stack = new StackPanel();
                Grid head = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                StackPanel title = new StackPanel { Orientation = Orientation.Horizontal };
                TextBlock name = new TextBlock { Text = batch.Name, FontSize = 14, FontWeight = FontWeights.SemiBold };
                TextBlock count = new TextBlock { Text = "  " + batch.PhotoCount + " 张 · " + batch.FileCount + " 个文件", FontSize = 12, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center };
                title.Children.Add(name); title.Children.Add(count); head.Children.Add(title);
                Button open = new Button { Content = "打开文件夹" };
                object style = _root.TryFindResource("GhostButton"); if (style is Style) { open.Style = (Style)style; } open.HorizontalAlignment = HorizontalAlignment.Right; open.Padding = new Thickness(10, 5, 10, 5); open.FontSize = 11;
                // Copied into a local for each batch, so every button's handler opens its own
                // batch folder.
                string folder = batch.Folder;
                // The folder path is wrapped in quotes so paths with spaces reach explorer as one
                // argument, and any failure to start it is swallowed.
                open.Click += delegate { try { Process.Start("explorer.exe", "\"" + folder + "\""); } catch { } };
                head.Children.Add(open); stack.Children.Add(head);
                stack.Children.Add(new TextBlock { Text = batch.Folder, FontSize = 11, Foreground = MutedBrush, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) });
                WrapPanel chips = new WrapPanel();
                foreach (string b in batch.Bases)
                {
                    PhotoItem found = null;
                    // Linear, case-insensitive search of all photos by base name. Bases with no
                    // loaded photo are skipped below, so a card can show fewer chips than its
                    // photo count.
                    for (int j = 0; j < _allPhotos.Count; j++) { if (string.Equals(_allPhotos[j].BaseName, b, StringComparison.OrdinalIgnoreCase)) { found = _allPhotos[j]; break; } }
                    if (found == null) continue;
                    Border thumbBorder = new Border { Width = 86, Height = 86, Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(8), Background = PlaceholderBrush, BorderBrush = IdleBorderBrush, BorderThickness = new Thickness(1), Opacity = 0.6, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = found.FileName };
                    // Clicking a chip hides the selected panel first and then jumps to that photo
                    // in temp-archived mode.
                    thumbBorder.MouseLeftButtonDown += delegate
                    {
                        HideSelected();
                        SetTempArchivedByPhoto(found);
                    };
                    chips.Children.Add(thumbBorder);
                    // Uses the smallest cached image first: grid thumb, then thumb, then preview.
                    // Reading the preview also moves it up in the preview LRU order.
                    BitmapSource cachedThumb = GetCachedGridThumb(found.JpgPath);
                    if (cachedThumb == null) cachedThumb = GetCachedThumb(found.JpgPath);
                    if (cachedThumb == null) cachedThumb = GetCachedPreview(found.JpgPath);
                    if (cachedThumb != null) { thumbBorder.Background = MakeBrush(cachedThumb, Stretch.UniformToFill); }
                    else RequestGridThumb(found.JpgPath, thumbBorder, generation);
                }
                stack.Children.Add(chips); card.Child = stack; _archivedList.Children.Add(card);
            }
        }

        /// <summary>
        /// Finds the photo in the current view. If it is not there, clears `_cutoffBase` and
        /// rebuilds the view with its base name, then searches again. If it is still missing,
        /// nothing happens.
        /// </summary>
        private void SetTempArchivedByPhoto(PhotoItem photo)
        {
            int viewIndex = FindViewIndexByBase(photo.BaseName);
            if (viewIndex < 0)
            {
                _cutoffBase = null;
                RebuildView(photo.BaseName, false);
                viewIndex = FindViewIndexByBase(photo.BaseName);
            }
            if (viewIndex >= 0) SetTempArchived(viewIndex);
        }

        private void AddEmptySelectedMessage(string text)
        {
            TextBlock empty = new TextBlock { Text = text, Foreground = MutedBrush, FontSize = 13, Margin = new Thickness(8, 18, 8, 18) };
            _selectedGrid.Children.Add(empty);
        }

        /// <summary>
        /// Loads a grid-size thumbnail on the thread pool and paints it onto `target` if the
        /// selected panel is still open and still on the same build generation.
        /// </summary>
        private void RequestGridThumb(string path, Border target, int generation)
        {
            Task.Run(delegate
            {
                // `GridThumbGate` caps how many grid-thumb decodes run at once. The release sits
                // in `finally`, so a load that throws still frees its slot.
                GridThumbGate.Wait();
                BitmapSource small = null;
                try
                {
                    try { small = ImageLoader.Load(path, GridThumbWidth); }
                    catch (Exception ex) { AppLog.Error("grid-thumb:" + path, ex); }
                }
                finally
                {
                    GridThumbGate.Release();
                }
                if (small == null) return;
                // Cached even when the target is already stale, so a later rebuild finds it
                // through `GetCachedGridThumb` and skips the load.
                lock (_cacheLock) { _gridThumbCache[path] = small; }
                _window.Dispatcher.BeginInvoke((Action)delegate
                {
                    // A result from an earlier `RebuildArchivedList` generation, or one arriving
                    // after the panel was hidden, is dropped.
                    if (!_selectedVisible || generation != _selectedGridGeneration) return;
                    target.Background = MakeBrush(small, Stretch.UniformToFill);
                });
            });
        }

        /// <summary>
        /// Puts a newly arrived bitmap on every selected tile whose photo path matches, ignoring
        /// case. Does nothing while the panel is hidden or once a grid-size thumbnail for that path
        /// is in the cache.
        /// </summary>
        private void UpdateSelectedGridThumb(string path, BitmapSource bitmap)
        {
            if (!_selectedVisible) return;
            if (GetCachedGridThumb(path) != null) return;
            for (int i = 0; i < _selectedItems.Count; i++)
            {
                SelectedGridItem item = _selectedItems[i];
                if (string.Equals(item.Photo.JpgPath, path, StringComparison.OrdinalIgnoreCase)) item.Thumb.Background = MakeBrush(bitmap, Stretch.UniformToFill);
            }
        }

        /// <summary>
        /// Animates a copy of the center photo flying from the center card to the selected pill.
        /// Nothing happens if there is no center slot, no photo, or no cached thumb or preview.
        /// </summary>
        private void FlyToPill(PhotoItem photo)
        {
            StageSlot center = GetCenterSlot();
            if (center == null || photo == null) return;
            BitmapSource src = GetCachedThumb(photo.JpgPath);
            if (src == null) src = GetCachedPreview(photo.JpgPath);
            if (src == null) return;

            // 起点：中心卡当前位置
            Point start = center.Root.TranslatePoint(new Point(center.Root.ActualWidth / 2, center.Root.ActualHeight / 2), _root);
            // 终点：已选 pill 位置
            Point end = _selectedPill.TranslatePoint(new Point(_selectedPill.ActualWidth / 2, _selectedPill.ActualHeight / 2), _root);
            double size = 56;
            Border fly = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(12), Background = MakeBrush(src, Stretch.UniformToFill), BorderBrush = AccentBrush, BorderThickness = new Thickness(2), IsHitTestVisible = false, Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 4, Opacity = 0.5 } };
            // Start and end points are both measured in `_root` coordinates, and the 56-pixel
            // square is placed on the canvas centered on the start point.
            Canvas.SetLeft(fly, start.X - size / 2);
            Canvas.SetTop(fly, start.Y - size / 2);
            var scale = new ScaleTransform(1, 1);
            var translate = new TranslateTransform(0, 0);
            var tg = new TransformGroup();
            tg.Children.Add(scale); tg.Children.Add(translate);
            fly.RenderTransform = tg; fly.RenderTransformOrigin = new Point(0.5, 0.5);
            _flyLayer.Children.Add(fly);

            DoubleAnimation ax = new DoubleAnimation(end.X - start.X, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            DoubleAnimation ay = new DoubleAnimation(end.Y - start.Y, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            // Over 420 ms the square shrinks to 0.42 scale (about 23.5 px) and moves by the
            // end-minus-start offset, so it arrives centered on the pill.
            DoubleAnimation sx = new DoubleAnimation(0.42, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            DoubleAnimation sy = new DoubleAnimation(0.42, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            DoubleAnimation fd = new DoubleAnimation(0.15, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            // Removal is tied to the Y animation only. All five animations run for the same 420
            // ms, so this also marks the end of the whole flight.
            ay.Completed += delegate { _flyLayer.Children.Remove(fly); };
            translate.BeginAnimation(TranslateTransform.XProperty, ax);
            translate.BeginAnimation(TranslateTransform.YProperty, ay);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
            fly.BeginAnimation(UIElement.OpacityProperty, fd);
        }

        /// <summary>
        /// Bumps the pill to 1.08 scale over 90 ms and back again, about 180 ms in total. An
        /// existing ScaleTransform is reused, so repeated pulses replace each other instead of
        /// stacking.
        /// </summary>
        private void PulsePill()
        {
            ScaleTransform pillScale = _selectedPill.RenderTransform as ScaleTransform;
            if (pillScale == null)
            {
                pillScale = new ScaleTransform(1, 1);
                _selectedPill.RenderTransform = pillScale;
                _selectedPill.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            DoubleAnimation pulse = new DoubleAnimation(1.08, TimeSpan.FromMilliseconds(90)) { AutoReverse = true, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            pillScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            pillScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }

        /// <summary>
        /// Returns the cached preview if there is one, otherwise the cached thumb. Hires and full
        /// images are never returned here.
        /// </summary>
        private BitmapSource GetBestAvailable(string path)
        {
            BitmapSource cached = GetCachedPreview(path);
            if (cached != null) return cached;
            return GetCachedThumb(path);
        }

        /// <summary>
        /// A hit moves the path to the newest end of `_previewOrder`, so previews in use are not
        /// evicted.
        /// </summary>
        private BitmapSource GetCachedPreview(string path)
        {
            lock (_cacheLock)
            {
                BitmapSource bitmap;
                if (_previewCache.TryGetValue(path, out bitmap)) { TouchPreview(path); return bitmap; }
                return null;
            }
        }

        /// <summary>
        /// Moves `path` to the end of the recency list. The caller must hold `_cacheLock`.
        /// </summary>
        private void TouchPreview(string path)
        {
            _previewOrder.Remove(path);
            _previewOrder.Add(path);
        }

        private BitmapSource GetCachedThumb(string path)
        {
            lock (_cacheLock) { BitmapSource bitmap; _thumbCache.TryGetValue(path, out bitmap); return bitmap; }
        }

        private BitmapSource GetCachedGridThumb(string path)
        {
            lock (_cacheLock) { BitmapSource bitmap; _gridThumbCache.TryGetValue(path, out bitmap); return bitmap; }
        }

        /// <summary>
        /// A hit moves the path to the newest end of `_hiresOrder`, just as for previews.
        /// </summary>
        private BitmapSource GetCachedHires(string path)
        {
            lock (_cacheLock)
            {
                BitmapSource bitmap;
                if (_hiresCache.TryGetValue(path, out bitmap))
                {
                    _hiresOrder.Remove(path);
                    _hiresOrder.Add(path);
                    return bitmap;
                }
                return null;
            }
        }

        /// <summary>
        /// Caller must hold `_cacheLock`. Adding or replacing an entry makes it the newest, then
        /// the oldest entries are evicted until at most 24 remain. For example, storing a 25th path
        /// removes `_previewOrder[0]`.
        /// </summary>
        private void StorePreview(string path, BitmapSource bitmap)
        {
            _previewCache[path] = bitmap;
            TouchPreview(path);
            while (_previewOrder.Count > 24)
            {
                string old = _previewOrder[0];
                _previewOrder.RemoveAt(0);
                _previewCache.Remove(old);
            }
        }

        /// <summary>
        /// Caller must hold `_cacheLock`. Keeps at most 3 hires bitmaps, evicting the least
        /// recently used first.
        /// </summary>
        private void StoreHires(string path, BitmapSource bitmap)
        {
            _hiresCache[path] = bitmap;
            _hiresOrder.Remove(path);
            _hiresOrder.Add(path);
            while (_hiresOrder.Count > 3)
            {
                string old = _hiresOrder[0];
                _hiresOrder.RemoveAt(0);
                _hiresCache.Remove(old);
            }
        }

        /// <summary>
        /// Queues one preview job per path, stamped with the current folder generation. Paths
        /// already cached or already queued are ignored, and empty paths are rejected.
        /// </summary>
        private void RequestPreview(string path, int index)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (_previewLock)
            {
                // Locks are always taken in this order, `_previewLock` then `_cacheLock`.
                lock (_cacheLock) { if (_previewCache.ContainsKey(path)) return; }
                if (!_previewQueued.Add(path)) return;
                PreviewJob job = new PreviewJob { Path = path, Index = index, Generation = _folderGeneration };
                _previewJobs.Add(job);
                _previewSignal.Set();
            }
        }

        /// <summary>
        /// Requests previews within 6 positions of the current index, clipped to the view. For
        /// example, at index 10 of 30 it requests indices 4 to 16 (13 jobs), and at index 2 it
        /// requests 0 to 8.
        /// </summary>
        private void RequestPreviewsAround()
        {
            if (_viewPhotos.Count == 0 || _currentIndex < 0) return;
            const int radius = 6;
            for (int offset = -radius; offset <= radius; offset++)
            {
                int i = _currentIndex + offset;
                if (i < 0 || i >= _viewPhotos.Count) continue;
                RequestPreview(_viewPhotos[i].JpgPath, i);
            }
        }

        /// <summary>
        /// Long-running loop that wakes on `_previewSignal` and then drains the queue until it is
        /// empty before waiting again.
        /// </summary>
        private void PreviewWorker()
        {
            while (true)
            {
                _previewSignal.WaitOne();
                while (true)
                {
                    PreviewJob job = null;
                    lock (_previewLock)
                    {
                        if (_previewJobs.Count == 0) break;
                        // Picks the queued job nearest the current index, not the oldest one, so
                        // the photo being looked at decodes first after fast navigation.
                        int best = 0;
                        int bestDistance = int.MaxValue;
                        for (int i = 0; i < _previewJobs.Count; i++)
                        {
                            int distance = Math.Abs(_previewJobs[i].Index - _currentIndex);
                            if (distance < bestDistance) { bestDistance = distance; best = i; }
                        }
                        job = _previewJobs[best];
                        _previewJobs.RemoveAt(best);
                        // Removed from the queued set before loading, so the path can be queued
                        // again if this load fails or is skipped.
                        _previewQueued.Remove(job.Path);
                    }
                    if (job.Generation != _folderGeneration) continue;
                    // Jobs more than 16 positions from the current index are dropped unloaded. For
                    // example, a job for index 30 while the view is at 10 is at distance 20 and is
                    // skipped.
                    if (Math.Abs(job.Index - _currentIndex) > 16) continue;
                    BitmapSource bitmap = null;
                    try { bitmap = ImageLoader.Load(job.Path, PreviewWidth); }
                    catch (Exception ex) { AppLog.Error("preview:" + job.Path, ex); }
                    if (bitmap == null) continue;
                    lock (_cacheLock)
                    {
                        // The generation is checked again under the lock, so a folder change
                        // during the decode cannot put stale bitmaps into the cache. Here
                        // `continue` also leaves the lock.
                        if (job.Generation != _folderGeneration) continue;
                        StorePreview(job.Path, bitmap);
                    }
                    if (job.Generation != _folderGeneration) continue;
                    _window.Dispatcher.BeginInvoke((Action)delegate
                    {
                        RefreshStageImages();
                        // Every finished preview refreshes the stage images. Only the current
                        // photo's preview also opens the thumb gate and updates the status.
                        if (job.Index == _currentIndex)
                        {
                            OpenThumbGate();
                            UpdateStatus();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Loads one high-resolution bitmap in the background for the current photo.
        /// `_hiresLoading` ensures each path has at most one load in flight.
        /// </summary>
        private void RequestHires(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            int generation = _folderGeneration;
            lock (_cacheLock)
            {
                if (_hiresCache.ContainsKey(path)) return;
                if (!_hiresLoading.Add(path)) return;
            }
            Task.Run(delegate
            {
                // Gives up after waiting 1.5 s for the hires gate and clears the loading flag, so
                // a later `UpdateCenterSource` can request it again.
                if (!_hiresGate.Wait(1500))
                {
                    lock (_cacheLock) { _hiresLoading.Remove(path); }
                    return;
                }
                BitmapSource bitmap = null;
                // `skip` starts true, so if the generation or current-path check throws, nothing
                // is stored or shown.
                bool skip = true;
                try { skip = generation != _folderGeneration || !IsCurrentPath(path); if (!skip) bitmap = ImageLoader.Load(path, HiresWidth); }
                catch (Exception ex) { AppLog.Error("hires:" + path, ex); }
                finally { _hiresGate.Release(); }
                lock (_cacheLock)
                {
                    _hiresLoading.Remove(path);
                    if (!skip && bitmap != null && generation == _folderGeneration) StoreHires(path, bitmap);
                }
                if (!skip && bitmap != null && generation == _folderGeneration)
                {
                    // Navigation may have moved on by the time the UI thread runs this, so it
                    // checks again that both the current photo and the center slot still have this
                    // path.
                    _window.Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (_viewPhotos.Count == 0 || _currentIndex < 0 || _currentIndex >= _viewPhotos.Count) return;
                        if (_viewPhotos[_currentIndex].JpgPath != path) return;
                        StageSlot center = GetCenterSlot();
                        if (center == null || center.Path != path) return;
                        if (UpdateCenterSource(center, true)) ApplyZoomTransforms(center);
                    });
                }
            });
        }

        /// <summary>
        /// Chooses which cached bitmap the center slot shows for its current displayed width, asks
        /// for a larger one when needed, and returns true only when the slot was resized.
        /// </summary>
        private bool UpdateCenterSource(StageSlot center, bool allowResize)
        {
            if (center == null || center.Role != SlotRole.Center) return false;
            if (center.PhotoIndex < 0 || center.PhotoIndex >= _viewPhotos.Count) return false;
            string path = _viewPhotos[center.PhotoIndex].JpgPath;
            BitmapSource preview = GetCachedPreview(path);
            BitmapSource hires = GetCachedHires(path);
            BitmapSource full = GetCachedFull(path);
            // With nothing cached the slot is left as it is and false is returned.
            if (preview == null && hires == null && full == null) return false;

            double displayed = DisplayedImageWidth(center);
            BitmapSource src;
            // Full is used only when zoomed past `HiresWidth`. Hires is used when there is no
            // preview or the display is wider than the preview. For example, with a 1600-px
            // preview at 2000 displayed px, hires is used if it is cached; otherwise any cached
            // bitmap is used, preview first.
            if (full != null && displayed > HiresWidth) src = full;
            else if (hires != null && (preview == null || displayed > preview.PixelWidth)) src = hires;
            else src = preview != null ? preview : (hires != null ? hires : full);

            // 放大到超过 hires 真实像素时，请求原图
            if (displayed > HiresWidth) RequestFull(path);
            else if (preview == null || displayed > preview.PixelWidth) RequestHires(path);

            // The slot is resized only if the source's aspect ratio differs from the frame's by
            // more than 0.01, or if the frame has no height yet. For example, 1.5 against 1.333
            // triggers `SizeSlot`.
            bool changed = false;
            if (allowResize && src != null)
            {
                double aspect = (double)src.PixelWidth / src.PixelHeight;
                double current = center.FrameHeight > 0.001 ? center.FrameWidth / center.FrameHeight : 0;
                if (current < 0.001 || Math.Abs(aspect - current) > 0.01)
                {
                    SizeSlot(center, src, _stage.ActualWidth, _stage.ActualHeight);
                    changed = true;
                }
            }
            if (!ReferenceEquals(center.Picture.Source, src)) center.Picture.Source = src;
            if (src != null)
            {
                // Above 104% of source pixels the image switches to nearest-neighbor scaling so
                // pixels stay sharp. For example, a 2000-px source goes nearest-neighbor above
                // 2080 displayed px.
                RenderOptions.SetBitmapScalingMode(center.Picture, displayed > src.PixelWidth * 1.04 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
            }
            // Records the path only while the hires bitmap is the one on screen.
            _centerHiresPath = hires != null && ReferenceEquals(src, hires) ? path : null;
            return changed;
        }

        /// <summary>
        /// The full-resolution cache holds just one image, and a path matches it ignoring case.
        /// </summary>
        private BitmapSource GetCachedFull(string path)
        {
            lock (_cacheLock)
            {
                if (_fullBitmap != null && string.Equals(_fullPath, path, StringComparison.OrdinalIgnoreCase))
                    return _fullBitmap;
                return null;
            }
        }

        /// <summary>
        /// Frees the single full-resolution bitmap unless it belongs to `keepPath`. A null
        /// `keepPath` always frees it, and the loading flag is reset too.
        /// </summary>
        private void ReleaseFull(string keepPath)
        {
            lock (_cacheLock)
            {
                if (keepPath != null && string.Equals(_fullPath, keepPath, StringComparison.OrdinalIgnoreCase)) return;
                _fullBitmap = null; _fullPath = null; _fullLoading = false;
            }
        }

        /// <summary>
        /// Returns the photo's pixel width after rotation, reading only the file header
        /// (DelayCreation). For RAW files it reads the cached preview file instead. Returns 0 when
        /// the file is missing or unreadable.
        /// </summary>
        private int GetNativeWidth(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            lock (_cacheLock) { int w; if (_nativeWidthCache.TryGetValue(path, out w)) return w; }
            int width = 0;
            try
            {
                string probe = path;
                if (PhotoLibrary.IsRaw(path)) probe = ImageLoader.GetCachedRawPreviewFile(path);
                if (!string.IsNullOrEmpty(probe) && File.Exists(probe))
                {
                    int pw = 0, ph = 0;
                    using (FileStream fs = new FileStream(probe, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        BitmapDecoder decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        if (decoder.Frames.Count > 0) { pw = decoder.Frames[0].PixelWidth; ph = decoder.Frames[0].PixelHeight; }
                    }
                    if (pw > 0)
                    {
                        // 旋转到显示方向
                        int o = ImageLoader.GetOrientation(path);
                        // EXIF orientations 5 to 8 swap width and height. A manual quarter-turn
                        // toggles this again, so orientation 6 with a manual 90° gives back the
                        // stored width.
                        bool swap = o >= 5 && o <= 8;
                        if (ImageLoader.GetManualRotation(path) % 180 == 90) swap = !swap;
                        width = swap ? ph : pw;
                    }
                }
            }
            catch { width = 0; }
            // Only positive widths are cached, so a failed probe is tried again on the next call.
            if (width > 0) lock (_cacheLock) { _nativeWidthCache[path] = width; }
            return width;
        }
    }
}
