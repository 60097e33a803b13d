/*
 * Collects a password in a modal window for export or import. The caller calls Configure to pick
 * the mode, shows the dialog, and after a true DialogResult reads UseEncryption and Password. Two
 * inputs share one value: a masked PwdBox and a plain TxtBox. Each change handler copies into
 * Password, and the eye button swaps which input is visible and carries the text across. Ok_Click
 * re-reads whichever input is showing before it validates. The encryption checkbox gates the
 * inputs through SetInputEnabled, which also wipes them when they are disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace LorrabexReminder
{
    public partial class PasswordDialog : Window
    {
        /// <summary>
        /// Tracks which input is on screen: false means PwdBox, true means TxtBox. Ok_Click and
        /// EyeButton_Click both branch on it.
        /// </summary>
        private bool _passwordVisible;
        /// <summary>true in Export mode, false in Import mode. Synced from <see cref="Configure"/>.</summary>
        private bool _isExportMode;

        /// <summary>True when the encryption checkbox is ticked.</summary>
        public bool UseEncryption { get; private set; }

        /// <summary>Returned password — blank when UseEncryption is false in Export mode.</summary>
        public string Password { get; private set; } = "";

        public PasswordDialog()
        {
            InitializeComponent();
            // Mirrors the layout for right-to-left languages before the surface theme is applied.
            FlowDirection = Localization.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            ApplySurfaceTheme();
        }

        /// <summary>
        /// Configure the dialog for Export or Import mode.
        /// Export — the encryption checkbox is shown and the password inputs follow it.
        /// Import — the encryption checkbox is hidden and a password is required on OK.
        /// </summary>
        public void Configure(bool showEncryptCheckbox)
        {
            // Stored so Ok_Click picks the right validation rule. If Configure is never called
            // this stays false and the Import rule (non-empty password) applies.
            _isExportMode = showEncryptCheckbox;
            if (showEncryptCheckbox)
            {
                Title = Localization.GetString("MsgExportTitle");
                TitleText.Text = Localization.GetString("MsgExportTitle");
                PromptText.Visibility = Visibility.Collapsed;
                EncryptCheck.Visibility = Visibility.Visible;
                // Export starts unencrypted with the inputs disabled and empty, so a password is
                // collected only after the user ticks the box.
                EncryptCheck.IsChecked = false;
                OkBtn.Content = Localization.GetString("BtnExport");
                SetInputEnabled(false);
            }
            else
            {
                Title = Localization.GetString("MsgImportTitle");
                TitleText.Text = Localization.GetString("MsgImportTitle");
                PromptText.Visibility = Visibility.Visible;
                EncryptCheck.Visibility = Visibility.Collapsed;
                // The checkbox is hidden in Import mode; it is checked so the password inputs are enabled.
                EncryptCheck.IsChecked = true;
                OkBtn.Content = Localization.GetString("BtnImport");
                SetInputEnabled(true);
            }
        }

        /// <summary>
        /// Enables or disables both inputs and the eye button together. Disabling also clears both
        /// controls and Password, so unticking the box never leaves an old password to be returned.
        /// </summary>
        private void SetInputEnabled(bool enabled)
        {
            PwdBox.IsEnabled = enabled;
            TxtBox.IsEnabled = enabled;
            EyeButton.IsEnabled = enabled;
            if (!enabled) { PwdBox.Password = ""; TxtBox.Text = ""; Password = ""; }
        }

        private void EncryptCheck_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox counts as unchecked, so the inputs are disabled.
            SetInputEnabled(EncryptCheck.IsChecked == true);
        }

        /// <summary>PasswordBox does not support two-way binding, sync via PasswordChanged.</summary>
        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Password = PwdBox.Password;
        }

        private void TxtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps Password current while the plain box is showing. This also fires when the eye
            // button copies the masked text into it.
            Password = TxtBox.Text;
        }

        private void EyeButton_Click(object sender, RoutedEventArgs e)
        {
            // Each toggle copies the current text into the control about to be shown, so switching
            // back and forth keeps one value in both boxes.
            _passwordVisible = !_passwordVisible;
            if (_passwordVisible)
            {
                TxtBox.Text = PwdBox.Password;
                PwdBox.Visibility = Visibility.Collapsed;
                TxtBox.Visibility = Visibility.Visible;
                TxtBox.Focus();
                // Puts the caret after the existing text so typing continues at the end instead of
                // the start.
                if (TxtBox.Text.Length > 0) TxtBox.CaretIndex = TxtBox.Text.Length;
                // While the text is visible the tooltip offers hiding it; while masked it offers
                // showing it.
                EyeIcon.Kind = PackIconKind.Eye;
                EyeButton.ToolTip = Localization.GetString("TooltipHidePassword");
            }
            else
            {
                PwdBox.Password = TxtBox.Text;
                TxtBox.Visibility = Visibility.Collapsed;
                PwdBox.Visibility = Visibility.Visible;
                PwdBox.Focus();
                EyeIcon.Kind = PackIconKind.EyeOff;
                EyeButton.ToolTip = Localization.GetString("TooltipShowPassword");
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Re-read from the visible control rather than relying on Password, since only that
            // control is sure to hold the latest text.
            UseEncryption = EncryptCheck.IsChecked == true;
            Password = _passwordVisible ? TxtBox.Text : PwdBox.Password;

            // In Export with the box unticked, an empty password is accepted. With the box ticked
            // and no password, the dialog stays open with a warning.
            if (_isExportMode && UseEncryption && string.IsNullOrEmpty(Password))
            {
                MessageBox.Show(Localization.GetString("MsgEncryptionRequired"),
                    Localization.GetString("MsgExportTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Import mode always requires a non-empty password.
            if (!_isExportMode && string.IsNullOrEmpty(Password))
            {
                MessageBox.Show(Localization.GetString("MsgImportPasswordRequired"),
                    Localization.GetString("MsgImportTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reached only when validation passes; setting DialogResult makes ShowDialog return
            // true.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => Cancel_Click(sender, e);

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title bar drag the window; DragMove must be called while the left
            // button is down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void ApplySurfaceTheme()
        {
            // Only the Acrylic theme is overridden: the window, root and title bar get a white
            // surface and a fixed solid border color. Other themes keep their existing brushes.
            if (MainWindow.CurrentTheme != ThemeKind.Acrylic) return;
            Background = System.Windows.Media.Brushes.White;
            RootBorder.Background = System.Windows.Media.Brushes.White;
            RootBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
            TitleBarBorder.Background = System.Windows.Media.Brushes.White;
            TitleBarBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
        }
    }
}
