using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LorrabexCloudStub;

namespace LorrabexReminder.Tests
{
    internal static class TestPaths
    {
        /// <summary>
        /// Points the app-data folder (settings, reminders, logs, sync state) at a temporary
        /// folder before any test touches AppPaths, and fixes the culture the texts are read in.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var root = NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Environment.SetEnvironmentVariable("APPDATA", root);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>Starts the stand-in servers on a free port, with a data folder of their own.</summary>
        public static CloudStub StartStub(out string dataDir)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            dataDir = NewFolder();
            var stub = new CloudStub(port, dataDir);
            stub.Start();
            return stub;
        }

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lorrabex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
