/*
 * Holds the fixed product strings (titles, format patterns, contact and web links, file-dialog
 * filters) plus the version read from the executing assembly at runtime.
 */
using System.Reflection;

namespace LorrabexReminder
{
    /// <summary>Centralized copyright, version, and support URLs.</summary>
    public static class Branding
    {
        public const string AppTitle = "Lorrabex Reminder";
        /// <summary>
        /// The {0} slots are filled through string.Format; the about dialog, for instance, passes
        /// AppVersion into AboutVersion.
        /// </summary>
        public const string ReminderWindowTitle = "Lorrabex Reminder ({0})";
        public const string AboutVersion = "Version {0}";
        public const string AboutCopyright = "Copyright © {0} DraroRex.com. All rights reserved.";

        /// <summary>Unified copyright line.</summary>
        public const string Copyright = "Copyright© 2006-2026 DraroRex. All rights reserved";

        /// <summary>Support email.</summary>
        public const string AboutSupportEmail = "support@vendor.example";

        /// <summary>Official website.</summary>
        public const string AboutWebsiteUrl = "www.vendor.example";
        public const string AboutWhatsNewUrl = "https://www.vendor.example/blog.html";
        public const string AboutHelpCenterUrl = "https://www.vendor.example/reminder.html";
        public const string AboutCommunityForumUrl = "https://forum.vendor.example";
        public const string AboutPrivacyPolicyUrl = "https://www.vendor.example/privacy.html";
        public const string AboutEULAUrl = "https://www.vendor.example/eula.html";
        public const string AboutUninstallGuideUrl = "https://www.vendor.example/how-to-uninstall-product.html";

        /// <summary>
        /// Filters are pipe-separated pairs of description and pattern for file dialogs. The
        /// combined first entry of the next filter shows both extensions by default.
        /// </summary>
        public const string FileFilterWrm = "Lorrabex Reminder backup (*.wrm)|*.wrm|All files (*.*)|*.*";
        public const string FileFilterWrmOrDat = "Lorrabex Reminder files (*.wrm;*.dat)|*.wrm;*.dat|Lorrabex Reminder backup (*.wrm)|*.wrm|Legacy data (*.dat)|*.dat|All files (*.*)|*.*";
        public const string DefaultExportFileName = "reminders.wrm";

        public static string AppVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // Falls back to a fixed string when the assembly name carries no version. The
                // value is read anew on every access.
                return v != null ? v.ToString() : "1.0.0.0";
            }
        }
    }
}
