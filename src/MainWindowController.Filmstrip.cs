/*
 * Loads and displays photos for a stage view and a horizontal filmstrip. The full-size decode of
 * the current photo runs on a background task, and each thumbnail is decoded by a worker that
 * consumes _thumbQueue. Results are written into caches under _cacheLock, and each UI update is
 * posted back through the window's Dispatcher. Work from an earlier build is dropped by comparing
 * a captured _folderGeneration or a FilmItem.Generation against the live counter. Filmstrip tiles
 * sit on a canvas and are positioned and styled by current, selected and archived state.
 * Thumbnails are requested only near the current index or inside the scrolled-into-view range, and
 * only while the thumb gate is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PhotoCull.Services;

namespace PhotoCull
{
    public partial class MainWindowController
    {
        /// <summary>
        /// Starts at most one background full-size decode per path. It returns early when that path
        /// is already decoded or already loading, and the finished bitmap is pushed into the center
        /// slot only if the path is still current.
        /// </summary>
        private void RequestFull(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The checks and the claim of _fullLoading/_fullPath happen under one lock, so two
            // quick calls for the same path cannot both start a decode.
            lock (_cacheLock)
            {
                if (_fullBitmap != null && string.Equals(_fullPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (_fullLoading && string.Equals(_fullPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _fullLoading = true;
                _fullBitmap = null; // 旧图属于别的路径，不能挂到新路径名下
                _fullPath = path;
            }
            // The generation is captured before the task starts, so a folder change while the task
            // waits makes its result stale.
            int generation = _folderGeneration;
            Task.Run(delegate
            {
                // Waits at most 3 seconds for a free slot on _hiresGate. On timeout the loading
                // flag is cleared, so a later call for the same path can try again instead of
                // being blocked by the duplicate check.
                if (!_hiresGate.Wait(3000))
                {
                    lock (_cacheLock)
                    {
                        _fullLoading = false;
                    }
                    return;
                }
                BitmapSource bitmap = null;
                bool stale = true;
                try
                {
                    // Staleness is checked again after the gate is acquired, because the user may
                    // have navigated away or changed folders while the task was waiting.
                    stale = generation != _folderGeneration || !IsCurrentPath(path);
                    if (!stale)
                    {
                        int nativeWidth = GetNativeWidth(path);
                        // Very wide sources are decoded at a capped width. For example, a native
                        // width of 12000 asks for 9000, while a native width of 6000 passes 0.
                        int decodePixelWidth = nativeWidth > 9000 ? 9000 : 0;
                        bitmap = ImageLoader.Load(path, decodePixelWidth);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("full:" + path, ex);
                }
                finally
                {
                    // The gate is released in finally, so a decode that throws still frees its
                    // slot for the next request.
                    _hiresGate.Release();
                }
                lock (_cacheLock)
                {
                    _fullLoading = false;
                    // A stale or failed decode only clears the loading flag and never replaces the
                    // cached bitmap.
                    if (!stale && bitmap != null)
                    {
                        _fullBitmap = bitmap;
                        _fullPath = path;
                    }
                }
                if (!stale && bitmap != null)
                {
                    _window.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // This runs later on the UI thread, so the current photo is checked once
                        // more before the center slot is touched. allowResize is false, so the
                        // slot keeps its layout and only its source changes.
                        if (IsCurrentPath(path))
                        {
                            StageSlot centerSlot = GetCenterSlot();
                            if (centerSlot != null && UpdateCenterSource(centerSlot, allowResize: false))
                            {
                                ApplyZoomTransforms(centerSlot);
                            }
                        }
                    });
                }
            });
        }
        /// <summary>
        /// Returns the on-screen width of the unzoomed image fitted inside the center frame. If the
        /// source has no pixel height, an aspect of 1.5 is used. Example: a 1200×800 frame with a
        /// 4000×6000 portrait (aspect 0.667) gives min(1200, 533) = 533.
        /// </summary>
        private double RenderedImageWidth(StageSlot center)
        {
            if (center == null)
            {
                return 0.0;
            }
            double frameWidth = center.FrameWidth;
            double frameHeight = center.FrameHeight;
            BitmapSource bitmapSource = center.Picture.Source as BitmapSource;
            double aspect = bitmapSource != null && bitmapSource.PixelHeight > 0 ? (double)bitmapSource.PixelWidth / bitmapSource.PixelHeight : 1.5;
            return Math.Min(frameWidth, frameHeight * aspect);
        }
        private double DisplayedImageWidth(StageSlot center)
        {
            // Multiplies the fitted width by _zoomTotal only while zoom mode is on.
            return RenderedImageWidth(center) * (_zoomMode ? _zoomTotal : 1.0);
        }
        /// <summary>
        /// Uses the file's native pixel width when it is known and positive, and falls back to
        /// HiresWidth otherwise.
        /// </summary>
        private int ReferenceWidth(string path)
        {
            int nativeWidth = GetNativeWidth(path);
            if (nativeWidth <= 0)
            {
                return HiresWidth;
            }
            return nativeWidth;
        }
        /// <summary>
        /// The upper zoom factor is chosen so the displayed width can reach 8 times the native
        /// width, clamped to the range 8–400. Example: native 6000 and rendered 1200 give
        /// 8·6000/1200 = 40. Zooming to 40 gives 48000 px, which matches the 800% ceiling in
        /// ZoomPercent.
        /// </summary>
        private double MaxZoomTotal(StageSlot center)
        {
            if (center == null || center.PhotoIndex < 0 || center.PhotoIndex >= _viewPhotos.Count)
            {
                return 8.0;
            }
            string jpgPath = _viewPhotos[center.PhotoIndex].JpgPath;
            double renderedWidth = RenderedImageWidth(center);
            // A rendered width under 2 px means the frame is not laid out yet, so the fixed
            // default is returned instead of dividing by it.
            if (renderedWidth < 2.0)
            {
                return 8.0;
            }
            double zoom = 8.0 * ReferenceWidth(jpgPath) / renderedWidth;
            zoom = Math.Max(8.0, zoom);
            return Math.Min(400.0, zoom);
        }
        /// <summary>
        /// Reports displayed pixels per native pixel as a percentage. It returns 0 when there is no
        /// valid slot or layout, and it is capped at 800. Example: rendered 1200 × zoom 2.5 = 3000
        /// over native 6000 gives 50.
        /// </summary>
        private int ZoomPercent(StageSlot center)
        {
            if (center == null || center.PhotoIndex < 0 || center.PhotoIndex >= _viewPhotos.Count)
            {
                return 0;
            }
            string jpgPath = _viewPhotos[center.PhotoIndex].JpgPath;
            double renderedWidth = RenderedImageWidth(center);
            if (renderedWidth < 2.0)
            {
                return 0;
            }
            double displayedWidth = renderedWidth * (_zoomMode ? _zoomTotal : 1.0);
            int percent = (int)Math.Round(displayedWidth / ReferenceWidth(jpgPath) * 100.0);
            if (percent > 800)
            {
                percent = 800;
            }
            return percent;
        }
        private bool IsCurrentPath(string path)
        {
            // Bounds-checks _currentIndex and compares paths case-insensitively. Because of this,
            // background callers can use it after the list has changed without throwing.
            return _currentIndex >= 0 && _currentIndex < _viewPhotos.Count && string.Equals(_viewPhotos[_currentIndex].JpgPath, path, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reapplies the best available bitmaps to every stage slot, then updates the backdrop and
        /// the filmstrip placeholders.
        /// </summary>
        private void RefreshStageImages()
        {
            if (_viewPhotos.Count == 0 || _currentIndex < 0)
            {
                return;
            }
            double actualWidth = _stage.ActualWidth;
            double actualHeight = _stage.ActualHeight;
            // A stage smaller than 20 px in either dimension is treated as not yet laid out, and
            // nothing is sized against it.
            if (actualWidth < 20.0 || actualHeight < 20.0)
            {
                return;
            }
            for (int i = 0; i < _slots.Count; i++)
            {
                StageSlot stageSlot = _slots[i];
                // A slot is refreshed only while its stored Path still equals the photo at its
                // PhotoIndex. This skips slots whose index now points at a different photo after
                // the view list changed. The comparison here is case-sensitive.
                if (stageSlot.Path != null && stageSlot.PhotoIndex >= 0 && stageSlot.PhotoIndex < _viewPhotos.Count && _viewPhotos[stageSlot.PhotoIndex].JpgPath == stageSlot.Path)
                {
                    if (stageSlot.Role == SlotRole.Center)
                    {
                        // The center slot gets its own update path with resizing allowed, and zoom
                        // transforms are reapplied only when that update reports a change.
                        if (UpdateCenterSource(stageSlot, allowResize: true))
                        {
                            ApplyZoomTransforms(stageSlot);
                        }
                        continue;
                    }
                    BitmapSource bestAvailable = GetBestAvailable(stageSlot.Path);
                    if (bestAvailable != null)
                    {
                        // The assignment is skipped when the same bitmap object is already shown,
                        // so an unchanged slot does not get its Source reset.
                        if (!ReferenceEquals(stageSlot.Picture.Source, bestAvailable))
                        {
                            stageSlot.Picture.Source = bestAvailable;
                        }
                        SizeSlot(stageSlot, bestAvailable, actualWidth, actualHeight);
                        if (stageSlot.Role == SlotRole.Center)
                        {
                            ApplyZoomTransforms(stageSlot);
                        }
                    }
                    // A slot showing only a lower-quality image still queues a preview load, so a
                    // later refresh can upgrade it.
                    if (GetCachedPreview(stageSlot.Path) == null)
                    {
                        RequestPreview(stageSlot.Path, stageSlot.PhotoIndex);
                    }
                }
            }
            UpdateBackdrop();
            RefreshFilmstripThumbs();
        }
        /// <summary>
        /// Cross-fades the backdrop to the current photo's thumbnail, or its preview when no
        /// thumbnail is cached. _backdropA and _backdropB alternate as incoming and outgoing
        /// layers.
        /// </summary>
        private void UpdateBackdrop()
        {
            if (_viewPhotos.Count == 0 || _currentIndex < 0 || _currentIndex >= _viewPhotos.Count)
            {
                return;
            }
            PhotoItem photoItem = _viewPhotos[_currentIndex];
            if (_backdropPath != photoItem.JpgPath)
            {
                BitmapSource cachedThumb = GetCachedThumb(photoItem.JpgPath);
                if (cachedThumb == null)
                {
                    cachedThumb = GetCachedPreview(photoItem.JpgPath);
                }
                // When neither image is cached, a preview is requested and _backdropPath is left
                // unchanged. A later call, such as the one after each finished thumbnail, then
                // retries the fade.
                if (cachedThumb == null)
                {
                    RequestPreview(photoItem.JpgPath, _currentIndex);
                    return;
                }
                _backdropPath = photoItem.JpgPath;
                Image incoming = (_backdropAActive ? _backdropB : _backdropA);
                Image outgoing = (_backdropAActive ? _backdropA : _backdropB);
                incoming.Source = cachedThumb;
                // Removing any running opacity animation first lets the local value of 0 take
                // effect, so the fade always starts from transparent.
                incoming.BeginAnimation(UIElement.OpacityProperty, null);
                incoming.Opacity = 0.0;
                // Both fades last 320 ms with cubic ease-out. The incoming layer stops at 0.32
                // opacity rather than full opacity.
                DoubleAnimation fadeIn = new DoubleAnimation(0.32, TimeSpan.FromMilliseconds(320.0));
                fadeIn.EasingFunction = new CubicEase
                {
                    EasingMode = EasingMode.EaseOut
                };
                DoubleAnimation fadeOut = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(320.0));
                fadeOut.EasingFunction = new CubicEase
                {
                    EasingMode = EasingMode.EaseOut
                };
                incoming.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                outgoing.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                _backdropAActive = !_backdropAActive;
            }
        }
        /// <summary>
        /// Makes sure a preview exists before navigating to a photo. Non-RAW files are decoded
        /// synchronously on the calling thread at PreviewWidth and stored under the cache lock. RAW
        /// files are handed to the asynchronous RequestPreview.
        /// </summary>
        private void EnsurePreviewForNavigation(PhotoItem photo, int viewIndex)
        {
            if (photo == null || GetCachedPreview(photo.JpgPath) != null)
            {
                return;
            }
            if (!PhotoLibrary.IsRaw(photo.JpgPath))
            {
                try
                {
                    BitmapSource bitmapSource = ImageLoader.Load(photo.JpgPath, PreviewWidth);
                    if (bitmapSource != null)
                    {
                        lock (_cacheLock)
                        {
                            StorePreview(photo.JpgPath, bitmapSource);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("nav-preview:" + photo.JpgPath, ex);
                }
            }
            else
            {
                RequestPreview(photo.JpgPath, viewIndex);
            }
        }
        /// <summary>
        /// Fills only tiles whose background is still the shared PlaceholderBrush instance, checked
        /// by reference. Once a tile has a real image brush it is skipped on every later call.
        /// </summary>
        private void RefreshFilmstripThumbs()
        {
            for (int i = 0; i < _filmItems.Count; i++)
            {
                FilmItem filmItem = _filmItems[i];
                if (!ReferenceEquals(filmItem.Frame.Background, PlaceholderBrush))
                {
                    continue;
                }
                BitmapSource bitmapSource = GetCachedThumb(filmItem.Photo.JpgPath);
                if (bitmapSource == null)
                {
                    bitmapSource = GetCachedPreview(filmItem.Photo.JpgPath);
                }
                if (bitmapSource != null)
                {
                    filmItem.Frame.Background = MakeBrush(bitmapSource, Stretch.UniformToFill);
                }
            }
        }
        /// <summary>
        /// Used on tile hover so a preview starts loading before the tile is clicked. It does
        /// nothing for an empty path or an already cached preview.
        /// </summary>
        private void PreloadPreviewNow(string path, int index)
        {
            if (!string.IsNullOrEmpty(path) && GetCachedPreview(path) == null)
            {
                RequestPreview(path, index);
            }
        }
        /// <summary>
        /// Pauses thumbnail requests and schedules a reopen after 2.5 seconds. Each call stops the
        /// previous timer, so repeated calls keep pushing the reopen back.
        /// </summary>
        private void CloseThumbGate()
        {
            _thumbGateOpen = false;
            if (_thumbGateTimer != null)
            {
                _thumbGateTimer.Stop();
                _thumbGateTimer = null;
            }
            DispatcherTimer newTimer = new DispatcherTimer();
            newTimer.Interval = TimeSpan.FromMilliseconds(2500.0);
            newTimer.Tick += delegate
            {
                newTimer.Stop();
                // The field is cleared only if it still points at this timer, so a newer timer
                // created by a later call is not lost.
                if (_thumbGateTimer == newTimer)
                {
                    _thumbGateTimer = null;
                }
                OpenThumbGate();
            };
            _thumbGateTimer = newTimer;
            newTimer.Start();
        }
        /// <summary>
        /// Cancels any pending reopen timer. If the gate was closed, it opens it and immediately
        /// requests thumbnails around the current item and in the visible range, picking up what
        /// was skipped while closed.
        /// </summary>
        private void OpenThumbGate()
        {
            if (_thumbGateTimer != null)
            {
                _thumbGateTimer.Stop();
                _thumbGateTimer = null;
            }
            if (!_thumbGateOpen)
            {
                _thumbGateOpen = true;
                RequestThumbsAround();
                UpdateFilmVisibleRange();
            }
        }
        private void RequestThumb(FilmItem item)
        {
            // While the gate is closed the item is not marked as requested, so the next open or
            // range update can still queue it.
            if (!_thumbGateOpen || item == null || item.ThumbRequested)
            {
                return;
            }
            // The flag is set before the cache lookup, so an item is queued at most once until the
            // worker clears the flag.
            item.ThumbRequested = true;
            BitmapSource bitmapSource = GetCachedThumb(item.Photo.JpgPath);
            if (bitmapSource == null)
            {
                bitmapSource = GetCachedPreview(item.Photo.JpgPath);
            }
            if (bitmapSource != null)
            {
                item.Frame.Background = MakeBrush(bitmapSource, Stretch.UniformToFill);
            }
            else
            {
                _thumbQueue.Add(item);
            }
        }
        /// <summary>
        /// Requests thumbnails for the window of FilmWindowRadius items on each side of the current
        /// index, clamped to the list bounds.
        /// </summary>
        private void RequestThumbsAround()
        {
            if (_filmItems.Count == 0)
            {
                return;
            }
            int start = Math.Max(0, _currentIndex - FilmWindowRadius);
            int end = Math.Min(_filmItems.Count - 1, _currentIndex + FilmWindowRadius);
            for (int i = start; i <= end; i++)
            {
                RequestThumb(_filmItems[i]);
            }
        }
        /// <summary>
        /// An item is worth decoding if it is within FilmWindowRadius of the current index or
        /// within two items of the visible range. The check on _filmVisibleEnd &gt;=
        /// _filmVisibleStart excludes the empty range (0, -1) set when there are no items.
        /// </summary>
        private bool ShouldLoadThumb(FilmItem item)
        {
            if (Math.Abs(item.Index - _currentIndex) <= FilmWindowRadius)
            {
                return true;
            }
            if (_filmVisibleEnd >= _filmVisibleStart && item.Index >= _filmVisibleStart - 2 && item.Index <= _filmVisibleEnd + 2)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs on a background thread and blocks on the BlockingCollection until items arrive.
        /// Each item is decoded from its embedded thumbnail first, with a full decode at ThumbWidth
        /// as the fallback. The bitmap is cached, then applied to the tile on the UI thread.
        /// </summary>
        private void ThumbWorker()
        {
            foreach (FilmItem item in _thumbQueue.GetConsumingEnumerable())
            {
                // Items created by an earlier BuildFilmstrip carry an old generation and are
                // dropped without any work.
                if (item.Generation != _generation)
                {
                    continue;
                }
                if (!ShouldLoadThumb(item))
                {
                    // When an item has scrolled out of interest, ThumbRequested is reset on the UI
                    // thread so a later RequestThumb can queue it again.
                    _window.Dispatcher.BeginInvoke((Action)delegate
                    {
                        item.ThumbRequested = false;
                    });
                    continue;
                }
                string jpgPath = item.Photo.JpgPath;
                BitmapSource bitmapSource = null;
                try
                {
                    bitmapSource = ImageLoader.TryGetEmbeddedThumbnail(jpgPath, ThumbWidth);
                    if (bitmapSource == null)
                    {
                        bitmapSource = ImageLoader.Load(jpgPath, ThumbWidth);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("thumb:" + jpgPath, ex);
                }
                // A failed or empty decode leaves ThumbRequested set, so the item is not queued
                // again for this filmstrip build.
                if (bitmapSource == null || item.Generation != _generation)
                {
                    continue;
                }
                lock (_cacheLock)
                {
                    if (item.Generation == _generation)
                    {
                        // The cache is insertion-ordered, not recently-used ordered. A path
                        // already present keeps its old position in _thumbOrder and only its
                        // bitmap is replaced.
                        if (!_thumbCache.ContainsKey(jpgPath))
                        {
                            _thumbOrder.Add(jpgPath);
                        }
                        _thumbCache[jpgPath] = bitmapSource;
                        // The cache is trimmed to 800 entries from the oldest end. The entry just
                        // added is never removed even if it appears at the front of the order
                        // list.
                        while (_thumbOrder.Count > 800)
                        {
                            string oldest = _thumbOrder[0];
                            _thumbOrder.RemoveAt(0);
                            if (!string.Equals(oldest, jpgPath, StringComparison.OrdinalIgnoreCase))
                            {
                                _thumbCache.Remove(oldest);
                            }
                        }
                    }
                }
                _window.Dispatcher.BeginInvoke((Action)delegate
                {
                    // The generation is checked again on the UI thread, because a rebuild may have
                    // happened between caching and this callback.
                    if (item.Generation == _generation)
                    {
                        item.Frame.Background = MakeBrush(bitmapSource, Stretch.UniformToFill);
                        UpdateSelectedGridThumb(jpgPath, bitmapSource);
                        UpdateBackdrop();
                    }
                });
            }
        }
        /// <summary>
        /// Rebuilds every filmstrip tile for _viewPhotos. Incrementing _generation makes queued and
        /// in-flight thumbnail work from the previous build discard itself.
        /// </summary>
        private void BuildFilmstrip()
        {
            _generation++;
            _filmItems.Clear();
            _filmCanvas.Children.Clear();
            _filmWindowStart = -1;
            _filmWindowEnd = -1;
            _filmVisibleStart = 0;
            // The visible range is reset to the empty form (0, -1) until UpdateFilmVisibleRange
            // computes a real one.
            _filmVisibleEnd = -1;
            for (int i = 0; i < _viewPhotos.Count; i++)
            {
                PhotoItem photoItem = _viewPhotos[i];
                Grid grid = new Grid();
                grid.Width = FilmThumbSize;
                grid.Height = FilmThumbSize;
                grid.Background = Brushes.Transparent;
                grid.Cursor = Cursors.Hand;
                grid.ToolTip = photoItem.FileName;
                // The Tag holds the item index. FindFilmIndexAt reads it back by walking up from
                // the hit-tested element.
                grid.Tag = i;
                // The loop variable of a for statement is shared across iterations, so the path
                // and index are copied into per-iteration locals before the hover lambda captures
                // them.
                string hoverPath = photoItem.JpgPath;
                int hoverIndex = i;
                grid.MouseEnter += delegate
                {
                    PreloadPreviewNow(hoverPath, hoverIndex);
                };
                RenderOptions.SetBitmapScalingMode(grid, BitmapScalingMode.LowQuality);
                Border frame = new Border();
                frame.CornerRadius = new CornerRadius(10.0);
                frame.BorderThickness = new Thickness(1.0);
                frame.BorderBrush = IdleBorderBrush;
                // Every tile starts on PlaceholderBrush. RefreshFilmstripThumbs relies on that
                // exact instance to find tiles still waiting for an image.
                frame.Background = PlaceholderBrush;
                Border shade = new Border();
                shade.Background = new SolidColorBrush(Color.FromArgb(179, 16, 18, 22));
                shade.CornerRadius = new CornerRadius(10.0);
                shade.IsHitTestVisible = false;
                shade.Visibility = Visibility.Collapsed;
                Border archiveLabel = new Border();
                archiveLabel.Background = new SolidColorBrush(Color.FromArgb(217, 20, 22, 27));
                archiveLabel.CornerRadius = new CornerRadius(6.0);
                archiveLabel.Padding = new Thickness(5.0, 2.0, 5.0, 2.0);
                archiveLabel.HorizontalAlignment = HorizontalAlignment.Left;
                archiveLabel.VerticalAlignment = VerticalAlignment.Top;
                archiveLabel.Margin = new Thickness(4.0, 4.0, 0.0, 0.0);
                archiveLabel.Visibility = Visibility.Collapsed;
                archiveLabel.IsHitTestVisible = false;
                archiveLabel.Child = new TextBlock
                {
                    Text = "已归档",
                    Foreground = Brushes.White,
                    FontSize = 9.0
                };
                Border rawLabel = new Border();
                rawLabel.Background = new SolidColorBrush(Color.FromArgb(217, 20, 22, 27));
                rawLabel.CornerRadius = new CornerRadius(6.0);
                rawLabel.Padding = new Thickness(5.0, 2.0, 5.0, 2.0);
                rawLabel.HorizontalAlignment = HorizontalAlignment.Left;
                rawLabel.VerticalAlignment = VerticalAlignment.Bottom;
                rawLabel.Margin = new Thickness(4.0, 0.0, 0.0, 4.0);
                rawLabel.Visibility = (photoItem.IsRawOnly ? Visibility.Visible : Visibility.Collapsed);
                rawLabel.IsHitTestVisible = false;
                rawLabel.Child = new TextBlock
                {
                    Text = "RAW",
                    Foreground = Brushes.White,
                    FontSize = 9.0
                };
                Border check = new Border();
                check.Width = 16.0;
                check.Height = 16.0;
                check.CornerRadius = new CornerRadius(8.0);
                check.Background = AccentBrush;
                check.HorizontalAlignment = HorizontalAlignment.Right;
                check.VerticalAlignment = VerticalAlignment.Bottom;
                check.Margin = new Thickness(0.0, 0.0, 4.0, 4.0);
                check.Visibility = Visibility.Collapsed;
                check.IsHitTestVisible = false;
                check.Child = new TextBlock
                {
                    Text = "✓",
                    Foreground = Brushes.White,
                    FontSize = 9.0,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Child order sets the stacking inside the tile: frame at the bottom, then shade,
                // then the labels, with the check mark on top.
                grid.Children.Add(frame);
                grid.Children.Add(shade);
                grid.Children.Add(archiveLabel);
                grid.Children.Add(rawLabel);
                grid.Children.Add(check);
                TranslateTransform translateTransform = new TranslateTransform(0.0, 0.0);
                grid.RenderTransform = translateTransform;
                grid.RenderTransformOrigin = new Point(0.5, 0.5);
                // Only the vertical position is set here. The horizontal position is assigned by
                // LayoutFilmstripCanvas, which must run before scrolling or visible-range math.
                Canvas.SetTop(grid, FilmBaseTop);
                _filmCanvas.Children.Add(grid);
                FilmItem item = new FilmItem
                {
                    Index = i,
                    Generation = _generation,
                    Photo = photoItem,
                    Root = grid,
                    Frame = frame,
                    Check = check,
                    Shade = shade,
                    ArchiveLabel = archiveLabel,
                    RawLabel = rawLabel,
                    Translate = translateTransform
                };
                _filmItems.Add(item);
            }
            // The order matters. Positions come first, then every tile gets a non-animated style,
            // then LayoutFilmstrip records the window around the current index, and only then are
            // thumbnails requested.
            LayoutFilmstripCanvas();
            for (int j = 0; j < _filmItems.Count; j++)
            {
                ApplyFilmItemStyle(_filmItems[j], animate: false);
            }
            LayoutFilmstrip(animate: false);
            RequestThumbsAround();
            UpdateFilmVisibleRange();
            RefreshFilmstripThumbs();
        }
        /// <summary>
        /// Places tiles at pad + i·FilmStep and sizes the canvas. A short strip is centered with
        /// equal padding on both sides, and a long one gets a 36 px pad. Example: a viewport of
        /// 1000 and content of 400 give a pad of 300.
        /// </summary>
        private void LayoutFilmstripCanvas()
        {
            if (_filmItems.Count == 0)
            {
                _filmPad = 36.0;
                _filmCanvas.Width = Math.Max(0.0, _filmScroll.ViewportWidth);
                return;
            }
            double contentWidth = FilmThumbSize + (_filmItems.Count - 1) * FilmStep;
            double viewportWidth = _filmScroll.ViewportWidth;
            double pad = Math.Max(36.0, (viewportWidth - contentWidth) / 2.0);
            _filmPad = pad;
            for (int i = 0; i < _filmItems.Count; i++)
            {
                Canvas.SetLeft(_filmItems[i].Root, pad + i * FilmStep);
            }
            _filmCanvas.Width = Math.Max(viewportWidth, contentWidth + pad * 2.0);
            double maxOffset = Math.Max(0.0, _filmCanvas.Width - viewportWidth);
            // Shrinking the canvas can leave the scroll offset past the new end, so it is pulled
            // back to the last valid offset.
            if (_filmScroll.HorizontalOffset > maxOffset)
            {
                _filmScroll.ScrollToHorizontalOffset(maxOffset);
            }
        }
        /// <summary>
        /// Restyles only the window of FilmWindowRadius items around the current index. Items that
        /// were in the previous window but fall outside the new one are restyled without animation,
        /// so a former current item loses its highlight.
        /// </summary>
        private void LayoutFilmstrip(bool animate)
        {
            if (_filmItems.Count == 0)
            {
                return;
            }
            int start = Math.Max(0, _currentIndex - FilmWindowRadius);
            int end = Math.Min(_filmItems.Count - 1, _currentIndex + FilmWindowRadius);
            if (_filmWindowStart >= 0)
            {
                for (int i = _filmWindowStart; i <= _filmWindowEnd; i++)
                {
                    if (i < start || i > end)
                    {
                        ApplyFilmItemStyle(_filmItems[i], animate: false);
                    }
                }
            }
            for (int j = start; j <= end; j++)
            {
                ApplyFilmItemStyle(_filmItems[j], animate);
            }
            _filmWindowStart = start;
            _filmWindowEnd = end;
        }
        /// <summary>
        /// The styles take priority in the order archived, current, selected, then idle. Archived
        /// tiles drop to a fixed offset at half opacity. The z-order places the current tile at
        /// 200, selected at 150, archived at 60 and idle at 0.
        /// </summary>
        private void ApplyFilmItemStyle(FilmItem item, bool animate)
        {
            bool isCurrent = item.Index == _currentIndex;
            bool selected = item.Photo.Selected;
            bool archived = item.Photo.Archived;
            double y = (archived ? FilmArchivedY : (isCurrent ? FilmCurrentY : (selected ? FilmSelectedY : 0.0)));
            double opacity = (archived ? 0.5 : 1.0);
            if (archived)
            {
                item.Frame.BorderBrush = (isCurrent ? CurrentBrush : IdleBorderBrush);
                item.Frame.BorderThickness = new Thickness(isCurrent ? 2.0 : 1.0);
                item.Check.Visibility = Visibility.Collapsed;
                item.Shade.Visibility = Visibility.Visible;
                item.ArchiveLabel.Visibility = Visibility.Visible;
            }
            else if (isCurrent)
            {
                item.Frame.BorderBrush = (selected ? AccentBrush : CurrentBrush);
                item.Frame.BorderThickness = new Thickness(2.0);
                item.Check.Visibility = (selected ? Visibility.Visible : Visibility.Collapsed);
                item.Shade.Visibility = Visibility.Collapsed;
                item.ArchiveLabel.Visibility = Visibility.Collapsed;
            }
            else if (selected)
            {
                item.Frame.BorderBrush = AccentBrush;
                item.Frame.BorderThickness = new Thickness(2.0);
                item.Check.Visibility = Visibility.Visible;
                item.Shade.Visibility = Visibility.Collapsed;
                item.ArchiveLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                item.Frame.BorderBrush = IdleBorderBrush;
                item.Frame.BorderThickness = new Thickness(1.0);
                item.Check.Visibility = Visibility.Collapsed;
                item.Shade.Visibility = Visibility.Collapsed;
                item.ArchiveLabel.Visibility = Visibility.Collapsed;
            }
            Panel.SetZIndex(item.Root, archived ? (isCurrent ? 200 : 60) : (isCurrent ? 200 : (selected ? 150 : 0)));
            if (animate)
            {
                Animate(item.Translate, TranslateTransform.YProperty, y, 240);
                Animate(item.Root, UIElement.OpacityProperty, opacity, 240);
                return;
            }
            // Running animations are removed before setting values directly, because an active
            // animation would keep overriding the local Y and Opacity.
            item.Translate.BeginAnimation(TranslateTransform.YProperty, null);
            item.Root.BeginAnimation(UIElement.OpacityProperty, null);
            item.Translate.Y = y;
            item.Root.Opacity = opacity;
        }
        /// <summary>
        /// Scrolls so the current tile's left edge plus 42 sits mid-viewport, clamped to the valid
        /// offset range. An instant jump cancels any running scroll animation.
        /// </summary>
        private void ScrollFilmToCurrent(bool animate)
        {
            if (_filmItems.Count == 0)
            {
                return;
            }
            if (_currentIndex < 0 || _currentIndex >= _filmItems.Count)
            {
                return;
            }
            double viewportWidth = _filmScroll.ViewportWidth;
            if (viewportWidth <= 0.0)
            {
                return;
            }
            FilmItem filmItem = _filmItems[_currentIndex];
            double center = Canvas.GetLeft(filmItem.Root) + 42.0;
            double target = center - viewportWidth / 2.0;
            double maxOffset = Math.Max(0.0, _filmCanvas.Width - viewportWidth);
            if (target < 0.0)
            {
                target = 0.0;
            }
            if (target > maxOffset)
            {
                target = maxOffset;
            }
            if (!animate)
            {
                _autoScrolling = false;
                if (_scrollTimer != null)
                {
                    _scrollTimer.Stop();
                    _scrollTimer = null;
                }
                _filmScroll.ScrollToHorizontalOffset(target);
                return;
            }
            if (_scrollTimer != null)
            {
                _scrollTimer.Stop();
            }
            // A move under 2 px is applied directly instead of animated, and the visible range and
            // thumbnails are refreshed right away.
            if (Math.Abs(target - _filmScroll.HorizontalOffset) < 2.0)
            {
                _autoScrolling = false;
                _filmScroll.ScrollToHorizontalOffset(target);
                UpdateFilmVisibleRange();
                RefreshFilmstripThumbs();
                return;
            }
            // While _autoScrolling is set, scroll-change events skip range updates. The animation
            // refreshes the range and thumbnails once at its end.
            _autoScrolling = true;
            _scrollStart = _filmScroll.HorizontalOffset;
            _scrollTarget = target;
            _scrollElapsed = 0.0;
            DispatcherTimer timer = new DispatcherTimer();
            _scrollTimer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(16.0);
            timer.Tick += delegate
            {
                // The animation advances in 16 ms steps toward a 0.26 s run, using cubic ease-out.
                // For example, at progress 0.5 the offset is 87.5% of the way to the target.
                _scrollElapsed += 0.016;
                double progress = Math.Min(1.0, _scrollElapsed / 0.26);
                double eased = 1.0 - Math.Pow(1.0 - progress, 3.0);
                _filmScroll.ScrollToHorizontalOffset(_scrollStart + (_scrollTarget - _scrollStart) * eased);
                if (progress >= 1.0)
                {
                    timer.Stop();
                    if (_scrollTimer == timer)
                    {
                        _scrollTimer = null;
                    }
                    _autoScrolling = false;
                    UpdateFilmVisibleRange();
                    RefreshFilmstripThumbs();
                }
            };
            timer.Start();
        }
        /// <summary>
        /// Takes over from any running scroll animation. A wheel notch moves 640 px with Shift
        /// held, otherwise 80% of the viewport with a 240 px minimum. A positive delta scrolls
        /// left. The event is marked handled so it is not processed again further along its route.
        /// </summary>
        private void OnFilmWheel(object sender, MouseWheelEventArgs e)
        {
            _autoScrolling = false;
            if (_scrollTimer != null)
            {
                _scrollTimer.Stop();
                _scrollTimer = null;
            }
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None;
            double step = (shift ? 640.0 : Math.Max(240.0, _filmScroll.ViewportWidth * 0.8));
            if (e.Delta > 0)
            {
                step = -step;
            }
            _filmScroll.ScrollToHorizontalOffset(_filmScroll.HorizontalOffset + step);
            e.Handled = true;
        }
        /// <summary>
        /// Skipped during an animated scroll, so thumbnail requests are not issued on every frame
        /// of the animation.
        /// </summary>
        private void OnFilmScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!_autoScrolling)
            {
                UpdateFilmVisibleRange();
            }
        }
        /// <summary>
        /// Derives the index range under the viewport with two extra items on each side, clamps it
        /// to the list, and requests thumbnails for it. If FilmStep were 100, an offset of 536 with
        /// _filmPad 36 and a 1000 px viewport would give first = 5 − 2 = 3 and last = 15 + 2 = 17.
        /// </summary>
        private void UpdateFilmVisibleRange()
        {
            if (_filmItems.Count == 0)
            {
                _filmVisibleStart = 0;
                _filmVisibleEnd = -1;
                return;
            }
            double viewportWidth = _filmScroll.ViewportWidth;
            // Before the viewport has a width, the range falls back to the first FilmWindowRadius
            // + 1 items.
            if (viewportWidth <= 0.0)
            {
                _filmVisibleStart = 0;
                _filmVisibleEnd = Math.Min(_filmItems.Count - 1, FilmWindowRadius);
                return;
            }
            double horizontalOffset = _filmScroll.HorizontalOffset;
            int first = (int)Math.Floor((horizontalOffset - _filmPad) / FilmStep) - 2;
            int last = (int)Math.Ceiling((horizontalOffset + viewportWidth - _filmPad) / FilmStep) + 2;
            if (first < 0)
            {
                first = 0;
            }
            if (first >= _filmItems.Count)
            {
                first = _filmItems.Count - 1;
            }
            if (last < 0)
            {
                last = 0;
            }
            if (last >= _filmItems.Count)
            {
                last = _filmItems.Count - 1;
            }
            if (last < first)
            {
                last = first;
            }
            _filmVisibleStart = first;
            _filmVisibleEnd = last;
            for (int i = first; i <= last; i++)
            {
                RequestThumb(_filmItems[i]);
            }
        }
        /// <summary>
        /// Returns the index stored in the Tag of the nearest ancestor of the hit element, stopping
        /// at the canvas, or -1 when the point hits no tile. Labels and shade are not hit-testable,
        /// so hits land on the frame and climb to the tile.
        /// </summary>
        private int FindFilmIndexAt(Point pointInCanvas)
        {
            IInputElement inputElement = _filmCanvas.InputHitTest(pointInCanvas);
            for (DependencyObject dependencyObject = inputElement as DependencyObject; dependencyObject != null && dependencyObject != _filmCanvas; dependencyObject = VisualTreeHelper.GetParent(dependencyObject))
            {
                FrameworkElement frameworkElement = dependencyObject as FrameworkElement;
                if (frameworkElement != null && frameworkElement.Tag is int)
                {
                    return (int)frameworkElement.Tag;
                }
            }
            return -1;
        }
        /// <summary>
        /// Ignored while _committing is set. Otherwise it stops any scroll animation and records
        /// the press time, pointer position, starting offset and the index under the pointer. Mouse
        /// capture goes to the scroll viewer so it keeps receiving input when the pointer leaves
        /// it.
        /// </summary>
        private void OnFilmMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_committing)
            {
                _autoScrolling = false;
                if (_scrollTimer != null)
                {
                    _scrollTimer.Stop();
                    _scrollTimer = null;
                }
                _filmDown = true;
                _filmDragMoved = false;
                _filmDownTime = DateTime.UtcNow;
                _filmDragStart = e.GetPosition(_filmScroll);
                _filmDragStartOffset = _filmScroll.HorizontalOffset;
                _filmDownIndex = FindFilmIndexAt(e.GetPosition(_filmCanvas));
                _filmScroll.CaptureMouse();
                e.Handled = true;
            }
        }
    }
}
