using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Cli {
    sealed partial class AppearanceSettings {
        public bool LightTheme, GpuFriendly;
        public string CacheDirectory = "";
        public string OutputFormat = "png";
        string language = "zh";
        public string Language { get { return language; } set { language = value; } }
        public bool UseChroma = true;
        public bool EdgeProfiles = true;

        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, out ulong free);

        /// <summary>
        /// Save always writes here; LoadDefault reads this path only when the file exists.
        /// </summary>
        internal static string FilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free 1.1", "appearance-cache.txt"); }
        }

        public string EffectiveCacheDirectory {
            // An empty or whitespace-only value means the system temp folder.
            get { return string.IsNullOrWhiteSpace(CacheDirectory) ? Path.GetTempPath() : CacheDirectory; }
        }

        /// <summary>
        /// Reads the versioned file when present, otherwise the file under the second folder.
        /// Either way the settings are then saved to FilePath.
        /// </summary>
        public static AppearanceSettings LoadDefault() {
            string e = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JallaRex Stacker Free", "appearance-cache.txt");
            return Load(File.Exists(FilePath) ? FilePath : e);
        }

        /// <summary>
        /// One value per line, in the order SaveTo writes them. Missing lines keep the field
        /// defaults, and a missing or unreadable file gives all defaults.
        /// </summary>
        internal static AppearanceSettings Load(string e) {
            AppearanceSettings f = new AppearanceSettings();
            try {
                string[] g = File.ReadAllLines(e);
                // Any text other than the keyword reads as false, so a present but unrecognised
                // line turns an option off even when its default is true.
                f.LightTheme = g.Length > 0 && g[0] == "light";
                if (g.Length > 1) f.CacheDirectory = g[1];
                if (g.Length > 2) f.OutputFormat = ResultFiles.NormalizeFormat(g[2]);
                if (g.Length > 3) f.language = g[3].Trim() == "en" ? "en" : "zh";
                if (g.Length > 4) f.GpuFriendly = g[4].Trim() == "friendly";
                if (g.Length > 5) f.UseChroma = g[5].Trim() == "chroma";
                if (g.Length > 6) f.EdgeProfiles = g[6].Trim() == "edge-profiles";
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return f;
        }

        public void Save() { SaveTo(FilePath); }

        /// <summary>
        /// The line order here must match the indexes in Load. The folder is created first because
        /// WriteAllLines does not create it.
        /// </summary>
        internal void SaveTo(string e) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(e)));
            File.WriteAllLines(e, new[]{LightTheme?"light":"dark", CacheDirectory, ResultFiles.NormalizeFormat(OutputFormat), language, GpuFriendly?"friendly":"full-speed", UseChroma ? "chroma" : "off", EdgeProfiles ? "edge-profiles" : "off"});
        }

        /// <summary>
        /// An empty CacheDirectory removes the variable for this process.
        /// </summary>
        public void ExportCacheDirectory() { Environment.SetEnvironmentVariable("LANVETIA_CACHE_DIR", CacheDirectory); }
        public void ExportGpuMode() { Environment.SetEnvironmentVariable("LANVETIA_GPU_FRIENDLY", GpuFriendly?"1":"0"); }

        /// <summary>
        /// Throws when the folder cannot be used; the message is shown to the user. The probe file
        /// gets a random name, and CreateNew never overwrites an existing file. DeleteOnClose
        /// removes the probe when the stream is disposed.
        /// </summary>
        public static string ValidateCacheDirectory(string e) {
            string f = Path.GetFullPath(e);
            if (f.Length >= 246) throw new IOException(global::LANVETIA.App.Locales.Translate("cache_path_long"));
            if (!Directory.Exists(f)) throw new DirectoryNotFoundException(global::LANVETIA.App.Locales.Translate("cache_unavailable"));
            string g = Path.Combine(f, ".lanvetia-write-test-" + Guid.NewGuid().ToString("N"));
            using (FileStream h = new FileStream(g, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                h.WriteByte(0);
            return f;
        }

        public static string DescribeFreeSpace(string e) {
            // Ends the path with exactly one separator, e.g. "D:\cache\" and "D:\cache" both
            // become "D:\cache\".
            string j = e.TrimEnd(Path.DirectorySeparatorChar);
            ulong k, l, m;
            // Converts available bytes to GiB, e.g. 5368709120 gives 5.0.
            return GetDiskFreeSpaceEx(j+Path.DirectorySeparatorChar, out k, out l, out m) ?
                global::LANVETIA.App.Locales.FormatTranslated("cache_free", new object[]{ k / 1024.0 / 1024 / 1024 }) : global::LANVETIA.App.Locales.Translate("cache_unavailable");
        }
    }
}
