/*
 * Handles filmstrip press-and-drag, manual photo rotation and a reusable modal dialog for the main
 * window, plus small holder classes for stage slots, filmstrip items, preview jobs, selected-grid
 * entries and modal buttons. A filmstrip press becomes a horizontal drag once the pointer travels
 * more than 4 px, and a release without dragging counts as a click only within 300 ms. Rotating
 * updates the loader's per-path angle, saves it keyed by base name, drops every cached bitmap for
 * that path, reloads preview and thumbnail, then re-lays out the stage, filmstrip, status and
 * backdrop. Modal buttons close the dialog before reporting their result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PhotoCull
{
    public partial class MainWindowController
    {
        private static readonly SolidColorBrush AccentBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(76, 154, 255)));
        private static readonly SolidColorBrush AccentTextBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(156, 198, 255)));
        private static readonly SolidColorBrush CurrentBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(138, 147, 163)));
        private static readonly SolidColorBrush IdleBorderBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(38, 42, 50)));
        private static readonly SolidColorBrush MutedBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(138, 143, 152)));
        private static readonly Brush PlaceholderBrush = CreatePlaceholderBrush();
        /// <summary>
        /// Semaphore with four permits, so at most four holders can be inside the gated section at
        /// once.
        /// </summary>
        private static readonly SemaphoreSlim GridThumbGate = new SemaphoreSlim(4);
        /// <summary>
        /// Both ASCII and full-width comma and semicolon are listed, plus the ideographic
        /// enumeration comma, so text typed with Chinese punctuation splits the same way as ASCII
        /// text.
        /// </summary>
        private static readonly char[] SearchSeparators = new[] { ' ', '\t', '\r', '\n', ',', '，', ';', '；', '、', '|' };

        private class StageSlot
        {
            public int Role;
            public int PhotoIndex;
            public string Path;
            public double FrameWidth;
            public double FrameHeight;
            public Grid Root;
            public Border ShadowHost;
            public Border Frame;
            public Grid ImageHost;
            public Image Picture;
            public BlurEffect Blur;
            public ScaleTransform Scale;
            public TranslateTransform Translate;
            public ScaleTransform FrameScale;
            public TranslateTransform FrameShift;
            public ScaleTransform ZoomScale;
            public TranslateTransform PanTransform;
            public Border Selection;
            public Border Badge;
            public Border ArchiveBadge;
        }

        private class FilmItem
        {
            public int Index;
            public int Generation;
            public PhotoItem Photo;
            public Grid Root;
            public Border Frame;
            public Border Check;
            public Border Shade;
            public Border ArchiveLabel;
            public Border RawLabel;
            public TranslateTransform Translate;
            public bool ThumbRequested;
        }

        /// <summary>
        /// Acts only while a filmstrip press is recorded and the left button is still held. Once
        /// horizontal travel passes 4 px the gesture stays a drag for the rest of the press,
        /// because nothing here clears the flag. The content follows the pointer: start offset 200
        /// and a 30 px move to the right gives offset 170.
        /// </summary>
        private void OnFilmMouseMove(object sender, MouseEventArgs e)
        {
            if (!_filmDown) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            Point pos = e.GetPosition(_filmScroll);
            double dx = pos.X - _filmDragStart.X;
            if (Math.Abs(dx) > 4) _filmDragMoved = true;
            if (_filmDragMoved)
            {
                _filmScroll.ScrollToHorizontalOffset(_filmDragStartOffset - dx);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the press and releases mouse capture. An item click fires only if the press never
        /// became a drag, a valid index was recorded and the press lasted under 300 ms. A slow
        /// press that never moves selects nothing. Resetting the index to -1 stops a later stray
        /// release from clicking again.
        /// </summary>
        private void OnFilmMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_filmDown) return;
            _filmDown = false;
            _filmScroll.ReleaseMouseCapture();
            if (!_filmDragMoved && _filmDownIndex >= 0)
            {
                double elapsed = (DateTime.UtcNow - _filmDownTime).TotalMilliseconds;
                if (elapsed < 300) HandleFilmItemClick(_filmDownIndex);
            }
            _filmDownIndex = -1;
            e.Handled = true;
        }

        /// <summary>
        /// Rebuilds the loader's rotation table from _rotationStore. Clearing it first means angles
        /// for removed or reset photos do not linger. Each photo is looked up by BaseName but
        /// registered under its JpgPath, and zero angles are skipped.
        /// </summary>
        private void ApplyManualRotations()
        {
            ImageLoader.ClearManualRotations();
            for (int i = 0; i < _allPhotos.Count; i++)
            {
                PhotoItem p = _allPhotos[i];
                int angle;
                if (_rotationStore.TryGetValue(p.BaseName, out angle) && angle != 0)
                    ImageLoader.SetManualRotation(p.JpgPath, angle);
            }
        }

        /// <summary>
        /// Under _cacheLock, removes the path from every bitmap cache, from their order lists and
        /// from the hires in-flight set, so the next request reloads from disk with the current
        /// rotation.
        /// </summary>
        private void InvalidateImageCaches(string path)
        {
            lock (_cacheLock)
            {
                _previewCache.Remove(path);
                _previewOrder.Remove(path);
                _thumbCache.Remove(path);
                _gridThumbCache.Remove(path);
                _hiresCache.Remove(path);
                _hiresOrder.Remove(path);
                _hiresLoading.Remove(path);
            }
        }

        /// <summary>
        /// Does nothing during a commit, on an empty view or when the current index is out of
        /// range.
        /// </summary>
        private void RotateCurrent(int delta)
        {
            if (_committing) return;
            if (_viewPhotos.Count == 0) return;
            if (_currentIndex < 0 || _currentIndex >= _viewPhotos.Count) return;
            PhotoItem photo = _viewPhotos[_currentIndex];
            string jpg = photo.JpgPath;
            int cur = ImageLoader.GetManualRotation(jpg);
            // C# % keeps the sign of the dividend, so this wraps negative results. 0 + (-90) gives
            // -90, which becomes 270, and 270 + 90 gives 0.
            int next = (cur + delta) % 360;
            if (next < 0) next += 360;
            // 同步到所有 Load 路径（thumbs / preview / hires）。
            ImageLoader.SetManualRotation(jpg, next);
            // A zero angle removes the entry, so the store holds only rotated photos. It is
            // written to the folder on every rotation.
            if (next == 0) _rotationStore.Remove(photo.BaseName);
            else _rotationStore[photo.BaseName] = next;
            RotationStore.Write(_folder, _rotationStore);
            // 任何旧图都不再可用：必须丢掉缓存里这个文件路径下的图像。
            InvalidateImageCaches(jpg);
            BitmapSource newPreview = null;
            lock (_cacheLock)
            {
                // The recorded native width for this path is dropped together with the bitmaps.
                _nativeWidthCache.Remove(jpg);
            }
            ReleaseFull(null);
            _centerHiresPath = null;
            // Preview and thumbnail are reloaded synchronously here. A failure is only logged and
            // leaves that cache empty for the path.
            try { newPreview = ImageLoader.Load(jpg, PreviewWidth); }
            catch (Exception ex) { AppLog.Error("rotate-preview:" + jpg, ex); }
            if (newPreview != null)
                lock (_cacheLock) StorePreview(jpg, newPreview);
            BitmapSource newThumb = null;
            try { newThumb = ImageLoader.Load(jpg, ThumbWidth); }
            catch (Exception ex) { AppLog.Error("rotate-thumb:" + jpg, ex); }
            if (newThumb != null)
            {
                lock (_cacheLock) _thumbCache[jpg] = newThumb;
                // The filmstrip frame is repainted only when the current index exists among
                // _filmItems, using the same index as _viewPhotos.
                if (_currentIndex < _filmItems.Count)
                    _filmItems[_currentIndex].Frame.Background = MakeBrush(newThumb, Stretch.UniformToFill);
            }
            _backdropPath = null;
            LayoutStage(false);
            LayoutFilmstrip(false);
            UpdateStatus();
            UpdateBackdrop();
        }

        /// <summary>
        /// Closes the selected-photos, archive and settings overlays first. In progress mode the
        /// bar is reset to a 0..1 range and Esc is disabled. Otherwise the bar and its text are
        /// collapsed and Esc is allowed.
        /// </summary>
        private void ShowModal(string title, string body, ModalButton[] buttons, Action<int> onChoice, bool progress)
        {
            if (_selectedVisible) HideSelected();
            if (_archiveVisible) HideArchiveDialog();
            if (_settingsVisible) HideSettings();
            _modalTitle.Text = title;
            _modalBody.Text = body;
            _modalProgress.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
            _modalProgressText.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
            _modalAllowEsc = !progress;
            if (progress)
            {
                _modalProgress.Minimum = 0;
                _modalProgress.Maximum = 1;
                _modalProgress.Value = 0;
            }
            _modalButtons.Children.Clear();
            if (buttons != null)
            {
                for (int i = 0; i < buttons.Length; i++)
                {
                    ModalButton b = buttons[i];
                    Button button = new Button();
                    button.Content = b.Label;
                    // Button style comes from the resource key. If the key is missing or is not a
                    // Style, the button keeps its default look.
                    object style = _root.TryFindResource(b.Primary ? "PrimaryButton" : "GhostButton");
                    if (style is Style) button.Style = (Style)style;
                    button.MinWidth = 92;
                    button.Margin = new Thickness(10, 0, 0, 0);
                    // b is declared inside the loop, so each handler captures its own button and
                    // reports that button's Result. The modal is hidden before onChoice runs, so
                    // the callback may open another modal.
                    button.Click += (a, c) => { HideModal(); if (onChoice != null) onChoice(b.Result); };
                    _modalButtons.Children.Add(button);
                }
            }
            _modalVisible = true;
            _modalLayer.Visibility = Visibility.Visible;
            // Passing null stops any running opacity animation, so resetting Opacity to 0 takes
            // effect before the 140 ms fade-in starts.
            _modalLayer.BeginAnimation(UIElement.OpacityProperty, null);
            _modalLayer.Opacity = 0;
            DoubleAnimation fade = new DoubleAnimation(1, TimeSpan.FromMilliseconds(140));
            _modalLayer.BeginAnimation(UIElement.OpacityProperty, fade);
            ScaleTransform card = _modalCard.RenderTransform as ScaleTransform;
            // The card scales up from 0.97 with an ease-out over 180 ms, but only when its
            // RenderTransform is a ScaleTransform.
            if (card != null)
            {
                card.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                card.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                card.ScaleX = 0.97;
                card.ScaleY = 0.97;
                DoubleAnimation scale = new DoubleAnimation(1, TimeSpan.FromMilliseconds(180));
                scale.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                card.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                card.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
            }
        }

        /// <summary>
        /// Collapses at once with no fade and clears the buttons, which drops their handlers and
        /// the captured callbacks.
        /// </summary>
        private void HideModal()
        {
            _modalVisible = false;
            _modalLayer.Visibility = Visibility.Collapsed;
            _modalButtons.Children.Clear();
        }

        private class PreviewJob
        {
            public string Path;
            public int Index;
            public int Generation;
        }

        private class SelectedGridItem
        {
            public PhotoItem Photo;
            public Border Thumb;
        }

        /// <summary>
        /// Result is the integer passed to ShowModal's onChoice when this button is clicked.
        /// </summary>
        private class ModalButton
        {
            public string Label;
            public bool Primary;
            public int Result;
        }
    }
}
