using MaterialDesignThemes.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorrabexReminder
{
    public partial class ReminderPopup : Window
    {
        public ReminderPopup()
        {
            // InitializeComponent must run first: Root, CardHost and TitleText are only assigned
            // by it, and the next lines touch Root.
            InitializeComponent();
            FlowDirection = Localization.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            Title = "Lorrabex Reminder";
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Start fully transparent so the first AddCard can fade the popup in from zero instead
            // of showing it at once.
            Root.Opacity = 0;
            // Reassert Topmost on every activation, because opening details sets it to false so
            // the details window is not covered.
            Activated += (s, e) => Topmost = true;

            // Keep the popup bottom-anchored as cards are added: WPF grows the
            // window from its top edge, so whenever the height changes we
            // shift Top to keep the bottom edge in place.
            SizeChanged += (s, e) =>
            {
                // Width is fixed at 360, so only a change in height needs the bottom edge moved.
                if (e.HeightChanged == false) return;
                // The first layout pass reports a previous height of 0; treating that as growth
                // would shift the window by its whole height.
                if (e.PreviousSize.Height <= 0) return;
                if (double.IsNaN(Top) || double.IsNaN(Left)) return;
                // Until Reposition has placed the window, Top is not yet meaningful, so
                // re-anchoring would push it from an arbitrary spot.
                if (!_hasBeenPositioned) return;

                // A positive delta means the popup grew; for example, going from 200 to 260 gives
                // 60, and Top moves up by 60.
                ReanchorAfterHeightChange(e.NewSize.Height - e.PreviousSize.Height);
            };
        }

        // Bottom-pinned growth: maintain margins at the bottom (never
        // overlap the taskbar) and grow upward as the number of cards increases.
        private const double RightMargin = 12;
        /// <summary>
        /// Kept as a gap above the working-area bottom so the popup does not touch the taskbar.
        /// </summary>
        private const double BottomMargin = 24;

        // Preferred ceiling on the total popup height. The actual limit
        // is clamped down so the popup never extends beyond the primary
        // monitor's working area.
        private const double PreferredMaxHeight = 420;

        // True once we've placed the popup once (saved or default).
        private bool _hasBeenPositioned;

        public void AddCard(Reminder r)
        {
            // Captured before the add, because the fade-in and the initial placement must happen
            // only for the first card of a batch.
            bool wasEmpty = CardHost.Children.Count == 0;
            if (wasEmpty)
            {
                // Fade in only when this is the first card; don't re-fade an already
                // visible popup (would flicker for every reminder in a burst).
                Root.Opacity = 0;
                var a = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
                Root.BeginAnimation(UIElement.OpacityProperty, a);
            }

            CardHost.Children.Add(BuildCard(r));
            UpdateHeader();

            if (wasEmpty)
            {
                // Placement runs after the card is added so that ActualHeight already includes
                // that card when the window is anchored.
                Reposition();
            }
        }

        public void RemoveCard(string id)
        {
            FrameworkElement target = null;
            foreach (FrameworkElement ch in CardHost.Children)
                if ((string)ch.Tag == id) { target = ch; break; }
            // An unknown or already removed id is ignored, so a repeated remove is harmless.
            if (target == null) return;

            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            anim.Completed += (s, e) =>
            {
                // The element is removed only after its fade ends, so a second remove for the same
                // id still finds it and starts another fade.
                CardHost.Children.Remove(target);
                UpdateHeader();
                // Once the last card is gone the whole popup fades out and is hidden, not closed,
                // so it can be shown again later.
                if (CardHost.Children.Count == 0)
                {
                    var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                    fade.Completed += (ss, ee) => Hide();
                    Root.BeginAnimation(UIElement.OpacityProperty, fade);
                }
            };
            target.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void UpdateHeader()
        {
            TitleText.Text = $"Lorrabex Reminder ({CardHost.Children.Count})";
        }

        private void Reposition()
        {
            // After ApplyMaxHeightLimit, MaxHeight has been narrowed to the
            // primary monitor's working area, so the measure pass can never
            // produce a window taller than what we'll position it against.
            ApplyMaxHeightLimit();
            // Forces a measure pass so that ActualWidth and ActualHeight reflect the new MaxHeight
            // before they are used in the math below.
            UpdateLayout();

            // WPF measures Left/Top/Width/Height in DIPs (device-independent
            // pixels), but the monitor APIs (Screen.WorkingArea) return physical
            // device pixels. Convert before positioning or the popup lands in a
            // wrong spot on any monitor whose scale factor isn't 100%.
            PresentationSource source = PresentationSource.FromVisual(this);
            // TransformFromDevice maps device pixels to DIPs. At 150% scaling M11 is 1/1.5, so a
            // 1920 px right edge becomes 1280 DIPs.
            double scaleX = (source?.CompositionTarget?.TransformFromDevice.M11) ?? 1.0;
            double scaleY = (source?.CompositionTarget?.TransformFromDevice.M22) ?? 1.0;

            // Honor a remembered position first, as long as it's still reachable
            // on some connected screen.
            var s = UserSettings.Current;
            // A saved position is used only if some monitor still shows part of it, so a position
            // left on a disconnected monitor falls back to the default corner.
            if (s.PopupPositionRemembered && IsPositionReachable(s.PopupLeft, s.PopupTop, scaleX, scaleY))
            {
                Left = s.PopupLeft;
                Top = s.PopupTop;
                _hasBeenPositioned = true;
                return;
            }

            // Default: anchor bottom-right with a fixed margin above the taskbar so the popup never sits behind it.
            var area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            double bottom = area.Bottom * scaleY;
            double right = area.Right * scaleX;
            // Example: with a right edge of 1280 DIPs and Width 360, Left = 1280 - 360 - 12 = 908.
            Left = right - ActualWidth - RightMargin;
            Top = bottom - ActualHeight - BottomMargin;
            _hasBeenPositioned = true;
        }

        // Called on show to avoid a one-frame flash at the wrong position when IsLoaded is already true.
        public void PrePosition()
        {
            try
            {
                double scaleX = 1, scaleY = 1;
                var mainWindow = Application.Current?.MainWindow;
                // The scale is read from the main window, since this window may not have a
                // presentation source yet before it is shown.
                var presSource = mainWindow != null ? System.Windows.PresentationSource.FromVisual(mainWindow) : null;
                if (presSource?.CompositionTarget != null)
                {
                    scaleX = presSource.CompositionTarget.TransformFromDevice.M11;
                    scaleY = presSource.CompositionTarget.TransformFromDevice.M22;
                }
                var area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                double bottom = area.Bottom * scaleY;
                double right = area.Right * scaleX;
                // Width and MinHeight stand in for the not-yet-measured size here, because
                // ActualWidth and ActualHeight may still be zero before layout.
                Left = right - Width - RightMargin;
                Top = bottom - MinHeight - BottomMargin;
            }
            catch { }
        }

        // Caps MaxHeight at the primary monitor's working-area height so the popup
        // grows upward only; SizeChanged handles re-anchoring when height changes.
        private void ApplyMaxHeightLimit()
        {
            try
            {
                double scaleY = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
                double areaHeightDips = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height * scaleY;
                // MinHeight wins over a tiny working area, so MaxHeight is never below 120.
                // Example: a 700 DIP area gives min(420, 676) = 420.
                MaxHeight = Math.Max(MinHeight, Math.Min(PreferredMaxHeight, areaHeightDips - BottomMargin));
            }
            catch
            {
                // When the screen cannot be queried, the preferred ceiling is used without
                // clamping.
                MaxHeight = PreferredMaxHeight;
            }
        }

        // Keeps the popup inside the working area of the monitor it's on.
        private void ClampIntoWorkingArea()
        {
            // TryGetWorkingArea returns DIPs; compare against the popup's DIP
            // Left/Top/ActualWidth/ActualHeight to stay in the same coordinate system.
            if (!TryGetWorkingArea(out double minX, out double minY, out double maxX, out double maxY)) return;

            double maxLeft = maxX - ActualWidth;
            double maxTop = maxY - ActualHeight;
            // Max is applied last, so when the popup is larger than the area, the left and top
            // edges stay visible and the far edges overflow.
            Left = Math.Max(minX, Math.Min(Left, maxLeft));
            Top = Math.Max(minY, Math.Min(Top, maxTop));
        }

        // WPF fixes Top when Height grows; shift Top so the bottom stays anchored.
        private void ReanchorAfterHeightChange(double delta)
        {
            // Skip sub-layout-pass noise so a small drift doesn't cascade into visible jitter.
            if (Math.Abs(delta) < 0.5) return;

            // Shift Top by the delta only when there's less room below the
            // popup than above it.
            if (TryGetWorkingArea(out _, out double minY, out _, out double maxY))
            {
                double freeAbove = Top - minY;
                // Only a popup sitting nearer the bottom is grown upward; one placed near the top
                // keeps its Top and grows down, and the clamp below catches any overflow.
                if (maxY - (Top + ActualHeight) < freeAbove)
                {
                    Top -= delta;
                }
            }

            ClampIntoWorkingArea();
        }

        // Min/max bounds of the working area containing this popup, in WPF DIPs
        // (converted from the monitor API's physical pixels) so callers can
        // compare against Left/Top/ActualWidth/ActualHeight directly.
        private bool TryGetWorkingArea(out double left, out double top, out double right, out double bottom)
        {
            left = top = right = bottom = 0;
            try
            {
                // Convert the popup's center to device pixels, find the monitor
                // under it via the physical-pixel API, then convert the
                // monitor's bounds back to DIPs.
                var source = PresentationSource.FromVisual(this);
                var fromDevice = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                var toDevice = fromDevice;
                // The inverse, device-from-DIP, is needed to find which monitor lies under the
                // popup's center in physical pixels.
                toDevice.Invert();
                var cur = new System.Windows.Point(Left + ActualWidth / 2, Top + ActualHeight / 2);
                var devCur = toDevice.Transform(cur);

                // Screen.FromPoint returns the nearest monitor when the point lies off every
                // screen, so a working area is still found.
                var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)devCur.X, (int)devCur.Y));
                var wa = screen.WorkingArea;

                var topLeftDips     = fromDevice.Transform(new System.Windows.Point(wa.Left,  wa.Top));
                var bottomRightDips = fromDevice.Transform(new System.Windows.Point(wa.Right, wa.Bottom));

                left   = topLeftDips.X;
                top    = topLeftDips.Y;
                right  = bottomRightDips.X;
                bottom = bottomRightDips.Y;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // True if the popup at (left,top) [DIPs] overlaps some screen's WorkingArea
        // [physical px, converted to DIPs with the given scale].
        private bool IsPositionReachable(double left, double top, double scaleX, double scaleY)
        {
            try
            {
                foreach (var s in System.Windows.Forms.Screen.AllScreens)
                {
                    var wa = s.WorkingArea;
                    double waLeft = wa.Left * scaleX;
                    double waTop = wa.Top * scaleY;
                    double waRight = wa.Right * scaleX;
                    double waBottom = wa.Bottom * scaleY;
                    // Require at least a small region of the popup to lie inside
                    // the working area; otherwise anchor fresh on next show.
                    double innerW = Math.Min(ActualWidth, 80);
                    double innerH = Math.Min(ActualHeight, 60);
                    if (left <= waRight - innerW && left + innerW >= waLeft &&
                        top <= waBottom - innerH && top + innerH >= waTop) return true;
                }
            }
            catch { }
            return false;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press may move the window.
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.MouseDevice.LeftButton != MouseButtonState.Pressed) return;

            // DragMove blocks until the mouse is released and throws if the button is no longer
            // down, so a failed drag saves nothing.
            try { DragMove(); }
            catch { return; }

            // The clamp comes before the save so that a position dragged partly off screen is
            // never stored.
            ClampIntoWorkingArea();
            SavePopupPosition();
        }

        private void SavePopupPosition()
        {
            try
            {
                var s = UserSettings.Current;
                s.PopupLeft = Left;
                s.PopupTop = Top;
                s.PopupPositionRemembered = true;
                s.Save();
            }
            catch { }
        }

        public static void ResetPopupPosition()
        {
            try
            {
                var s = UserSettings.Current;
                s.PopupPositionRemembered = false;
                // The coordinates are zeroed as well, but the flag alone is what makes Reposition
                // ignore them.
                s.PopupLeft = 0;
                s.PopupTop = 0;
                s.Save();
            }
            catch { }
        }
    }
}
