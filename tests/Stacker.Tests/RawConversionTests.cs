/*
 * Runs RawTherapeeConverter end to end against the installed converter and a fake one, each test
 * in its own temporary folder with raw and out subfolders. Dng writes a minimal uncompressed DNG
 * just large enough for rawtherapee-cli to accept. Settings points a ConversionSettings at those
 * folders, and ConvertFolder is called directly with an optional progress sink. Results are
 * checked through Counts, the output folder listing and the recorded progress. The tests expect
 * rawtherapee-cli at /usr/bin and need a POSIX shell, sleep and chmod.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LANVETIA.App;
using Xunit;

// RAW conversion, through RawTherapeeConverter as RawConversionDialog calls it, with the real rawtherapee-cli.
public class RawConversionTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder; Dispose deletes
    /// it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "raw-conversion-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Raw() with no parts is the raw folder itself, and Raw("sub", "b.dng") is root/raw/sub/b.dng;
    /// Out works the same way under out.
    /// </summary>
    private string Raw(params string[] parts) { return Path.Combine(new[] { root, "raw" }.Concat(parts).ToArray()); }
    private string Out(params string[] parts) { return Path.Combine(new[] { root, "out" }.Concat(parts).ToArray()); }
    public void Dispose() { Directory.Delete(root, true); }

    // A 224 x 224 16-bit RGGB DNG, every tag value inline; rawtherapee-cli refuses RAW files under 100000 bytes.
    private static void Dng(string path)
    {
        // The pixel data is 224 * 224 * 2 = 100352 bytes, so the whole file is 158 + 100352 =
        // 100510 bytes, just over the 100000-byte limit.
        const int size = 224;
        // Each entry is tag, field type, count and value, written in that order by the loop below;
        // 8 + 2 + 12 * 12 + 4 = 158 is where the pixels start: an 8-byte header, a 2-byte entry
        // count, twelve 12-byte entries and a 4-byte next-directory offset.
        int[][] tags = { new[] { 256, 4, 1, size }, new[] { 257, 4, 1, size }, new[] { 258, 3, 1, 16 }, new[] { 259, 3, 1, 1 }, new[] { 262, 3, 1, 32803 }, new[] { 273, 4, 1, 8 + 2 + 12 * 12 + 4 },
            new[] { 277, 3, 1, 1 }, new[] { 279, 4, 1, size * size * 2 }, new[] { 33421, 3, 2, 0x20002 }, new[] { 33422, 1, 4, 0x02010100 }, new[] { 50706, 1, 4, 0x401 }, new[] { 50708, 2, 2, 'T' } };
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // Written little-endian, the int 0x002A4949 gives the bytes 49 49 2A 00, and the first
            // directory follows at offset 8.
            w.Write(0x002A4949); w.Write(8); w.Write((short)tags.Length);
            foreach (int[] t in tags) { w.Write((short)t[0]); w.Write((short)t[1]); w.Write(t[2]); w.Write(t[3]); }
            // A zero next-directory offset ends the directory list, so the pixels begin at byte
            // 158.
            w.Write(0);
            // These are row-major 16-bit samples: the 2 x 2 tile picks 3000, 2000, 2000 or 1000 by
            // row and column parity, plus 10 per column. For example (x=1, y=0) is 2000 + 10 =
            // 2010, and the largest sample is 3000 + 2230 = 5230.
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) w.Write((ushort)(new[] { 3000, 2000, 2000, 1000 }[y % 2 * 2 + x % 2] + x * 10));
        }
    }
    private ConversionSettings Settings(string format) { return new ConversionSettings { Program = RawTherapeeConverter.FindConverter(), Source = Path.Combine(root, "raw"), Destination = Path.Combine(root, "out"), Format = format }; }
    /// <summary>
    /// The order is fixed as Total, Done, Converted, Failed, Skipped, and every expected array
    /// below follows it.
    /// </summary>
    private static int[] Counts(ConversionResult r) { return new[] { r.Total, r.Done, r.Converted, r.Failed, r.Skipped }; }
    /// <summary>
    /// Stores every report in arrival order and runs Then synchronously after each one, so a test
    /// can act while the conversion is still running.
    /// </summary>
    private sealed class Reports : IProgress<ConversionProgress>
    {
        public readonly List<ConversionProgress> All = new List<ConversionProgress>(); public Action Then = () => { };
        public void Report(ConversionProgress value) { All.Add(value); Then(); }
    }

    [Fact]
    public void ConvertsTheRawFilesOfTheFolderAndRemembersTheSettings()
    {
        // The text file sits beside the DNG but is not counted, so Total is 1.
        Dng(Raw("shot.dng")); File.WriteAllText(Raw("notes.txt"), "not a RAW file");
        ConversionSettings settings = Settings("tif"); settings.OpenWhenDone = true;
        Assert.Equal("/usr/bin/rawtherapee-cli", settings.Program);
        // The settings are saved before converting, so the load below checks what was written
        // then, including the default false Recursive and Rename.
        RawTherapeeConverter.Validate(settings); settings.Save(Path.Combine(root, "settings.json"));
        var reports = new Reports();
        ConversionResult result = RawTherapeeConverter.ConvertFolder(settings, reports, CancellationToken.None);
        Assert.Equal(new[] { 1, 1, 1, 0, 0 }, Counts(result)); Assert.False(result.Stopped); Assert.Empty(result.Errors);
        Assert.Equal(new[] { Out("shot.tif") }, Directory.GetFiles(Out()));
        // The output begins with the little-endian TIFF signature, the same four bytes the DNG
        // header writes.
        Assert.Equal(new byte[] { 0x49, 0x49, 42, 0 }, File.ReadAllBytes(Out("shot.tif")).Take(4));
        // The first report already names the file being converted, and the last one carries the
        // final totals.
        Assert.Equal(Raw("shot.dng"), reports.All[0].CurrentFile); Assert.Equal(new[] { 1, 1, 1 }, new[] { reports.All.Last().Total, reports.All.Last().Done, reports.All.Last().Converted });
        ConversionSettings loaded = ConversionSettings.Load(Path.Combine(root, "settings.json"));
        Assert.Equal(new object[] { settings.Program, settings.Source, settings.Destination, "tif", false, false, true }, new object[] { loaded.Program, loaded.Source, loaded.Destination, loaded.Format, loaded.Recursive, loaded.Rename, loaded.OpenWhenDone });
    }

    [Fact]
    public void ExistingFilesAreSkippedOrRenamedSubfoldersOnlyWhenAskedAndFailuresCollected()
    {
        Dng(Raw("a.dng")); Dng(Raw("sub", "b.dng")); File.WriteAllText(Raw("sub", "bad.nef"), "broken");
        Directory.CreateDirectory(Out()); File.WriteAllText(Out("a.png"), "old");
        ConversionSettings settings = Settings("png");
        // Recursive is off, so only a.dng is seen; a.png already exists and Rename is off, so the
        // file is skipped rather than overwritten.
        Assert.Equal(new[] { 1, 1, 0, 0, 1 }, Counts(RawTherapeeConverter.ConvertFolder(settings, null, CancellationToken.None)));
        // No sub folder appears in the output, so nothing under raw/sub was processed.
        Assert.Equal(new[] { Out("a.png") }, Directory.GetFileSystemEntries(Out()));
        settings.Recursive = settings.Rename = true;
        // With both options on, all three files count: a.dng goes to a_2.png beside the kept
        // a.png, sub/b.dng keeps its subfolder, and the .nef holding only text fails.
        ConversionResult result = RawTherapeeConverter.ConvertFolder(settings, null, CancellationToken.None);
        Assert.Equal(new[] { 3, 3, 2, 1, 0 }, Counts(result)); Assert.False(result.Stopped);
        Assert.Equal("old", File.ReadAllText(Out("a.png")));
        Assert.True(File.Exists(Out("a_2.png")) && File.Exists(Out("sub", "b.png")));
        // The single error message begins with the failed file's full path.
        Assert.StartsWith(Raw("sub", "bad.nef"), Assert.Single(result.Errors));
    }

    [Fact]
    public void AMissingOrWrongConverterIsRefused()
    {
        // The source folder exists, so Validate below can only fail because of the program.
        Directory.CreateDirectory(Raw());
        // A missing file gives FileNotFoundException, an existing program that is not the
        // converter gives ArgumentException, and the rawtherapee path maps to the rawtherapee-cli
        // beside it.
        Assert.Throws<FileNotFoundException>(() => RawTherapeeConverter.ResolveConverter(Path.Combine(root, "rawtherapee-cli")));
        Assert.Throws<ArgumentException>(() => RawTherapeeConverter.ResolveConverter("/bin/sh"));
        Assert.Equal("/usr/bin/rawtherapee-cli", RawTherapeeConverter.ResolveConverter("/usr/bin/rawtherapee"));
        ConversionSettings settings = Settings("tif"); settings.Program = Path.Combine(root, "RawTherapee", "rawtherapee-cli");
        Assert.Throws<FileNotFoundException>(() => RawTherapeeConverter.Validate(settings));
    }

    [Fact]
    public void StopKillsTheRunningConverterAndLeavesNoOutput()
    {
        Dng(Raw("a.dng")); Dng(Raw("b.dng"));
        // A converter that writes its output and then hangs; the job must kill it rather than wait.
        string slow = Path.Combine(root, "bin", "rawtherapee-cli"); Directory.CreateDirectory(Path.GetDirectoryName(slow));
        // The script writes to its second argument, then exec replaces the shell with sleep, so
        // the process that hangs is the one that was started.
        File.WriteAllText(slow, "#!/bin/sh\necho partial > \"$2\"\nexec sleep 60\n"); Process.Start("chmod", "+x " + slow).WaitForExit();
        ConversionSettings settings = Settings("jpg"); settings.Program = slow;
        // Each report restarts a 500 ms cancel timer, so cancellation lands while the first file's
        // converter is still sleeping.
        var stop = new CancellationTokenSource(); var reports = new Reports { Then = () => stop.CancelAfter(500) };
        Stopwatch clock = Stopwatch.StartNew();
        ConversionResult result = RawTherapeeConverter.ConvertFolder(settings, reports, stop.Token);
        // This is far below the 60 s sleep, so the process was killed rather than waited for.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
        // Both files are counted, but none is done, converted, failed or skipped.
        Assert.True(result.Stopped); Assert.Equal(new[] { 2, 0, 0, 0, 0 }, Counts(result));
        // The partial file written before the kill is not left in the output.
        Assert.Empty(Directory.GetFiles(Out()));
    }
}
