/*
 * Checks Program's argument quoting, its JSON writing and reading, and the two embedded resources
 * Rules.json and Theme.xaml, with each test calling Program directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DaldaTro.Premium.Tests {
    public class ProgramTests {
        [Fact]
        public void QuoteKeepsEveryArgumentWhole() {
            // Input a\"b gives "a\\\"b": the backslash before the quote doubles and the quote gets
            // its own backslash.
            Assert.Equal("\"a\\\\\\\"b\"", Program.Quote("a\\\"b"));
            // Input c:\dir\ gives "c:\dir\\": only the trailing backslash doubles, so the closing
            // quote still ends the argument.
            Assert.Equal("\"c:\\dir\\\\\"", Program.Quote("c:\\dir\\"));
            Assert.Equal("\"a b\"", Program.Quote("a b"));
            Assert.Equal("\"\"", Program.Quote(""));
        }

        [Fact]
        public void WriteJsonReplacesTheFileWholeAndReadJsonSharesIt() {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, "status.json");
            // The folder is never created here, so WriteJson has to create it.
            Program.WriteJson(file, new Status { phase = "Copying", progress = 0.5 });
            Program.WriteJson(file, new Status { phase = "Done", progress = 1, finished = true, success = true });
            // 0xEF would open a UTF-8 byte order mark, so the text must be written without one.
            Assert.NotEqual(0xEF, File.ReadAllBytes(file)[0]);
            Assert.Equal(new[] { file }, Directory.GetFiles(folder));
            // ReadJson has to succeed while another handle holds the file open for writing.
            using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) {
                var status = Program.ReadJson<Status>(file);
                Assert.Equal("Done", status.phase);
                Assert.Equal(1, status.progress);
                Assert.True(status.finished && status.success);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RulesHoldBothLocalesWithFullSections() {
            var rules = Program.ResourceJson<RulesDocument[]>("Rules.json");
            // The order matters, because the window opens on the first locale, en.
            Assert.Equal(new[] { "en", "ko" }, rules.Select(rule => rule.locale));
            Assert.All(rules.SelectMany(rule => rule.sections), section => {
                Assert.False(string.IsNullOrWhiteSpace(section.title));
                Assert.False(string.IsNullOrWhiteSpace(section.text));
            });
        }

        // WPF does not run under Mono, so the dictionary is read as XML.
        [Fact]
        public void ThemeIsAResourceDictionaryWithTheWindowsKeys() {
            XNamespace presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            using (var resource = Program.Resource("Theme.xaml")) {
                var root = XDocument.Load(resource).Root;
                Assert.Equal(presentation + "ResourceDictionary", root.Name);
                var keys = root.Elements().Select(element => (string)element.Attribute(xaml + "Key"));
                // Passes when the dictionary defines each of the four keys the window uses,
                // whatever else it holds.
                Assert.Subset(keys.ToHashSet(), new[] { "PanelBrush", "TitleText", "BodyText", "NavButton" }.ToHashSet());
            }
        }

        [Fact]
        public void MissingResourceThrows() {
            // An unknown name throws instead of returning null.
            Assert.Throws<InvalidDataException>(() => Program.Resource("Missing.xaml"));
        }
    }
}
