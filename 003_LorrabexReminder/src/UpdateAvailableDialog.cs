/*
 * Shows the outcome of an update check passed in as an UpdateCheckResult. The constructor keeps
 * the result and builds the XAML controls. It then sets reading direction from the localization
 * setting and fills the texts and buttons from the result's status. Last, it repaints the surfaces
 * when the acrylic theme is current. Download opens the result's link through the shell, or a
 * fixed page when the link is blank, and closes the window even when opening fails. Later, the
 * close button and dragging the title bar use no stored state.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Lorrabex.CloudServices.Wpf;

namespace LorrabexReminder
{
    public partial class UpdateAvailableDialog : Window
    {
        private readonly UpdateCheckResult _result;

        public UpdateAvailableDialog(UpdateCheckResult result)
        {
            _result = result;
            // Must run before ApplyContent and ApplySurfaceTheme, which set properties on named
            // controls such as TitleText and RootBorder that exist only after it.
            InitializeComponent();
            FlowDirection = Localization.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            ApplyContent();
            ApplySurfaceTheme();
        }

        private void ApplySurfaceTheme()
        {
            // Only the Acrylic theme changes anything here; other themes keep the colors defined
            // in XAML.
            if (MainWindow.CurrentTheme != ThemeKind.Acrylic) return;
            var white = System.Windows.Media.Brushes.White;
            var border = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
            Background = white;
            RootBorder.Background = white;
            RootBorder.BorderBrush = border;
            TitleBarBorder.Background = white;
            TitleBarBorder.BorderBrush = border;
        }

        private void ApplyContent()
        {
            string titleKey;
            string messageKey;
            bool hasUpdate = false;
            bool canDownload = false;

            // HasUpdate shows both buttons with Download enabled; Latest shows both but disables
            // Download; any other status shows the failure texts and hides both buttons.
            switch (_result.Status)
            {
                case UpdateCheckStatus.HasUpdate:
                    titleKey = "UpdateAvailableTitle";
                    messageKey = "UpdateNewVersion";
                    hasUpdate = true;
                    canDownload = true;
                    break;
                case UpdateCheckStatus.Latest:
                    titleKey = "UpdateLatestTitle";
                    messageKey = "UpdateLatestText";
                    hasUpdate = true;
                    canDownload = false;
                    break;
                default:
                    titleKey = "UpdateFailedTitle";
                    messageKey = "UpdateFailedText";
                    hasUpdate = false;
                    canDownload = false;
                    break;
            }

            TitleText.Text = Localization.GetString(titleKey);
            Title = Localization.GetString(titleKey);
            // Only the new-version message gets the build inserted with string.Format, so only
            // that localized text is expected to carry a placeholder.
            MessageText.Text = canDownload
                ? string.Format(Localization.GetString(messageKey), _result.Build)
                : Localization.GetString(messageKey);
            VersionText.Text = string.Format(Localization.GetString("UpdateCurrentVersion"), AboutDialog.AppVersion);
            // A null or whitespace-only note becomes an empty string rather than being shown.
            WhatsNewText.Text = string.IsNullOrWhiteSpace(_result.VerInfo) ? "" : _result.VerInfo;

            DownloadButton.Visibility = hasUpdate ? Visibility.Visible : Visibility.Collapsed;
            DownloadButton.IsEnabled = canDownload;
            DownloadButton.Content = Localization.GetString("UpdateGoToDownload");

            LaterButton.Visibility = hasUpdate ? Visibility.Visible : Visibility.Collapsed;
            LaterButton.IsEnabled = true;
            LaterButton.Content = Localization.GetString("UpdateLater");
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null or blank download link falls back to the fixed page.
                var url = !string.IsNullOrWhiteSpace(_result.DownLink)
                    ? _result.DownLink
                    : "https://www.drarorex.com/lorrabex-reminder.html";
                // UseShellExecute hands the address to the shell, which opens it with the default
                // handler instead of trying to run it as a program file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                // The failure is only logged; the window still closes below.
                Logger.Write("Update", "Open download link failed: " + ex.Message);
            }
            Close();
        }
    }
}
