/*
 * Holds startup-ad data: the ad set, each ad, and the rotation state for each language. The
 * lower-case public properties are the members JavaScriptSerializer reads and writes. The internal
 * fields are not public, so that serializer skips them and other code must set them.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
namespace LANVETIA.App {
    // One startup ad resource.
    internal sealed class StartupAd {
        public string id { get; set; }
        public string title { get; set; }
        public string blob { get; set; }
        public string image { get; set; }
        public string link { get; set; }
        public string data { get; set; }
        /// <summary>
        /// These two fields are not part of the serialized document.
        /// </summary>
        internal string bundledFile, cacheDirectory;
    }
    // Per-language rotation state.
    internal sealed class AdRotation {
        /// <summary>
        /// The dates are kept as plain strings, not DateTime values.
        /// </summary>
        public string lastDate { get; set; }
        /// <summary>
        /// Each zh field has an en counterpart with the same role, so the two languages rotate on
        /// their own.
        /// </summary>
        public string zhNext { get; set; }
        public string enNext { get; set; }
        public int zhIndex { get; set; }
        public int enIndex { get; set; }
        public string zhShownDate { get; set; }
        public string enShownDate { get; set; }
        public string[] zhShown { get; set; }
        public string[] enShown { get; set; }
        public bool zhBundled { get; set; }
        public bool enBundled { get; set; }
    }
    // The startup-ad resource document.
    internal sealed class StartupAdSet {
        public string version { get; set; }
        public bool enabled { get; set; }
        public StartupAd[] ads { get; set; }
        /// <summary>
        /// Not serialized, like the StartupAd fields.
        /// </summary>
        internal bool bundled;
    }
}
