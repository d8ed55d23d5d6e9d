/*
 * Manages photo selection, keyboard and window-close handling, and the archive workflow for the
 * main window. A photo is pending when it is Selected and not Archived, and the pending count
 * decides whether closing, switching folders or opening the archive dialog needs a prompt.
 * StartArchive reads the dialog and calls CommitAsync. CommitAsync takes a snapshot of the pending
 * photos, runs PhotoLibrary.Commit on a worker task, and posts progress and the result back
 * through the window dispatcher to FinishCommit, which rescans the archive state and rebuilds the
 * view. While the _committing flag is set, most entry points return early. The staging sheet lists
 * pending photos and tags thumbnail requests with a generation number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace PhotoCull {
    public partial class MainWindowController {

    void SetPhotoSelected(PhotoItem photo, bool selected) {
        // Archived photos cannot be selected or deselected here, so the staging grid's remove
        // button has no effect on them.
        if (photo == null || photo.Archived) return;
        photo.Selected = selected;
            // The view photo is matched by reference rather than by base name, and its film strip
            // item is assumed to sit at the same index in _filmItems as in _viewPhotos.
            for (int viewIndex = 0; viewIndex < _viewPhotos.Count; viewIndex++) {
                if (!ReferenceEquals(_viewPhotos[viewIndex], photo)) continue;
                // If the film strip holds fewer items than the view, styling is skipped, but the
                // stage and top bar are still refreshed below.
                if (viewIndex >= _filmItems.Count) break;
                ApplyFilmItemStyle(_filmItems[viewIndex], false);
                break;
            }
            UpdateStageSelection();
            UpdateTop();
    }

    void ClearAllSelected() {
        // Unlike SetPhotoSelected, this clears every photo, archived ones included, and restyles
        // every film item.
        for (int i = 0; i < _allPhotos.Count; i++) _allPhotos[i].Selected = false;
        for (int i = 0; i < _filmItems.Count; i++) ApplyFilmItemStyle(_filmItems[i], false);
        UpdateStageSelection();
        UpdateTop();
        RebuildSelectedGrid();
    }

    void ToggleCutoff() {
        if (_committing || _viewPhotos.Count == 0 || _currentIndex < 0) return;
        if (_currentIndex >= _viewPhotos.Count) return;
        // Zoom is left before the view is rebuilt around the cutoff.
        if (_zoomMode) ExitZoom(false, 160);
        string baseName = _viewPhotos[_currentIndex].BaseName;
        // Setting a cutoff deselects every view photo before the current one and records the
        // current base name. For example, with the current index at 3, photos 0 to 2 are
        // deselected. A second toggle only clears the cutoff and restores no selections.
        if (string.IsNullOrEmpty(_cutoffBase)) { for (int i = 0; i < _currentIndex && i < _viewPhotos.Count; i++) _viewPhotos[i].Selected = false; _cutoffBase = baseName; }
        else { _cutoffBase = null; }
        // Any temporarily shown archived photo is dropped, so the rebuilt view starts without it.
        _tempArchivedBase = null;
        // The view is rebuilt around the current photo's base name, so the same photo stays on
        // screen when the cutoff changes the visible set.
        RebuildView(baseName, false);
    }

    void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
        // Overlays are checked in priority order. Search, settings and the archive dialog react
        // only to Escape and leave other keys unhandled.
        if (_searchVisible) {
            if (e.Key == System.Windows.Input.Key.Escape) { HideSearch(); e.Handled = true; }
            return;
        }
        if (_settingsVisible) {
            if (e.Key == System.Windows.Input.Key.Escape) { HideSettings(); e.Handled = true; }
            return;
        }
        if (_archiveVisible) {
            // Escaping the archive dialog also drops the pending after-action, which abandons an
            // archive-then-exit flow started from OnClosing.
            if (e.Key == System.Windows.Input.Key.Escape) { HideArchiveDialog(); _archiveAfter = null; e.Handled = true; }
            return;
        }
        if (_selectedVisible) {
            if (e.Key == System.Windows.Input.Key.Escape) HideSelected();
            // The staging sheet and modals mark every key handled, so no shortcut reaches the main
            // view while they are open.
            e.Handled = true;
            return;
        }
        if (_modalVisible) {
            // A modal closes on Escape only when no commit is running and the modal allows it.
            // FinishCommit turns this off for its summary.
            if (e.Key == System.Windows.Input.Key.Escape && !_committing && _modalAllowEsc) HideModal();
            e.Handled = true;
            return;
        }
        // Without a loaded library, no shortcuts apply.
        if (_lib == null) return;
        // Modifiers are compared for exact equality, so Ctrl+Shift+F does not open search and
        // Ctrl+Shift+H is needed for the cutoff.
        System.Windows.Input.ModifierKeys mods = System.Windows.Input.Keyboard.Modifiers;
        if (mods == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.F) { ShowSearch(); e.Handled = true; return; }
        if (mods == (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift) && e.Key == System.Windows.Input.Key.H) { ToggleCutoff(); e.Handled = true; return; }
        if (mods == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.O) { OpenFolder(); e.Handled = true; return; }
        if (mods == System.Windows.Input.ModifierKeys.Shift && e.Key == System.Windows.Input.Key.R) { RotateCurrent(-90); e.Handled = true; return; }
        // Any other modifier combination falls through unhandled, so plain-key actions fire only
        // with no modifiers held.
        if (mods != System.Windows.Input.ModifierKeys.None) return;
        switch (e.Key) {
            case System.Windows.Input.Key.Prior:
            case System.Windows.Input.Key.Left:  StepActiveThrottled(-1); e.Handled = true; break;
            case System.Windows.Input.Key.Next:
            case System.Windows.Input.Key.Right: StepActiveThrottled(1); e.Handled = true; break;
            // Home and End mark the key handled even when there are no active indices to jump to.
            case System.Windows.Input.Key.Home: if (_activeIndices.Count > 0) NavigateToActivePosition(0, true); e.Handled = true; break;
            case System.Windows.Input.Key.End: if (_activeIndices.Count > 0) NavigateToActivePosition(_activeIndices.Count - 1, true); e.Handled = true; break;
            case System.Windows.Input.Key.Space: ToggleSelection(); e.Handled = true; break;
            case System.Windows.Input.Key.D: OpenArchiveDialog(null); e.Handled = true; break;
            case System.Windows.Input.Key.R: RotateCurrent(90); e.Handled = true; break;
            // Escape closes the window, which goes through OnClosing and may be cancelled there.
            case System.Windows.Input.Key.Escape: _window.Close(); e.Handled = true; break;
        }
    }

    void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
        // _allowClose is set only by the exit prompt's choices and lets the second Close call pass
        // all checks.
        if (_allowClose) return;
        // An open overlay cancels the close and is hidden instead, so each close request peels off
        // one layer.
        if (_settingsVisible) { e.Cancel = true; HideSettings(); return; }
        if (_archiveVisible) {
            e.Cancel = true;
            HideArchiveDialog();
            _archiveAfter = null;
            return;
        }
        if (_selectedVisible) {
            e.Cancel = true;
            HideSelected();
            return;
        }
        // During a commit or while any modal is showing, the close is cancelled without feedback.
        if (_committing || _modalVisible) { e.Cancel = true; return; }
        int pending = PendingCount();
        // With nothing pending, the close proceeds.
        if (pending <= 0) return;
        e.Cancel = true;
        // Result 0 archives and then closes, result 1 closes without archiving, and result 2
        // (cancel) does nothing, so the window stays open.
        ShowModal("还有 " + pending + " 张照片没有归档", "现在归档这批照片并退出吗？",
              new[] {
                  new ModalButton { Label = "现在归档", Primary = true, Result = 0 },
                  new ModalButton { Label = "直接退出", Result = 1 },
                  new ModalButton { Label = "取消", Result = 2 } },
              r => {
                  // The after-action runs only once the commit summary is acknowledged. If the
                  // user escapes the archive dialog, it is discarded and the window stays open.
                  if (r == 0) OpenArchiveDialog(() => { _allowClose = true; _window.Close(); });
                  else if (r == 1) { _allowClose = true; _window.Close(); }
              }, false);
    }

    void OpenFolder() {
        if (_committing) return;
        // Pending selections trigger a confirmation, because loading another folder discards them.
        // With nothing pending, the picker opens directly.
        if (PendingCount() > 0)
            ShowModal("切换文件夹？", "当前选择还没有归档，切换后会丢失当前选择。",
                new[] {
                    new ModalButton { Label = "仍然切换", Primary = true, Result = 0 },
                    new ModalButton { Label = "取消", Result = 1 } },
                r => { if (r == 0) PickFolder(); }, false);
        else PickFolder();
    }

    /// Pick a folder *or* a single file. A file target makes us scan its folder
    /// and open that photo.
    void PickFolder() {
        using (var dlg = new System.Windows.Forms.OpenFileDialog()) {
            dlg.Title = "打开照片（自动扫描所在文件夹）";
            dlg.Filter = PhotoDialogFilter;
            dlg.CheckFileExists = false;     // folder selection is valid too
            // With name validation and the existence check off, a typed folder path can come back
            // as FileName, which OpenPath then treats as a folder.
            dlg.ValidateNames = false;
            dlg.DereferenceLinks = false;
            string initial = _folder;
            // The start directory falls back to the last saved folder when the current folder is
            // unset or no longer exists. If that is also missing, the dialog's default is used.
            if (string.IsNullOrEmpty(initial) || !Directory.Exists(initial)) initial = SettingsStore.LoadLastFolder();
            if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial)) dlg.InitialDirectory = initial;
            // Cancelling leaves the current folder and selection untouched.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            OpenPath(dlg.FileName);
        }
    }

    /// Open either a folder (scan it) or a file (scan its folder, open that photo).
    void OpenPath(string target) {
        try {
            // A path that is a directory is loaded with no photo to focus. A file path loads its
            // parent folder and passes the file as the photo to open.
            if (Directory.Exists(target)) { LoadFolder(target, null); return; }
            if (File.Exists(target)) {
                string dir = Path.GetDirectoryName(target);
                // A bare relative name such as a.jpg gives an empty directory, so the target
                // itself is passed instead.
                if (string.IsNullOrEmpty(dir)) dir = target;
                LoadFolder(dir, target);
                return;
            }
        } catch (Exception ex) {
            // Exceptions thrown while loading are logged with the path and shown, and the
            // not-found prompt below is skipped.
            AppLog.Error("open-path:" + target, ex);
            ShowModal("无法打开文件夹", ex.Message, new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } }, null, false);
            return;
        }
        // Reached only when the target is neither an existing directory nor an existing file.
        ShowModal("找不到路径", "文件夹或照片不存在：\n\n" + target,
                  new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } }, null, false);
    }

    int PendingCount() {
        int n = 0;
        // Selected and not Archived defines pending. The same test is repeated inline in
        // OpenArchiveDialog, CommitAsync, RebuildSelectedGrid and UpdateArchiveDestination.
        for (int i = 0; i < _allPhotos.Count; i++) if (_allPhotos[i].Selected && !_allPhotos[i].Archived) n++;
        return n;
    }

    // ---------- archive dialog + commit ----------

    void OpenArchiveDialog(Action after) {
        if (_committing) return;
        int n = 0; for (int i = 0; i < _allPhotos.Count; i++) if (_allPhotos[i].Selected && !_allPhotos[i].Archived) n++;
        // With nothing pending, a hint is shown and the after-action is not stored, so a close
        // waiting on it does not happen.
        if (n == 0) {
            ShowModal("还没有选择照片", "点击主图或按空格选择照片，再归档。", new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } }, null, false);
            return;
        }
        // The after-action is kept until StartArchive hands it to the commit or the dialog is
        // hidden.
        _archiveAfter = after;
        _archiveVisible = true;
        // The batch name and JPG option are reset on every open, so a previous batch's choices
        // never carry over.
        _archiveNameBox.Text = "";
        _archiveJpgCheck.IsChecked = false;
        _archiveLayer.Visibility = Visibility.Visible;
        // Clearing any running animation first lets the local Opacity of 0 take effect, because an
        // active animation would override the local value.
        _archiveLayer.BeginAnimation(System.Windows.Controls.Grid.OpacityProperty, null);
        _archiveLayer.Opacity = 0;
        {
            var a = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140));
            _archiveLayer.BeginAnimation(System.Windows.Controls.Grid.OpacityProperty, a);
            // This must follow setting _archiveVisible, because UpdateArchiveDestination returns
            // early while the dialog is not visible.
            UpdateArchiveDestination();
            _archiveNameBox.Focus();
        }
    }

    void HideArchiveDialog() {
        _archiveVisible = false;
        _archiveLayer.Visibility = Visibility.Collapsed;
        // Clearing the after-action here means any caller that needs it must read it before hiding
        // the dialog.
        _archiveAfter = null;
    }

    void UpdateArchiveDestination() {
        if (!_archiveVisible) return;
        string nameSeg = PhotoLibrary.SafeBatchName(_archiveNameBox.Text);
        // An empty sanitised name puts files straight into done. Otherwise they go into a
        // subfolder of done named after the batch.
        string dest = string.IsNullOrEmpty(nameSeg) ? Path.Combine(_folder, "done") : Path.Combine(_folder, "done", nameSeg);
        _archivePathText.Text = "目标：" + dest;
        int pending = 0, withJpg = 0, totalRaw = 0, planJpg = 0;
        bool includeJpg = _archiveJpgCheck.IsChecked == true;
        for (int i = 0; i < _allPhotos.Count; i++) {
            PhotoItem p = _allPhotos[i];
            if (!p.Selected || p.Archived) continue;
            pending++;
            // A JPG counts only if it is flagged, has a path and exists on disk right now, so
            // files removed since the scan drop out of the preview.
            bool jpg = p.HasJpg && !string.IsNullOrEmpty(p.JpgPath) && File.Exists(p.JpgPath);
            int raw = 0;
            // Only RAW paths that exist on disk are counted, and a null RawPaths list counts as
            // zero.
            if (p.RawPaths != null) for (int j = 0; j < p.RawPaths.Count; j++) if (!string.IsNullOrEmpty(p.RawPaths[j]) && File.Exists(p.RawPaths[j])) raw++;
            if (jpg) withJpg++;
            totalRaw += raw;
            // A JPG is planned when the option is checked or the photo has no RAW. For example,
            // with the option off, a photo with a JPG and two RAWs adds 2 to totalRaw and 0 to
            // planJpg, while a JPG-only photo adds 1 to planJpg.
            if (jpg && (includeJpg || raw == 0)) planJpg++;
        }
        _archiveSummaryText.Text = "已选 " + pending + " 张照片  ·  RAW " + totalRaw + " 个  ·  本次归档 JPG " + planJpg + " 个";
        var hint = new System.Text.StringBuilder();
        if (_rawMove) hint.AppendLine("当前为移动模式：勾选的文件会从原文件夹移到目标文件夹。");
        else hint.AppendLine("当前为复制模式：原文件夹保留文件。");
        // An existing target triggers the merge hint. The text states that files with the same
        // name are skipped.
        if (Directory.Exists(dest)) hint.AppendLine("目标文件夹已存在，将合并并跳过同名文件。");
        if (totalRaw == 0 && planJpg == 0) hint.AppendLine("选中的照片没有可归档的文件。");
        if (totalRaw > 0 && planJpg == 0) hint.AppendLine("这次只归档 RAW；需要 JPG 请勾选上面的选项。");
        _archiveHintText.Text = hint.ToString().TrimEnd();
        // If no RAW exists, every existing JPG is planned, so the button is enabled exactly when
        // at least one file would be archived.
        _archiveStartButton.IsEnabled = withJpg > 0 || totalRaw > 0;
    }

    void StartArchive() {
        if (!_archiveVisible) return;
        // The name is sanitised the same way as in the preview, so the commit targets the folder
        // the dialog showed.
        string name = PhotoLibrary.SafeBatchName(_archiveNameBox.Text);
        bool jpg = _archiveJpgCheck.IsChecked == true;
        // The after-action must be read before HideArchiveDialog, which clears it.
        Action after = _archiveAfter;
        HideArchiveDialog();
        _archiveAfter = null;
        CommitAsync(after, name, jpg);
    }

    void CommitAsync(Action after, string batchName, bool archiveJpg) {
        if (_committing || _lib == null) return;
        var selected = new List<PhotoItem>();
        // The pending photos are captured on the UI thread, so the worker sees a fixed list even
        // if the selection changes later.
        for (int i = 0; i < _allPhotos.Count; i++)
            if (_allPhotos[i].Selected && !_allPhotos[i].Archived) selected.Add(_allPhotos[i]);
        if (selected.Count == 0) {
            ShowModal("还没有选择照片", "点击主图或按空格选择照片，再归档。", new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } }, null, false);
            return;
        }
        // The flag is set before controls are disabled, and from here on OnKeyDown, OnClosing and
        // most actions see the commit as running.
        _committing = true;
        UpdateTop();
        _rawModeToggle.IsEnabled = false;
        _openButton.IsEnabled = false;
        _doneButton.IsEnabled = false;
        ShowModal("正在归档", "正在处理 JPG / RAW…", new ModalButton[0], null, true);
        // Progress is shown as a fraction between 0 and 1 rather than a file count.
        _modalProgress.Minimum = 0;
        _modalProgress.Maximum = 1;
        _modalProgress.Value = 0;
        _modalProgressText.Text = "";

        // The library and the move mode are copied into locals, so the worker keeps the values
        // from the start of the commit.
        var scan = _lib;
        bool move = _rawMove;
        System.Threading.Tasks.Task.Run(() => {
            Action<int, int, string> cb = (i, total, current) => _window.Dispatcher.BeginInvoke((Action)(() => {
                // A zero or negative total shows as complete. For example, i = 3 and total = 12
                // gives 0.25, and the result is clamped to between 0 and 1.
                double justFinished = total <= 0 ? 1.0 : (double)i / total;
                _modalProgress.Value = Math.Max(0, Math.Min(1, justFinished));
                _modalProgressText.Text = "正在处理 " + i + " / " + total + "（当前：" + current + "）";
            }));
            // This path is used only in the error log message. The commit itself receives the
            // batch name.
            string doneDir = Path.Combine(_folder, "done");
            if (!string.IsNullOrEmpty(batchName)) doneDir = Path.Combine(doneDir, batchName);
            CommitSummary summary = null;
            Exception fatal = null;
            // Any exception from Commit is stored and logged, so the UI callback below always runs
            // and can reset the committing state.
            try { summary = PhotoLibrary.Commit(scan, selected, move, archiveJpg, batchName, cb); }
            catch (Exception ex) { fatal = ex; AppLog.Error("commit:" + _folder + " -> " + doneDir, ex); }
            _window.Dispatcher.BeginInvoke((Action)(() => {
                if (fatal != null) {
                    // On failure the selection is left untouched, so the same photos can be
                    // archived again under another batch name.
                    _committing = false;
                    EnableUi();
                    UpdateTop();
                    ShowModal("归档失败", "没有成功归档。\n\n" + fatal.Message + "\n\n当前选择已保留，可以换一个子文件夹名再试一次。",
                        new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } }, null, false);
                    return;
                }
                // FinishCommit runs on the UI thread with the worker's summary and the original
                // snapshot.
                FinishCommit(summary, selected, after);
            }));
        });
    }

    void FinishCommit(CommitSummary summary, List<PhotoItem> selected, Action after) {
        _committing = false;
        EnableUi();
        // Remember the current photo so it stays on screen after the rescan.
        string keepBase = _viewPhotos.Count > 0 && _currentIndex >= 0 && _currentIndex < _viewPhotos.Count
            ? _viewPhotos[_currentIndex].BaseName : null;
        if (!summary.DoneFolderFailed) {
            var exceptions = _archiveState.Exceptions;
            // Archived photos are deselected and removed from the exception set, so a photo that
            // had been restored counts as archived again after the rescan.
            for (int i = 0; i < selected.Count; i++) { selected[i].Selected = false; exceptions.Remove(selected[i].BaseName); }
            ArchiveStore.WriteExceptions(_folder, exceptions);
            _archiveState = ArchiveStore.Scan(_folder);
            BuildAllPhotos();
            ApplyManualRotations();
            // 有文件失败时：没有归档进去的照片保留选择，可以再试一次
            if (summary.Errors.Count > 0) for (int i = 0; i < selected.Count; i++) if (!selected[i].Archived) selected[i].Selected = true;
            RebuildView(keepBase, false);
        } else {
            // 归档文件夹都建不了时什么也没归档：保留选择，可以换个批次名再试
            UpdateTop();
        }
        var detail = new System.Text.StringBuilder();
        if (summary.DoneFolderFailed) {
            detail.AppendLine("无法创建归档文件夹。");
            detail.AppendLine(summary.DoneFolderError);
        } else {
            detail.AppendLine("已选照片：" + summary.SelectedPhotos);
            detail.AppendLine("JPG：" + summary.JpgFiles + " 个  ·  RAW：" + summary.RawFiles + " 个");
            if (summary.JpgCopied > 0) detail.AppendLine("复制 JPG：" + summary.JpgCopied);
            if (summary.JpgMoved > 0) detail.AppendLine("移动 JPG：" + summary.JpgMoved);
            if (summary.RawCopied > 0) detail.AppendLine("复制 RAW：" + summary.RawCopied);
            if (summary.RawMoved > 0) detail.AppendLine("移动 RAW：" + summary.RawMoved);
            if (summary.JpgSkipped + summary.RawSkipped > 0) detail.AppendLine("已存在，跳过：" + (summary.JpgSkipped + summary.RawSkipped));
            if (summary.NoRaw > 0) detail.AppendLine("没有 RAW：" + summary.NoRaw);
            if (summary.NoJpg > 0) detail.AppendLine("没有 JPG：" + summary.NoJpg);
            if (summary.NoFiles > 0) detail.AppendLine("没有可归档文件：" + summary.NoFiles);
            if (summary.Errors.Count > 0) {
                detail.AppendLine("失败：" + summary.Errors.Count);
                // At most eight errors are listed. For example, 11 errors give eight lines plus an
                // ellipsis.
                int shown = Math.Min(8, summary.Errors.Count);
                for (int i = 0; i < shown; i++) detail.AppendLine("  · " + summary.Errors[i]);
                if (summary.Errors.Count > shown) detail.AppendLine("  · …");
            }
            detail.AppendLine();
            detail.AppendLine("位置：" + summary.DoneFolder);
            detail.AppendLine("这批照片已变灰，滚轮会跳过；点灰色缩略图可临时查看。");
        }
        // The title picks the most serious outcome: folder failure first, then file errors, then
        // nothing to archive.
        string title = "已归档";
        if (summary.DoneFolderFailed) title = "归档失败";
        else if (summary.Errors.Count > 0) title = "归档完成，但有异常";
        else if (summary.JpgFiles + summary.RawFiles == 0) title = "没有可归档的文件";
        ShowModal(title, detail.ToString().TrimEnd(),
            new[] { new ModalButton { Label = "知道了", Primary = true, Result = 0 } },
            r => { if (after != null) after(); }, false);
        // This is set after ShowModal, so Escape cannot dismiss the summary and the after-action
        // runs only through the button.
        _modalAllowEsc = false;
    }

    void EnableUi() {
        // This does not re-enable the done button disabled in CommitAsync, but it does refresh the
        // top bar.
        _rawModeToggle.IsEnabled = true;
        _openButton.IsEnabled = true;
        UpdateTop();
    }

    void ShowRestorePrompt(PhotoItem photo) {
        // A batch name of null or empty is shown as done.
        if (photo == null) return;
        ShowModal("已归档照片", "这张照片已经归档到 " + (string.IsNullOrEmpty(photo.ArchiveBatch) ? "done" : photo.ArchiveBatch) + "。\n要永久恢复为正常照片吗？\n\ndone 里的文件不会被删除。",
            new[] {
                new ModalButton { Label = "是，恢复", Primary = true, Result = 0 },
                new ModalButton { Label = "否", Result = 1 } },
            result => {
                // Only the confirm button restores. Adding the base name to the exceptions makes
                // the rescan treat the photo as unarchived, while its archived copies stay in
                // place.
                if (result != 0) return;
                _archiveState.Exceptions.Add(photo.BaseName);
                ArchiveStore.WriteExceptions(_folder, _archiveState.Exceptions);
                _archiveState = ArchiveStore.Scan(_folder);
                BuildAllPhotos();
                ApplyManualRotations();
                // The view is rebuilt on the restored photo, so it stays in focus.
                RebuildView(photo.BaseName, false);
            }, false);
    }

    void ShowSelected() {
        if (_committing) return;
        _selectedVisible = true;
        // The sheet always opens on the pending tab, which also rebuilds its grid.
        SetSelectedTab(false);
        _selectedLayer.Visibility = Visibility.Visible;
        // Any running fade is cleared first, so the opacity restarts from 0.
        _selectedLayer.BeginAnimation(System.Windows.Controls.Grid.OpacityProperty, null);
        _selectedLayer.Opacity = 0;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(150));
        _selectedLayer.BeginAnimation(System.Windows.Controls.Grid.OpacityProperty, fade);
        // The slide from 24 pixels above runs only if the sheet's RenderTransform is a
        // TranslateTransform. Otherwise only the fade plays.
        var xform = _selectedSheet.RenderTransform as System.Windows.Media.TranslateTransform;
        if (xform != null) {
            xform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            xform.Y = -24;
            var slide = new System.Windows.Media.Animation.DoubleAnimation(
                0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            xform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        }
    }

    void HideSelected() {
        _selectedVisible = false;
        _selectedLayer.Visibility = Visibility.Collapsed;
        // Closing the sheet drops its content, and the generation bump tags earlier thumbnail
        // requests with an outdated number.
        _selectedGrid.Children.Clear();
        _archivedList.Children.Clear();
        _selectedItems.Clear();
        _selectedGridGeneration++;
    }

    void SetSelectedTab(bool archived) {
        _selectedTabArchived = archived;
        _selectedScroll.Visibility = archived ? Visibility.Collapsed : Visibility.Visible;
        _archivedScroll.Visibility = archived ? Visibility.Visible : Visibility.Collapsed;
        ApplyTabStyle(_selectedTabButton, !archived);
        ApplyTabStyle(_archivedTabButton, archived);
        // Only the tab being shown is rebuilt, and the other tab's list is left as it was.
        if (archived) RebuildArchivedList(); else RebuildSelectedGrid();
        UpdateTop();
    }

    void ApplyTabStyle(System.Windows.Controls.Button button, bool active) {
        if (active) {
            // Active tabs get fresh frozen brushes on every call. Inactive tabs use transparent
            // brushes and the muted text brush.
            button.Background = FreezeBrush(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x14, 0x20, 0x33)));
            button.Foreground = AccentTextBrush;
            button.BorderBrush = FreezeBrush(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x31, 0x5A, 0x8C)));
        } else {
            button.Background = System.Windows.Media.Brushes.Transparent;
            button.Foreground = MutedBrush;
            button.BorderBrush = System.Windows.Media.Brushes.Transparent;
        }
    }

    void RebuildSelectedGrid() {
        // The generation is bumped before the grid is cleared, and each thumbnail request below
        // carries the new value.
        _selectedGridGeneration++;
        int generation = _selectedGridGeneration;
        _selectedGrid.Children.Clear();
        _selectedItems.Clear();
        // Both buttons start disabled and are re-enabled only when something is pending and no
        // commit is running.
        _selectedDoneButton.IsEnabled = false;
        _selectedClearButton.IsEnabled = false;
        int pending = 0;
        for (int i = 0; i < _allPhotos.Count; i++) if (_allPhotos[i].Selected && !_allPhotos[i].Archived) pending++;
        _selectedTabButton.Content = "已选 " + pending;
        _selectedDoneButton.IsEnabled = pending > 0 && !_committing;
        _selectedClearButton.IsEnabled = pending > 0 && !_committing;
        if (pending == 0) {
            AddEmptySelectedMessage("还没有选中照片，点击主图即可加入暂存区");
            return;
        }
        for (int i = 0; i < _allPhotos.Count; i++) {
            PhotoItem photo = _allPhotos[i];
            if (!photo.Selected || photo.Archived) continue;
            var cell = new System.Windows.Controls.Grid();
            cell.Width = 156; cell.Height = 196;
            cell.Margin = new System.Windows.Thickness(6);
            cell.Background = System.Windows.Media.Brushes.Transparent;
            cell.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(150) });
            cell.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var thumb = new System.Windows.Controls.Border
            {
                Width = 156,
                Height = 150,
                CornerRadius = new System.Windows.CornerRadius(12),
                BorderBrush = IdleBorderBrush,
                BorderThickness = new System.Windows.Thickness(1)
            };
            // Thumbnails are tried from the grid cache, then the small thumbnail cache, then the
            // preview cache. A placeholder is used only when all three miss.
            System.Windows.Media.Imaging.BitmapSource bs = GetCachedGridThumb(photo.JpgPath);
            if (bs == null) bs = GetCachedThumb(photo.JpgPath);
            if (bs == null) bs = GetCachedPreview(photo.JpgPath);
            thumb.Background = bs != null ? MakeBrush(bs, System.Windows.Media.Stretch.UniformToFill) : PlaceholderBrush;
            thumb.Cursor = System.Windows.Input.Cursors.Hand;
            // Clicking a thumbnail closes the sheet and then navigates to that photo in the main
            // view.
            thumb.MouseLeftButtonDown += (s, e) => { HideSelected(); NavigateToPhoto(photo); };
            System.Windows.Controls.Grid.SetRow(thumb, 0);
            var removeButton = new System.Windows.Controls.Button { Content = "×" };
            object removeStyle = _root.TryFindResource("RoundIconButton");
            // The round button style is applied only if the resource is found, and otherwise the
            // default button look stays.
            if (removeStyle is System.Windows.Style) removeButton.Style = (System.Windows.Style)removeStyle;
            removeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            removeButton.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            removeButton.Margin = new System.Windows.Thickness(0, 6, 6, 0);
            // Removing a photo deselects it and rebuilds the whole grid, which also refreshes the
            // count and button states.
            removeButton.Click += (s, e) => { SetPhotoSelected(photo, false); RebuildSelectedGrid(); };
            System.Windows.Controls.Grid.SetRow(removeButton, 0);
            var name = new System.Windows.Controls.TextBlock { Text = photo.FileName, FontSize = 11, Foreground = MutedBrush, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextAlignment = System.Windows.TextAlignment.Center, Margin = new System.Windows.Thickness(2, 6, 2, 0) };
            System.Windows.Controls.Grid.SetRow(name, 1);
            cell.Children.Add(thumb);
            cell.Children.Add(removeButton);
            cell.Children.Add(name);
            _selectedGrid.Children.Add(cell);
            _selectedItems.Add(new SelectedGridItem { Photo = photo, Thumb = thumb });
            // An asynchronous load is requested only on a full cache miss, tagged with this
            // rebuild's generation.
            if (bs == null) RequestGridThumb(photo.JpgPath, thumb, generation);
        }
    }
}
}
