/*
 * Shows a WPF window where the user picks one to five stars, fills optional text fields, and then
 * cancels, skips or submits. The constructor copies the text from a RatingDialogConfig, builds the
 * star buttons, applies the theme and centres the window before it is shown; after the first
 * render it re-centres if no position was set. Star state lives in _rating, which clicks commit,
 * and UpdateStarImages repaints every button from whatever count it is given. Submitting packs the
 * fields into form values, posts them over HTTPS on a new thread and logs the outcome through
 * CloudLog. By default it then ends the process once the post returns.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorrabex.CloudServices.Wpf
{
    public partial class RatingDialog : System.Windows.Window
    {
        /// <summary>
        /// Window to centre over. When it is null, CenterNow and OnContentRendered use the
        /// application's main window, and they fall back to the primary screen if that window has
        /// no usable position or size.
        /// </summary>
        public System.Windows.Window CenterOnWindow { get; set; }
        public enum Outcome { Cancelled, Submitted, Skipped }

        /// <summary>
        /// Never null after construction: a null config becomes a default RatingDialogConfig, and a
        /// null Theme in it falls back to RatingTheme.DefaultLight.
        /// </summary>
        private readonly RatingDialogConfig _cfg;
        private readonly RatingTheme _theme;

        /// <summary>
        /// Static, so it is built once for all dialogs. It is the only address SubmitFireAndForget
        /// posts to.
        /// </summary>
        private static readonly string HttpsUrl = CloudServiceConfig.ServerUrl("https://feedback.example/index.php?to=add");

        /// <summary>
        /// Only Skip or a valid Submit changes this, so closing the window any other way reports
        /// Cancelled.
        /// </summary>
        public Outcome Result { get; private set; } = Outcome.Cancelled;
        /// <summary>
        /// When true, the submit thread is a foreground thread and calls Environment.Exit(0) after
        /// the post, so the whole process ends. When false, it is a background thread that dies
        /// with the process.
        /// </summary>
        public bool ForceExitOnSubmit { get; set; } = true;

        /// <summary>
        /// Committed star count, from 0 to 5. A value of 0 means no pick yet, and Submit then shows
        /// the pick-star message instead of posting.
        /// </summary>
        private int _rating = 0;
        /// <summary>
        /// Set by PreviewRating and cleared by StarPanel_MouseLeave. Repainting uses the value
        /// passed to UpdateStarImages, not this field.
        /// </summary>
        private int _hoverRating = 0;
        /// <summary>
        /// BuildStars fills this in order, so index i holds the button for star i+1.
        /// </summary>
        private readonly System.Windows.Controls.Button[] _starButtons = new System.Windows.Controls.Button[5];

        // Star shape: a 24x24 path (centre 12,12).
        private const string StarGeometryData =
            "M12 2l2.9 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l7.1-1.01L12 2z";

        /// <summary>
        /// Copied at construction, so later changes to the config do not change the validation
        /// message.
        /// </summary>
        private readonly string _pickStarText;

        public RatingDialog(RatingDialogConfig config)
        {
            _cfg = config ?? new RatingDialogConfig();
            _theme = _cfg.Theme ?? RatingTheme.DefaultLight;

            // Must run before the label assignments and BuildStars, because they use elements such
            // as StarPanel and RootBorder that InitializeComponent creates.
            InitializeComponent();

            // Wire copy strings.
            PromptText.Text = _cfg.Prompt;
            EmailLabel.Text = _cfg.EmailLabel;
            GoodLabel.Text = _cfg.GoodLabel;
            BadLabel.Text = _cfg.BadLabel;
            WantLabel.Text = _cfg.WantLabel;
            SkipText.Text = _cfg.SkipText;
            SubmitText.Text = _cfg.SubmitText;
            _pickStarText = _cfg.PickStarText;

            BuildStars();
            ApplyTheme();
            // Setting Left and Top before showing lets the window open in place. OnContentRendered
            // re-centres only if they are still NaN.
            CenterNow();
            ContentRendered += OnContentRendered;
        }

        /// <summary>
        /// The width is the window's Width or 440, and the height comes from a forced measure and
        /// arrange of RootBorder. Example: a 1000x700 parent at (100,50) with a 440x560 dialog
        /// gives Left = 100 + 280 = 380 and Top = 50 + 70 = 120.
        /// </summary>
        private void CenterNow()
        {
            // Measure the laid-out height before centering; fall back to 560.
            double parentWidth = !double.IsNaN(Width) && Width > 0 ? Width : 440;
            double parentHeight = 0;
            if (RootBorder != null)
            {
                // An infinite height lets the content report its natural height at the chosen
                // width.
                RootBorder.Measure(new System.Windows.Size(parentWidth, double.PositiveInfinity));
                RootBorder.Arrange(new System.Windows.Rect(0, 0, RootBorder.DesiredSize.Width, RootBorder.DesiredSize.Height));
                parentHeight = RootBorder.ActualHeight > 0 ? RootBorder.ActualHeight : RootBorder.DesiredSize.Height;
            }
            // Covers a missing RootBorder or a layout that reported zero or NaN.
            if (parentHeight <= 0 || double.IsNaN(parentHeight)) parentHeight = 560;

            // Center on the owner only if it has a real, visible position;
            // otherwise center on the primary screen.
            Window parent = CenterOnWindow ?? Application.Current?.MainWindow;
            // A minimised parent, or one with zero size or a NaN position, gives unusable
            // coordinates, so those cases centre on the screen instead.
            if (parent != null
                && parent.WindowState != WindowState.Minimized
                && parent.ActualWidth > 0 && parent.ActualHeight > 0
                && !double.IsNaN(parent.Left) && !double.IsNaN(parent.Top))
            {
                Left = parent.Left + (parent.ActualWidth - parentWidth) / 2;
                Top = parent.Top + (parent.ActualHeight - parentHeight) / 2;
            }
            else
            {
                // SystemParameters gives the primary screen's size, so this centres on the primary
                // screen even when the app is on another monitor.
                Left = (SystemParameters.PrimaryScreenWidth - parentWidth) / 2;
                Top = (SystemParameters.PrimaryScreenHeight - parentHeight) / 2;
            }
        }

        /// <summary>
        /// Runs after the first render. If Left and Top already hold numbers, such as those from
        /// CenterNow, it only refreshes the layout. Otherwise it centres with the real ActualWidth
        /// and ActualHeight, over the parent when usable or else on the primary screen, and leaves
        /// the position alone if the dialog's own size is still unknown.
        /// </summary>
        private void OnContentRendered(object sender, System.EventArgs e)
        {
            if (!double.IsNaN(Left) && !double.IsNaN(Top))
            {
                UpdateLayout();
                return;
            }

            // Re-center if no position was set before showing.
            UpdateLayout();
            Window parent = CenterOnWindow ?? Application.Current?.MainWindow;
            bool parentOk = parent != null
                && parent.WindowState != WindowState.Minimized
                && parent.ActualWidth > 0 && parent.ActualHeight > 0
                && !double.IsNaN(parent.Left) && !double.IsNaN(parent.Top);
            bool dialogOk = ActualWidth > 0 && ActualHeight > 0
                && !double.IsNaN(ActualWidth) && !double.IsNaN(ActualHeight);

            if (parentOk && dialogOk)
            {
                Left = parent.Left + (parent.ActualWidth - ActualWidth) / 2;
                Top = parent.Top + (parent.ActualHeight - ActualHeight) / 2;
            }
            else if (dialogOk)
            {
                Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
                Top = (SystemParameters.PrimaryScreenHeight - ActualHeight) / 2;
            }
        }

        /// <summary>
        /// Theme brushes are set first, then ForceOpaqueSurface overwrites the surface and border.
        /// Each caller-supplied Style is used instead of the per-property theme values, never
        /// together with them.
        /// </summary>
        private void ApplyTheme()
        {
            Background = _theme.Background;
            RootBorder.Background = _theme.Background;
            RootBorder.BorderBrush = _theme.BorderBrush;

            if (_cfg.ForceOpaqueSurface)
            {
                Background = System.Windows.Media.Brushes.White;
                RootBorder.Background = System.Windows.Media.Brushes.White;
                RootBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
            }

            // Header icon: the configured bitmap, or the themed path.
            if (_cfg.HeaderIcon != null)
            {
                HeaderImage.Source = _cfg.HeaderIcon;
                HeaderImage.Visibility = Visibility.Visible;
                // Exactly one of the bitmap and the themed path is visible.
                HeaderIcon.Visibility = Visibility.Collapsed;
            }
            else
            {
                HeaderIcon.Fill = _theme.HeaderIcon;
                HeaderIcon.Visibility = Visibility.Visible;
                HeaderImage.Visibility = Visibility.Collapsed;
            }

            // Labels.
            PromptText.Foreground = _theme.Text;
            EmailLabel.Foreground = _theme.Text;
            GoodLabel.Foreground = _theme.Text;
            BadLabel.Foreground = _theme.Text;
            WantLabel.Foreground = _theme.Text;

            // Field borders themed.
            if (_cfg.FieldBorderStyle != null)
            {
                EmailBoxBorder.Style = _cfg.FieldBorderStyle;
                GoodBoxBorder.Style = _cfg.FieldBorderStyle;
                BadBoxBorder.Style = _cfg.FieldBorderStyle;
                WantBoxBorder.Style = _cfg.FieldBorderStyle;
            }
            else
            {
                SetField(EmailBoxBorder);
                SetField(GoodBoxBorder);
                SetField(BadBoxBorder);
                SetField(WantBoxBorder);
            }

            // ShowStatus later switches this to ErrorBrush for errors.
            StatusText.Foreground = _theme.TextMuted;

            // Buttons: use the caller's style when given, otherwise the theme brushes.
            if (_cfg.GhostButtonStyle != null) SkipButton.Style = _cfg.GhostButtonStyle;
            else
            {
                SkipButton.Background = System.Windows.Media.Brushes.Transparent;
                SkipButton.BorderBrush = _theme.GhostButtonBorder;
                SkipButton.BorderThickness = new System.Windows.Thickness(1);
                SkipButton.Foreground = _theme.GhostButtonText;
            }
            if (_cfg.PrimaryButtonStyle != null) SubmitButton.Style = _cfg.PrimaryButtonStyle;
            else
            {
                SubmitButton.Background = _theme.PrimaryButton;
                SubmitButton.BorderThickness = new System.Windows.Thickness(0);
                SubmitButton.Foreground = _theme.PrimaryButtonText;
            }

            if (_cfg.CloseButtonStyle != null) CloseButton.Style = _cfg.CloseButtonStyle;
            else
            {
                CloseButton.Background = System.Windows.Media.Brushes.Transparent;
                CloseButton.BorderThickness = new System.Windows.Thickness(0);
                CloseButton.Foreground = _theme.CloseButtonForeground;
                // These hover handlers are attached only when no CloseButtonStyle is given, so
                // with a supplied style no hover colour is set from code.
                CloseButton.MouseEnter += (s, e) => CloseButton.Background = _theme.CloseButtonHover;
                CloseButton.MouseLeave += (s, e) => CloseButton.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        /// <summary>
        /// Default field look: the theme's border and background, a 1px border and 6px rounded
        /// corners.
        /// </summary>
        private void SetField(System.Windows.Controls.Border border)
        {
            border.BorderBrush = _theme.FieldBorder;
            border.Background = _theme.FieldBackground;
            border.BorderThickness = new System.Windows.Thickness(1);
            border.CornerRadius = new System.Windows.CornerRadius(6);
        }

        /// <summary>
        /// Bitmap mode needs both StarEmptyIcon and StarFillIcon; with only one of them set, the
        /// vector star is drawn. Each button's handlers capture that button's own star number, so
        /// both hover and click work with values 1 to 5.
        /// </summary>
        private void BuildStars()
        {
            // FindResource throws if StarButtonStyle is not found in this window's resources or
            // any above it.
            var starTemplateStyle = (System.Windows.Style)FindResource("StarButtonStyle");

            bool useEmbedded = _cfg.StarEmptyIcon != null && _cfg.StarFillIcon != null;

            for (int i = 0; i < 5; i++)
            {
                // A loop-local copy, so each lambda captures its own value rather than the shared
                // loop variable i, which would read 5 after the loop.
                int star = i + 1;

                System.Windows.FrameworkElement glyph;
                if (useEmbedded)
                {
                    // Bitmap-mode: one Image element per star.
                    var img = new System.Windows.Controls.Image
                    {
                        Width = 24,
                        Height = 24,
                        Stretch = Stretch.Uniform,
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true,
                        Source = PickStarIcon(_cfg.StarEmptyIcon, _cfg.StarEmptyIcon2x)
                    };
                    // Smooths the bitmap when it is scaled to fit the 24x24 box.
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                    glyph = img;
                }
                else
                {
                    glyph = new Path
                    {
                        Width = 24,
                        Height = 24,
                        Stretch = Stretch.Uniform,
                        Data = System.Windows.Media.Geometry.Parse(StarGeometryData),
                        Fill = _theme.StarEmpty,
                        Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9C, 0xA3, 0xAF)),
                        StrokeThickness = 0.5,
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true
                    };
                }

                var btn = new System.Windows.Controls.Button
                {
                    Content = glyph,
                    Width = 28,
                    Height = 28,
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    Style = starTemplateStyle
                };

                // Hovering only repaints; only Click changes the committed rating.
                btn.MouseEnter += (s, e) => PreviewRating(star);
                btn.Click += (s, e) => SetRating(star);

                _starButtons[i] = btn;
                StarPanel.Children.Add(btn);
            }

            // Paints every star empty and sets the committed rating to 0.
            SetRating(0);
        }

        // Use the high-resolution star bitmap when the display scale is at least 1.5.
        private System.Windows.Media.ImageSource PickStarIcon(
            System.Windows.Media.ImageSource normal,
            System.Windows.Media.ImageSource high)
        {
            // Example: at 150% scaling M11 is 1.5, so a non-null high image is chosen. At 125%
            // (1.25), the normal image is used.
            if (high != null && GetSystemDpiScale() >= 1.5) return high;
            return normal;
        }

        /// <summary>
        /// Reads the horizontal device scale, M11 of TransformToDevice, which is 1.0 at 96 DPI and
        /// 2.0 at 192. Before this window has a presentation source, the main window's source is
        /// used. An exception or a missing source gives 1.0.
        /// </summary>
        private double GetSystemDpiScale()
        {
            try
            {
                var source = PresentationSource.FromVisual(this)
                    ?? PresentationSource.FromVisual(Application.Current?.MainWindow);
                if (source?.CompositionTarget != null)
                {
                    var m = source.CompositionTarget.TransformToDevice;
                    return m.M11;
                }
            }
            catch { }
            return 1.0;
        }

        private void PreviewRating(int r)
        {
            _hoverRating = r;
            UpdateStarImages(r);
        }

        /// <summary>
        /// Restores the committed rating once the mouse leaves the whole star row, undoing any
        /// hover preview.
        /// </summary>
        private void StarPanel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _hoverRating = 0;
            UpdateStarImages(_rating);
        }

        private void SetRating(int r)
        {
            _rating = r;
            UpdateStarImages(_rating);
        }

        /// <summary>
        /// Stars whose index is below ratingToShow are filled. Example: 3 fills buttons 0 to 2 and
        /// empties 3 and 4. The mode test repeats the one BuildStars used, so the branch matches
        /// the kind of content each button holds.
        /// </summary>
        private void UpdateStarImages(int ratingToShow)
        {
            bool useEmbedded = _cfg.StarEmptyIcon != null && _cfg.StarFillIcon != null;
            for (int i = 0; i < _starButtons.Length; i++)
            {
                if (useEmbedded && _starButtons[i]?.Content is System.Windows.Controls.Image img)
                {
                    img.Source = (i < ratingToShow)
                        ? PickStarIcon(_cfg.StarFillIcon, _cfg.StarFillIcon2x)
                        : PickStarIcon(_cfg.StarEmptyIcon, _cfg.StarEmptyIcon2x);
                }
                else
                {
                    var path = _starButtons[i]?.Content as System.Windows.Shapes.Path;
                    if (path != null)
                    {
                        path.Fill = (i < ratingToShow) ? _theme.StarFill : _theme.StarEmpty;
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Result = Outcome.Cancelled;
            Close();
        }

        private void SkipButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Result = Outcome.Skipped;
            Close();
        }

        private void SubmitButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing is posted and the dialog stays open until a star is picked.
            if (_rating < 1)
            {
                ShowStatus(_pickStarText, isError: true);
                return;
            }

            // Only the email is trimmed; the three free-text boxes are sent exactly as typed.
            var values = new NameValueCollection
            {
                ["uid"] = _cfg.DeviceId,
                ["pid"] = _cfg.ProductId.ToString(),
                ["rate"] = _rating.ToString(),
                ["email"] = (EmailBox.Text ?? "").Trim(),
                ["good"] = GoodBox.Text ?? "",
                ["bad"] = BadBox.Text ?? "",
                ["want"] = WantBox.Text ?? "",
                ["customernm"] = _cfg.CustomerName
            };

            // Set before the post starts, so Result reports Submitted whatever the server answers.
            Result = Outcome.Submitted;
            // The upload runs on its own thread so the window can close at once. With
            // ForceExitOnSubmit, this foreground thread keeps the process alive until the post
            // ends and then exits it with code 0.
            var thread = new Thread(() =>
            {
                try { SubmitFireAndForget(values); }
                finally
                {
                    if (ForceExitOnSubmit)
                    {
                        try { Environment.Exit(0); } catch { }
                    }
                }
            }) { IsBackground = !ForceExitOnSubmit, Name = "RatingSubmit" };
            thread.Start();
            // Close does not wait for the upload; the thread carries on after the window is gone.
            Close();
        }

        private void ShowStatus(string text, bool isError)
        {
            StatusText.Text = text;
            StatusText.Visibility = Visibility.Visible;
            StatusText.Foreground = isError ? _theme.ErrorBrush : _theme.TextMuted;
        }

        /// <summary>
        /// Posts once and only writes a log line. The line says ok with uid and rate, not
        /// successful with the raw body when IsOk rejects it, or failed with the exception. Nothing
        /// is reported back to the window.
        /// </summary>
        private void SubmitFireAndForget(NameValueCollection values)
        {
            try
            {
                // Advertise TLS 1.2 explicitly.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
            }
            catch { }

            // HTTPS POST only: a failure is logged, never resent over plain HTTP.
            UploadResult strict = TryUpload(HttpsUrl, values);
            CloudLog.Write("Rating",
                "POST (https, strict) " + (strict.Ok
                    ? (IsOk(strict.Body) ? "ok: " + Summary(values)
                                         : "not successful: body=" + strict.Body)
                    : "failed: " + strict.Error));
        }

        private static string Summary(NameValueCollection v)
        {
            return "uid=" + v["uid"] + " rate=" + v["rate"];
        }

        /// <summary>
        /// Never throws: any exception, including a timeout, is stored in Error with Ok left false.
        /// Ok being true only means a response body arrived, not that the server accepted the
        /// rating.
        /// </summary>
        private static UploadResult TryUpload(string url, NameValueCollection values)
        {
            var result = new UploadResult();
            try
            {
                using (var wc = new TimeoutWebClient { Encoding = Encoding.UTF8, TimeoutMs = 8000 })
                {
                    byte[] respBytes = wc.UploadValues(url, values);
                    result.Body = Encoding.UTF8.GetString(respBytes);
                    result.Ok = true;
                }
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }
            return result;
        }

        private static bool IsOk(string body)
        {
            // Success means the body contains an err field with an empty string value, matched as
            // exact text. Example: {"err":""} passes, but {"err":"bad"} or a body with a space
            // after the colon does not.
            return body != null && body.IndexOf("\"err\":\"\"", StringComparison.Ordinal) >= 0;
        }

        private sealed class UploadResult
        {
            public bool Ok;
            public string Body;
            public Exception Error;
        }

        /// <summary>
        /// Applies TimeoutMs both to the whole request and, for HTTP requests, to each stream read
        /// or write, so a stalled response also ends after about that long.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            public int TimeoutMs { get; set; } = 8000;

            protected override WebRequest GetWebRequest(Uri address)
            {
                var req = base.GetWebRequest(address);
                if (req != null)
                {
                    req.Timeout = TimeoutMs;
                    var http = req as HttpWebRequest;
                    if (http != null) http.ReadWriteTimeout = TimeoutMs;
                }
                return req;
            }
        }
    }
}
