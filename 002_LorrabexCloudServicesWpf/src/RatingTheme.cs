/*
 * Holds the brushes RatingDialog paints itself with. Each is a public field set to a light-scheme
 * colour, so a caller can create a RatingTheme, change single fields and pass it in
 * RatingDialogConfig.Theme.
 */
using System.Windows.Media;

namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Brushes the rating dialog is themed with.
    /// </summary>
    public sealed class RatingTheme
    {
        /// <summary>
        /// Used for both the window and RootBorder backgrounds, unless ForceOpaqueSurface replaces
        /// them with white.
        /// </summary>
        public System.Windows.Media.Brush Background = Brushes.White;
        public System.Windows.Media.Brush BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
        public System.Windows.Media.Brush Text = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20));
        public System.Windows.Media.Brush TextMuted = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80));

        public System.Windows.Media.Brush FieldBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
        public System.Windows.Media.Brush FieldBackground = Brushes.White;

        public System.Windows.Media.Brush PrimaryButton = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x6F, 0xE0));
        public System.Windows.Media.Brush PrimaryButtonText = Brushes.White;

        public System.Windows.Media.Brush GhostButtonBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
        public System.Windows.Media.Brush GhostButtonText = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20));

        public System.Windows.Media.Brush CloseButtonForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80));
        public System.Windows.Media.Brush CloseButtonHover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xF0, 0xF3));

        /// <summary>
        /// StarFill and StarEmpty only paint the vector stars. When both star bitmaps are
        /// configured, the dialog ignores them.
        /// </summary>
        public System.Windows.Media.Brush StarFill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0xB3, 0x01));
        public System.Windows.Media.Brush StarEmpty = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9C, 0xA3, 0xAF));

        /// <summary>
        /// Tints the header path only when the config has no HeaderIcon bitmap.
        /// </summary>
        public System.Windows.Media.Brush HeaderIcon = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x6F, 0xE0));
        /// <summary>
        /// Colours the status line only for errors, such as Submit with no star picked.
        /// </summary>
        public System.Windows.Media.Brush ErrorBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B));

        /// <summary>
        /// One shared instance. Changing its fields changes the look of every dialog that uses the
        /// default theme.
        /// </summary>
        public static readonly RatingTheme DefaultLight = new RatingTheme();
    }
}
