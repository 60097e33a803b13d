/*
 * Fills a borderless about window with localized labels, version text and link targets, mirroring
 * the layout for right-to-left languages. Each link TextBlock keeps its target in Tag, and one
 * shared click handler reads Tag and hands it to the shell, so the shown text and the target can
 * differ. Escape, the close button and title-bar dragging stand in for the standard window chrome.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace LorrabexReminder
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            // Mirrors the whole window when the current language reads right to left.
            FlowDirection = Localization.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;

            Title = Localization.GetString("AboutTitle");
            VersionText.Text = string.Format(Branding.AboutVersion, Branding.AppVersion);
            SupportLabel.Text = Localization.GetString("AboutSupportLabel");
            SupportLink.Text = Branding.AboutSupportEmail;
            // The mailto: prefix makes the shell open the default mail client rather than treating
            // the address as a file or web address.
            SupportLink.Tag = "mailto:" + Branding.AboutSupportEmail;
            WebsiteLabel.Text = Localization.GetString("AboutWebsiteLabel");
            WebsiteLink.Text = Branding.AboutWebsiteUrl;
            WebsiteLink.Tag = Branding.AboutWebsiteUrl;
            SetLink(WhatsNewLink, "AboutWhatsNew", Branding.AboutWhatsNewUrl);
            SetLink(HelpCenterLink, "AboutHelpCenter", Branding.AboutHelpCenterUrl);
            SetLink(CommunityForumLink, "AboutCommunityForum", Branding.AboutCommunityForumUrl);
            SetLink(PrivacyPolicyLink, "AboutPrivacyPolicy", Branding.AboutPrivacyPolicyUrl);
            SetLink(EulaLink, "AboutEULA", Branding.AboutEULAUrl);
            SetLink(UninstallGuideLink, "AboutUninstallGuide", Branding.AboutUninstallGuideUrl);
            WarningText.Text = Localization.GetString("AboutWarning");
            CopyrightText.Text = Branding.Copyright;

            // The preview stage sees Escape before a focused child can handle it, so the dialog
            // closes from anywhere in the window.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            // 亚克力主题下强制使用纯白窗口
            ApplySurfaceTheme();
        }

        private void ApplySurfaceTheme()
        {
            // Only the acrylic theme replaces the brushes; other themes keep whatever the XAML
            // defines.
            if (MainWindow.CurrentTheme != ThemeKind.Acrylic) return;
            Background = System.Windows.Media.Brushes.White;
            RootBorder.Background = System.Windows.Media.Brushes.White;
            RootBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
            TitleBarBorder.Background = System.Windows.Media.Brushes.White;
            TitleBarBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the check filters out presses of
            // other buttons.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        public static string AppVersion => Branding.AppVersion;

        private void SetLink(System.Windows.Controls.TextBlock link, string labelKey, string url)
        {
            link.Text = Localization.GetString(labelKey);
            link.Tag = url;
        }

        private void Link_Click(object sender, MouseButtonEventArgs e)
        {
            // A link without a non-blank string Tag does nothing. UseShellExecute lets the OS pick
            // the default handler for the target, and a failed launch is only logged, so the
            // dialog stays open.
            if (sender is System.Windows.Controls.TextBlock tb && tb.Tag is string url && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Write("UI", "Open link failed: " + ex.Message);
                }
            }
        }
    }
}
