/*
 * Picks and applies a translucent window background through DWM and user32 calls, choosing the
 * mechanism from the Windows build number. Callers run Detect once, then pass the same Capability
 * to Apply and Disable, which switch on it. The newest builds get the system backdrop attribute,
 * mid builds get an accent-policy blur, and composited older systems get frame extension into the
 * client area. Every native call sits in a try block, so a failure shows only as a false return or
 * no effect.
 */
using System;
using System.Runtime.InteropServices;

namespace LorrabexReminder
{
    /// <summary>
    /// Win11 DWM 背板切换。设一次属性即可，DWM 直接更新合成，
    /// 不需要窗口 show/hide，也不需要 WindowStyle。
    /// 官方文档：DWMWA_SYSTEMBACKDROP_TYPE (0x26)
    ///   DWMSBT_MAINWINDOW   = 2  (Mica)
    ///   DWMSBT_TRANSIENTWINDOW = 3  (Acrylic)
    /// </summary>
    internal static class BackdropHelper
    {
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

        public const int DWMSBT_DISABLE = 1;
        public const int DWMSBT_MAINWINDOW = 2;
        public const int DWMSBT_TRANSIENTWINDOW = 3;
        public const int DWMSBT_TABBEDWINDOW = 4;

        private const int WCA_ACCENT_POLICY = 19;

        private const int GWL_STYLE = -16;
        private const uint WS_THICKFRAME = 0x00040000;
        private const uint WS_CAPTION = 0x00C00000;

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS { public int cxLeft, cxRight, cyTop, cyBottom; }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS pMarInset);

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WinCompAttrData data);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);

        /// <summary>
        /// Detect returns the single mechanism that Apply and Disable then act on.
        /// </summary>
        public enum Capability
        {
            None,
            Win7Aero,
            Win10Acrylic,
            Win11Backdrop,
        }

        /// <summary>
        /// Build thresholds: 22621 and up (Windows 11 with the system backdrop attribute) gets the
        /// system backdrop, 17134 and up gets accent blur, and older
        /// systems fall back to Aero glass only if DWM composition is on.
        /// </summary>
        public static Capability Detect()
        {
            try
            {
                // For example, build 22631 returns Win11Backdrop, 19045 returns Win10Acrylic, and
                // 7601 falls through to the composition check.
                int build = GetBuild();
                if (build >= 22621) return Capability.Win11Backdrop;
                if (build >= 17134) return Capability.Win10Acrylic;
                // Aero is reported only when the call succeeds (HRESULT 0) and composition is
                // actually on.
                if (DwmIsCompositionEnabled(out var c) == 0 && c)
                    return Capability.Win7Aero;
                return Capability.None;
            }
            catch { return Capability.None; }
        }

        private static int GetBuild()
        {
            try
            {
                // The registry CurrentBuild string is read first. The OSVersion fallback is used
                // when the key or value is missing or not a number.
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var val = k?.GetValue("CurrentBuild") as string;
                if (val != null && int.TryParse(val, out var b)) return b;
            }
            catch { }
            return Environment.OSVersion.Version.Build;
        }

        /// <summary>
        /// 一次设定背板。对已显示的窗口使用——DWM 直接更新合成。
        /// </summary>
        public static bool Apply(IntPtr hwnd, Capability cap, int backdropType = DWMSBT_TRANSIENTWINDOW)
        {
            try
            {
                switch (cap)
                {
                    case Capability.Win11Backdrop:
                        // The frame style and rounded corners are set before the backdrop
                        // attribute. Their own failures are ignored and do not change the return
                        // value.
                        EnsureThickFrame(hwnd);
                        EnsureRoundCorners(hwnd);
                        int value = backdropType;
                        // Success means DwmSetWindowAttribute returned S_OK (0).
                        return DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref value,
                            Marshal.SizeOf(typeof(int))) == 0;

                    case Capability.Win7Aero:
                        // Margins of -1 extend the glass frame over the whole client area.
                        var margins = new MARGINS { cxLeft = -1, cxRight = -1, cyTop = -1, cyBottom = -1 };
                        return DwmExtendFrameIntoClientArea(hwnd, ref margins) == 0;

                    case Capability.Win10Acrylic:
                        return ApplyLegacyAcrylic(hwnd);
                }
            }
            catch { }
            // Reached for None, for any unlisted value, and whenever a call throws.
            return false;
        }

        private static void EnsureThickFrame(IntPtr hwnd)
        {
            try
            {
                uint style = GetWindowLong(hwnd, GWL_STYLE);
                // The bit is added only when it is missing, and every other style bit is left
                // unchanged.
                if ((style & WS_THICKFRAME) == 0)
                    SetWindowLong(hwnd, GWL_STYLE, style | WS_THICKFRAME);
            }
            catch { }
        }

        private static void EnsureRoundCorners(IntPtr hwnd)
        {
            try
            {
                int corner = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner,
                    Marshal.SizeOf(typeof(int)));
            }
            catch { }
        }

        public static void Disable(IntPtr hwnd, Capability cap)
        {
            try
            {
                // Only the two newer mechanisms are undone. Win7Aero and None fall through with no
                // call, and errors are swallowed.
                switch (cap)
                {
                    case Capability.Win11Backdrop:
                        int value = DWMSBT_DISABLE;
                        DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref value, Marshal.SizeOf(typeof(int)));
                        break;
                    case Capability.Win10Acrylic:
                        ApplyAccent(hwnd, AccentState.ACCENT_DISABLED);
                        break;
                }
            }
            catch { }
        }

        private static bool ApplyLegacyAcrylic(IntPtr hwnd)
        {
            return ApplyAccent(hwnd, AccentState.ACCENT_ENABLE_BLURBEHIND);
        }

        private enum AccentState : int
        {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_GRADIENT = 1,
            ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_INVALID = 4,
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy { public int nAccentState, nFlags, nColor, nAnimationId; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinCompAttrData { public int Attribute; public IntPtr Data; public int SizeOfData; }

        /// <summary>
        /// Serves both enabling the blur and disabling the accent, with flags, color and animation
        /// left at zero.
        /// </summary>
        private static bool ApplyAccent(IntPtr hwnd, AccentState state)
        {
            try
            {
                // The policy struct is copied into unmanaged memory because the native call
                // receives it through the Data pointer, not by value.
                var policy = new AccentPolicy { nAccentState = (int)state, nFlags = 0, nColor = 0, nAnimationId = 0 };
                var data = new WinCompAttrData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    SizeOfData = Marshal.SizeOf(typeof(AccentPolicy))
                };
                var ptr = Marshal.AllocHGlobal(data.SizeOfData);
                Marshal.StructureToPtr(policy, ptr, false);
                data.Data = ptr;
                // The memory is freed right after the call returns. A nonzero BOOL result means
                // the accent was applied.
                var result = SetWindowCompositionAttribute(hwnd, ref data);
                Marshal.FreeHGlobal(ptr);
                return result != 0;
            }
            catch { return false; }
        }
    }
}
