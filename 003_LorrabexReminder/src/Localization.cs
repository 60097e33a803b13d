using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace LorrabexReminder
{
    /// <summary>
    /// UI strings from the language files shipped inside the app (Languages/&lt;code&gt;.json, one
    /// flat key/text object each). English is loaded until LoadLanguage picks another language.
    /// </summary>
    public static class Localization
    {
        private static Dictionary<string, string> _strings = Read("en");

        public static string CurrentLanguage { get; private set; } = "en";

        public static bool IsRightToLeft { get; private set; }

        /// <summary>A key with no text in the loaded language is returned as it is.</summary>
        public static string GetString(string key)
            => _strings.TryGetValue(key, out var text) ? text : key;

        /// <summary>The OS UI language ("pt-BR", else "pt") when a file for it ships, else "en".</summary>
        public static string DetectSystemLanguage()
        {
            var ui = CultureInfo.CurrentUICulture;
            foreach (var code in new[] { ui.Name, ui.TwoLetterISOLanguageName })
                if (!string.IsNullOrEmpty(code) && Read(code) != null) return code;
            return "en";
        }

        /// <summary>Loads the language's strings; a language with no file loads English.</summary>
        public static void LoadLanguage(string code)
        {
            var strings = string.IsNullOrEmpty(code) ? null : Read(code);
            if (strings == null) { code = "en"; strings = Read(code); }
            _strings = strings;
            CurrentLanguage = code;
            try { IsRightToLeft = new CultureInfo(code).TextInfo.IsRightToLeft; }
            catch (CultureNotFoundException) { IsRightToLeft = false; }
        }

        private static Dictionary<string, string> Read(string code)
        {
            using var stream = typeof(Localization).Assembly.GetManifestResourceStream("Languages." + code + ".json");
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }
    }
}
