/*
 * Finds RawTherapee's command-line converter, checks a run's settings, and converts a folder of
 * RAW files by starting the converter once per file. FindConverter walks candidate folders and
 * keeps the first one that ResolveConverter accepts. Validate writes the resolved converter back
 * into the settings, and ConvertFolder starts settings.Program as it stands. ConvertFolder builds
 * one option string for the whole run, mirrors each file's subfolder under the output folder, and
 * counts every file into a ConversionResult, reporting a snapshot before each file and once at the
 * end. Run starts one converter, gathers its text and kills it on cancellation; ConversionSettings
 * stores the dialog's choices as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LANVETIA.App
{
    // Converts the RAW files of a folder, one at a time, with RawTherapee's command-line converter.
    internal static class RawTherapeeConverter
    {
        /// <summary>
        /// On Windows the name carries .exe; elsewhere it is the bare name, which is what the
        /// /usr/bin fallback in FindConverter looks for.
        /// </summary>
        private static readonly string Exe = "rawtherapee-cli" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : "");
        /// <summary>
        /// Compared without regard to case, so IMG.CR2 and img.cr2 both count; every other file in
        /// the folder is ignored.
        /// </summary>
        private static readonly HashSet<string> RawExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".3fr", ".ari", ".arw", ".bay", ".cap", ".cr2", ".cr3", ".crw", ".dcr", ".dcs", ".dng", ".erf", ".fff", ".iiq", ".kdc", ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f" };

        /// <summary>
        /// The English text when Locales.Lang is "en", otherwise the Chinese one.
        /// </summary>
        internal static string T(string zh, string en) { return Locales.Lang == "en" ? en : zh; }

        /// <summary>The first usable converter in the usual install folders and on PATH, or "".</summary>
        internal static string FindConverter()
        {
            // Search order: each Program Files root's versioned RawTherapee subfolders, then that
            // root's RawTherapee folder, then every PATH entry, then /usr/bin.
            var folders = new List<string>();
            // ProgramW6432 and ProgramFiles can name the same folder, so a folder may be listed
            // twice; that only repeats a check.
            foreach (string root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                string home = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, "RawTherapee");
                // Versioned folders such as RawTherapee\5.9, newest name first.
                if (Directory.Exists(home)) { folders.AddRange(Directory.GetDirectories(home).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)); folders.Add(home); }
            }
            // PATH is split on the platform's separator; empty entries from doubled separators are
            // skipped by the Trim check below.
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)); folders.Add("/usr/bin");
            // The try covers the return: ResolveConverter throws when the file is missing, and
            // Path.Combine throws on a PATH entry with invalid characters, so the catch moves on
            // and the first folder holding the converter wins.
            foreach (string folder in folders) try { if (folder.Trim().Length > 0) return ResolveConverter(Path.Combine(folder.Trim(), Exe)); } catch (Exception) { }
            return "";
        }

        /// <summary>The full path of the converter; the GUI program leads to the converter beside it. Throws when unusable.</summary>
        internal static string ResolveConverter(string program)
        {
            // Surrounding whitespace and quotes are stripped, so a path pasted with its quotes
            // still resolves.
            string path = (program ?? "").Trim().Trim('"');
            if (path.Length == 0) throw new FileNotFoundException(T("请选择 RawTherapee 程序。", "Choose the RawTherapee program."));
            // A relative path resolves against the current directory.
            path = Path.GetFullPath(path);
            string name = Path.GetFileNameWithoutExtension(path);
            // Choosing the GUI rawtherapee.exe swaps in rawtherapee-cli from the same folder with
            // the same extension; any other file name is refused.
            if (name.Equals("rawtherapee", StringComparison.OrdinalIgnoreCase)) path = Path.Combine(Path.GetDirectoryName(path), "rawtherapee-cli" + Path.GetExtension(path));
            else if (!name.Equals("rawtherapee-cli", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(T("不是 RawTherapee 命令行转换程序（rawtherapee-cli）：", "Not RawTherapee's command-line converter (rawtherapee-cli): ") + path);
            // Checked after the swap, so an install without the command-line converter fails here
            // and names the converter path it looked for.
            if (!File.Exists(path)) throw new FileNotFoundException(T("找不到 RawTherapee 命令行转换程序：", "RawTherapee's command-line converter was not found: ") + path, path);
            return path;
        }

        /// <summary>Quotes a path as one argument.</summary>
        internal static string QuoteArgument(string path) { return ExplorerPath.Quote(path); }

        /// <summary>Checks the settings before a run; the program path is normalised in place.</summary>
        internal static void Validate(ConversionSettings settings)
        {
            // Written back so ConvertFolder starts the converter itself rather than a GUI program
            // path.
            settings.Program = ResolveConverter(settings.Program);
            if (string.IsNullOrWhiteSpace(settings.Source) || !Directory.Exists(settings.Source)) throw new DirectoryNotFoundException(T("RAW 文件目录不存在：", "The RAW folder does not exist: ") + settings.Source);
            if (string.IsNullOrWhiteSpace(settings.Destination)) throw new ArgumentException(T("请选择输出目录。", "Choose an output folder."));
            // Called only for its exception: an output path with invalid characters fails here,
            // before any file is converted; the folder itself is created per file later.
            Path.GetFullPath(settings.Destination);
            // The profile must exist only when a custom one is chosen; otherwise the converter
            // gets -d.
            if (settings.CustomProfile && !File.Exists(settings.Profile)) throw new FileNotFoundException(T("找不到处理预设：", "The processing profile was not found: ") + settings.Profile);
        }

        /// <summary>
        /// Converts every RAW file of the source folder (and its subfolders when asked) into the
        /// same relative folder under the output folder. An existing output is skipped or given the
        /// next free name (name_2.tif, ...). Stop kills the running converter and deletes its partial output.
        /// </summary>
        internal static ConversionResult ConvertFolder(ConversionSettings settings, IProgress<ConversionProgress> progress, CancellationToken token)
        {
            var result = new ConversionResult();
            // Any format other than png or jpg falls to the TIFF options below.
            string root = Path.GetFullPath(settings.Source), format = Cli.ResultFiles.NormalizeFormat(settings.Format);
            // Sorted ordinally without regard to case, so files are converted and errors listed in
            // a stable order.
            List<string> files = Directory.EnumerateFiles(root, "*", settings.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => RawExtensions.Contains(Path.GetExtension(f))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            result.Total = files.Count;
            // Example: png with no custom profile gives "-n -b8 -d -Y"; tif with a custom profile
            // gives "-t -b16 -p "<profile>" -Y". -Y lets rawtherapee-cli overwrite, since the
            // target name is chosen before it runs.
            string options = (format == "png" ? "-n -b8" : format == "jpg" ? "-j100" : "-t -b16") + (settings.CustomProfile ? " -p " + QuoteArgument(settings.Profile) : " -d") + " -Y";
            foreach (string file in files)
            {
                // Checked before each file, so a Stop between files leaves the remaining files
                // uncounted.
                if (token.IsCancellationRequested) break;
                if (progress != null) progress.Report(result.Progress(file));
                // The subfolder below the source: root C:\raw and file C:\raw\day1\a.nef give
                // day1, while a file directly in root gives "".
                string folder = Path.GetDirectoryName(file), relative = folder.Length > root.Length ? folder.Substring(root.Length).TrimStart('\\', '/') : "";
                string directory = Path.Combine(settings.Destination, relative), name = Path.GetFileNameWithoutExtension(file), target = Path.Combine(directory, name + "." + format);
                // Without Rename an existing output is counted as skipped and done and is never
                // overwritten; with Rename, OutputPath supplies the name below.
                if (File.Exists(target) && !settings.Rename) { result.Skipped++; result.Done++; continue; }
                try
                {
                    Directory.CreateDirectory(directory);
                    target = Cli.ResultFiles.OutputPath(directory, name, format);
                    // -c and the input come last because rawtherapee-cli treats the arguments
                    // after -c as input files.
                    int code; string output = Run(settings.Program, "-o " + QuoteArgument(target) + " " + options + " -c " + QuoteArgument(file), token, out code);
                    // A converter killed by Stop leaves no file behind and no count.
                    if (token.IsCancellationRequested && code != 0) { if (File.Exists(target)) File.Delete(target); break; }
                    // Success needs both exit code 0 and the file on disk; otherwise the captured
                    // text, or the exit code when there is none, becomes the error.
                    if (code == 0 && File.Exists(target)) result.Converted++;
                    else { result.Failed++; result.Errors.Add(file + Environment.NewLine + (output.Length > 0 ? output : T("退出代码 ", "Exit code ") + code)); }
                }
                catch (Exception e) { result.Failed++; result.Errors.Add(file + Environment.NewLine + e.Message); }
                // Failures count as done too, so Done equals Total after a run that was not
                // stopped.
                result.Done++;
            }
            // A Stop that arrives after the last file has been counted does not mark the run as
            // stopped.
            result.Stopped = token.IsCancellationRequested && result.Done < result.Total;
            // The final report, with no current file.
            if (progress != null) progress.Report(result.Progress(""));
            return result;
        }

        private static string Run(string program, string arguments, CancellationToken token, out int code)
        {
            // Both streams append from asynchronous callbacks, so every access to the builder is
            // locked.
            var output = new StringBuilder();
            // Redirected streams need UseShellExecute off; no window appears for each file.
            using (var process = new Process { StartInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += add; process.ErrorDataReceived += add;
                // The asynchronous reads start right after Start, so neither pipe fills up and
                // blocks the converter.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Polls every 100 ms so Stop is seen while the converter runs; Kill throws
                // InvalidOperationException when the process has just exited, which is ignored.
                while (!process.WaitForExit(100)) if (token.IsCancellationRequested) { try { process.Kill(); } catch (InvalidOperationException) { } }
                // The parameterless wait also lets the redirected output reach its end, so the
                // text read below is complete.
                process.WaitForExit(); code = process.ExitCode;
            }
            lock (output) return output.ToString().Trim();
        }
    }

    // The dialog's choices; remembered as JSON beside the program's other settings.
    internal sealed class ConversionSettings
    {
        /// <summary>
        /// The defaults, kept by Load for any key that is missing; Format starts as tif.
        /// </summary>
        public string Program = "", Source = "", Destination = "", Format = "tif", Profile = "";
        public bool Recursive, Rename, CustomProfile, OpenWhenDone;

        internal static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free 1.1", "raw-conversion.json"); }
        }

        /// <summary>Reads the file (FilePath when null); a missing or unreadable file gives the defaults.</summary>
        internal static ConversionSettings Load(string path)
        {
            // Starting from the defaults means a key that is absent or has the wrong JSON type
            // keeps its default.
            var settings = new ConversionSettings();
            try
            {
                // A file holding JSON null gives an empty dictionary, so every value stays at its
                // default.
                Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path ?? FilePath)) ?? new Dictionary<string, object>();
                // Example: "format": 5 is not a string, so Format stays "tif".
                Func<string, string, string> text = (key, value) => { object v; return values.TryGetValue(key, out v) && v is string ? (string)v : value; };
                Func<string, bool, bool> flag = (key, value) => { object v; return values.TryGetValue(key, out v) && v is bool ? (bool)v : value; };
                settings.Program = text("program", settings.Program); settings.Source = text("source", settings.Source); settings.Destination = text("destination", settings.Destination); settings.Format = text("format", settings.Format); settings.Profile = text("profile", settings.Profile);
                settings.Recursive = flag("recursive", settings.Recursive); settings.Rename = flag("rename", settings.Rename); settings.CustomProfile = flag("customProfile", settings.CustomProfile); settings.OpenWhenDone = flag("openWhenDone", settings.OpenWhenDone);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            // Invalid JSON (ArgumentException), JSON that is not an object
            // (InvalidOperationException) and read errors all fail before any field is set, so the
            // result is wholly the defaults.
            return settings;
        }

        /// <summary>Writes the file (FilePath when null), creating its folder.</summary>
        internal void Save(string path)
        {
            // Made absolute so GetDirectoryName yields a folder for CreateDirectory even from a
            // bare file name.
            string file = Path.GetFullPath(path ?? FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Keys match those Load reads; flags are written as JSON booleans, which is the type
            // Load checks for.
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "program", Program }, { "source", Source }, { "destination", Destination }, { "format", Format }, { "recursive", Recursive }, { "rename", Rename }, { "customProfile", CustomProfile }, { "profile", Profile }, { "openWhenDone", OpenWhenDone } }));
        }
    }

    // A progress report: files in all, done (converted, failed, skipped), and the file now converting.
    internal sealed class ConversionProgress
    {
        public int Total, Done, Converted, Failed, Skipped;
        public string CurrentFile = "";
    }

    // The end of a run: files in all, done (converted, failed, skipped), whether it was stopped, and the error texts.
    internal sealed class ConversionResult
    {
        /// <summary>
        /// Done is Converted plus Failed plus Skipped; a file whose converter was killed by Stop is
        /// in none of them.
        /// </summary>
        public int Total, Done, Converted, Failed, Skipped;
        public bool Stopped;
        /// <summary>
        /// One entry per failed file: its path, a newline, then the converter's text or the
        /// exception message.
        /// </summary>
        public List<string> Errors = new List<string>();

        /// <summary>
        /// A new object each call, so a report handled later does not see the counts change while
        /// the run goes on.
        /// </summary>
        internal ConversionProgress Progress(string file) { return new ConversionProgress { Total = Total, Done = Done, Converted = Converted, Failed = Failed, Skipped = Skipped, CurrentFile = file }; }
    }
}
