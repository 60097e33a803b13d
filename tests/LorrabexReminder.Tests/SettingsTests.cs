using System.IO;
using Xunit;

namespace LorrabexReminder.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AnUnreadableSettingsFileIsNotReplacedByDefaults()
        {
            // Loaded first, as at start, so no other test's first load writes the file meanwhile.
            _ = UserSettings.Current;
            const string cutShort = "{ \"Theme\": \"Dark\", \"DeviceId\": \"{6B29FC40-CA47-1067-B31D-00DD010662DA}\",";
            File.WriteAllText(AppPaths.SettingsFile, cutShort);

            Assert.Equal("Beige", UserSettings.Load().Theme);
            Assert.Equal(cutShort, File.ReadAllText(AppPaths.SettingsFile));
        }
    }
}
