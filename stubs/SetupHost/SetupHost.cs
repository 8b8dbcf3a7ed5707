// Stands in for DaldaTro_Setup_4.0.0.exe, the setup program, which is not part of this project: it
// answers the interface's --info, --choose-folder and --install calls from the folder `package` beside it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DaldaTro.Premium {
    static class SetupHost {
        static readonly string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package");
        static readonly string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed.txt");

        [STAThread]
        static void Main(string[] args) {
            if (args[0] == "--info") Write(args[1], Info());
            else if (args[0] == "--choose-folder") Choose(args[1], args[2]);
            else if (args[0] == "--install") Install(args[1], args[2], args.Skip(3).ToArray());
        }

        static HostInfo Info() {
            var present = Directory.Exists(package);
            var files = present ? Directory.GetFiles(package, "*", SearchOption.AllDirectories) : new string[0];
            var ids = Installed();
            return new HostInfo {
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                packagePresent = present,
                clientBytes = files.Sum(file => new FileInfo(file).Length),
                fileCount = files.Length,
                components = (present ? Directory.GetDirectories(package) : new string[0]).Select(Path.GetFileName)
                    .Select(id => new ComponentState { id = id, name = id, installed = ids.Contains(id) }).ToArray()
            };
        }

        static void Choose(string file, string folder) {
            using (var dialog = new FolderBrowserDialog { SelectedPath = folder }) {
                var selected = dialog.ShowDialog() == DialogResult.OK;
                Write(file, new FolderResult { selected = selected, path = selected ? dialog.SelectedPath : null });
            }
        }

        static void Install(string folder, string statusFile, string[] ids) {
            try {
                var files = Directory.GetFiles(package).Concat(ids.SelectMany(id =>
                    Directory.GetFiles(Path.Combine(package, id), "*", SearchOption.AllDirectories)))
                    .Select(file => file.Substring(package.Length + 1)).ToArray();
                for (var i = 0; i < files.Length; i++) {
                    var target = Path.Combine(folder, files[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(package, files[i]), target, true);
                    Write(statusFile, new Status { phase = "Copying " + files[i], progress = (i + 1.0) / files.Length });
                }
                File.AppendAllLines(installed, ids.Except(Installed()));
                Write(statusFile, new Status { phase = "Installed", progress = 1, finished = true, success = true });
            } catch (Exception error) {
                Write(statusFile, new Status { phase = "Failed", finished = true, error = error.Message });
            }
        }

        static string[] Installed() {
            return File.Exists(installed) ? File.ReadAllLines(installed) : new string[0];
        }

        // Written whole to a side file first, so the interface never reads half of it.
        static void Write(string file, object value) {
            File.WriteAllText(file + ".tmp", new JavaScriptSerializer().Serialize(value));
            if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
            else File.Move(file + ".tmp", file);
        }
    }
}
