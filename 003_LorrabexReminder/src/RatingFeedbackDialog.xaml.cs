/*
 * Shows a star rating and feedback form and posts the answers to a web endpoint. Five star buttons
 * built in code share two bitmaps: hovering previews a rating, clicking commits it to _rating, and
 * leaving the panel redraws the committed one. Submit requires at least one star, gathers the form
 * into a NameValueCollection, marks Result as Submitted and closes the window. It then uploads on
 * a separate thread through TryUpload with a timed WebClient. The outcome is only written to the
 * log, and by default the process exits when the upload ends. Skip and close leave without
 * uploading, and the caller reads Result to tell the outcomes apart.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorrabexReminder
{
    public partial class RatingFeedbackDialog : Window
    {
        /// <summary>
        /// Committed rating, 0 to 5. Zero means no star was picked, and Submit refuses it.
        /// </summary>
        private int _rating;
        /// <summary>
        /// Star under the mouse; reset to 0 when the pointer leaves the star panel.
        /// </summary>
        private int _hoverRating;
        /// <summary>
        /// Both bitmaps are loaded once and shared by all five star images, so a rating change only
        /// swaps Source references.
        /// </summary>
        private readonly BitmapImage _filledStar;
        private readonly BitmapImage _emptyStar;

        /// <summary>
        /// Sent as the pid form field with every rating.
        /// </summary>
        private const int ProductId = 5;
        /// <summary>
        /// Indexed by star number minus one. BuildStars fills it, and it must run before any
        /// UpdateStarImages call.
        /// </summary>
        private readonly Button[] _starButtons = new Button[5];
        private readonly string _pickStarText;
        public RatingFeedbackDialog()
        {
            InitializeComponent();
            PromptText.Text = Localization.GetString("RatingPrompt");
            EmailLabel.Text = Localization.GetString("RatingEmailLabel");
            GoodLabel.Text = Localization.GetString("RatingGoodLabel");
            BadLabel.Text = Localization.GetString("RatingBadLabel");
            WantLabel.Text = Localization.GetString("RatingWantLabel");
            SkipText.Text = Localization.GetString("RatingSkip");
            SubmitText.Text = Localization.GetString("RatingSubmit");
            _pickStarText = Localization.GetString("RatingPickStar");

            _filledStar = new BitmapImage(new Uri("pack://application:,,,/Assets/star@2x.png"));
            _emptyStar = new BitmapImage(new Uri("pack://application:,,,/Assets/star-nofill@2x.png"));

            BuildStars();
            ApplySurfaceTheme();
            // Centering waits for ContentRendered because the window has no measured size before
            // its first render.
            ContentRendered += OnContentRendered;
        }

        /// <summary>Outcome of the dialog.</summary>
        public enum Outcome { Cancelled, Submitted, Skipped }
        /// <summary>
        /// Stays Cancelled unless Skip or Submit sets it, so any other way of closing reports
        /// Cancelled.
        /// </summary>
        public Outcome Result { get; private set; } = Outcome.Cancelled;

        /// <summary>
        /// When true (default), the process exits after the submit upload finishes.
        /// When false, the upload runs on a background thread and the process keeps running.
        /// </summary>
        public bool ForceExitOnSubmit { get; set; } = true;

        /// <summary>Centers the dialog over the main window, or over the primary screen when the main window is unusable.</summary>
        private void OnContentRendered(object sender, EventArgs e)
        {
            // Forces a layout pass so ActualWidth and ActualHeight reflect the rendered size
            // before centering.
            UpdateLayout();
            var main = Application.Current?.MainWindow;
            // The main window is unusable when it is missing, minimized, has no size, or has no
            // position.
            bool haveMain = main != null
                         && main.WindowState != WindowState.Minimized
                         && main.ActualWidth > 0 && main.ActualHeight > 0
                         && !double.IsNaN(main.Left) && !double.IsNaN(main.Top);
            bool haveSelf = ActualWidth > 0 && ActualHeight > 0
                         && !double.IsNaN(ActualWidth) && !double.IsNaN(ActualHeight);
            if (haveMain && haveSelf)
            {
                // Example: a main window at Left 100 and 800 wide with a 400-wide dialog gives
                // Left = 100 + (800 - 400) / 2 = 300.
                Left = main.Left + (main.ActualWidth  - ActualWidth)  / 2;
                Top  = main.Top  + (main.ActualHeight - ActualHeight) / 2;
                return;
            }
            // Falls back to centering on the primary screen. If the dialog itself has no size yet,
            // the current position is left unchanged.
            if (haveSelf)
            {
                Left = (SystemParameters.PrimaryScreenWidth  - ActualWidth)  / 2;
                Top  = (SystemParameters.PrimaryScreenHeight - ActualHeight) / 2;
            }
        }

        private void ApplySurfaceTheme()
        {
            if (MainWindow.CurrentTheme != ThemeKind.Acrylic) return;
            Background = System.Windows.Media.Brushes.White;
            RootBorder.Background = System.Windows.Media.Brushes.White;
            RootBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
        }

        /// <summary>
        /// WebClient that applies a request and read/write timeout.
        /// A fresh instance is created per upload.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// One value drives both the request timeout and, for HTTP requests, the read/write
            /// timeout.
            /// </summary>
            public int TimeoutMs { get; set; } = 8000; // rate upload (HTTPS TLS handshake can take several seconds)

            protected override WebRequest GetWebRequest(Uri address)
            {
                var req = base.GetWebRequest(address);
                if (req != null)
                {
                    req.Timeout = TimeoutMs;
                    // Timeout covers waiting for the response, and ReadWriteTimeout covers stream
                    // reads and writes. Only HttpWebRequest exposes ReadWriteTimeout.
                    if (req is HttpWebRequest http) http.ReadWriteTimeout = TimeoutMs;
                }
                return req;
            }
        }

        private void BuildStars()
        {
            var style = (Style)FindResource("StarButtonStyle");
            for (int i = 0; i < 5; i++)
            {
                // Copied per iteration so each lambda captures its own star number, 1 to 5, rather
                // than the shared loop variable.
                int star = i + 1;
                var img = new System.Windows.Controls.Image
                {
                    Width = 24, Height = 24,
                    Source = _emptyStar,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    // @2x source resized to 24/28 dip → looks crisp only when pixel snap + linear filter match the main UI icons
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                var btn = new Button
                {
                    Content = img,
                    Width = 28, Height = 28,
                    Margin = new Thickness(0, 0, 6, 0),
                    Style = style
                };
                btn.MouseEnter += (_, __) => PreviewRating(star);
                btn.Click += (_, __) => SetRating(star);
                _starButtons[i] = btn;
                StarPanel.Children.Add(btn);
            }
            // Starts with every star empty and no rating committed.
            SetRating(0);
        }

        private void PreviewRating(int r)
        {
            _hoverRating = r;
            UpdateStarImages(r);
        }

        private void StarPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            _hoverRating = 0;
            UpdateStarImages(_rating);
        }

        private void SetRating(int r)
        {
            _rating = r;
            UpdateStarImages(_rating);
        }

        private void UpdateStarImages(int ratingToShow)
        {
            for (int i = 0; i < 5; i++)
                ((System.Windows.Controls.Image)_starButtons[i].Content).Source = i < ratingToShow ? _filledStar : _emptyStar;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = Outcome.Cancelled;
            Close();
        }

        /// <summary>Skip — closes the dialog without uploading anything.</summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            Result = Outcome.Skipped;
            Close();
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the dialog open with an error message until a star has been clicked.
            if (_rating < 1)
            {
                ShowStatus(_pickStarText, isError: true);
                return;
            }

            // Form values are read on the UI thread before the worker starts, because WPF controls
            // cannot be read from another thread.
            var values = new NameValueCollection
            {
                ["uid"]         = UserSettings.Current.DeviceId,
                ["pid"]         = ProductId.ToString(),
                ["rate"]        = _rating.ToString(),
                ["email"]       = (EmailBox.Text ?? "").Trim(),
                ["good"]        = GoodBox.Text ?? "",
                ["bad"]         = BadBox.Text  ?? "",
                ["want"]        = WantBox.Text ?? "",
                ["customernm"]  = "Lorrabex Reminder"
            };

            // Set before the upload starts, so the caller sees Submitted even if the upload later
            // fails.
            Result = Outcome.Submitted;

            // When ForceExitOnSubmit is true, this is a foreground thread. It keeps the process
            // alive after the window closes until the upload ends, and Environment.Exit(0) then
            // runs in finally even if the upload threw. When false, it is a background thread and
            // is dropped if the process ends first.
            new System.Threading.Thread(() =>
            {
                try
                {
                    SubmitFireAndForget(values);
                }
                finally
                {
                    if (ForceExitOnSubmit)
                    {
                        // Any exception from Exit is swallowed so the worker ends quietly.
                        try { Environment.Exit(0); } catch { }
                    }
                }
            })
            { IsBackground = !ForceExitOnSubmit, Name = "WrmRatingSubmit" }.Start();
            // Closes at once without waiting for the upload.
            Close();
        }

        private void ShowStatus(string text, bool isError)
        {
            StatusText.Text = text;
            StatusText.Visibility = Visibility.Visible;
            // Errors use a fixed solid color; other messages use the theme's muted text brush.
            StatusText.Foreground = isError
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B))
                : (Brush)FindResource("ThemeTextMuted");
        }

        /// <summary>
        /// Rating-collection POST to the https:// URL with normal certificate validation; a failure
        /// is not resent over http://.
        /// All results are recorded in the log (fire-and-forget prohibits exceptions from being thrown, log instead).
        /// </summary>
        private static void SubmitFireAndForget(NameValueCollection values)
        {
            // Sets the process-wide protocol list so TLS 1.2 can be negotiated. A failure is
            // ignored and the existing setting stays.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; }
            catch { }

            // A single attempt; TryUpload never throws, so the log line below always runs.
            var upload = TryUpload("https://feedback.example/index.php?to=add", values);
            // Three outcomes are logged. A transport failure logs its exception. A response with
            // no empty err field logs its full body. A body containing "err":"", such as
            // {"err":""}, logs only uid and rate.
            Logger.Write("Rating", "POST (https, strict) " + (upload.Ok
                ? (IsOk(upload.Body) ? "ok: " + Summary(values) : "not successful: body=" + upload.Body)
                : "failed: " + upload.Error));
        }

        /// <summary>Summary for success/failure log — does not write email / comment body (to avoid logging sensitive data).</summary>
        private static string Summary(NameValueCollection v)
            => "uid=" + v["uid"] + " rate=" + v["rate"];

        /// <summary>
        /// Ok means a response arrived, not that the server accepted it, and Body holds that
        /// response. On any exception Ok stays false and Error holds the exception.
        /// </summary>
        private sealed class UploadResult
        {
            public bool Ok;
            public string Body;
            public Exception Error;
        }

        /// <summary>POST once.</summary>
        private static UploadResult TryUpload(string url, NameValueCollection values)
        {
            var r = new UploadResult();
            try
            {
                // Creates a new client per call and disposes it after one POST. UploadValues sends
                // the collection form-encoded and returns the raw response bytes, decoded here as
                // UTF-8.
                using (var wc = new TimeoutWebClient { Encoding = Encoding.UTF8, TimeoutMs = 8000 })
                {
                    var resp = wc.UploadValues(url, values);
                    r.Body = Encoding.UTF8.GetString(resp);
                    r.Ok = true;
                }
            }
            catch (Exception ex) { r.Error = ex; }
            return r;
        }

        /// <summary>Check {"err":""}.</summary>
        private static bool IsOk(string body)
            => body != null && body.IndexOf("\"err\":\"\"", StringComparison.Ordinal) >= 0;
    }
}
