/*
 * Keeps the user's appearance and cache preferences in a seven-line text file, one value per line,
 * and provides checks and descriptions of the cache folder for the settings dialogs. LoadDefault
 * or Load starts from the field defaults and overwrites only the lines the file has. SaveTo writes
 * all seven lines in the same order, so Load and SaveTo must agree on line positions. The Export
 * methods copy the cache folder and GPU mode into process environment variables.
 * ValidateCacheDirectory and DescribeFreeSpace are static helpers the dialogs call before a folder
 * is accepted.
 */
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

        internal static string FilePath {
            // The file sits under the per-user local application data folder, and SaveTo creates
            // the folder when it is missing.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free 1.1", "appearance-cache.txt"); }
        }

        public string EffectiveCacheDirectory {
            // A blank or whitespace-only CacheDirectory means the system temp folder is used.
            get { return string.IsNullOrWhiteSpace(CacheDirectory) ? Path.GetTempPath() : CacheDirectory; }
        }

        public static AppearanceSettings LoadDefault() {
            string unversionedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JallaRex Stacker Free", "appearance-cache.txt");
            // The file at FilePath is used if it exists; otherwise the file in the sibling folder
            // without the suffix is read, while Save always writes to FilePath.
            return Load(File.Exists(FilePath) ? FilePath : unversionedPath);
        }

        internal static AppearanceSettings Load(string path) {
            AppearanceSettings settings = new AppearanceSettings();
            try {
                string[] lines = File.ReadAllLines(path);
                settings.LightTheme = lines.Length > 0 && lines[0] == "light";
                if (lines.Length > 1) settings.CacheDirectory = lines[1];
                if (lines.Length > 2) settings.OutputFormat = ResultFiles.NormalizeFormat(lines[2]);
                if (lines.Length > 3) settings.language = lines[3].Trim() == "en" ? "en" : "zh";
                if (lines.Length > 4) settings.GpuFriendly = lines[4].Trim() == "friendly";
                if (lines.Length > 5) settings.UseChroma = lines[5].Trim() == "chroma";
                if (lines.Length > 6) settings.EdgeProfiles = lines[6].Trim() == "edge-profiles";
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return settings;
        }

        public void Save() { SaveTo(FilePath); }

        internal void SaveTo(string path) {
            // GetFullPath lets a relative path resolve to a parent folder, which is created first
            // so WriteAllLines does not fail when the folder is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The order here is the line index Load reads: theme, cache folder, format, language,
            // GPU mode, chroma, edge profiles.
            File.WriteAllLines(path, new[]{LightTheme?"light":"dark", CacheDirectory, ResultFiles.NormalizeFormat(OutputFormat), language, GpuFriendly?"friendly":"full-speed", UseChroma ? "chroma" : "off", EdgeProfiles ? "edge-profiles" : "off"});
        }

        /// <summary>
        /// Exports the raw CacheDirectory, not EffectiveCacheDirectory, so an empty setting removes
        /// the variable from this process.
        /// </summary>
        public void ExportCacheDirectory() { Environment.SetEnvironmentVariable("LANVETIA_CACHE_DIR", CacheDirectory); }
        public void ExportGpuMode() { Environment.SetEnvironmentVariable("LANVETIA_GPU_FRIENDLY", GpuFriendly?"1":"0"); }

        public static string ValidateCacheDirectory(string path) {
            string fullPath = Path.GetFullPath(path);
            // Paths of 246 characters or more are rejected before any disk access.
            if (fullPath.Length >= 246) throw new IOException(global::LANVETIA.App.Locales.Translate("cache_path_long"));
            if (!Directory.Exists(fullPath)) throw new DirectoryNotFoundException(global::LANVETIA.App.Locales.Translate("cache_unavailable"));
            // A randomly named probe file opened with CreateNew and DeleteOnClose shows that the
            // folder is writable and removes itself when disposed. Any failure propagates to the
            // caller, and on success the normalized full path is returned.
            string probePath = Path.Combine(fullPath, ".lanvetia-write-test-" + Guid.NewGuid().ToString("N"));
            using (FileStream probe = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                probe.WriteByte(0);
            return fullPath;
        }

        public static string DescribeFreeSpace(string path) {
            // Trailing separators are stripped and one is added back, so "D:\cache\\" and
            // "D:\cache" both query "D:\cache\". The available bytes are divided by 1024 three
            // times, so 5368709120 bytes gives 5.0.
            string root = path.TrimEnd(Path.DirectorySeparatorChar);
            ulong available, total, free;
            return GetDiskFreeSpaceEx(root+Path.DirectorySeparatorChar, out available, out total, out free) ?
                global::LANVETIA.App.Locales.FormatTranslated("cache_free", new object[]{ available / 1024.0 / 1024 / 1024 }) : global::LANVETIA.App.Locales.Translate("cache_unavailable");
        }
    }
}
