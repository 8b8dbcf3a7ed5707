/*
 * Plain data classes shaped for JavaScriptSerializer, which matches JSON keys to these lowercase
 * property names exactly as written; they hold localized rules text, host and component details, a
 * progress status and a folder choice.
 */
namespace DaldaTro.Premium {
    public sealed class RulesSection {
        public string title { get; set; }
        public string text { get; set; }
    }

    public sealed class RulesDocument {
        public string locale { get; set; }
        /// <summary>
        /// If the JSON omits this key, the deserializer leaves the array null rather than empty.
        /// </summary>
        public RulesSection[] sections { get; set; }
    }

    public sealed class ComponentState {
        public string id { get; set; }
        public string name { get; set; }
        public bool installed { get; set; }
    }

    public sealed class HostInfo {
        public string version { get; set; }
        public bool packagePresent { get; set; }
        public long clientBytes { get; set; }
        public int fileCount { get; set; }
        public ComponentState[] components { get; set; }
    }

    public sealed class Status {
        public string phase { get; set; }
        public double progress { get; set; }
        public bool finished { get; set; }
        /// <summary>
        /// finished and success are separate flags, so a status can be finished yet unsuccessful.
        /// </summary>
        public bool success { get; set; }
        public string error { get; set; }
    }

    public sealed class FolderResult {
        public bool selected { get; set; }
        public string path { get; set; }
    }
}
