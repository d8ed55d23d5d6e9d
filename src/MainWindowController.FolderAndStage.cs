/*
 * Loads a photo folder into the culling window and keeps the five-slot stage, the film strip, the
 * top bar and the status line in step with the current photo. LoadFolder scans the folder and
 * drops every cache and per-folder setting. BuildAllPhotos then merges the scan with the archive
 * records into one sorted list. RebuildView cuts the view list at the cutoff, builds the ascending
 * list of active (unarchived) view indices and picks the current photo. SidePhotoIndex,
 * LayoutStage and SizeSlot read that shared state to place the centre photo and its two neighbours
 * on each side. BuildAllPhotos has to run before RebuildView, and _activeIndices has to be rebuilt
 * before any neighbour lookup or layout.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoCull.Services;

namespace PhotoCull
			{
				// ===================================================================
				// MainWindowController — 窗口、状态与 UI 控制。
				// ===================================================================
				public partial class MainWindowController
				{
			        /// <summary>
			        /// Returns at once while a commit is in progress. Nothing from the previous
			        /// folder is cleared until the scan succeeds, so a failed scan only logs the
			        /// error and shows a modal, and the old folder stays loaded.
			        /// </summary>
			        private void LoadFolder(string folder, string initialFile)
			        {
			            if (_committing) return;
			            _folderText.Text = folder;
			            _fileText.Text = "正在读取文件夹…";
			            // Invoking an empty delegate at Render priority lets the dispatcher render
			            // pending work first, so the loading text is drawn before the blocking
			            // scan below; any failure here is ignored.
			            try { _window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { })); } catch { }
			            LibraryScan lib;
			            try
			            {
			                lib = PhotoLibrary.Scan(folder);
			            }
			            catch (Exception ex)
			            {
			                AppLog.Error("scan:" + folder, ex);
			                ShowModal("无法打开文件夹", ex.Message,
			                    new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } }, null, false);
			                return;
			            }

			            // 切换文件夹：先递增 generation（立即让所有在途解码结果作废），再清理缓存
			            _folderGeneration++;
			            _generation++;
			            // The preview, thumbnail, grid-thumbnail, high-resolution and native-width
			            // caches are cleared together with their order lists while _cacheLock is
			            // held. The full-size bitmap, its path and its loading flag are reset in
			            // the same block, so no cache entry from the old folder survives.
			            lock (_cacheLock)
			            {
			                _previewCache.Clear();
			                _previewOrder.Clear();
			                _thumbCache.Clear();
			                _thumbOrder.Clear();
			                _gridThumbCache.Clear();
			                _hiresCache.Clear();
			                _hiresOrder.Clear();
			                _hiresLoading.Clear();
			                _nativeWidthCache.Clear();
			                _fullBitmap = null;
			                _fullPath = null;
			                _fullLoading = false;
			            }
			            // The pending preview jobs and the queued set are cleared together, so no
			            // path stays marked as queued without a matching job.
			            lock (_previewLock)
			            {
			                _previewJobs.Clear();
			                _previewQueued.Clear();
			            }

			            _lib = lib;
			            _folder = folder;
			            SettingsStore.SaveLastFolder(folder);
			            // Resets the per-folder view state: the attempted set, the backdrop
			            // images, the fly layer, open dialogs, the cutoff and the
			            // temporary-archive name. _currentIndex becomes -1 so nothing keeps
			            // pointing into the previous folder's list.
			            _attempted.Clear();
			            _backdropPath = null;
			            _backdropA.Source = null; _backdropB.Source = null;
			            _backdropA.Opacity = 0; _backdropB.Opacity = 0;
			            _flyLayer.Children.Clear();
			            HideSelected();
			            HideArchiveDialog();
			            HideSettings();
			            _cutoffBase = null;
			            _tempArchivedBase = null;
			            _currentIndex = -1;

			            // The archive state has to be read before BuildAllPhotos, which reads
			            // _archiveState.ByBase and Exceptions. Manual rotations are applied only
			            // after the photo list exists.
			            _archiveState = ArchiveStore.Scan(folder);
			            _rotationStore = RotationStore.Read(folder);
			            BuildAllPhotos();
			            ApplyManualRotations();

			            _folderText.Text = folder;
			            _folderText.ToolTip = folder;
			            // Trailing separators are trimmed first, so "D:\Photos\" gives "Photos".
			            // For a drive root such as "D:\" the file name comes back empty, and the
			            // whole folder path is used in the title instead.
			            string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
			            if (string.IsNullOrEmpty(name)) name = folder;
			            _window.Title = "易选 EasyCull — " + name;

			            // A file passed in chooses the starting photo by base name, so
			            // "IMG_0012.CR3" gives "IMG_0012". It also lets RebuildView show that
			            // photo even if it is archived.
			            string initBase = null;
			            bool allowTemp = false;
			            if (!string.IsNullOrEmpty(initialFile))
			            {
			                initBase = Path.GetFileNameWithoutExtension(initialFile);
			                allowTemp = true;
			            }

			            RebuildView(initBase, allowTemp);

			            // An empty view offers two choices: reopen a folder or exit. The exit
			            // choice sets _allowClose before it closes the window.
			            if (_viewPhotos.Count == 0)
			            {
			                ShowModal("没有找到照片",
			                    "当前文件夹里没有可预览的 JPG 或 RAW。\n\n" + folder,
			                    new[]
			                    {
			                        new ModalButton { Label = "打开文件夹", Primary = true, Result = 0 },
			                        new ModalButton { Label = "退出", Result = 1 }
			                    },
			                    delegate(int result) { if (result == 0) OpenFolder(); else { _allowClose = true; _window.Close(); } },
			                    false);
			                return;
			            }

			            // 命令行指定的文件不是已归档照片时，不走临时放行
			            if (!string.IsNullOrEmpty(initBase))
			            {
			                // This only clears the temporary name when the requested photo is
			                // found in the view and is active. If the photo is not in the view,
			                // the choice RebuildView made stays.
			                int fi = FindViewIndexByBase(initBase);
			                if (fi >= 0 && !_viewPhotos[fi].Archived) _tempArchivedBase = null;
			            }

			            // These refreshes run after the temporary-name correction above, so the
			            // status tags and slot badges reflect the final _tempArchivedBase.
			            UpdateTop();
			            UpdateStatus();
			            LayoutStage(false);
			            LayoutFilmstrip(false);
			            ScrollFilmToCurrent(false);
			            RequestThumbsAround();
			            UpdateFilmVisibleRange();
			            UpdateBackdrop();
			            UpdateZoomUi();
			        }

			        // ---------------------------------------------------------------
			        // 列表构建
			        // ---------------------------------------------------------------
			        private void BuildAllPhotos()
			        {
			            // Each scanned item has its archive fields reset, so only the archive
			            // records below can mark it. The map is keyed by base name without regard
			            // to case; if two scanned items share a base name, the later one wins in
			            // the map but both stay in the list.
			            _allPhotos = new List<PhotoItem>();
			            var map = new Dictionary<string, PhotoItem>(StringComparer.OrdinalIgnoreCase);
			            if (_lib != null)
			            {
			                for (int i = 0; i < _lib.Photos.Count; i++)
			                {
			                    var p = _lib.Photos[i];
			                    p.Archived = false; p.ArchiveBatch = null; p.ArchiveDest = null;
			                    _allPhotos.Add(p);
			                    map[p.BaseName] = p;
			                }
			            }
			            // 已归档照片：按归档记录补回清单
			            foreach (var kv in _archiveState.ByBase)
			            {
			                string baseName = kv.Key;
			                ArchivePhotoInfo info = kv.Value;
			                // A base name listed in Exceptions keeps its batch and destination but
			                // is not marked Archived, so it stays in the active list.
			                bool inException = _archiveState.Exceptions.Contains(baseName);
			                PhotoItem existing;
			                if (map.TryGetValue(baseName, out existing))
			                {
			                    // 当前仍在原位：标记为已归档（除非在临时例外里）
			                    existing.Archived = !inException;
			                    existing.ArchiveBatch = info.Batch;
			                    existing.ArchiveDest = info.DestFolder;
			                    // 原位 JPG 不在了：改读归档记录里的文件
			                    if (info.JpgPaths.Count > 0 && (!existing.HasJpg || !File.Exists(existing.JpgPath)))
			                    {
			                        existing.JpgPath = info.JpgPaths[0];
			                        existing.HasJpg = true;
			                        existing.IsRawOnly = false;
			                        existing.FromDone = true;
			                        existing.FileName = Path.GetFileName(info.JpgPaths[0]);
			                    }
			                    // The RAW paths are replaced by the archived ones only when none
			                    // of the current RAW paths exist. For an item without a JPG,
			                    // JpgPath doubles as the display path, so it is pointed at the
			                    // first archived RAW.
			                    if (info.RawPaths.Count > 0)
			                    {
			                        bool anyRaw = false;
			                        for (int ri = 0; ri < existing.RawPaths.Count; ri++)
			                            if (File.Exists(existing.RawPaths[ri])) { anyRaw = true; break; }
			                        if (!anyRaw)
			                        {
			                            existing.RawPaths = new List<string>(info.RawPaths);
			                            if (!existing.HasJpg)
			                            {
			                                existing.JpgPath = info.RawPaths[0];
			                                existing.FileName = Path.GetFileName(info.RawPaths[0]);
			                            }
			                        }
			                    }
			                    continue;
			                }
			                // 原位找不到：归档目录里还在，照样进清单
			                var ghost = new PhotoItem();
			                ghost.BaseName = baseName;
			                ghost.HasJpg = info.JpgPaths.Count > 0;
			                ghost.JpgPath = ghost.HasJpg ? info.JpgPaths[0] : (info.RawPaths.Count > 0 ? info.RawPaths[0] : null);
			                // An archive record with neither JPG nor RAW paths produces no item at
			                // all.
			                if (ghost.JpgPath == null) continue;
			                ghost.RawPaths = new List<string>(info.RawPaths);
			                ghost.IsRawOnly = !ghost.HasJpg && ghost.RawPaths.Count > 0;
			                ghost.FileName = ghost.HasJpg ? Path.GetFileName(info.JpgPaths[0]) : Path.GetFileName(info.RawPaths[0]);
			                ghost.FromDone = true;
			                ghost.Archived = !inException;
			                ghost.ArchiveBatch = info.Batch;
			                ghost.ArchiveDest = info.DestFolder;
			                _allPhotos.Add(ghost);
			            }
			            // Sorts by base name with NaturalStringComparer and breaks ties by file
			            // name. Ghost items therefore sit among the scanned items by name rather
			            // than at the end of the list.
			            _allPhotos.Sort(delegate(PhotoItem a, PhotoItem b)
			            {
			                int c = NaturalStringComparer.Instance.Compare(a.BaseName, b.BaseName);
			                if (c != 0) return c;
			                return NaturalStringComparer.Instance.Compare(a.FileName, b.FileName);
			            });
			        }

			        // 查看列表 = 全部照片里从截断点（含）开始的这一段；找不到截断点时取全部
			        private void RebuildView(string preferredBase, bool allowTempArchived)
			        {
			            // With no cutoff, every photo is in range. Otherwise photos are skipped
			            // until the first base name that matches the cutoff, ignoring case. With
			            // all = [A,B,C,D], cutoff "C" gives the view [C,D]. Cutoff "Z" is never
			            // found, so it is cleared and the view becomes a copy of all.
			            _viewPhotos = new List<PhotoItem>();
			            bool inRange = string.IsNullOrEmpty(_cutoffBase);
			            bool foundCutoff = inRange;
			            for (int i = 0; i < _allPhotos.Count; i++)
			            {
			                PhotoItem p = _allPhotos[i];
			                if (!inRange)
			                {
			                    if (!string.Equals(p.BaseName, _cutoffBase, StringComparison.OrdinalIgnoreCase)) continue;
			                    inRange = true; foundCutoff = true;
			                }
			                _viewPhotos.Add(p);
			            }
			            if (!foundCutoff) { _cutoffBase = null; _viewPhotos = new List<PhotoItem>(_allPhotos); }

			            // Holds the view indices of unarchived photos in ascending order, which
			            // the BinarySearch calls below depend on. For the view [A, B(archived), C]
			            // the list is [0,2].
			            _activeIndices = new List<int>();
			            for (int i = 0; i < _viewPhotos.Count; i++) if (!_viewPhotos[i].Archived) _activeIndices.Add(i);

			            // An empty view hides every slot, leaves no current photo and no temporary
			            // name, and refreshes the bars before returning.
			            if (_viewPhotos.Count == 0)
			            {
			                _currentIndex = -1; _tempArchivedBase = null; ResetZoomState();
			                ClearStage(); BuildFilmstrip(); UpdateTop(); UpdateStatus();
			                return;
			            }

			            // The preferred base name is used if it is in the view. Otherwise the
			            // first active photo is chosen, or index 0 when every photo is archived.
			            int idx = -1;
			            if (!string.IsNullOrEmpty(preferredBase)) idx = FindViewIndexByBase(preferredBase);
			            if (idx < 0) idx = FirstActiveOrFirst();
			            if (idx < 0) idx = 0;

			            // An archived choice without permission moves to the nearest active photo,
			            // searching forward first and then backward. For [A, B(arch), C(arch)]
			            // starting at B, the forward search finds nothing and the backward search
			            // lands on A. If no active photo exists at all, the archived photo is
			            // shown as a temporary view.
			            bool temp = _viewPhotos[idx].Archived;
			            if (temp && !allowTempArchived)
			            {
			                int fwd = NextActiveFrom(idx, 1);
			                if (fwd < 0) fwd = NextActiveFrom(idx, -1);
			                if (fwd >= 0) { idx = fwd; temp = false; }
			                else allowTempArchived = true;
			            }

			            _currentIndex = idx;
			            // A non-null _tempArchivedBase means the current photo is archived and
			            // absent from _activeIndices. SidePhotoIndex and CurrentWheelStart switch
			            // to lower-bound arithmetic in that case.
			            _tempArchivedBase = temp ? _viewPhotos[idx].BaseName : null;
			            ResetZoomState();
			            // 当前主图已经有预览图（同文件夹重扫、改比例）：门打开、底片带马上铺满；
			            // 没有的话保持关门，读完再开——否则底片带会闪成一串空的
			            if (GetCachedPreview(_viewPhotos[_currentIndex].JpgPath) != null) _thumbGateOpen = true;
			            else CloseThumbGate();
			            RequestPreview(_viewPhotos[_currentIndex].JpgPath, _currentIndex);

			            BuildFilmstrip();
			            LayoutFilmstrip(false);
			            LayoutStage(false);
			            UpdateTop();
			            UpdateStatus();
			            ScrollFilmToCurrent(false);
			            RequestThumbsAround();
			            UpdateFilmVisibleRange();
			            UpdateBackdrop();
			            UpdateZoomUi();
			        }

			        /// <summary>
			        /// Linear search with a case-insensitive match that returns the first match.
			        /// Returns -1 for a null or empty name, or when the name is not in the view.
			        /// </summary>
			        private int FindViewIndexByBase(string baseName)
			        {
			            if (string.IsNullOrEmpty(baseName)) return -1;
			            for (int i = 0; i < _viewPhotos.Count; i++)
			                if (string.Equals(_viewPhotos[i].BaseName, baseName, StringComparison.OrdinalIgnoreCase)) return i;
			            return -1;
			        }

			        private int FirstActiveOrFirst()
			        {
			            if (_activeIndices.Count > 0) return _activeIndices[0];
			            if (_viewPhotos.Count > 0) return 0;
			            return -1;
			        }

			        /// <summary>
			        /// Starts at the neighbour in the given direction, not at viewIndex itself, and
			        /// returns -1 on running off either end. Callers pass 1 or -1.
			        /// </summary>
			        private int NextActiveFrom(int viewIndex, int direction)
			        {
			            for (int i = viewIndex + direction; i >= 0 && i < _viewPhotos.Count; i += direction)
			                if (!_viewPhotos[i].Archived) return i;
			            return -1;
			        }

			        // 激活列表里，第一个大于等于 viewIndex 的位置（不存在时返回插入位置）
			        private int LowerBoundActive(int viewIndex)
			        {
			            // When the index is absent, BinarySearch returns the complement of its
			            // insertion point. With active [0,2,5], viewIndex 3 gives ~2, which
			            // becomes position 2 (view 5); viewIndex 2 gives position 1.
			            int p = _activeIndices.BinarySearch(viewIndex);
			            if (p >= 0) return p;
			            return ~p;
			        }

			        // 滚轮连续切换的起点：正常时取当前位在激活列表里的位置；当前本身就是临时放行的，
			        // 沿用左右箭头的 LowerBoundActive 口径
			        private int CurrentWheelStart(int direction)
			        {
			            // Returns a position in _activeIndices, or -1 when no photo is active. An
			            // active current photo returns its own position. An archived current photo
			            // sits between positions lb-1 and lb. With active [0,2,5] and current 3,
			            // lb is 2: forward starts at 1, so +1 reaches view 5, and backward starts
			            // at 2, so -1 reaches view 2. If the current photo is not found despite a
			            // null temporary name, it also falls through to the lower bound.
			            if (_activeIndices.Count == 0) return -1;
			            if (_tempArchivedBase == null)
			            {
			                int p = _activeIndices.BinarySearch(_currentIndex);
			                if (p >= 0) return p;
			            }
			            int lb = LowerBoundActive(_currentIndex);
			            return direction > 0 ? lb - 1 : lb;
			        }

			        // 取第 role 个"底片带上真正该显示的照片"：归档的（除临时放行那张）一律不出现。
			        // 这是主图与两侧缩略图同步往前走的唯一判定——role -2..2 走的都是激活列表。
			        private int SidePhotoIndex(int role)
			        {
			            // For an active current photo, the side roles are simply neighbours in
			            // _activeIndices. If the current photo is missing from that list, every
			            // side slot returns -1 and is hidden.
			            if (_viewPhotos.Count == 0) return -1;
			            if (role == SlotRole.Center) return _currentIndex;
			            if (_tempArchivedBase == null)
			            {
			                // 激活下标在 _activeIndices 里按顺序排列，上一位/下一位就是相邻元素
			                int p = _activeIndices.BinarySearch(_currentIndex);
			                if (p < 0) return -1;
			                int np = p + role;
			                if (np < 0 || np >= _activeIndices.Count) return -1;
			                return _activeIndices[np];
			            }
			            // A temporary archived photo is not in the list, so lb is the first active
			            // photo after it. Role 1 maps to lb, role 2 to lb+1, role -1 to lb-1 and
			            // role -2 to lb-2. With active [0,2,5,7] and current 3, lb is 2, so roles
			            // -2..2 give 0, 2, 3, 5 and 7.
			            int lb = LowerBoundActive(_currentIndex);
			            int t = role > 0 ? lb + (role - 1) : lb + role;
			            if (t < 0 || t >= _activeIndices.Count) return -1;
			            return _activeIndices[t];
			        }

			        private void ClearStage()
			        {
			            // Hides every slot and drops its image and path; PhotoIndex is left as it
			            // was.
			            for (int i = 0; i < _slots.Count; i++)
			            {
			                _slots[i].Path = null;
			                _slots[i].Root.Visibility = Visibility.Hidden;
			                _slots[i].Picture.Source = null;
			            }
			        }

			        // ---------------------------------------------------------------
			        // 顶栏与状态栏
			        // ---------------------------------------------------------------
			        private void UpdateTop()
			        {
			            // Does nothing before a library is loaded. The selected and archived
			            // counts cover all photos, not just the view, while the first counter
			            // divides by the view size. For example, 3 selected with a 40-photo view
			            // shows 3 over 40.
			            if (_lib == null) return;
			            int selected = 0;
			            for (int i = 0; i < _allPhotos.Count; i++) if (_allPhotos[i].Selected) selected++;
			            int archived = 0;
			            for (int i = 0; i < _allPhotos.Count; i++) if (_allPhotos[i].Archived) archived++;

			            _countText.Text = "已选 " + selected + " / " + _viewPhotos.Count;
			            _countText.Foreground = selected > 0 ? AccentTextBrush : MutedBrush;
			            _selectedTabButton.Content = "已选 " + selected;
			            _archivedTabButton.Content = "已归档 " + archived;
			            // Finishing and clearing the selection both need at least one selected
			            // photo, no commit in progress, and a selected tab that is not showing
			            // archived photos.
			            _selectedDoneButton.IsEnabled = selected > 0 && !_committing && !_selectedTabArchived;
			            _selectedClearButton.IsEnabled = selected > 0 && !_committing && !_selectedTabArchived;
			            _selectedPill.IsEnabled = _viewPhotos.Count > 0 || _allPhotos.Count > 0;

			            // The stats line always shows the JPG count and the archived count. The
			            // raw-only count appears only when it is nonzero, and the workspace
			            // view/all sizes appear only while a cutoff is active.
			            var sb = new StringBuilder();
			            sb.Append("JPG ");
			            sb.Append(_lib.JpgItemCount);
			            if (_lib.RawOnlyItemCount > 0)
			            {
			                sb.Append("  ·  仅RAW ");
			                sb.Append(_lib.RawOnlyItemCount);
			            }
			            sb.Append("  ·  已归档 ");
			            sb.Append(archived);
			            if (!string.IsNullOrEmpty(_cutoffBase))
			            {
			                sb.Append("  ·  工作区 ");
			                sb.Append(_viewPhotos.Count);
			                sb.Append("/");
			                sb.Append(_allPhotos.Count);
			            }
			            _statsText.Text = sb.ToString();
			            _rawModeToggle.IsEnabled = !_committing;
			            _openButton.IsEnabled = !_committing;
			            _doneButton.IsEnabled = selected > 0 && !_committing;
			        }

			        private void UpdateStatus()
			        {
			            // Clears the line when there is no valid current photo. The position shown
			            // is 1-based, so index 4 of 40 prints as 5 / 40. Tags appear in a fixed
			            // order: archived, temporary view, RAW preview. The temporary tag depends
			            // on _tempArchivedBase, not on the photo itself.
			            if (_viewPhotos.Count == 0 || _currentIndex < 0 || _currentIndex >= _viewPhotos.Count)
			            {
			                _fileText.Text = "";
			                return;
			            }
			            PhotoItem p = _viewPhotos[_currentIndex];
			            var tags = new StringBuilder();
			            if (p.Archived) tags.Append("已归档");
			            if (!string.IsNullOrEmpty(_tempArchivedBase)) tags.Append(tags.Length > 0 ? " · 临时查看" : "临时查看");
			            if (!p.HasJpg) tags.Append(tags.Length > 0 ? " · RAW 预览" : "RAW 预览");
			            string suffix = tags.Length > 0 ? "（" + tags + "）" : "";
			            _fileText.Text = (_currentIndex + 1) + " / " + _viewPhotos.Count + "   " + p.FileName + suffix;
			            // Adds the reading-preview prefix only when neither a preview nor a
			            // thumbnail is cached for the display path.
			            if (GetCachedPreview(p.JpgPath) == null && GetCachedThumb(p.JpgPath) == null)
			                _fileText.Text = "正在读取预览…   " + _fileText.Text;
			            _fileText.ToolTip = p.JpgPath;
			        }

			        // ---------------------------------------------------------------
			        // 舞台：中间主图 + 两侧各两张
			        // ---------------------------------------------------------------
			        private void BuildStage()
			        {
			            // Builds the five slots once. Slot i gets role i-2, so roles run from -2
			            // to 2 and the centre is i = 2. The element tree is root grid, shadow
			            // border, blurred rounded frame, clipped image host, then the picture. The
			            // selection ring, check badge and archive badge are laid over the root and
			            // skip hit testing, so clicks reach the root handlers.
			            for (int i = 0; i < 5; i++)
			            {
			                var root = new Grid();
			                root.Background = Brushes.Transparent;
			                root.Cursor = Cursors.Hand;
			                RenderOptions.SetBitmapScalingMode(root, BitmapScalingMode.LowQuality);

			                var shadowHost = new Border();
			                shadowHost.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 10, Direction = 270, Opacity = 0.45 };

			                var blur = new BlurEffect();
			                blur.Radius = 0;
			                blur.KernelType = KernelType.Gaussian;
			                blur.RenderingBias = RenderingBias.Performance;

			                var frame = new Border();
			                frame.CornerRadius = new CornerRadius(14);
			                frame.BorderThickness = new Thickness(1);
			                frame.BorderBrush = IdleBorderBrush;
			                frame.Background = Brushes.Transparent;
			                frame.Effect = blur;

			                var imageHost = new Grid();
			                imageHost.ClipToBounds = true;
			                imageHost.Background = PlaceholderBrush;
			                imageHost.SizeChanged += delegate { UpdateImageClip(imageHost); };

			                var picture = new Image();
			                picture.Stretch = Stretch.Uniform;
			                picture.RenderTransformOrigin = new Point(0.5, 0.5);
			                picture.HorizontalAlignment = HorizontalAlignment.Stretch;
			                picture.VerticalAlignment = VerticalAlignment.Stretch;
			                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.LowQuality);
			                // A TransformGroup applies its children in order: zoom scale first,
			                // then pan. The pan offset is therefore not scaled by the zoom.
			                var zoomScale = new ScaleTransform(1, 1);
			                var pan = new TranslateTransform(0, 0);
			                var pictureTransforms = new TransformGroup();
			                pictureTransforms.Children.Add(zoomScale);
			                pictureTransforms.Children.Add(pan);
			                picture.RenderTransform = pictureTransforms;

			                imageHost.Children.Add(picture);
			                frame.Child = imageHost;
			                shadowHost.Child = frame;

			                var selection = new Border();
			                selection.CornerRadius = new CornerRadius(14);
			                selection.BorderThickness = new Thickness(3);
			                selection.BorderBrush = AccentBrush;
			                selection.Visibility = Visibility.Collapsed;
			                selection.IsHitTestVisible = false;

			                var badge = new Border();
			                badge.Width = 38;
			                badge.Height = 38;
			                badge.CornerRadius = new CornerRadius(19);
			                badge.Background = AccentBrush;
			                badge.HorizontalAlignment = HorizontalAlignment.Right;
			                badge.VerticalAlignment = VerticalAlignment.Top;
			                badge.Margin = new Thickness(0, -12, -12, 0);
			                badge.Visibility = Visibility.Collapsed;
			                badge.IsHitTestVisible = false;
			                var check = new TextBlock();
			                check.Text = "✓";
			                check.Foreground = Brushes.White;
			                check.FontSize = 20;
			                check.FontWeight = FontWeights.Bold;
			                check.HorizontalAlignment = HorizontalAlignment.Center;
			                check.VerticalAlignment = VerticalAlignment.Center;
			                badge.Child = check;

			                var archiveBadge = new Border();
			                archiveBadge.Background = new SolidColorBrush(Color.FromArgb(217, 20, 22, 27));
			                archiveBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255));
			                archiveBadge.BorderThickness = new Thickness(1);
			                archiveBadge.CornerRadius = new CornerRadius(9);
			                archiveBadge.Padding = new Thickness(10, 5, 10, 5);
			                archiveBadge.HorizontalAlignment = HorizontalAlignment.Left;
			                archiveBadge.VerticalAlignment = VerticalAlignment.Top;
			                archiveBadge.Margin = new Thickness(10, 10, 0, 0);
			                archiveBadge.Visibility = Visibility.Collapsed;
			                archiveBadge.IsHitTestVisible = false;
			                archiveBadge.Child = new TextBlock { Text = "已归档", Foreground = Brushes.White, FontSize = 11 };

			                root.Children.Add(shadowHost);
			                root.Children.Add(selection);
			                root.Children.Add(badge);
			                root.Children.Add(archiveBadge);

			                // The root transforms run in order: scale, translate, frame scale,
			                // frame shift. LayoutStage animates Scale and Translate for carousel
			                // placement and resets the frame pair to identity on the side slots.
			                var scale = new ScaleTransform(1, 1);
			                var translate = new TranslateTransform(0, 0);
			                var frameScale = new ScaleTransform(1, 1);
			                var frameShift = new TranslateTransform(0, 0);
			                var rootTransforms = new TransformGroup();
			                rootTransforms.Children.Add(scale);
			                rootTransforms.Children.Add(translate);
			                rootTransforms.Children.Add(frameScale);
			                rootTransforms.Children.Add(frameShift);
			                root.RenderTransform = rootTransforms;
			                root.RenderTransformOrigin = new Point(0.5, 0.5);

			                var slot = new StageSlot();
			                slot.Role = i - 2;
			                slot.PhotoIndex = -1;
			                slot.Root = root;
			                slot.ShadowHost = shadowHost;
			                slot.Frame = frame;
			                slot.ImageHost = imageHost;
			                slot.Picture = picture;
			                slot.Blur = blur;
			                slot.Scale = scale;
			                slot.Translate = translate;
			                slot.FrameScale = frameScale;
			                slot.FrameShift = frameShift;
			                slot.ZoomScale = zoomScale;
			                slot.PanTransform = pan;
			                slot.Selection = selection;
			                slot.Badge = badge;
			                slot.ArchiveBadge = archiveBadge;
			                if (slot.Role != SlotRole.Center) RenderOptions.SetBitmapScalingMode(frame, BitmapScalingMode.LowQuality);

			                // slot is declared inside the loop body, so each handler captures its
			                // own slot rather than the last one.
			                root.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { OnSlotMouseDown(slot, e); };
			                root.MouseMove += delegate(object sender, MouseEventArgs e) { OnSlotMouseMove(slot, e); };
			                root.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) { OnSlotMouseUp(slot, e); };

			                _stage.Children.Add(root);
			                _slots.Add(slot);
			            }
			        }

			        /// <summary>
			        /// Skips hosts smaller than 1px. The clip radius 13 is the frame's 14 corner
			        /// minus its 1px border, so the image corners follow the inside of the border.
			        /// A new frozen geometry is built on every size change.
			        /// </summary>
			        private void UpdateImageClip(Grid host)
			        {
			            double w = host.ActualWidth;
			            double h = host.ActualHeight;
			            if (w < 1 || h < 1) return;
			            var clip = new RectangleGeometry(new Rect(0, 0, w, h), 13, 13);
			            clip.Freeze();
			            host.Clip = clip;
			        }

			        private void LayoutStage(bool animate)
			        {
			            // Returns until there is a current photo and the stage has been laid out
			            // to at least 20px in each direction.
			            if (_viewPhotos.Count == 0 || _currentIndex < 0) return;
			            double stageW = _stage.ActualWidth;
			            double stageH = _stage.ActualHeight;
			            if (stageW < 20 || stageH < 20) return;
			            int ms = animate ? 260 : 0;

			            for (int i = 0; i < _slots.Count; i++)
			            {
			                StageSlot slot = _slots[i];
			                int idx = slot.Role == SlotRole.Center ? _currentIndex : SidePhotoIndex(slot.Role);
			                // A role with no photo hides its slot and clears its index, path and
			                // image.
			                if (idx < 0 || idx >= _viewPhotos.Count)
			                {
			                    slot.PhotoIndex = -1;
			                    slot.Path = null;
			                    slot.Picture.Source = null;
			                    slot.Root.Visibility = Visibility.Hidden;
			                    continue;
			                }

			                slot.Root.Visibility = Visibility.Visible;
			                slot.PhotoIndex = idx;
			                PhotoItem p = _viewPhotos[idx];
			                string oldPath = slot.Path;
			                slot.Path = p.JpgPath;
			                bool center = slot.Role == SlotRole.Center;
			                // The best available bitmap is used, and only the centre slot requests
			                // the high-resolution image. When nothing is cached, the old image
			                // stays while the path is unchanged and is cleared only when the slot
			                // moves to a different photo, which avoids a blank flash.
			                BitmapSource bmp = GetBestAvailable(p.JpgPath);
			                if (center) RequestHires(p.JpgPath);
			                // Side slots drop any frame and zoom/pan transforms, so zoom from a
			                // photo's time in the centre does not carry over after it moves aside.
			                if (!center)
			                {
			                    slot.FrameScale.ScaleX = 1; slot.FrameScale.ScaleY = 1;
			                    slot.FrameShift.X = 0; slot.FrameShift.Y = 0;
			                    slot.ZoomScale.ScaleX = 1; slot.ZoomScale.ScaleY = 1;
			                    slot.PanTransform.X = 0; slot.PanTransform.Y = 0;
			                }
			                if (bmp != null)
			                {
			                    if (!ReferenceEquals(slot.Picture.Source, bmp)) slot.Picture.Source = bmp;
			                }
			                else if (oldPath != p.JpgPath)
			                {
			                    slot.Picture.Source = null;
			                }

			                SizeSlot(slot, bmp, stageW, stageH);
			                if (center)
			                {
			                    UpdateCenterSource(slot, true);
			                    ApplyZoomTransforms(slot);
			                    slot.ArchiveBadge.Visibility = p.Archived ? Visibility.Visible : Visibility.Collapsed;
			                }
			                else
			                {
			                    slot.ArchiveBadge.Visibility = Visibility.Collapsed;
			                }
			                ApplySlotVisuals(slot, center, p.Selected);

			                // Near slots (roles ±1) get scale 0.68, opacity 0.58, blur 6 and an
			                // offset of 0.3 of the stage width. Far slots (±2) get 0.5, 0.32, 11
			                // and 0.46. On a 1000px stage, role -1 sits at -300 and role 2 at
			                // +460. Zoom mode dims every side slot to 0.15, and the Z-index of 10,
			                // 8 or 6 keeps the centre on top.
			                bool near = Math.Abs(slot.Role) == 1;
			                double scale = center ? 1 : (near ? 0.68 : 0.5);
			                double opacity;
			                if (center) opacity = 1;
			                else if (_zoomMode) opacity = 0.15;
			                else opacity = near ? 0.58 : 0.32;
			                double blurRadius = center ? 0 : (near ? 6 : 11);
			                double offsetX;
			                if (slot.Role == SlotRole.Center) offsetX = 0;
			                else if (near) offsetX = 0.3 * stageW * Math.Sign(slot.Role);
			                else offsetX = 0.46 * stageW * Math.Sign(slot.Role);

			                Panel.SetZIndex(slot.Root, center ? 10 : (near ? 8 : 6));
			                Animate(slot.Scale, ScaleTransform.ScaleXProperty, scale, ms);
			                Animate(slot.Scale, ScaleTransform.ScaleYProperty, scale, ms);
			                Animate(slot.Translate, TranslateTransform.XProperty, offsetX, ms);
			                Animate(slot.Root, UIElement.OpacityProperty, opacity, ms);
			                slot.Blur.Radius = blurRadius;

			                // Requests a preview for any placed slot whose path has no cached
			                // preview, not just the centre.
			                if (GetCachedPreview(p.JpgPath) == null) RequestPreview(p.JpgPath, idx);
			            }

			            if (_zoomMode) RecomputeZoomForFrame();
			            RequestPreviewsAround();
			            UpdateBackdrop();
			        }

			        private void SizeSlot(StageSlot slot, BitmapSource bitmap, double stageWidth, double stageHeight)
			        {
			            // Fits the frame within 40% of the stage width and 82% of its height,
			            // assuming 3:2 when there is no bitmap. On a 1000x600 stage the limits are
			            // 400x492, so a 6000x4000 bitmap gets k = min(0.0667, 0.123) and becomes
			            // 400x266.7. Side slots get the same frame size and shrink only through
			            // their Scale transform.
			            if (stageWidth < 20 || stageHeight < 20) return;
			            double maxW = stageWidth * 0.4;
			            double maxH = stageHeight * 0.82;
			            double pw = 3;
			            double ph = 2;
			            if (bitmap != null)
			            {
			                pw = bitmap.PixelWidth;
			                ph = bitmap.PixelHeight;
			            }
			            if (pw < 1) pw = 1;
			            if (ph < 1) ph = 1;

			            double w, h;
			            // Only the centre slot in zoom mode uses the chosen frame ratio, and a
			            // non-positive ratio falls back to fitting the bitmap. With ratio 1 on
			            // that stage, 400/492 is below 1, so the frame is 400x400.
			            double ratio = slot.Role == SlotRole.Center && _zoomMode ? FrameRatioValue(_zoomFrameRatio) : 0;
			            if (ratio > 0)
			            {
			                if (maxW / maxH > ratio) { h = maxH; w = maxH * ratio; }
			                else { w = maxW; h = maxW / ratio; }
			            }
			            else
			            {
			                double k = Math.Min(maxW / pw, maxH / ph);
			                w = pw * k;
			                h = ph * k;
			            }

			            slot.FrameWidth = w;
			            slot.FrameHeight = h;
			            slot.Root.Width = w;
			            slot.Root.Height = h;
			            // Centres the frame on the stage canvas; the side offsets come from the
			            // Translate transform instead.
			            Canvas.SetLeft(slot.Root, (stageWidth - w) / 2);
			            Canvas.SetTop(slot.Root, (stageHeight - h) / 2);
			        }

			        private void ResizeCenterForRatio()
			        {
			            // Re-sizes the centre slot from its current image. UpdateLayout forces
			            // layout to run at once, so code that reads actual sizes afterwards sees
			            // the new frame.
			            StageSlot center = GetCenterSlot();
			            if (center == null) return;
			            SizeSlot(center, center.Picture.Source as BitmapSource, _stage.ActualWidth, _stage.ActualHeight);
			            center.Root.UpdateLayout();
			        }
			    }
				}
