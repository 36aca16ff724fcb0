/*
 * Entry point that allows one instance per session through a named mutex. It then either checks an
 * installation and returns an exit code, or runs the WPF main window. Startup failures are logged,
 * and a message box is shown only outside verification mode. RuntimePaths gives the base directory
 * and the portable switch. Telemetry posts single events to an optional configured endpoint and
 * never lets a failure escape.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorriVel.Imager.Core;

namespace TorriVel.Imager.Windows {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // The Local\ prefix scopes the mutex to the current session. owns is false when
            // another process already holds it.
            using (var mutex = new Mutex(true, @"Local\TorriVel-Imager-Native", out bool owns)) {
                // This return comes before the try block, so ReleaseMutex in finally is never
                // called on a mutex this process does not own. That call would throw.
                if (!owns) {
                    MessageBox.Show("TorriVel Imager is already running.\nTorriVel Imager 已在运行。");
                    return 1;
                }
                try {
                    HardwareProbe.EnsureX64();
                    // Verification mode runs the theme build, the catalogue signature check, a
                    // helper target listing and a hardware read in order. The first exception goes
                    // to the catch and returns 1, with no message box, and success returns 0.
                    if (args.Contains("--verify-installation")) {
                        UiTheme.Verify();
                        string config = Path.Combine(RuntimePaths.Directory, "configuration");
                        var settings = JsonData.Parse(File.ReadAllText(Path.Combine(config, "catalogue-config.json")), 3145728).ToObject<CatalogueConfiguration>();
                        SignedCatalogue.Verify(File.ReadAllText(Path.Combine(config, "catalogue-bundled.json")), settings);
                        new HelperClient().ListTargetsAsync(CancellationToken.None).GetAwaiter().GetResult();
                        // Read the hardware too, so a probing failure fails verification here
                        // rather than on the page.
                        HardwareProbe.Read();
                        return 0;
                    }
                    var app = new Application();
                    // UI-thread exceptions are logged and marked handled so the window stays open
                    // instead of the process ending.
                    app.DispatcherUnhandledException += (_, eventArgs) => {
                        Diagnostics.Error("ui", eventArgs.Exception);
                        MessageBox.Show("The operation could not be completed. Please open the diagnostic log.\n操作未能完成，请打开诊断日志。",
                            "TorriVel Imager");
                        eventArgs.Handled = true;
                    };
                    return app.Run(new MainWindow());
                } catch (Exception error) {
                    Diagnostics.Error("startup", error);
                    if (!args.Contains("--verify-installation"))
                        MessageBox.Show(error.Message, "TorriVel Imager", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 1;
                } finally {
                    // Runs on every path after ownership is confirmed: verification, normal exit
                    // and startup failure.
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    static class RuntimePaths {
        public static string Directory => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Reads the command line again on every access rather than caching it.
        /// </summary>
        public static bool Portable => Environment.GetCommandLineArgs().Contains("--portable");
    }

    // Sends usage events only when the configuration names an endpoint; any failure stays silent.
    static class Telemetry {
        /// <summary>
        /// Created once per process, so every event sent in one run shares the same session id.
        /// </summary>
        static readonly string Session = Guid.NewGuid().ToString();

        public static async Task RecordAsync(string name, string outcome, string stage, string variantId, string catalogueVersion) {
            try {
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<CatalogueConfiguration>(
                    File.ReadAllText(Path.Combine(RuntimePaths.Directory,
                        "configuration", "catalogue-config.json")));
                // A missing configuration or an empty TelemetryUrl means nothing is sent. Any
                // exception, including a failed URL check or network error, is swallowed by the
                // empty catch.
                if (string.IsNullOrEmpty(settings?.TelemetryUrl)) return;
                var endpoint = SecureHttp.HttpsUri(settings.TelemetryUrl);
                // Redirects are refused and each post is limited to three seconds. Null fields
                // such as a missing variant are left out of the JSON. The response body is never
                // read.
                using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) })
                using (var content = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new {
                    schemaVersion = 1, session = Session, sentAt = DateTimeOffset.UtcNow, events = new[] { new {
                        id = Guid.NewGuid().ToString(), time = DateTimeOffset.UtcNow,
                        version = "0.8.1", windows = Environment.OSVersion.Version.ToString(),
                        catalogue = catalogueVersion,
                        name, outcome, stage, variant = variantId
                    } }
                }, new Newtonsoft.Json.JsonSerializerSettings {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                }), System.Text.Encoding.UTF8, "application/json"))
                    using (var response = await client.PostAsync(endpoint, content).ConfigureAwait(false)) { }
            } catch { }
        }
    }
}
