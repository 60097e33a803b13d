using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LorrabexReminder.Views
{
    /// <summary>
    /// Views and edits one reminder. The reminder is changed only on Save, which closes the
    /// window with DialogResult true; the caller stores it.
    /// </summary>
    public partial class ReminderDetailsWindow : Window
    {
        public Reminder Reminder { get; }

        private string _ringtonePath;
        private bool _playing;

        /// <summary>Opens <paramref name="reminder"/>, or a new reminder when it is null.</summary>
        public ReminderDetailsWindow(Reminder reminder)
        {
            InitializeComponent();
            FlowDirection = Localization.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Reminder = reminder ?? new Reminder();
            var r = Reminder;
            Title = string.Format(Branding.ReminderWindowTitle,
                Localization.GetString(reminder == null ? "DetailsNewTitle" : "DetailsEditTitle"));
            TitleLabel.Text = Localization.GetString("LabelTitle");
            DescriptionLabel.Text = Localization.GetString("LabelDescription");
            DateLabel.Text = Localization.GetString("LabelDate");
            TimeLabel.Text = Localization.GetString("LabelTime");
            RepeatLabel.Text = Localization.GetString("LabelRepeat");
            EveryLabel.Text = Localization.GetString("LabelEvery");
            RepeatEndLabel.Text = Localization.GetString("LabelRepeatEnd");
            PriorityLabel.Text = Localization.GetString("LabelPriority");
            RingtoneLabel.Text = Localization.GetString("LabelRingtone");
            LinkLabel.Text = Localization.GetString("LabelLink");
            BrowseButton.Content = Localization.GetString("BtnBrowse");
            PlayButton.Content = Localization.GetString("BtnPlay");
            CancelButton.Content = Localization.GetString("BtnCancel");
            SaveButton.Content = Localization.GetString("BtnSave");

            TitleBox.Text = r.Title;
            DescriptionBox.Text = r.Description;
            DatePick.SelectedDate = r.Date;
            TimeBox.Text = r.Time.HasValue ? TimeFormat.Format(DateTime.Today + r.Time.Value) : "";
            Fill(RepeatBox, "Repeat", r.Repeat);
            Fill(UnitBox, "Unit", r.CustomUnit);
            Fill(RepeatEndBox, "RepeatEnd", r.RepeatEnd);
            Fill(PriorityBox, "Priority", r.Priority);
            IntervalBox.Text = r.CustomInterval.ToString(CultureInfo.CurrentCulture);
            RepeatEndDatePick.SelectedDate = r.RepeatEndDate;

            // Weekdays in the order the culture's week runs; the mask bit of a day is 1 << DayOfWeek.
            var first = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            for (int i = 0; i < 7; i++)
            {
                var day = (DayOfWeek)((first + i) % 7);
                var mask = (DayOfWeekMask)(1 << (int)day);
                WeekdayPanel.Children.Add(new ToggleButton
                {
                    Content = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(day),
                    Tag = mask,
                    Margin = new Thickness(1),
                    IsChecked = r.SelectedWeekdays.HasFlag(mask)
                });
            }
            for (int day = 1; day <= 31; day++)
                MonthDayPanel.Children.Add(new ToggleButton
                {
                    Content = day.ToString(CultureInfo.CurrentCulture),
                    Tag = day,
                    Margin = new Thickness(1),
                    IsChecked = r.SelectedMonthDays?.Contains(day) == true
                });

            foreach (var key in new[] { "RingtoneDefault", "RingtoneChime", "RingtoneSilent", "RingtoneCustom" })
                RingtoneBox.Items.Add(Localization.GetString(key));
            RingtoneBox.SelectedItem = RingtoneBox.Items.Contains(r.Ringtone) ? r.Ringtone : RingtoneBox.Items[0];
            _ringtonePath = r.RingtonePath;
            RingtonePathText.Text = _ringtonePath;
            UrlBox.Text = r.Url;
            Repeat_Changed(null, null);
            Ringtone_Changed(null, null);

            ReminderPopupManager.PlaybackStarted += OnPlaybackStarted;
            ReminderPopupManager.PlaybackStopped += OnPlaybackStopped;
            Closed += (s, e) =>
            {
                ReminderPopupManager.PlaybackStarted -= OnPlaybackStarted;
                ReminderPopupManager.PlaybackStopped -= OnPlaybackStopped;
                if (_playing) ReminderPopupManager.StopPlayback();
            };
        }

        /// <summary>Lists an enum's values under their "prefix + name" strings and selects one.</summary>
        private static void Fill<T>(ComboBox box, string prefix, T selected) where T : struct, Enum
        {
            foreach (var value in Enum.GetValues<T>())
            {
                var item = new ComboBoxItem { Content = Localization.GetString(prefix + value), Tag = value };
                box.Items.Add(item);
                if (value.Equals(selected)) box.SelectedItem = item;
            }
        }

        private static T Chosen<T>(ComboBox box) => (T)((ComboBoxItem)box.SelectedItem).Tag;

        private void Repeat_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (RepeatBox.SelectedItem == null || RepeatEndBox.SelectedItem == null) return;
            var repeat = Chosen<RepeatType>(RepeatBox);
            WeekdayPanel.Visibility = repeat == RepeatType.Weekly ? Visibility.Visible : Visibility.Collapsed;
            MonthDayPanel.Visibility = repeat == RepeatType.Monthly ? Visibility.Visible : Visibility.Collapsed;
            CustomPanel.Visibility = repeat == RepeatType.Custom ? Visibility.Visible : Visibility.Collapsed;
            RepeatEndPanel.Visibility = repeat == RepeatType.Never ? Visibility.Collapsed : Visibility.Visible;
            RepeatEndDatePick.IsEnabled = Chosen<RepeatEndType>(RepeatEndBox) == RepeatEndType.OnDate;
        }

        private void Ringtone_Changed(object sender, SelectionChangedEventArgs e)
        {
            var custom = (string)RingtoneBox.SelectedItem == Localization.GetString("RingtoneCustom");
            BrowseButton.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            RingtonePathText.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Localization.GetString("FileFilterAudio") };
            if (dialog.ShowDialog(this) != true) return;
            _ringtonePath = dialog.FileName;
            RingtonePathText.Text = _ringtonePath;
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_playing) ReminderPopupManager.StopPlayback();
            else ReminderPopupManager.PreviewRingtone((string)RingtoneBox.SelectedItem, _ringtonePath);
        }

        private void OnPlaybackStarted()
        {
            _playing = true;
            PlayButton.Content = Localization.GetString("BtnStop");
        }

        private void OnPlaybackStopped()
        {
            _playing = false;
            PlayButton.Content = Localization.GetString("BtnPlay");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty time makes the reminder all-day.
            TimeSpan? time = null;
            if (!string.IsNullOrWhiteSpace(TimeBox.Text))
            {
                if (!TimeFormat.TryParse(TimeBox.Text.Trim(), out var parsed))
                {
                    MessageBox.Show(this, Localization.GetString("MsgInvalidTime"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                time = parsed;
            }

            var r = Reminder;
            r.Title = TitleBox.Text.Trim();
            r.Description = DescriptionBox.Text;
            r.Date = DatePick.SelectedDate?.Date;
            r.Time = time;
            r.Repeat = Chosen<RepeatType>(RepeatBox);
            r.SelectedWeekdays = WeekdayPanel.Children.OfType<ToggleButton>()
                .Where(b => b.IsChecked == true).Aggregate(DayOfWeekMask.None, (mask, b) => mask | (DayOfWeekMask)b.Tag);
            r.SelectedMonthDays = MonthDayPanel.Children.OfType<ToggleButton>()
                .Where(b => b.IsChecked == true).Select(b => (int)b.Tag).ToList();
            r.CustomInterval = int.TryParse(IntervalBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var interval) && interval > 0 ? interval : 1;
            r.CustomUnit = Chosen<CustomUnit>(UnitBox);
            r.RepeatEnd = Chosen<RepeatEndType>(RepeatEndBox);
            r.RepeatEndDate = RepeatEndDatePick.SelectedDate?.Date;
            r.Priority = Chosen<PriorityLevel>(PriorityBox);
            r.Ringtone = (string)RingtoneBox.SelectedItem;
            r.RingtonePath = _ringtonePath ?? "";
            r.Url = UrlBox.Text.Trim();
            DialogResult = true;
        }
    }
}
