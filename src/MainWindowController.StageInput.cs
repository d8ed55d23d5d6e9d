/*
 * Handles input on the photo stage: wheel turns, clicks, drags and keyboard steps either move
 * between photos in the active (non-archived) queue or drive a two-layer zoom of the center slot.
 * The zoom is kept as one total factor split into an outer frame scale and an inner image scale.
 * The frame scale is capped so the frame grows to at most _zoomMaxPercent of the stage, and the
 * inner scale takes the rest; each scale has its own translation (frame shift and pan). ZoomTo,
 * AnimateZoom and ExitZoom first write target values into the shared fields and then animate the
 * eight transform properties toward them. StartZoomLock keeps _zoomAnimating true for that time,
 * and wheel input is dropped while it is set. Each navigation path here leaves zoom first, then
 * resets zoom state and lays out the stage and filmstrip again; an archived photo can only be
 * shown as a temporary view tracked by _tempArchivedBase.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoCull.Services;


namespace PhotoCull
{
    public partial class MainWindowController
    {
        // ── 主舞台交互（滚轮 / 缩放 / 平移 / 点击）────────
        private void RestoreCenterFrameSize(StageSlot center)
        {
            // 停止动画后把中心图的框/容器尺寸刷新成当前图的真实宽高比。
            // 这一步没做时，上一张图按 4:3 铺满的尺寸会残留，
            // 新图继承宽高比，表现为“一点击就变成 4:3”。
            if (center == null || _zoomMode) return;
            SizeSlot(center, center.Picture.Source as BitmapSource, _stage.ActualWidth, _stage.ActualHeight);
        }

        // ── 选中选框 / 预留框控制 ──────────────────────
        private void ApplySlotVisuals(StageSlot slot, bool isCenter, bool selected)
        {
            // A slot whose index falls outside the view list counts as not archived; an archived
            // photo never shows the selection frame or badge, even when its Selected flag is set.
            bool archived = slot.PhotoIndex >= 0 && slot.PhotoIndex < _viewPhotos.Count && _viewPhotos[slot.PhotoIndex].Archived;
            bool showSel = isCenter && selected && !archived;
            slot.Selection.Visibility = showSel ? Visibility.Visible : Visibility.Collapsed;
            slot.Badge.Visibility = showSel ? Visibility.Visible : Visibility.Collapsed;
            // Only a DropShadowEffect is restyled; with any other effect or none, the method stops
            // after setting visibility.
            var shadow = slot.ShadowHost.Effect as DropShadowEffect;
            if (shadow == null) return;
            // There are three shadow looks: a blue zero-depth glow for a selected center, a deeper
            // black drop shadow for an unselected center, and a lighter, smaller one for side
            // slots.
            if (showSel) { shadow.Color = Color.FromRgb(76, 154, 255); shadow.BlurRadius = 38; shadow.ShadowDepth = 0; shadow.Opacity = 0.55; }
            else if (isCenter) { shadow.Color = Colors.Black; shadow.BlurRadius = 32; shadow.ShadowDepth = 10; shadow.Opacity = 0.50; }
            else { shadow.Color = Colors.Black; shadow.BlurRadius = 20; shadow.ShadowDepth = 8; shadow.Opacity = 0.30; }
        }

        /// <summary>只刷新当前选选框，身份不变。</summary>
        private void UpdateStageSelection()
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                // Slots with no valid photo index are skipped and keep whatever visuals they had.
                if (s.PhotoIndex >= 0 && s.PhotoIndex < _viewPhotos.Count)
                    ApplySlotVisuals(s, s.Role == SlotRole.Center, _viewPhotos[s.PhotoIndex].Selected);
            }
        }

        /// <summary>
        /// Example: ScaleX shows 1.2 partway through an earlier animation, and the target is 2 over
        /// 200 ms. The base value becomes 2 and a new animation runs from 1.2 to 2. When it ends,
        /// FillBehavior.Stop removes it and the property rests on the base value 2, so no animation
        /// stays attached holding the value.
        /// </summary>
        private static void Animate(IAnimatable target, DependencyProperty property, double value, int milliseconds)
        {
            // 把动画前的显示值作为起点，目标值显式写进 DependencyProperty，
            // 再用 SnapshotAndReplace 起步，起点恒等于视觉上显示的值。
            DependencyObject dobj = target as DependencyObject;
            // A target that is not a dependency object gets a plain animation to the value,
            // starting from whatever it shows now, with no easing.
            if (dobj == null)
            {
                target.BeginAnimation(property, new DoubleAnimation(value, TimeSpan.FromMilliseconds(milliseconds)));
                return;
            }

            // GetValue returns the effective value, including any running animation, so the new
            // animation starts from what is on screen; a value that is not a double makes the
            // start equal the target.
            object current = dobj.GetValue(property);
            double from = current is double d ? d : value;
            // Because the base value is written first, the property already holds the target once
            // the animation below stops or is removed.
            dobj.SetValue(property, value);

            if (milliseconds <= 0)
            {
                // With a duration of zero or less, removing the running animation exposes the base
                // value just set, so the change is instant.
                target.BeginAnimation(property, null);
                return;
            }

            DoubleAnimation a = new DoubleAnimation(from, value, TimeSpan.FromMilliseconds(milliseconds));
            a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            a.FillBehavior = FillBehavior.Stop;

            // SnapshotAndReplace replaces any animation in flight on the same property, starting
            // from its current snapshot.
            target.BeginAnimation(property, a, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Builds a centered image brush; Freeze makes it immutable, so it cannot be changed
        /// afterward and can be shared across threads.
        /// </summary>
        private static ImageBrush MakeBrush(BitmapSource bitmap, Stretch stretch)
        {
            ImageBrush brush = new ImageBrush(bitmap);
            brush.Stretch = stretch;
            brush.AlignmentX = AlignmentX.Center;
            brush.AlignmentY = AlignmentY.Center;
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// False when the view is empty or the current index is out of range.
        /// </summary>
        private bool IsCurrentArchived => _viewPhotos.Count > 0 && _currentIndex >= 0 && _currentIndex < _viewPhotos.Count && _viewPhotos[_currentIndex].Archived;

        /// <summary>
        /// Returns the largest outer frame scale at which the frame still fits within
        /// _zoomMaxPercent of the stage in both dimensions. Example: a 1000×800 stage with a 100
        /// percent limit and a 500×500 frame gives min(2, 1.6) = 1.6. A missing slot or an unsized
        /// frame (under 2 px) returns 1.
        /// </summary>
        private double ComputeMaxFrameScale(StageSlot center)
        {
            if (center == null || center.FrameWidth < 2 || center.FrameHeight < 2) return 1.0;
            double maxSpan = _zoomMaxPercent / 100.0;
            double maxW = _stage.ActualWidth * maxSpan;
            double maxH = _stage.ActualHeight * maxSpan;
            // 帧缩放必须同时满足总放大<=最大和外层缩放>=1，否则大图在非放大态会被硬缩小。
            double cap = Math.Min(maxW / center.FrameWidth, maxH / center.FrameHeight);
            if (cap < 1.0) cap = 1.0;
            return cap;
        }

        /// <summary>
        /// Splits _zoomTotal into an outer frame part, up to the cap, and an inner part for the
        /// rest, then clamps both translations to the new scales. Example: a total of 3 with a cap
        /// of 1.6 gives frame 1.6 and inner 1.875; a total of 1.3 gives frame 1.3 and inner 1.
        /// </summary>
        private void RecomputeZoomForFrame()
        {
            StageSlot center = GetCenterSlot();
            if (center == null) return;
            double cap = ComputeMaxFrameScale(center);
            _zoomFrameScale = Math.Min(_zoomTotal, cap);
            if (_zoomFrameScale < 1.0) _zoomFrameScale = 1.0;
            _zoomInner = _zoomTotal / _zoomFrameScale;
            if (_zoomInner < 1.0) _zoomInner = 1.0;
            ClampPan(center);
            ClampFrameShift(center);
        }

        private void ApplyZoomTransforms(StageSlot center)
        {
            if (center == null) return;
            if (!_zoomMode)
            {
                // Outside zoom, every transform is set back to identity at once, with no
                // animation.
                center.FrameScale.ScaleX = 1; center.FrameScale.ScaleY = 1;
                center.FrameShift.X = 0; center.FrameShift.Y = 0;
                center.ZoomScale.ScaleX = 1; center.ZoomScale.ScaleY = 1;
                center.PanTransform.X = 0; center.PanTransform.Y = 0;
                center.Root.Cursor = Cursors.Hand;
                return;
            }
            // The split is recomputed first, so it matches the current stage and frame size before
            // it is written.
            RecomputeZoomForFrame();
            center.FrameScale.ScaleX = _zoomFrameScale; center.FrameScale.ScaleY = _zoomFrameScale;
            center.FrameShift.X = _frameShift.X; center.FrameShift.Y = _frameShift.Y;
            center.ZoomScale.ScaleX = _zoomInner; center.ZoomScale.ScaleY = _zoomInner;
            center.PanTransform.X = _pan.X; center.PanTransform.Y = _pan.Y;
            // The move cursor appears only when the inner scale leaves room to pan.
            center.Root.Cursor = _zoomInner > 1.001 ? Cursors.SizeAll : Cursors.Hand;
            UpdateCenterSource(center, false);
        }

        /// <summary>
        /// Example: a host 400 px wide at inner scale 2 overflows by 400 px, so pan X is limited to
        /// ±200.
        /// </summary>
        private void ClampPan(StageSlot center)
        {
            if (center == null) return;
            // At inner scale 1 there is nothing to pan, so the pan is reset.
            if (_zoomInner <= 1.001) { _pan = new Point(0, 0); return; }
            // 平移上限为内层放大后超出图像框部分的一半。
            double w = center.ImageHost.ActualWidth, h = center.ImageHost.ActualHeight;
            // Before layout the host can report no size, so the frame's stored size is used; if
            // neither has a size, the pan is zeroed.
            if (w < 2 || h < 2) { w = center.FrameWidth; h = center.FrameHeight; }
            if (w < 2 || h < 2) { _pan = new Point(0, 0); return; }
            double maxX = (w * _zoomInner - w) / 2;
            double maxY = (h * _zoomInner - h) / 2;
            if (maxX < 0) maxX = 0;
            if (maxY < 0) maxY = 0;
            _pan.X = Math.Max(-maxX, Math.Min(maxX, _pan.X));
            _pan.Y = Math.Max(-maxY, Math.Min(maxY, _pan.Y));
        }

        /// <summary>
        /// The whole frame can slide only while its scaled size is smaller than the stage; once it
        /// covers the stage in a dimension, the shift in that dimension is forced to 0. Example:
        /// stage width 1000 and host 400 at frame scale 1.5 gives 600, so shift X stays within
        /// ±200.
        /// </summary>
        private void ClampFrameShift(StageSlot center)
        {
            if (center == null) return;
            double w = center.ImageHost.ActualWidth, h = center.ImageHost.ActualHeight;
            if (w < 2 || h < 2) { w = center.FrameWidth; h = center.FrameHeight; }
            if (w < 2 || h < 2) { _frameShift = new Point(0, 0); return; }
            double scaledW = w * _zoomFrameScale;
            double scaledH = h * _zoomFrameScale;
            double maxX = Math.Max(0, (_stage.ActualWidth - scaledW) / 2);
            double maxY = Math.Max(0, (_stage.ActualHeight - scaledH) / 2);
            _frameShift.X = Math.Max(-maxX, Math.Min(maxX, _frameShift.X));
            _frameShift.Y = Math.Max(-maxY, Math.Min(maxY, _frameShift.Y));
        }

        /// <summary>
        /// Returns the first slot with the Center role, or null when there is none.
        /// </summary>
        private StageSlot GetCenterSlot() { for (int i = 0; i < _slots.Count; i++) if (_slots[i].Role == SlotRole.Center) return _slots[i]; return null; }

        private void OnStageWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel input is ignored while committing or when the view is empty.
            if (_committing || _viewPhotos.Count == 0) return;
            // During a zoom animation the event is marked handled and dropped, so wheel turns
            // cannot stack zoom steps while a change is still playing.
            if (_zoomAnimating) { e.Handled = true; return; }
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            StageSlot c = GetCenterSlot();
            // The pointer is taken in the center image host's coordinates, which ZoomTo uses as
            // the zoom anchor.
            Point mouseInHost = (c == null) ? new Point(0, 0) : e.GetPosition(c.ImageHost);
            if (_zoomMode)
            {
                // In zoom, Ctrl with wheel down leaves zoom; any other wheel turn steps the zoom
                // in or out.
                if (ctrl && e.Delta < 0) { ExitZoom(false, 200); e.Handled = true; return; }
                ZoomStep(e.Delta > 0 ? 1 : -1, mouseInHost); e.Handled = true; return;
            }
            if (ctrl)
            {
                // Outside zoom, Ctrl with wheel up enters zoom; Ctrl with wheel down is swallowed
                // with no effect.
                if (e.Delta > 0) EnterZoom(mouseInHost);
                e.Handled = true;
                return;
            }
            // 滚轮滚一下只切一张，不滑走五张
            if (_activeIndices.Count == 0) { e.Handled = true; return; }
            // Wheel down moves forward in the active queue and wheel up moves back.
            int dir = e.Delta < 0 ? 1 : -1;
            // The first notch fixes the start position and starts a 70 ms timer. Later notches in
            // that window only move the target and do not restart the timer, so navigation happens
            // once, when the timer fires.
            if (!_wheelScheduled)
            {
                _wheelTargetPos = CurrentWheelStart(dir);
                _wheelScheduled = true;
                if (_wheelTimer == null)
                {
                    _wheelTimer = new DispatcherTimer();
                    _wheelTimer.Interval = TimeSpan.FromMilliseconds(70);
                    _wheelTimer.Tick += OnWheelTick;
                }
                _wheelTimer.Stop();
                _wheelTimer.Start();
            }
            // Each notch moves the target one position, clamped to the active queue. Example:
            // three down notches in one window move the target three positions past the start,
            // stopping at the last active position.
            _wheelTargetPos += dir;
            if (_wheelTargetPos < 0) _wheelTargetPos = 0;
            if (_wheelTargetPos >= _activeIndices.Count) _wheelTargetPos = _activeIndices.Count - 1;
            e.Handled = true;
        }

        private void OnWheelTick(object sender, EventArgs e)
        {
            if (_wheelTimer != null) _wheelTimer.Stop();
            _wheelScheduled = false;
            if (_wheelTargetPos < 0 || _wheelTargetPos >= _activeIndices.Count) return;
            int target = _activeIndices[_wheelTargetPos];
            // Navigates when the target differs from the current photo, or when a temporarily
            // shown archived photo is on screen, so the wheel returns the view to the active
            // queue.
            if (target != _currentIndex || _tempArchivedBase != null) NavigateToActive(target, true);
        }

        // ── 缩放（无进入/退出硬切，统一做镜头变换）──────────
        private void EnterZoom(Point mouseInHost)
        {
            // Starts from a clean 1x state with no hi-res path, resizes the center for its ratio,
            // then animates to 1.4x around the pointer over at least 220 ms.
            if (_zoomMode || _viewPhotos.Count == 0) return;
            StageSlot c = GetCenterSlot();
            if (c == null) return;
            _zoomMode = true;
            _zoomTotal = 1; _zoomFrameScale = 1; _zoomInner = 1;
            _pan = new Point(0, 0); _frameShift = new Point(0, 0);
            _centerHiresPath = null;
            ResizeCenterForRatio();
            ZoomTo(1.4, mouseInHost, Math.Max(220, _zoomAnimMs + 60));
        }

        private void ZoomStep(int direction, Point mouseInHost)
        {
            if (!_zoomMode) return;
            // Zooming out at 1x does nothing.
            if (direction < 0 && _zoomTotal <= 1.0001) return;
            // Each step multiplies or divides the total by _zoomStep. Example: with a step of 1.5,
            // a total of 2 goes to 3 on wheel up and to about 1.33 on wheel down; a result below 1
            // becomes 1.
            double target = direction > 0 ? _zoomTotal * _zoomStep : _zoomTotal / _zoomStep;
            if (target < 1.0) target = 1.0;
            // 不超过当前图的动态上限（与 MaxZoomTotal 一致）
            double dynMax = MaxZoomTotal(GetCenterSlot());
            if (target > dynMax) target = dynMax;
            ZoomTo(target, mouseInHost, _zoomAnimMs);
        }

        /// <summary>绕鼠标所在点缩放到指定总倍（起点来自当前显示，拿到目标即动）。</summary>
        private void ZoomTo(double target, Point mouseInHost, int milliseconds)
        {
            StageSlot c = GetCenterSlot();
            if (c == null) return;
            if (target < 1.0) target = 1.0;
            // ZoomTo clamps the target to the range from 1 to MaxZoomTotal itself, so callers such
            // as EnterZoom can pass a fixed 1.4.
            double maxTotal = MaxZoomTotal(c);
            if (target > maxTotal) target = maxTotal;

            double w = c.ImageHost.ActualWidth, h = c.ImageHost.ActualHeight;
            if (w < 2 || h < 2) { w = c.FrameWidth; h = c.FrameHeight; }
            // With no known size there is nothing to anchor on, so the state stays as it is.
            if (w < 2 || h < 2) return;

            // 回到 1x 时重置所有变换，而不是取消动画
            if (target <= 1.0001)
            {
                // At 1x the state resets fully while zoom mode stays on, and the transforms
                // animate back to identity.
                _zoomTotal = 1; _zoomFrameScale = 1; _zoomInner = 1;
                _pan = new Point(0, 0); _frameShift = new Point(0, 0);
                AnimateZoomTargets(c, milliseconds);
                return;
            }

            // The new total is split the same way as in RecomputeZoomForFrame.
            double cap = ComputeMaxFrameScale(c);
            double newFrame = Math.Min(target, cap);
            if (newFrame < 1.0) newFrame = 1.0;
            double newInner = target / newFrame;
            if (newInner < 1.0) newInner = 1.0;

            // 当前显示参数（没有动画就用期望值）
            double dispFrame = _zoomFrameScale;
            double dispInner = _zoomInner;
            if (dispFrame < 0.001) dispFrame = 1.0;
            if (dispInner < 0.001) dispInner = 1.0;

            // 锚点保持：鼠标下的图像点在变换后仍留在鼠标下
            Point half = new Point(w / 2, h / 2);
            // rel is the image point under the pointer in unscaled host units, found by removing
            // the current pan and inner scale.
            double relX = (mouseInHost.X - half.X - _pan.X) / dispInner;
            double relY = (mouseInHost.Y - half.Y - _pan.Y) / dispInner;

            // ns is where that point sits now under the current frame scale and shift; the new
            // transforms must put the point there again.
            double nsX = _frameShift.X + dispFrame * (mouseInHost.X - half.X);
            double nsY = _frameShift.Y + dispFrame * (mouseInHost.Y - half.Y);

            // 平移按内层放大钳制，之后框平移要再钳一次
            double frameMaxX = Math.Max(0, w * (newInner - 1) / 2);
            double frameMaxY = Math.Max(0, h * (newInner - 1) / 2);
            // mappedPan is the pan that would hold the anchor with the frame shift taking no part,
            // clamped to the room the new inner scale allows.
            double mappedPanX = (nsX - target * relX) / newFrame;
            double mappedPanY = (nsY - target * relY) / newFrame;
            mappedPanX = Math.Max(-frameMaxX, Math.Min(frameMaxX, mappedPanX));
            mappedPanY = Math.Max(-frameMaxY, Math.Min(frameMaxY, mappedPanY));

            // 逻辑恒等式：当且仅当 newPan = mappedPan 时，此公式精确锚定
            double newShiftX = nsX - target * relX - newFrame * mappedPanX;
            double newShiftY = nsY - target * relY - newFrame * mappedPanY;

            // The shift is then clamped as in ClampFrameShift; where this clamp changes it, the
            // point under the pointer moves by the amount removed.
            double maxShiftX = Math.Max(0, (_stage.ActualWidth - w * newFrame) / 2);
            double maxShiftY = Math.Max(0, (_stage.ActualHeight - h * newFrame) / 2);
            newShiftX = Math.Max(-maxShiftX, Math.Min(maxShiftX, newShiftX));
            newShiftY = Math.Max(-maxShiftY, Math.Min(maxShiftY, newShiftY));

            // Targets are stored before animating, and the animations run from the displayed
            // values toward them.
            _zoomTotal = target;
            _zoomFrameScale = newFrame;
            _zoomInner = newInner;
            _pan = new Point(mappedPanX, mappedPanY);
            _frameShift = new Point(newShiftX, newShiftY);

            AnimateZoomTargets(c, milliseconds);
        }

        /// <summary>把当前配方以 milliseconds 动画到新值（用于容器变更一次性收束）。</summary>
        private void AnimateZoom(int milliseconds)
        {
            // Does nothing outside zoom mode; the split is recomputed against the current cap,
            // which depends on the stage and frame size.
            StageSlot c = GetCenterSlot();
            if (c == null || !_zoomMode) return;
            double cap = ComputeMaxFrameScale(c);
            _zoomFrameScale = Math.Min(_zoomTotal, cap);
            if (_zoomFrameScale < 1.0) _zoomFrameScale = 1.0;
            _zoomInner = _zoomTotal / _zoomFrameScale;
            if (_zoomInner < 1.0) _zoomInner = 1.0;
            ClampPan(c);
            ClampFrameShift(c);
            AnimateZoomTargets(c, milliseconds);
        }

        private void AnimateZoomTargets(StageSlot center, int milliseconds)
        {
            if (center == null) return;
            // 图源按“动画完成后”的目标值判定。
            UpdateCenterSource(center, false);
            // Set before the animations start, so wheel input is dropped until StartZoomLock's
            // timer fires after the same duration.
            _zoomAnimating = true;
            Animate(center.FrameScale, ScaleTransform.ScaleXProperty, _zoomFrameScale, milliseconds);
            Animate(center.FrameScale, ScaleTransform.ScaleYProperty, _zoomFrameScale, milliseconds);
            Animate(center.FrameShift, TranslateTransform.XProperty, _frameShift.X, milliseconds);
            Animate(center.FrameShift, TranslateTransform.YProperty, _frameShift.Y, milliseconds);
            Animate(center.ZoomScale, ScaleTransform.ScaleXProperty, _zoomInner, milliseconds);
            Animate(center.ZoomScale, ScaleTransform.ScaleYProperty, _zoomInner, milliseconds);
            Animate(center.PanTransform, TranslateTransform.XProperty, _pan.X, milliseconds);
            Animate(center.PanTransform, TranslateTransform.YProperty, _pan.Y, milliseconds);
            for (int i = 0; i < _slots.Count; i++)
            {
                StageSlot s = _slots[i];
                if (s.Role == SlotRole.Center) continue;
                // Side slots fade to 0.15 while the center is zoomed.
                Animate(s.Root, UIElement.OpacityProperty, 0.15, milliseconds);
            }
            // A full-resolution image is requested only above 1.4x, so the entry zoom level alone
            // does not request it.
            if (_zoomTotal > 1.4 && _currentIndex >= 0 && _currentIndex < _viewPhotos.Count)
                RequestHires(_viewPhotos[_currentIndex].JpgPath);
            UpdateZoomUi();
            StartZoomLock(milliseconds, null);
        }

        private void ExitZoom(bool navigate, int milliseconds) { ExitZoom(navigate, milliseconds, null); }

        private void ExitZoom(bool navigate, int milliseconds, Action after)
        {
            // When not zoomed, the follow-up action runs at once.
            if (!_zoomMode) { if (after != null) after(); return; }
            StageSlot center = GetCenterSlot();
            // Zoom mode is cleared before the lock callback runs, so RestoreCenterFrameSize, which
            // returns early in zoom mode, can resize the frame at that point.
            _zoomMode = false;
            _zoomTotal = 1; _zoomFrameScale = 1; _zoomInner = 1;
            _pan = new Point(0, 0); _frameShift = new Point(0, 0);
            if (center != null)
            {
                Animate(center.FrameScale, ScaleTransform.ScaleXProperty, 1, milliseconds);
                Animate(center.FrameScale, ScaleTransform.ScaleYProperty, 1, milliseconds);
                Animate(center.FrameShift, TranslateTransform.XProperty, 0, milliseconds);
                Animate(center.FrameShift, TranslateTransform.YProperty, 0, milliseconds);
                Animate(center.ZoomScale, ScaleTransform.ScaleXProperty, 1, milliseconds);
                Animate(center.ZoomScale, ScaleTransform.ScaleYProperty, 1, milliseconds);
                Animate(center.PanTransform, TranslateTransform.XProperty, 0, milliseconds);
                Animate(center.PanTransform, TranslateTransform.YProperty, 0, milliseconds);
            }
            for (int i = 0; i < _slots.Count; i++)
            {
                StageSlot s = _slots[i];
                if (s.Role == SlotRole.Center) continue;
                // Side slot opacity goes back to 0.58 for roles with magnitude 1 and 0.32 for all
                // other non-center roles.
                double op = Math.Abs(s.Role) == 1 ? 0.58 : 0.32;
                Animate(s.Root, UIElement.OpacityProperty, op, milliseconds);
            }
            UpdateZoomUi();
            _zoomAnimating = true;
            // Only after the animation time is the frame restored to the photo's own ratio; then
            // the source is refreshed and the caller's action runs.
            StartZoomLock(milliseconds, () => { RestoreCenterFrameSize(center); if (center != null) UpdateCenterSource(center, false); if (after != null) after(); });
        }

        private void ExitZoomThenNavigate(int viewIndex, bool fast)
        {
            if (!_zoomMode) { NavigateToActive(viewIndex, true); return; }
            // Fast exits take 160 ms and others 240 ms; navigation waits until the exit has
            // finished.
            int ms = fast ? 160 : 240;
            ExitZoom(false, ms, () => NavigateToActive(viewIndex, false));
        }

        private void ExitZoomThenAction(Action action, bool fast)
        {
            if (!_zoomMode) { if (action != null) action(); return; }
            int ms = fast ? 160 : 240;
            ExitZoom(false, ms, action);
        }

        private void StartZoomLock(int milliseconds, Action after)
        {
            // A pending lock is stopped and replaced, and its callback never runs, so a
            // StartZoomLock or ResetZoomState call before an exit's timer fires drops that exit's
            // follow-up action.
            if (_zoomLockTimer != null) { _zoomLockTimer.Stop(); _zoomLockTimer = null; }
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
            _zoomLockTimer = timer;
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                // The identity check stops an old timer from clearing a newer lock it no longer
                // owns.
                if (_zoomLockTimer == timer) _zoomLockTimer = null;
                _zoomAnimating = false;
                if (after != null) after();
            };
            timer.Start();
        }

        private void UpdateZoomUi()
        {
            StageSlot center = GetCenterSlot();
            // The label shows the fit-to-window text in the muted color outside zoom, and the zoom
            // percentage in the accent color inside it.
            if (!_zoomMode) { _zoomText.Text = "适应窗口"; _zoomText.Foreground = MutedBrush; }
            else { _zoomText.Text = "缩放 " + ZoomPercent(center) + "%"; _zoomText.Foreground = AccentTextBrush; }
            if (center != null)
            {
                center.Root.Cursor = _zoomMode && _zoomInner > 1.001 ? Cursors.SizeAll : Cursors.Hand;
                UpdateCenterSource(center, false);
            }
        }

        /// <summary>
        /// Drops zoom at once with no animation and stops any lock timer, so that timer's callback
        /// does not run.
        /// </summary>
        private void ResetZoomState()
        {
            _zoomMode = false; _zoomAnimating = false;
            _zoomTotal = 1; _zoomFrameScale = 1; _zoomInner = 1;
            _pan = new Point(0, 0); _frameShift = new Point(0, 0);
            _centerHiresPath = null;
            if (_zoomLockTimer != null) { _zoomLockTimer.Stop(); _zoomLockTimer = null; }
            StageSlot center = GetCenterSlot();
            if (center != null)
            {
                // Running animations are removed first; otherwise they would keep showing their
                // values over the base values set below.
                center.FrameScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                center.FrameScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                center.FrameShift.BeginAnimation(TranslateTransform.XProperty, null);
                center.FrameShift.BeginAnimation(TranslateTransform.YProperty, null);
                center.ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                center.ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                center.PanTransform.BeginAnimation(TranslateTransform.XProperty, null);
                center.PanTransform.BeginAnimation(TranslateTransform.YProperty, null);
                center.FrameScale.ScaleX = 1; center.FrameScale.ScaleY = 1;
                center.FrameShift.X = 0; center.FrameShift.Y = 0;
                center.ZoomScale.ScaleX = 1; center.ZoomScale.ScaleY = 1;
                center.PanTransform.X = 0; center.PanTransform.Y = 0;
            }
            UpdateZoomUi();
        }

        private void OnStageBackgroundClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // A left click on the background acts only in zoom, where it leaves zoom.
            if (_zoomMode) { ExitZoom(false, 200); e.Handled = true; }
        }

        private void OnSlotMouseDown(StageSlot slot, MouseButtonEventArgs e)
        {
            if (_committing) return;
            if (e.ChangedButton != MouseButton.Left) return;
            // In zoom, dragging the center slot pans it, and a double click on it leaves zoom
            // instead.
            if (slot.Role == SlotRole.Center && _zoomMode)
            {
                if (e.ClickCount >= 2) { ExitZoom(false, 160); e.Handled = true; return; }
                _panning = true; _panMoved = false;
                _panStart = e.GetPosition(_stage);
                // The pan and pointer start points are saved, so each move sets the pan from the
                // total drag distance rather than from small steps.
                _panStartPan = _pan;
                // Capturing the mouse keeps move and up events coming to this slot even after the
                // pointer leaves it.
                slot.Root.CaptureMouse();
                e.Handled = true;
                return;
            }
            // Otherwise the press is recorded, so the up event can decide whether it was a click.
            _stagePressed = true;
            _stagePressSlot = slot;
            _stagePressTime = DateTime.UtcNow;
            _stagePressPoint = e.GetPosition(_stage);
            _stagePressMoved = false;
            slot.Root.CaptureMouse();
            e.Handled = true;
        }

        private void OnSlotMouseMove(StageSlot slot, MouseEventArgs e)
        {
            if (_panning && slot.Role == SlotRole.Center)
            {
                if (e.LeftButton != MouseButtonState.Pressed) return;
                Point p = e.GetPosition(_stage);
                double dx = p.X - _panStart.X;
                double dy = p.Y - _panStart.Y;
                // A drag has no effect until the pointer moves more than 3 px on either axis.
                if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3) _panMoved = true;
                if (!_panMoved) return;
                double mp = _zoomFrameScale;
                if (mp < 0.001) mp = 1.0;
                // The pan sits inside the frame scale, so screen distance is divided by that
                // scale. Example: a 60 px drag at frame scale 1.5 moves the pan by 40.
                _pan = new Point(_panStartPan.X + dx / mp, _panStartPan.Y + dy / mp);
                ClampPan(slot);
                slot.PanTransform.X = _pan.X;
                slot.PanTransform.Y = _pan.Y;
                e.Handled = true;
                return;
            }
            if (_stagePressed && _stagePressSlot == slot)
            {
                Point p = e.GetPosition(_stage);
                // A move of more than 4 px on either axis turns the press into a drag, which no
                // longer counts as a click.
                if (Math.Abs(p.X - _stagePressPoint.X) > 4 || Math.Abs(p.Y - _stagePressPoint.Y) > 4)
                    _stagePressMoved = true;
            }
        }

        private void OnSlotMouseUp(StageSlot slot, MouseButtonEventArgs e)
        {
            if (_panning && slot.Role == SlotRole.Center)
            {
                slot.Root.ReleaseMouseCapture();
                _panning = false;
                _panMoved = false;
                e.Handled = true;
                return;
            }
            if (!_stagePressed || _stagePressSlot != slot) return;
            slot.Root.ReleaseMouseCapture();
            _stagePressed = false;
            _stagePressSlot = null;
            // A click is a press shorter than 300 ms with no drag; any other press is consumed
            // with no action.
            bool click = !_stagePressMoved && (DateTime.UtcNow - _stagePressTime).TotalMilliseconds < 300;
            if (!click) { e.Handled = true; return; }
            if (slot.Role != SlotRole.Center)
            {
                // A click on a side slot only leaves zoom when zoomed; outside zoom it navigates
                // to that slot's photo.
                if (_zoomMode) ExitZoom(false, 200);
                else if (slot.PhotoIndex >= 0) NavigateToActive(slot.PhotoIndex, true);
            }
            else
            {
                // A click on the center toggles selection, except in zoom or on an archived photo.
                if (!_zoomMode && !IsCurrentArchived) ToggleSelection();
            }
            e.Handled = true;
        }

        // 主动前后：只走活跃队列
        private void NavigateToActive(int viewIndex, bool fastExit)
        {
            if (viewIndex < 0 || viewIndex >= _viewPhotos.Count) return;
            if (_viewPhotos[viewIndex].Archived) return;          // 只走活跃队列
            // In zoom, navigation waits for the exit animation and then comes back here.
            if (_zoomMode) { ExitZoomThenNavigate(viewIndex, fastExit); return; }
            // Staying on the same photo does nothing, unless an archived photo is shown
            // temporarily; then navigation brings the active photo back.
            if (viewIndex == _currentIndex && _tempArchivedBase == null) return;
            _tempArchivedBase = null;
            _currentIndex = viewIndex;
            // Zoom is reset before the layout calls, so the stage is laid out with zoom off.
            ReleaseFull(null);
            ResetZoomState();
            LayoutStage(true);
            LayoutFilmstrip(true);
            RefreshFilmstripThumbs();
            UpdateStatus();
            ScrollFilmToCurrent(true);
            RequestPreviewsAround();
            RequestThumbsAround();
            UpdateBackdrop();
        }

        private void NavigateToActivePosition(int pos, bool fastExit)
        {
            if (pos < 0 || pos >= _activeIndices.Count) return;
            NavigateToActive(_activeIndices[pos], fastExit);
        }

        private void StepActive(int direction)
        {
            if (_activeIndices.Count == 0) return;
            // 键盘按一下只走一张，丢弃在途滚轮目标
            int pos = CurrentWheelStart(direction);
            // Clamped at both ends, so stepping past the first or last active photo stays on it.
            int target = pos + direction;
            if (target < 0) target = 0;
            if (target >= _activeIndices.Count) target = _activeIndices.Count - 1;
            NavigateToActivePosition(target, true);
        }

        /// <summary>↑/↓：节流 120ms，按一下最多相邻一张。</summary>
        private void StepActiveThrottled(int direction)
        {
            // The timestamp changes only for accepted presses, so a held key moves at most once
            // every 120 ms.
            if ((DateTime.UtcNow - _lastKeyNav).TotalMilliseconds < 120) return;
            _lastKeyNav = DateTime.UtcNow;
            StepActive(direction);
        }

        // ── 已收起联查 / 跳转 ─────────────────────────────
        private void SetTempArchived(int viewIndex)
        {
            if (viewIndex < 0 || viewIndex >= _viewPhotos.Count) return;
            PhotoItem photo = _viewPhotos[viewIndex];
            // A photo that is not archived goes through normal navigation instead.
            if (!photo.Archived) { NavigateToActive(viewIndex, true); return; }
            // In zoom, this method calls itself again after the exit and checks the index again
            // then.
            if (_zoomMode) { ExitZoomThenAction(() => SetTempArchived(viewIndex), true); return; }
            _currentIndex = viewIndex;
            // _tempArchivedBase marks the current photo as an archived one shown outside the
            // active queue; wheel and same-index navigation use it to return.
            _tempArchivedBase = photo.BaseName;
            ReleaseFull(null);
            ResetZoomState();
            LayoutStage(true);
            LayoutFilmstrip(true);
            RefreshFilmstripThumbs();
            UpdateStatus();
            ScrollFilmToCurrent(true);
            RequestPreviewsAround();
            RequestThumbsAround();
            UpdateBackdrop();
        }

        private void NavigateToPhoto(PhotoItem photo)
        {
            if (photo == null) return;
            int viewIndex = FindViewIndexByBase(photo.BaseName);
            // When the photo is not in the view, the cutoff is cleared, the view is rebuilt around
            // its base name and searched again; if it is still missing, nothing happens.
            if (viewIndex < 0)
            {
                _cutoffBase = null;
                RebuildView(photo.BaseName, false);
                viewIndex = FindViewIndexByBase(photo.BaseName);
            }
            if (viewIndex < 0) return;
            if (_viewPhotos[viewIndex].Archived) { SetTempArchived(viewIndex); return; }
            NavigateToActive(viewIndex, true);
        }

        private void HandleFilmItemClick(int index)
        {
            if (index < 0 || index >= _viewPhotos.Count) return;
            PhotoItem photo = _viewPhotos[index];
            if (photo.Archived)
            {
                // A second click on the archived photo already shown as the temporary view,
                // matched by index and by base name ignoring case, opens the restore prompt; any
                // other archived item is shown temporarily.
                if (!string.IsNullOrEmpty(_tempArchivedBase)
                    && string.Equals(_tempArchivedBase, photo.BaseName, StringComparison.OrdinalIgnoreCase)
                    && _currentIndex == index)
                {
                    ShowRestorePrompt(photo);
                }
                else SetTempArchived(index);
                return;
            }
            NavigateToActive(index, true);
        }

        // ── 选中（Tab）—— 不挪动图片 ─────────────────────────
        private void ToggleSelection()
        {
            if (_viewPhotos.Count == 0 || _currentIndex < 0 || _currentIndex >= _viewPhotos.Count) return;
            PhotoItem photo = _viewPhotos[_currentIndex];
            if (photo.Archived) return;
            // Only the Selected flag changes; the photo keeps its place on the stage and in the
            // filmstrip.
            photo.Selected = !photo.Selected;
            UpdateStageSelection();
            ApplyFilmItemStyle(_filmItems[_currentIndex], false);
            UpdateTop();
            // The fly and pulse animations play only when selecting, not when clearing.
            if (photo.Selected) { FlyToPill(photo); PulsePill(); }
        }
    }
}
