using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Web popup that shows a page or HTML content and stays in front of its owner window.
    /// </summary>
    public partial class WebPopupWindow : Window
    {
        /// <summary>
        /// Null when the popup is built from HTML or a loader; then it is used only as the fallback
        /// if loading HTML throws.
        /// </summary>
        private readonly string _directUrl;
        private readonly string _htmlContent;
        private readonly Func<Task<string>> _loader;
        private readonly IntPtr _ownerHwnd;
        private Window _ownerWin;  // captured at construction; Owner only set if != null
        /// <summary>
        /// Set on the first TryNavigate call so the timer, window Loaded and browser Loaded paths
        /// load content only once.
        /// </summary>
        private bool _navigated;

        // WM_ACTIVATEAPP: the system tells every window in this process whether the
        // app is gaining/losing the foreground.
        private const int WM_ACTIVATEAPP = 0x001C;
        /// <summary>
        /// Stops BringToFrontOfOwner from running again while Topmost or Activate raise their own
        /// activation events.
        /// </summary>
        private bool _bumpGuard;

        public WebPopupWindow(string url, int width, int height, string title, IntPtr ownerHwnd,
                              uint? captionColor = null, string htmlContent = null)
            : this(url, htmlContent, title, ownerHwnd)
        {
            // Both sizes must be positive; otherwise the border keeps its XAML size and the window
            // sizes to its content.
            if (width > 0 && height > 0)
            {
                ContentBorder.Width = width;
                ContentBorder.Height = height;
            }
            CloudLog.Write("WebPopup", $"[WebPopupWindow] direct ctor: ContentBorder={ContentBorder.Width}x{ContentBorder.Height} url={url ?? "(null)"} title={title ?? "(null)"} hasHtml={htmlContent != null}");
            // captionColor is BGR.
            if (captionColor.HasValue)
            {
                try
                {
                    // Swaps the byte order, e.g. 0x00FF8040 gives r=0x40, g=0x80, b=0xFF, a bluish
                    // background.
                    uint b = (captionColor.Value & 0xFF0000u) >> 16;
                    uint g = (captionColor.Value & 0x00FF00u) >> 8;
                    uint r = (captionColor.Value & 0x0000FFu);
                    Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
                }
                catch { }
            }
        }

        // Async/loader-driven constructor. The loader is invoked off-thread
        // and the body is filled in once it returns. Until then a placeholder is shown.
        public WebPopupWindow(Func<Task<string>> loader, string title, IntPtr ownerHwnd,
                              int width = 0, int height = 0)
            : this(null, null, title, ownerHwnd)
        {
            _loader = loader;
            if (width > 0 && height > 0)
            {
                ContentBorder.Width = width;
                ContentBorder.Height = height;
            }
            else
            {
                // Default size for loader content, which has no natural size of its own while the
                // placeholder shows.
                ContentBorder.Width = 880;
                ContentBorder.Height = 560;
            }
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] async ctor: ContentBorder={ContentBorder.Width}x{ContentBorder.Height} loader={loader != null} title={title ?? "(null)"}");
        }

        // Per-popup extra query string appended to feedback-page navigations;
        // null = no enrichment.
        public string SupportEnrichParams { get; set; }

        public bool HideScrollBars { get; set; }
        public bool LoaderReturnsHtml { get; set; }

        private WebPopupWindow(string url, string htmlContent, string title, IntPtr ownerHwnd)
        {
            // Must run first, since every step below uses Browser, ContentBorder or LoadingText.
            InitializeComponent();

            CloudLog.Trace("WebPopup", $"[WebPopupWindow] ctor entered; title={title ?? "(null)"} html={(htmlContent != null ? "yes" : "no")}");

            _directUrl = url;
            _htmlContent = htmlContent;
            _ownerHwnd = ownerHwnd;

            if (!string.IsNullOrEmpty(title)) Title = title;

            Browser.Navigating += Browser_Navigating;
            Browser.Loaded += BrowserElement_Loaded;
            this.Loaded += OnLoaded;
            SourceInitialized += OnSourceInitialized;

            // Owner must be set before the window is shown, so it is resolved here in the
            // constructor.
            _ownerWin = ResolveOwner();
            if (_ownerWin != null)
            {
                Owner = _ownerWin;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // Defer navigation by a short dispatcher tick so the browser gets a
            // clean first paint before content is loaded.
            var navTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(30),
            };
            // Stops itself after one tick; if a Loaded event navigates first, the _navigated flag
            // makes this tick do nothing.
            navTimer.Tick += (s, e) =>
            {
                navTimer.Stop();
                TryNavigate();
            };
            navTimer.Start();
        }

        // The owner is the WPF window behind the caller's handle if non-zero,
        // else Application.Current.MainWindow.
        private Window ResolveOwner()
        {
            Window w = null;
            if (_ownerHwnd != IntPtr.Zero)
            {
                try
                {
                    var src = HwndSource.FromHwnd(_ownerHwnd);
                    // Only a handle whose root visual is a WPF Window can become Owner; other
                    // handles fall back to MainWindow.
                    if (src?.RootVisual is Window rv) w = rv;
                }
                catch { w = null; }
            }
            if (w == null) w = System.Windows.Application.Current?.MainWindow;
            return w;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] OnSourceInitialized fired");
            // The handle exists only from SourceInitialized on, so the hook cannot be added in the
            // constructor.
            var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            src?.AddHook(WndProcHook);

            // Suppress any IE-embedded script error popups (e.g. "Object required"
            // when a page references a global our host doesn't expose).
            SuppressScriptErrors(true);

            if (_ownerWin != null)
            {
                // Bring the popup forward when the owner becomes active.
                EventHandler onOwnerActivated = null;
                onOwnerActivated = (s, args) => BringToFrontOfOwner();
                _ownerWin.Activated += onOwnerActivated;
                // Detaches from the owner on close, so the owner does not keep a closed popup
                // alive or bring it forward.
                Closed += (s2, args) =>
                {
                    if (_ownerWin != null) _ownerWin.Activated -= onOwnerActivated;
                };
            }
        }

        // Watch for WM_ACTIVATEAPP with wParam!=0 — Windows tells every window in
        // our process when the app gains focus.
        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // A nonzero wParam means the app is gaining activation; losing it is ignored.
            if (msg == WM_ACTIVATEAPP && wParam != IntPtr.Zero)
            {
                BringToFrontOfOwner();
            }
            // Returns zero without setting handled, so WPF still processes the message.
            return IntPtr.Zero;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] OnLoaded fired (fallback navigate)");
            TryNavigate();
        }

        private void BrowserElement_Loaded(object sender, RoutedEventArgs e)
        {
            // Called again here because the COM browser object may not exist yet when
            // SourceInitialized fires.
            SuppressScriptErrors(true);
            TryNavigate();
        }

        private void TryNavigate()
        {
            if (_navigated) return;
            _navigated = true;
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] TryNavigate: directUrl={_directUrl ?? "(null)"} hasHtml={(_htmlContent != null)} hasLoader={(_loader != null)} LoaderReturnsHtml={LoaderReturnsHtml}");

            // Ready HTML wins over the loader and the direct URL; an empty string counts as no
            // HTML.
            if (!string.IsNullOrEmpty(_htmlContent))
            {
                NavigateToString(_htmlContent);
                return;
            }

            if (_loader != null)
            {
                _ = Task.Run(async () =>
                {
                    string target = null;
                    // A throwing loader counts the same as an empty result.
                    try { target = await _loader().ConfigureAwait(false); }
                    catch { target = null; }

                    // Result is marshalled back because the browser and the text must be touched
                    // on the UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        if (string.IsNullOrEmpty(target))
                        {
                            // Loader could not produce content. Show a brief message and
                            // auto-close rather than leaving an empty white window.
                            LoadingText.Text = LoaderReturnsHtml ? "No news available." : "Unable to load page.";
                            // Waits 1.5 s so the note can be read before the window closes.
                            var closeTimer = new DispatcherTimer(DispatcherPriority.Background)
                            {
                                Interval = TimeSpan.FromMilliseconds(1500),
                            };
                            closeTimer.Tick += (s, e) => { closeTimer.Stop(); Close(); };
                            closeTimer.Start();
                            return;
                        }
                        if (LoaderReturnsHtml) NavigateToString(target);
                        else Navigate(target);
                    });
                });
                return;
            }

            // With no HTML, loader or URL the popup closes itself at once.
            if (!string.IsNullOrEmpty(_directUrl)) Navigate(_directUrl);
            else Close();
        }

        private void Navigate(string url)
        {
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] Navigate to: {url ?? "(null)"}");
            // Only one retry is made; if it also fails, the failure note stays and the window
            // stays open.
            try { Browser.Navigate(url); }
            catch (Exception ex)
            {
                CloudLog.Trace("WebPopup", $"[WebPopupWindow] Navigate immediate failed: {ex.Message}; retry in 100ms");
                // The first navigation attempt can race the WebBrowser's COM init.
                // Defer once and retry.
                var retry = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(100),
                };
                retry.Tick += (s, e) =>
                {
                    retry.Stop();
                    try { Browser.Navigate(url); }
                    catch (Exception ex2)
                    {
                        LoadingText.Text = "Unable to load page.";
                        CloudLog.Trace("WebPopup", $"[WebPopupWindow] Navigate retry failed: {ex2.Message}");
                    }
                };
                retry.Start();
            }
        }

        private void NavigateToString(string html)
        {
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] NavigateToString, length={html?.Length ?? 0}");
            try { Browser.NavigateToString(html); }
            catch (Exception ex)
            {
                CloudLog.Write("WebPopup", $"[WebPopupWindow] NavigateToString failed: {ex.Message}; fallback to directUrl");
                // Falls back to the direct URL only if one was given; the loader paths never have
                // one.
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
                // Topmost stays true after the call, so the popup remains above other windows too.
                Topmost = true;
                Activate();
            }
            finally
            {
                _bumpGuard = false;
            }
        }

        // Setting the COM "Silent" property on IWebBrowser2 tells the embedded IE
        // engine to suppress its script-error dialogs. Body markup that references
        // globals we don't expose then fails silently.
        private void SuppressScriptErrors(bool suppress)
        {
            try
            {
                // Reads a private field of WebBrowser by reflection; if the field is absent the
                // call returns without doing anything.
                var field = typeof(System.Windows.Controls.WebBrowser).GetField(
                    "_axIWebBrowser2",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field == null) return;
                var axWrapper = field.GetValue(Browser);
                if (axWrapper == null) return;
                axWrapper.GetType().InvokeMember(
                    "Silent",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    axWrapper,
                    new object[] { suppress });
                CloudLog.Trace("WebPopup", $"[WebPopupWindow] ScriptErrors suppressed={suppress}");
            }
            catch (Exception ex)
            {
                CloudLog.Write("WebPopup", $"[WebPopupWindow] SuppressScriptErrors failed: {ex.Message}");
            }
        }

        private void Browser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            if (string.IsNullOrEmpty(SupportEnrichParams)) return;
            var uri = e.Uri;
            if (uri == null) return;
            var abs = uri.AbsoluteUri;
            // Only URLs containing drarorex_feedback are enriched; every other navigation goes
            // ahead unchanged.
            if (abs.IndexOf("drarorex_feedback", StringComparison.OrdinalIgnoreCase) < 0) return;
            // Leave URLs that already carry guid query params untouched.
            if (abs.IndexOf("guid", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Only inject on the URLs that actually own the Feedback tab content.
            bool isFeedbackPage = abs.IndexOf("to=question", StringComparison.OrdinalIgnoreCase) >= 0
                               || abs.IndexOf("to=write-question", StringComparison.OrdinalIgnoreCase) >= 0
                               || abs.IndexOf("to=my-feedback", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isFeedbackPage) return;
            // Cancels this navigation and starts a new one with the params added directly after
            // the full URL, so they must begin with a suitable separator.
            e.Cancel = true;
            Navigate(abs + SupportEnrichParams);
        }

        // Hide the loading text and log the final content size.
        private void Browser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // LoadingText lies over the browser in the same grid cell and would cover the page
            // until it is collapsed.
            LoadingText.Visibility = Visibility.Collapsed;
            CloudLog.Trace("WebPopup", $"[WebPopupWindow] LoadCompleted: {e.Uri?.AbsoluteUri ?? "(null)"} ContentBorder={ContentBorder.ActualWidth}x{ContentBorder.ActualHeight}");
        }
    }
}
