/*
 * Startup and helper code for a WPF window: it loads the merged theme, reads command-line
 * switches, builds SetupWindow and, in preview modes, drives a self-test or capture before
 * exiting. Shared helpers cover JSON through one configured serializer, embedded resources, atomic
 * file writes and launching processes with quoted arguments. The report path is worked out before
 * anything can fail, so startup errors can go to a JSON error file instead of a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;

namespace DaldaTro.Premium {
    internal static class Program {
        internal static JavaScriptSerializer Json() {
            // Raises the default limits so inputs up to 32 MiB and 128 levels of nesting
            // deserialize.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 };
        }
        internal static Stream Resource(string name) {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                ?? throwMissing(name);
        }
        static Stream throwMissing(string name) {
            throw new InvalidDataException("Missing resource: " + name);
        }
        internal static T ResourceJson<T>(string name) {
            using (var reader = new StreamReader(Resource(name), Encoding.UTF8)) {
                return Json().Deserialize<T>(reader.ReadToEnd());
            }
        }
        internal static T ReadJson<T>(string file) {
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(input, Encoding.UTF8)) {
                return Json().Deserialize<T>(reader.ReadToEnd());
            }
        }
        internal static void WriteJson(string file, object value) {
            var directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Writing to a sibling .tmp file and then replacing means readers see the old or the
            // new whole file, never a partial one.
            var temporary = file + ".tmp";
            // The encoder is created without a byte-order mark.
            File.WriteAllText(temporary, Json().Serialize(value), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
        }
        internal static string Quote(string value) {
            var builder = new StringBuilder("\"");
            var slashes = 0;
            foreach (var ch in value) {
                if (ch == '\\') { slashes += 1; continue; }
                // Backslashes are literal unless a quote follows; before a quote each is doubled
                // and one more escapes the quote, so a\"b becomes "a\\\"b".
                builder.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                builder.Append(ch);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\". An empty value becomes "".
            builder.Append('\\', slashes * 2);
            return builder.Append('"').ToString();
        }
        internal static Process Start(string file, IEnumerable<string> args, bool elevate) {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(Quote))) {
                // The runas verb only works through the shell, so elevation turns on
                // UseShellExecute, and only a non-shell start can suppress the console window.
                UseShellExecute = elevate,
                CreateNoWindow = !elevate,
                WorkingDirectory = Path.GetDirectoryName(file),
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (elevate) info.Verb = "runas";
            return Process.Start(info);
        }
        [STAThread]
        public static int Main(string[] args) {
            var selfTestIndex = Array.IndexOf(args, "--ui-self-test");
            var captureIndex = Array.IndexOf(args, "--capture-ui");
            string output = null;
            // Self-test output is a file path; capture output is a report file inside the given
            // folder. The error report is written to this path plus .error.json.
            if (selfTestIndex >= 0 && selfTestIndex + 1 < args.Length) {
                output = args[selfTestIndex + 1];
            } else if (captureIndex >= 0 && captureIndex + 1 < args.Length) {
                output = Path.Combine(args[captureIndex + 1], "capture-report.json");
            }
            try {
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // The theme is merged before the window is built so its resources resolve when it
                // loads.
                using (var resource = Resource("Theme.xaml")) {
                    app.Resources.MergedDictionaries.Add(
                        (ResourceDictionary)System.Windows.Markup.XamlReader.Load(resource));
                }
                var list = args.ToList();
                string host = null;
                var hostIndex = list.IndexOf("--host");
                if (hostIndex >= 0 && hostIndex + 1 < list.Count) {
                    host = Path.GetFullPath(list[hostIndex + 1]);
                    // The switch and its value are removed from the list used for all later
                    // lookups.
                    list.RemoveRange(hostIndex, 2);
                }
                var preview = list.Contains("--preview") || list.Contains("--capture-ui")
                    || list.Contains("--ui-self-test");
                if (!Environment.Is64BitProcess) throw new InvalidOperationException("The x64 interface must run in a 64-bit process.");
                // Without a host path, only the three preview switches allow the window to open.
                if (host == null && !preview) throw new InvalidDataException("Open DaldaTro_Setup_4.0.0.exe.");
                var ui = new SetupWindow(host, preview);
                app.MainWindow = ui.Window;
                ui.Window.Loaded += async (sender, eventArgs) => {
                    try {
                        var languageIndex = list.IndexOf("--locale");
                        if (languageIndex >= 0 && languageIndex + 1 < list.Count)
                            ui.SelectLanguage(list[languageIndex + 1]);
                        var pageIndex = list.IndexOf("--page");
                        // A page is honored only in preview and only for indexes 0 through 5.
                        if (preview && pageIndex >= 0 && pageIndex + 1 < list.Count
                            && int.TryParse(list[pageIndex + 1], out var page)
                            && page >= 0 && page < 6) ui.ShowPage(page);
                        var verifyIndex = list.IndexOf("--ui-self-test");
                        var captureFrameIndex = list.IndexOf("--capture-ui");
                        // Self-test wins over capture when both are given; either one closes the
                        // app with code 0 when done, while plain preview leaves the window open.
                        if (verifyIndex >= 0 && verifyIndex + 1 < list.Count) {
                            output = list[verifyIndex + 1];
                            await ui.VerifyAsync(output);
                            app.Shutdown(0);
                        } else if (captureFrameIndex >= 0 && captureFrameIndex + 1 < list.Count) {
                            output = Path.Combine(list[captureFrameIndex + 1], "capture-report.json");
                            await ui.CaptureAsync(list[captureFrameIndex + 1]);
                            app.Shutdown(0);
                        }
                    } catch (Exception failure) {
                        // Failures after load happen inside the running dispatcher, so they are
                        // reported here and exit with code 1.
                        if (output != null) WriteJson(output + ".error.json", new { ok = false, error = failure.ToString() });
                        app.Shutdown(1);
                    }
                };
                return app.Run(ui.Window);
            } catch (Exception error) {
                if (output != null) WriteJson(output + ".error.json", new { ok = false, error = error.ToString() });
                else System.Windows.MessageBox.Show(error.Message, "DaldaTro PRO", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
