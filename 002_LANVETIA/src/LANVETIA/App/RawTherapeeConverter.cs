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
        private static readonly string Exe = "rawtherapee-cli" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : "");
        private static readonly HashSet<string> RawExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".3fr", ".ari", ".arw", ".bay", ".cap", ".cr2", ".cr3", ".crw", ".dcr", ".dcs", ".dng", ".erf", ".fff", ".iiq", ".kdc", ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f" };

        internal static string A(string zh, string en) { return Locales.Lang == "en" ? en : zh; }

        /// <summary>The first usable converter in the usual install folders and on PATH, or "".</summary>
        internal static string a()
        {
            var folders = new List<string>();
            foreach (string root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                string home = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, "RawTherapee");
                // Versioned folders such as RawTherapee\5.9, newest name first.
                if (Directory.Exists(home)) { folders.AddRange(Directory.GetDirectories(home).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)); folders.Add(home); }
            }
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)); folders.Add("/usr/bin");
            foreach (string folder in folders) try { if (folder.Trim().Length > 0) return A(Path.Combine(folder.Trim(), Exe)); } catch (Exception) { }
            return "";
        }

        /// <summary>The full path of the converter; the GUI program leads to the converter beside it. Throws when unusable.</summary>
        internal static string A(string program)
        {
            string path = (program ?? "").Trim().Trim('"');
            if (path.Length == 0) throw new FileNotFoundException(A("请选择 RawTherapee 程序。", "Choose the RawTherapee program."));
            path = Path.GetFullPath(path);
            string name = Path.GetFileNameWithoutExtension(path);
            if (name.Equals("rawtherapee", StringComparison.OrdinalIgnoreCase)) path = Path.Combine(Path.GetDirectoryName(path), "rawtherapee-cli" + Path.GetExtension(path));
            else if (!name.Equals("rawtherapee-cli", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(A("不是 RawTherapee 命令行转换程序（rawtherapee-cli）：", "Not RawTherapee's command-line converter (rawtherapee-cli): ") + path);
            if (!File.Exists(path)) throw new FileNotFoundException(A("找不到 RawTherapee 命令行转换程序：", "RawTherapee's command-line converter was not found: ") + path, path);
            return path;
        }

        /// <summary>Quotes a path as one argument.</summary>
        internal static string a(string path) { return ExplorerPath.Quote(path); }

        /// <summary>Checks the settings before a run; the program path is normalised in place.</summary>
        internal static void A(ConversionSettings settings)
        {
            settings.G = A(settings.G);
            if (string.IsNullOrWhiteSpace(settings.g) || !Directory.Exists(settings.g)) throw new DirectoryNotFoundException(A("RAW 文件目录不存在：", "The RAW folder does not exist: ") + settings.g);
            if (string.IsNullOrWhiteSpace(settings.H)) throw new ArgumentException(A("请选择输出目录。", "Choose an output folder."));
            Path.GetFullPath(settings.H);
            if (settings.j && !File.Exists(settings.I)) throw new FileNotFoundException(A("找不到处理预设：", "The processing profile was not found: ") + settings.I);
        }

        /// <summary>
        /// Converts every RAW file of the source folder (and its subfolders when asked) into the
        /// same relative folder under the output folder. An existing output is skipped or given the
        /// next free name (name_2.tif, ...). Stop kills the running converter and deletes its partial output.
        /// </summary>
        internal static ConversionResult A(ConversionSettings settings, IProgress<ConversionProgress> progress, CancellationToken token)
        {
            var result = new ConversionResult();
            string root = Path.GetFullPath(settings.g), format = Cli.ResultFiles.NormalizeFormat(settings.h);
            List<string> files = Directory.EnumerateFiles(root, "*", settings.i ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => RawExtensions.Contains(Path.GetExtension(f))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            result.n = files.Count;
            string options = (format == "png" ? "-n -b8" : format == "jpg" ? "-j100" : "-t -b16") + (settings.j ? " -p " + a(settings.I) : " -d") + " -Y";
            foreach (string file in files)
            {
                if (token.IsCancellationRequested) break;
                if (progress != null) progress.Report(result.Progress(file));
                string folder = Path.GetDirectoryName(file), relative = folder.Length > root.Length ? folder.Substring(root.Length).TrimStart('\\', '/') : "";
                string directory = Path.Combine(settings.H, relative), name = Path.GetFileNameWithoutExtension(file), target = Path.Combine(directory, name + "." + format);
                if (File.Exists(target) && !settings.J) { result.p++; result.O++; continue; }
                try
                {
                    Directory.CreateDirectory(directory);
                    target = Cli.ResultFiles.OutputPath(directory, name, format);
                    int code; string output = Run(settings.G, "-o " + a(target) + " " + options + " -c " + a(file), token, out code);
                    // A converter killed by Stop leaves no file behind and no count.
                    if (token.IsCancellationRequested && code != 0) { if (File.Exists(target)) File.Delete(target); break; }
                    if (code == 0 && File.Exists(target)) result.o++;
                    else { result.P++; result.q.Add(file + Environment.NewLine + (output.Length > 0 ? output : A("退出代码 ", "Exit code ") + code)); }
                }
                catch (Exception e) { result.P++; result.q.Add(file + Environment.NewLine + e.Message); }
                result.O++;
            }
            result.Q = token.IsCancellationRequested && result.O < result.n;
            if (progress != null) progress.Report(result.Progress(""));
            return result;
        }

        private static string Run(string program, string arguments, CancellationToken token, out int code)
        {
            var output = new StringBuilder();
            using (var process = new Process { StartInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += add; process.ErrorDataReceived += add;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                while (!process.WaitForExit(100)) if (token.IsCancellationRequested) { try { process.Kill(); } catch (InvalidOperationException) { } }
                process.WaitForExit(); code = process.ExitCode;
            }
            lock (output) return output.ToString().Trim();
        }
    }

    // The dialog's choices; remembered as JSON beside the program's other settings.
    internal sealed class ConversionSettings
    {
        public string G = "", g = "", H = "", h = "tif", I = "";
        public bool i, J, j, K;

        internal static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free 1.1", "raw-conversion.json"); }
        }

        /// <summary>Reads the file (FilePath when null); a missing or unreadable file gives the defaults.</summary>
        internal static ConversionSettings A(string path)
        {
            var settings = new ConversionSettings();
            try
            {
                Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path ?? FilePath)) ?? new Dictionary<string, object>();
                Func<string, string, string> text = (key, value) => { object v; return values.TryGetValue(key, out v) && v is string ? (string)v : value; };
                Func<string, bool, bool> flag = (key, value) => { object v; return values.TryGetValue(key, out v) && v is bool ? (bool)v : value; };
                settings.G = text("program", settings.G); settings.g = text("source", settings.g); settings.H = text("destination", settings.H); settings.h = text("format", settings.h); settings.I = text("profile", settings.I);
                settings.i = flag("recursive", settings.i); settings.J = flag("rename", settings.J); settings.j = flag("customProfile", settings.j); settings.K = flag("openWhenDone", settings.K);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            return settings;
        }

        /// <summary>Writes the file (FilePath when null), creating its folder.</summary>
        internal void a(string path)
        {
            string file = Path.GetFullPath(path ?? FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "program", G }, { "source", g }, { "destination", H }, { "format", h }, { "recursive", i }, { "rename", J }, { "customProfile", j }, { "profile", I }, { "openWhenDone", K } }));
        }
    }

    // A progress report: k files in all, L done (l converted, M failed, m skipped), N the file now converting.
    internal sealed class ConversionProgress
    {
        public int k, L, l, M, m;
        public string N = "";
    }

    // The end of a run: n files in all, O done (o converted, P failed, p skipped), Q stopped, q the error texts.
    internal sealed class ConversionResult
    {
        public int n, O, o, P, p;
        public bool Q;
        public List<string> q = new List<string>();

        internal ConversionProgress Progress(string file) { return new ConversionProgress { k = n, L = O, l = o, M = P, m = p, N = file }; }
    }
}
