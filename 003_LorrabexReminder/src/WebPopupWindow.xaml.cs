/*
 * Hosts a WebBrowser popup that shows supplied HTML, else a URL returned by an async loader, else
 * a fixed URL, and closes itself when none yields a target. Both public constructors chain to a
 * private one that wires events, picks an owner and starts a 30 ms timer. That timer, the window's
 * Loaded event and the browser's Loaded event all call TryNavigate, where the _navigated flag lets
 * only the first call act. Once the native handle exists, activation of the app or of the owner
 * brings the popup to the front. Script errors are silenced by reflection, and some feedback links
 * get extra parameters appended.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace LorrabexReminder
{
    public partial class WebPopupWindow : Window
    {
        private readonly string _directUrl;
        private readonly string _htmlContent;
        private readonly Func<System.Threading.Tasks.Task<string>> _loader;
        private readonly IntPtr _ownerHwnd;
        private System.Windows.Window _ownerWin;
        /// <summary>
        /// One-shot flag: the first TryNavigate call sets it, and every later call returns at once.
        /// </summary>
        private bool _navigated;

        /// <summary>
        /// Text appended verbatim to matching feedback URLs in Browser_Navigating; null or empty
        /// turns the rewrite off.
        /// </summary>
        public string SupportEnrichParams { get; set; }
        public bool HideScrollBars { get; set; }

        /// <summary>
        /// Win32 message sent when activation moves between applications; its wParam is nonzero for
        /// the app gaining activation.
        /// </summary>
        private const int WM_ACTIVATEAPP = 0x001C;

        /// <summary>
        /// Set while BringToFrontOfOwner runs, so a nested call during Activate returns at once
        /// instead of recursing.
        /// </summary>
        private bool _bumpGuard = false;

        public WebPopupWindow(string url, int width, int height, string title, IntPtr ownerHwnd,
                              uint? captionColor = null, string htmlContent = null)
            : this(url, htmlContent, title, ownerHwnd)
        {
            if (width > 0 && height > 0)
            {
                ContentBorder.Width = width;
                ContentBorder.Height = height;
            }
            if (captionColor.HasValue)
            {
                try
                {
                    uint val = captionColor.Value;
                    // Splits the value into its low, middle and high bytes and uses them as red,
                    // green and blue. For example 0x0000FF gives red.
                    uint b = (val & 0xFF0000) >> 16, g = (val & 0x00FF00) >> 8, r = (val & 0x0000FF);
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
                }
                catch { }
            }
        }

        /// <summary>
        /// Sizes the content as an 880 by 560 outer frame minus the non-client border, so frame
        /// thicknesses of 8 on each side give 864 by 544. Setting _loader after the chained
        /// constructor is still in time, because navigation runs only later, from the timer or the
        /// Loaded events.
        /// </summary>
        public WebPopupWindow(Func<System.Threading.Tasks.Task<string>> loader, string title, IntPtr ownerHwnd)
            : this(null, null, title, ownerHwnd)
        {
            _loader = loader;
            var frame = SystemParameters.WindowNonClientFrameThickness;
            ContentBorder.Width = 880.0 - frame.Left - frame.Right;
            ContentBorder.Height = 560.0 - frame.Top - frame.Bottom;
        }

        private WebPopupWindow(string url, string htmlContent, string title, IntPtr ownerHwnd)
        {
            InitializeComponent();
            _directUrl = url;
            _htmlContent = htmlContent;
            _ownerHwnd = ownerHwnd;

            if (!string.IsNullOrEmpty(title)) Title = title;

            Browser.Navigating += Browser_Navigating;
            Browser.Loaded += BrowserElement_Loaded;
            Loaded += OnLoaded;
            SourceInitialized += OnSourceInitialized;
            _ownerWin = ResolveOwner();
            if (_ownerWin != null)
            {
                Owner = _ownerWin;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // A third navigation trigger at background priority. It stops itself after its first
            // tick, so it fires only once.
            var navTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(30) };
            navTimer.Tick += (s, e) => { navTimer.Stop(); TryNavigate(); };
            navTimer.Start();
        }

        /// <summary>
        /// A handle maps to a Window only if it belongs to a WPF window in this process. Otherwise,
        /// or on an exception, the application's main window is used, which may itself be null.
        /// </summary>
        private Window ResolveOwner()
        {
            Window owner = null;
            if (_ownerHwnd != IntPtr.Zero)
            {
                try
                {
                    var src = HwndSource.FromHwnd(_ownerHwnd);
                    if (src?.RootVisual is Window window) owner = window;
                }
                catch { owner = null; }
            }
            if (owner == null) owner = Application.Current?.MainWindow;
            return owner;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is the first point where this window's handle exists, so the
            // message hook is added here.
            var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (hwndSource != null) hwndSource.AddHook(WndProcHook);

            // Repeated when the browser control loads, since each call quietly returns while the
            // browser's COM object is still null.
            SuppressScriptErrors(true);

            if (_ownerWin != null)
            {
                // The handler is kept in a variable so the same delegate can be detached on
                // Closed. Without that, the owner would keep invoking this closed window.
                EventHandler onOwnerActivated = null;
                onOwnerActivated = (s, args) => BringToFrontOfOwner();
                _ownerWin.Activated += onOwnerActivated;
                Closed += (s, args) => { if (_ownerWin != null) _ownerWin.Activated -= onOwnerActivated; };
            }
        }

        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only app activation reacts; deactivation, with wParam zero, is ignored. Returning
            // zero without setting handled lets WPF process the message as usual.
            if (msg == WM_ACTIVATEAPP && wParam != IntPtr.Zero)
            {
                BringToFrontOfOwner();
            }
            return IntPtr.Zero;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            TryNavigate();
        }

        private void BrowserElement_Loaded(object sender, RoutedEventArgs e)
        {
            SuppressScriptErrors(true);
            TryNavigate();
        }

        private void TryNavigate()
        {
            if (_navigated) return;
            _navigated = true;

            if (!string.IsNullOrEmpty(_htmlContent))
            {
                NavigateToString(_htmlContent);
                return;
            }

            if (_loader != null)
            {
                // The loader runs on a pool thread, and its result returns to the UI thread
                // through Dispatcher.Invoke because Close and the browser must be used there. An
                // exception or an empty result closes the popup.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    string target = null;
                    try
                    {
                        target = await _loader().ConfigureAwait(false);
                    }
                    catch { target = null; }
                    Dispatcher.Invoke(() =>
                    {
                        if (string.IsNullOrEmpty(target))
                        {
                            Close();
                            return;
                        }
                        Navigate(target);
                    });
                });
                return;
            }

            if (!string.IsNullOrEmpty(_directUrl))
            {
                Navigate(_directUrl);
                return;
            }

            Close();
        }

        private void Navigate(string url)
        {
            try
            {
                Browser.Navigate(url);
            }
            catch (Exception)
            {
                // One retry after 100 ms; if that also throws, the loading text shows a failure
                // message instead.
                var retry = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
                retry.Tick += (s, e) =>
                {
                    retry.Stop();
                    try { Browser.Navigate(url); } catch (Exception) { LoadingText.Text = "Unable to load page."; }
                };
                retry.Start();
            }
        }

        private void NavigateToString(string html)
        {
            try
            {
                Browser.NavigateToString(html);
            }
            catch (Exception ex)
            {
                Logger.Write("WebPopup", "[WebPopupWindow] NavigateToString failed: " + ex.Message + "; fallback to directUrl");
                // Falls back to the direct URL when one was given; otherwise it shows the failure
                // text.
                if (!string.IsNullOrEmpty(_directUrl)) Navigate(_directUrl);
                else LoadingText.Text = "Unable to load page.";
            }
        }

        private void BringToFrontOfOwner()
        {
            if (!IsVisible || _bumpGuard) return;
            _bumpGuard = true;
            try
            {
                Topmost = true;   // pin above the owner
                // Topmost set above is not cleared anywhere in this class, so the popup stays
                // above non-topmost windows after the first call.
                Activate();
            }
            finally
            {
                _bumpGuard = false;
            }
        }

        private void SuppressScriptErrors(bool suppress)
        {
            try
            {
                // Reads the browser's private COM field by reflection and sets its Silent property
                // through late binding. A missing field or a null object returns quietly; other
                // errors are logged.
                var fi = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi == null) return;
                var ax = fi.GetValue(Browser);
                if (ax == null) return;
                ax.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, ax, new object[] { suppress });
            }
            catch (Exception ex) { Logger.Write("WebPopup", "[WebPopupWindow] SuppressScriptErrors failed: " + ex.Message); }
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Rewrites only when extra parameters exist, the URL holds the feedback marker checked
            // below, lacks guid, and targets one of three question or feedback pages.
            if (string.IsNullOrEmpty(SupportEnrichParams)) return;
            if (e.Uri == null) return;
            var url = e.Uri.AbsoluteUri;
            if (url.IndexOf("drarorex_feedback", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (url.IndexOf("guid", StringComparison.OrdinalIgnoreCase) >= 0) return;
            bool isQuestion = url.IndexOf("to=question", StringComparison.OrdinalIgnoreCase) >= 0
                           || url.IndexOf("to=write-question", StringComparison.OrdinalIgnoreCase) >= 0
                           || url.IndexOf("to=my-feedback", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isQuestion) return;
            // Cancels the original navigation and starts a new one with the parameters appended: a
            // URL ending in ?to=question with parameters &a=1 becomes ...?to=question&a=1. If the
            // appended text contains guid, the rewritten URL fails the guid check above and is not
            // rewritten again.
            e.Cancel = true;
            Navigate(url + SupportEnrichParams);
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            LoadingText.Visibility = Visibility.Collapsed;
        }
    }
}
