using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace LorrabexReminder
{
    internal static class IconHelper
    {
        /// <summary>A square icon of the given kind, size and colour; a null tooltip sets none.</summary>
        public static PackIcon Create(PackIconKind kind, double size, Brush foreground, object toolTip)
        {
            var icon = new PackIcon { Kind = kind, Width = size, Height = size, Foreground = foreground };
            if (toolTip != null) icon.ToolTip = toolTip;
            return icon;
        }
    }
}
