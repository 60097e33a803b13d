using System.Collections.Generic;

namespace LorrabexReminder
{
    internal static class JsonDefaults
    {
        /// <summary>
        /// Shared serializer settings: indented output, null members left out, and enums written as
        /// their names.
        /// </summary>
        public static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };
    }

    public class FileContainer
    {
        /// <summary>
        /// Root object of the saved file; the schema number tags the file layout.
        /// </summary>
        public int schema = 1;
        public string appVersion = "";
        public string deviceId = "";
        public string savedAt = "";
        public List<Reminder> reminders = new List<Reminder>();
    }
}
