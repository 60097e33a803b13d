namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Configuration object passed to <see cref="RatingDialog"/>.
    /// </summary>
    public sealed class RatingDialogConfig
    {
        /// <summary>Product id sent with the rating -- default 5.</summary>
        public int ProductId { get; set; } = 5;

        /// <summary>Device id sent with the rating.</summary>
        public string DeviceId { get; set; } = "";

        /// <summary>Customer display name. May be empty.</summary>
        public string CustomerName { get; set; } = "";

        /// <summary>Headline asking for the rating.</summary>
        public string Prompt { get; set; } = "How would you rate your experience with this product?";

        /// <summary>Label of the optional email field.</summary>
        public string EmailLabel { get; set; } = "Email (optional)";

        /// <summary>Optional 'what did you love' field.</summary>
        public string GoodLabel { get; set; } = "What do you like?";
        /// <summary>Optional 'what fell short' field.</summary>
        public string BadLabel { get; set; } = "What could be better?";
        /// <summary>Optional 'feature request' field.</summary>
        public string WantLabel { get; set; } = "What feature do you want?";

        /// <summary>
        /// Caption of the button that closes the dialog with Outcome.Skipped and sends nothing.
        /// </summary>
        public string SkipText { get; set; } = "Skip";
        /// <summary>
        /// Caption of the button that posts the rating. With no star picked it shows PickStarText
        /// instead. With ForceExitOnSubmit left true, the application exits once the POST finishes
        /// or fails.
        /// </summary>
        public string SubmitText { get; set; } = "Submit";

        /// <summary>Shown in the status line when the user clicks Submit with
        /// no star.</summary>
        public string PickStarText { get; set; } = "Please select a star rating.";

        /// <summary>Colours used by the dialog. Defaults to
        /// <see cref="RatingTheme.DefaultLight"/>.</summary>
        public RatingTheme Theme { get; set; } = RatingTheme.DefaultLight;

        /// <summary>Optional header icon. Null falls back to the in-template
        /// path tinted with <see cref="RatingTheme.HeaderIcon"/>.</summary>
        public System.Windows.Media.ImageSource HeaderIcon { get; set; } = null;

        /// <summary>Optional override for the Submit button's style.</summary>
        public System.Windows.Style PrimaryButtonStyle { get; set; } = null;

        /// <summary>Optional override for the Skip button's style.</summary>
        public System.Windows.Style GhostButtonStyle { get; set; } = null;

        /// <summary>Optional override for the textarea border style.</summary>
        public System.Windows.Style FieldBorderStyle { get; set; } = null;

        /// <summary>Optional override for the close (X) button.</summary>
        public System.Windows.Style CloseButtonStyle { get; set; } = null;

        /// <summary>Optional. Forces an opaque white surface and a light grey
        /// border regardless of the theme.</summary>
        public bool ForceOpaqueSurface { get; set; } = false;

        /// <summary>Optional bitmap for empty stars.</summary>
        public System.Windows.Media.ImageSource StarEmptyIcon { get; set; } = null;

        /// <summary>Optional high-resolution bitmap for empty stars, used only when the
        /// screen DPI scale is >= 1.5.</summary>
        public System.Windows.Media.ImageSource StarEmptyIcon2x { get; set; } = null;

        /// <summary>Optional bitmap for filled stars.</summary>
        public System.Windows.Media.ImageSource StarFillIcon { get; set; } = null;

        /// <summary>Optional high-resolution bitmap for filled stars.</summary>
        public System.Windows.Media.ImageSource StarFillIcon2x { get; set; } = null;
    }
}
