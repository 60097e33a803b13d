using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MaterialDesignThemes.Wpf;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace LorrabexReminder
{
    public partial class ReminderPopup
    {
        private static Brush Brush(string key) =>
            Application.Current.Resources[key] as Brush ?? Brushes.Transparent;

        private Brush ParsePriorityColor(string hex)
        {
            // An invalid or null color string gives a gray dot instead of failing the whole card.
            try { return (Brush)new BrushConverter().ConvertFromString(hex); }
            catch { return Brushes.Gray; }
        }

        private UIElement BuildCard(Reminder r)
        {
            // Flat list row: divider + ghost action buttons that fade in on hover.
            var card = new Border
            {
                Tag = r.Id.ToString(),
                // Transparent at rest; tinted with ThemeCardHover on hover.
                Background = Brushes.Transparent,
                BorderBrush = Brush("ThemeCardBorder"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6, 11, 6, 11),
                Margin = new Thickness(0, 0, 0, 1),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Priority dot
            var dot = new Ellipse
            {
                Width = 10, Height = 10,
                Fill = ParsePriorityColor(r.PriorityColor),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(dot, 0);

            // Title + due-time line.
            var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock
            {
                Text = string.IsNullOrEmpty(r.Title) ? Localization.GetString("NoTitle") : r.Title,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = Brush("ThemeText"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var sub = new TextBlock
            {
                Text = FormatWhen(r),
                FontSize = 11,
                Foreground = Brush("ThemeTextMuted"),
                Margin = new Thickness(0, 2, 0, 0)
            };
            body.Children.Add(title);
            body.Children.Add(sub);
            Grid.SetColumn(body, 1);

            // Action buttons (ghost icon buttons)
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Opacity = 0
            };

            // Track whether the snooze ContextMenu is showing so that
            // MouseLeave (which fires when the menu pops up on top) doesn't
            // revert the row and actions back to their resting state.
            bool snoozeMenuOpen = false;

            // The icon buttons are Borders, not Buttons, so clicks come through
            // MouseLeftButtonDown. e.Handled stops the press from reaching the card and the drag
            // handle.
            var detailsBtn = MakeIconButton(MaterialDesignThemes.Wpf.PackIconKind.InformationOutline, Localization.GetString("TooltipDetails"), Brush("ThemeText"));
            detailsBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Drop Topmost so the popup doesn't cover the details window.
                Topmost = false;
                ReminderPopupManager.RequestDetails(r);
            };

            var snoozeBtn = MakeIconButton(MaterialDesignThemes.Wpf.PackIconKind.Snooze, Localization.GetString("TooltipSnooze"), Brush("ThemeText"));
            var snoozeMenu = BuildSnoozeMenu(r);
            // Wire each card's own snooze button as the menu's placement
            // target so the CustomPopupPlacementCallback can anchor the
            // menu just below the clicked button and flip it above when
            // there's not enough room below.
            snoozeMenu.PlacementTarget = snoozeBtn;
            snoozeMenu.Placement = PlacementMode.Custom;
            // The callback captures this card's own button, so each menu measures space against
            // its own row rather than a shared one.
            snoozeMenu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                PlaceSnoozeMenu(snoozeBtn, popupSize, targetSize);
            snoozeMenu.HorizontalOffset = 0;
            snoozeMenu.VerticalOffset = 0;
            snoozeMenu.MinWidth = 160;
            snoozeMenu.MaxWidth = 240;
            snoozeBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                snoozeMenu.IsOpen = true;
            };
            snoozeMenu.Opened += (s, e) =>
            {
                // Force the buttons visible immediately -- the ContextMenu is
                // its own window and would otherwise claim the cursor and
                // trigger MouseLeave, fading the row out from under it.
                snoozeMenuOpen = true;
                // Passing null clears any running fade, which would otherwise keep animating
                // Opacity and override the value set next.
                actions.BeginAnimation(UIElement.OpacityProperty, null);
                actions.Opacity = 1;
            };
            snoozeMenu.Closed += (s, e) =>
            {
                snoozeMenuOpen = false;
                // The Closed event has two handlers. This one fades only the actions, and the
                // second one below also resets the background.
                if (!card.IsMouseOver)
                    actions.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(actions.Opacity, 0, TimeSpan.FromMilliseconds(120)));
            };

            var doneBtn = MakeIconButton(MaterialDesignThemes.Wpf.PackIconKind.CheckboxMarkedCircleOutline, Localization.GetString("TooltipDone"), Brush("ThemeAccent"));
            doneBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                ReminderPopupManager.Confirm(r);
            };

            actions.Children.Add(detailsBtn);
            actions.Children.Add(snoozeBtn);
            actions.Children.Add(doneBtn);
            Grid.SetColumn(actions, 2);

            grid.Children.Add(dot);
            grid.Children.Add(body);
            grid.Children.Add(actions);
            card.Child = grid;

            // Hover fade
            var normalBg = Brushes.Transparent;
            var hoverBg = Brush("ThemeCardHover");
            // Each hover restarts the fade from 0, so quickly moving in and out can make the
            // buttons flicker.
            card.MouseEnter += (s, e) =>
            {
                card.Background = hoverBg;
                actions.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
            };
            card.MouseLeave += (s, e) =>
            {
                // The snooze ContextMenu pops up as its own window on top and
                // steals the cursor out of `card`, firing this handler. Skip
                // the collapse while the menu is showing: the user is still
                // mid-interaction with this row.
                if (snoozeMenuOpen) return;
                card.Background = normalBg;
                actions.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120)));
            };

            // Also collapse the row when the menu closes and the cursor is no
            // longer over `card`, so we don't rely solely on a fresh mouse-leave event.
            snoozeMenu.Closed += (s, e) =>
            {
                if (!card.IsMouseOver)
                {
                    card.Background = normalBg;
                    actions.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(actions.Opacity, 0, TimeSpan.FromMilliseconds(120)));
                }
            };

            return card;
        }

        /// <summary>
        /// CustomPopupPlacementCallback for the per-card snooze ContextMenu.
        /// Anchors the menu just beneath its placement target and, when there
        /// isn't enough screen space there, flips it above the button instead.
        /// </summary>
        private static CustomPopupPlacement[] PlaceSnoozeMenu(
            FrameworkElement target, Size popupSize, Size targetSize)
        {
            double popupW = popupSize.Width, popupH = popupSize.Height;

            // Find the working area of the monitor under the button. WPF passes the sizes here in
            // device pixels and reads the offsets back in device pixels, as PointToScreen and the
            // monitor API give them, so nothing is converted.
            Point targetScreen;
            // Bounds default to an unbounded area, so if the screen lookup fails, the clamps and
            // space checks all pass and the menu drops below.
            double waLeft = 0, waTop = 0, waRight = double.MaxValue, waBottom = double.MaxValue;
            try
            {
                targetScreen = target.PointToScreen(new Point(0, 0));
                var wa = System.Windows.Forms.Screen.FromPoint(
                    new System.Drawing.Point((int)targetScreen.X, (int)targetScreen.Y))
                    .WorkingArea;
                waLeft = wa.Left; waTop = wa.Top;
                waRight = wa.Right; waBottom = wa.Bottom;
            }
            catch
            {
                targetScreen = new Point(0, 0);
            }

            // Horizontal: right-align the menu with the button, then keep it
            // inside the working area.
            double offsetX = targetSize.Width - popupW;
            double sx = targetScreen.X + offsetX;
            // Pulls the menu left to keep a 4 px gap from the right edge of the working area. The
            // left check runs afterwards, so the left edge wins when the menu is too wide.
            if (sx + popupW > waRight - 4) offsetX -= (sx + popupW) - (waRight - 4);
            if (targetScreen.X + offsetX < waLeft + 4) offsetX = waLeft + 4 - targetScreen.X;

            // Primary: just below the button (default drop-down position).
            var below = new CustomPopupPlacement(
                new Point(offsetX, targetSize.Height + 2), PopupPrimaryAxis.Vertical);

            // Fallback: above the button when there isn't room below.
            var above = new CustomPopupPlacement(
                new Point(offsetX, -popupH - 2), PopupPrimaryAxis.Vertical);

            double spaceBelow = waBottom - (targetScreen.Y + targetSize.Height);
            double spaceAbove = targetScreen.Y - waTop;

            // The order of the returned array sets which placement WPF tries first; the second
            // entry is its fallback.
            if (spaceBelow >= popupH + 2) return new[] { below, above };
            if (spaceAbove >= popupH + 2) return new[] { above, below };
            // Tight squeeze: prefer whichever side has more room.
            return spaceBelow >= spaceAbove ? new[] { below, above } : new[] { above, below };
        }

        private ContextMenu BuildSnoozeMenu(Reminder r)
        {
            var m = new ContextMenu();
            // Themed context menu surface + compact menu items.
            var menuStyle = Application.Current.Resources["WrmContextMenuStyle"] as Style;
            var itemStyle = Application.Current.Resources["WrmMenuItemCompactStyle"] as Style;
            // A missing style resource leaves the default ContextMenu look. A null item style
            // simply leaves each MenuItem unstyled.
            if (menuStyle != null) m.Style = menuStyle;

            // Preset relative snooze durations (5/10/15/30 min / 1 hour).
            var presets = new[]
            {
                (Localization.GetString("Snooze5Min"), TimeSpan.FromMinutes(5)),
                (Localization.GetString("Snooze10Min"), TimeSpan.FromMinutes(10)),
                (Localization.GetString("Snooze15Min"), TimeSpan.FromMinutes(15)),
                (Localization.GetString("Snooze30Min"), TimeSpan.FromMinutes(30)),
                (Localization.GetString("Snooze1Hour"), TimeSpan.FromHours(1))
            };
            foreach (var (label, offset) in presets)
            {
                var mi = new MenuItem { Header = label, Style = itemStyle };
                // Each closure captures its own offset, because the foreach variable is new on
                // each pass in C# 5 and later.
                mi.Click += (s, e) => ReminderPopupManager.Snooze(r, offset);
                m.Items.Add(mi);
            }

            var tomorrowItem = new MenuItem { Header = Localization.GetString("SnoozeTomorrow"), Style = itemStyle };
            tomorrowItem.Click += (s, e) => ReminderPopupManager.SnoozeTomorrow(r);
            m.Items.Add(tomorrowItem);

            return m;
        }

        private static Border MakeIconButton(PackIconKind kind, string tooltip, Brush foreground)
        {
            var btn = new Border
            {
                Width = 30, Height = 30,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = tooltip,
                Margin = new Thickness(0, 0, 2, 0),
                UseLayoutRounding = true
            };
            btn.Child = IconHelper.Create(kind, 16, foreground, null);
            // The resource is looked up again on every hover, so a theme change takes effect
            // without rebuilding the button.
            btn.MouseEnter += (s, e) => btn.Background = Application.Current.Resources["ThemeCardHover"] as Brush ?? Brushes.Transparent;
            btn.MouseLeave += (s, e) => btn.Background = Brushes.Transparent;
            return btn;
        }

        private void SnoozeAllButton_Click(object sender, RoutedEventArgs e)
        {
            int minutes = UserSettings.Current.SnoozeAllMinutes;
            // A zero or negative setting falls back to 5 minutes, so snoozing all never uses an
            // empty or past delay.
            ReminderPopupManager.SnoozeAll(TimeSpan.FromMinutes(minutes > 0 ? minutes : 5));
        }

        private void AllDoneButton_Click(object sender, RoutedEventArgs e)
        {
            ReminderPopupManager.AllDone();
        }

        private static string FormatWhen(Reminder r) => ReminderText.FormatWhen(r);
    }
}
