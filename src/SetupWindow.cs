/*
 * Runs a borderless six-page setup wizard that drives an external setup program, the host, whose
 * answers come back as JSON files. The constructor asks the host for package info and adds the
 * pages in a fixed order, and that order is the page number ShowPage and the Next handler switch
 * on. ShowPage switches pages and recomputes Back and Next, so checkbox and text events call it
 * again to refresh them. Install starts the host and polls its status file. With no host, as in
 * preview, the pages show without running anything, and VerifyAsync and CaptureAsync step through
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DaldaTro.Premium {
    public sealed class SetupWindow {
        /// <summary>
        /// Null in preview, and each use is guarded: info is not asked for, Browse is disabled and
        /// Install returns early.
        /// </summary>
        readonly string host;
        readonly HostInfo info;
        /// <summary>
        /// The constructor opens on rules[0], so the resource needs at least one document.
        /// </summary>
        readonly RulesDocument[] rules = Program.ResourceJson<RulesDocument[]>("Rules.json");
        readonly List<StackPanel> pages = new List<StackPanel>();
        readonly Grid middle = new Grid { Margin = new Thickness(24, 60, 24, 64) };
        readonly ComboBox languages = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left };
        readonly StackPanel sections = new StackPanel();
        readonly CheckBox accept = new CheckBox { Content = "I accept the rules" };
        readonly TextBox folderBox = new TextBox { Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DaldaTro PRO") };
        readonly List<CheckBox> components = new List<CheckBox>();
        readonly TextBlock phase = Text(null), result = Text(null);
        /// <summary>
        /// Status progress arrives as a fraction, so with Maximum 1 a value of 0.25 fills a quarter
        /// of the bar.
        /// </summary>
        readonly ProgressBar progress = new ProgressBar { Maximum = 1, Height = 18 };
        readonly Button back = Styled(new Button { Content = "Back" }, "NavButton");
        readonly Button next = Styled(new Button(), "NavButton");
        RulesDocument document;
        int page;

        public Window Window { get; }

        public SetupWindow(string host, bool preview) {
            // Preview, capture and self-test show the pages without ever starting the setup.
            this.host = host = preview ? null : host;
            // Blocking here does not deadlock, because Ask waits inside Task.Run and needs no
            // dispatcher turn to finish.
            info = host == null ? new HostInfo() : Ask<HostInfo>("--info").GetAwaiter().GetResult();
            var panel = new RoundedPanel();
            panel.SetResourceReference(Panel.BackgroundProperty, "PanelBrush");
            Window = new Window {
                Title = "DaldaTro PRO", Width = 640, Height = 440, ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                Content = panel
            };
            panel.MouseLeftButtonDown += (sender, e) => Window.DragMove();
            panel.Children.Add(Styled(new TextBlock { Text = "DaldaTro PRO" }, "TitleText"));
            var close = new Button { Content = "✕", Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            close.Click += (sender, e) => Window.Close();
            panel.Children.Add(close);
            panel.Children.Add(middle);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 18, 24, 18),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
            buttons.Children.Add(back);
            buttons.Children.Add(next);
            panel.Children.Add(buttons);

            var heading = Text("DaldaTro PRO " + info.version);
            heading.FontWeight = FontWeights.Bold;
            languages.ItemsSource = rules.Select(rule => rule.locale).ToList();
            languages.SelectionChanged += (sender, e) => SelectLanguage((string)languages.SelectedItem);
            // With 1048576 bytes per MB, 5242880 client bytes show as 5.0 MB.
            AddPage(heading, Text($"{info.clientBytes / 1048576.0:0.0} MB, {info.fileCount} files"), languages);
            // ShowPage keeps Next disabled on this page in that case, and this line says why.
            if (host != null && !info.packagePresent)
                pages[0].Children.Add(Text("The installation package is missing beside the setup."));

            accept.Checked += (sender, e) => ShowPage(page);
            accept.Unchecked += (sender, e) => ShowPage(page);
            AddPage(new ScrollViewer { Content = sections, Height = 230 }, accept);

            folderBox.TextChanged += (sender, e) => ShowPage(page);
            var browse = Styled(new Button { Content = "Browse…", IsEnabled = host != null,
                HorizontalAlignment = HorizontalAlignment.Left }, "NavButton");
            // The host shows the dialog, and the await resumes on the dispatcher, so the text box
            // is set on the UI thread; a cancelled dialog leaves the text as it was.
            browse.Click += async (sender, e) => {
                var chosen = await Ask<FolderResult>("--choose-folder", folderBox.Text);
                if (chosen.selected) folderBox.Text = chosen.path;
            };
            AddPage(Text("Install folder"), folderBox, browse);

            // A missing component list gives an empty page, and Tag keeps each component id for
            // Install.
            foreach (var component in info.components ?? new ComponentState[0])
                components.Add(new CheckBox { Content = component.name, Tag = component.id, IsChecked = component.installed });
            AddPage(components.ToArray());
            // Pages run welcome 0, rules 1, folder 2, components 3, progress 4 and result 5; the
            // numbers in ShowPage and the Next handler follow this order of AddPage calls.
            AddPage(phase, progress);
            AddPage(result);

            back.Click += (sender, e) => ShowPage(page - 1);
            next.Click += (sender, e) => {
                if (page == 5) Window.Close();
                else if (page == 3) Install();
                else ShowPage(page + 1);
            };
            SelectLanguage(rules[0].locale);
            ShowPage(0);
        }

        /// <summary>
        /// The match ignores case, so "EN" selects "en"; an unknown locale throws before anything
        /// changes.
        /// </summary>
        public void SelectLanguage(string locale) {
            var index = Array.FindIndex(rules, rule => string.Equals(rule.locale, locale, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new ArgumentException("Unknown locale: " + locale, nameof(locale));
            document = rules[index];
            sections.Children.Clear();
            foreach (var section in document.sections) {
                var block = Text(null);
                block.Inlines.Add(new Bold(new Run(section.title)));
                block.Inlines.Add(new LineBreak());
                block.Inlines.Add(new Run(section.text));
                sections.Children.Add(block);
            }
            // Setting the index raises SelectionChanged, which calls back here with the same
            // locale; that call sets the same index, which raises no event, so the recursion stops
            // there.
            languages.SelectedIndex = index;
        }

        public void ShowPage(int page) {
            this.page = page;
            for (var i = 0; i < pages.Count; i++)
                pages[i].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed;
            // Back works only on pages 1 to 3: nothing comes before page 0, and the install pages
            // cannot be stepped back from.
            back.IsEnabled = page > 0 && page < 4;
            // Next is blocked on page 0 when the host lacks its package, on page 1 until the rules
            // are accepted, on page 2 while the folder is blank ("  " trims to length 0) and on
            // page 4 while the install runs.
            next.IsEnabled = page == 0 ? host == null || info.packagePresent
                : page == 1 ? accept.IsChecked == true
                : page == 2 ? folderBox.Text.Trim().Length > 0
                : page != 4;
            next.Content = page == 3 ? "Install" : page == 5 ? "Close" : "Next";
        }

        /// <summary>
        /// Shows every page in every locale and records whether each one laid out with a nonzero
        /// size; page 1 must also hold one block per section. The sizes stay zero until the window
        /// is shown, so the window has to be open first. The last locale and page stay selected
        /// afterwards.
        /// </summary>
        public async Task VerifyAsync(string output) {
            var checks = new List<object>();
            var ok = true;
            foreach (var rule in rules) {
                SelectLanguage(rule.locale);
                for (var i = 0; i < pages.Count; i++) {
                    ShowPage(i);
                    await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                    var shown = pages[i].IsVisible && pages[i].ActualWidth > 0 && pages[i].ActualHeight > 0
                        && (i != 1 || sections.Children.Count == rule.sections.Length);
                    ok &= shown;
                    checks.Add(new { locale = rule.locale, page = i, ok = shown });
                }
            }
            Program.WriteJson(output, new { ok, checks });
        }

        /// <summary>
        /// Saves every page of the current locale as page-0.png onward, plus a report that names
        /// that locale.
        /// </summary>
        public async Task CaptureAsync(string folder) {
            Directory.CreateDirectory(folder);
            var files = new List<string>();
            var content = (FrameworkElement)Window.Content;
            for (var i = 0; i < pages.Count; i++) {
                ShowPage(i);
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                // At 96 dpi one device-independent unit is one pixel, so the 640 by 440 window
                // gives a 640 by 440 image.
                var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                bitmap.Render(content);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                var file = Path.Combine(folder, $"page-{i}.png");
                using (var stream = File.Create(file)) encoder.Save(stream);
                files.Add(file);
            }
            Program.WriteJson(Path.Combine(folder, "capture-report.json"), new { ok = true, locale = document.locale, files });
        }

        /// <summary>
        /// The Next click starts this on the dispatcher, and each await returns there, so the loop
        /// updates the UI on its own thread.
        /// </summary>
        async void Install() {
            ShowPage(4);
            // In preview there is no host to install with, so the page is only shown.
            if (host == null) return;
            try {
                var file = TemporaryFile();
                var ids = components.Where(box => box.IsChecked == true).Select(box => (string)box.Tag);
                Status status = null;
                // After the command, the host gets the folder, then the status file it writes,
                // then the checked component ids.
                using (var process = Program.Start(host, new[] { "--install", folderBox.Text, file }.Concat(ids), true)) {
                    while (status == null || !status.finished) {
                        // Exit is read before the file, so a status written just before the host
                        // exits is still read once before the loop breaks.
                        var exited = process.HasExited;
                        if (File.Exists(file)) {
                            status = Program.ReadJson<Status>(file);
                            phase.Text = status.phase;
                            progress.Value = status.progress;
                        }
                        if (exited) break;
                        await Task.Delay(200);
                    }
                }
                // No status, or one never marked finished, means the host stopped early; a failed
                // install shows the host's error text.
                result.Text = status == null || !status.finished ? "The setup stopped before it finished."
                    : status.success ? $"DaldaTro PRO is installed in {folderBox.Text}." : status.error;
            } catch (Exception failure) {
                result.Text = failure.Message;
            }
            ShowPage(5);
        }

        // The answer file follows the first argument; the wait runs off the dispatcher.
        Task<T> Ask<T>(params string[] args) {
            var file = TemporaryFile();
            // For example, Ask("--choose-folder", path) passes --choose-folder, the answer file,
            // then path; args must hold at least the command.
            var process = Program.Start(host, new[] { args[0], file }.Concat(args.Skip(1)), false);
            return Task.Run(() => {
                using (process) process.WaitForExit();
                return Program.ReadJson<T>(file);
            });
        }

        static string TemporaryFile() {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        }

        void AddPage(params UIElement[] children) {
            var page = new StackPanel { Visibility = Visibility.Collapsed };
            foreach (var child in children) page.Children.Add(child);
            middle.Children.Add(page);
            pages.Add(page);
        }

        static TextBlock Text(string text) {
            return Styled(new TextBlock { Text = text }, "BodyText");
        }

        static T Styled<T>(T element, string style) where T : FrameworkElement {
            element.SetResourceReference(FrameworkElement.StyleProperty, style);
            return element;
        }
    }
}
