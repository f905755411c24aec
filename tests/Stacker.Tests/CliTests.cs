/*
 * Runs the stacker exe as a child process with redirected output and checks its exit codes,
 * messages and written files: 0 on success, 2 on bad arguments or input, 3 on an unavailable
 * device. MakeFrames writes frames where frame k is sharp only in band k, and
 * AssertBandsFromSharpFrames checks each band's middle against that frame, so a correct stack must
 * take every band from a different frame. Each test has its own temp folder, deleted in Dispose.
 * Exe, Sharp, MakeFrames and the band check are also used by the other test classes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using LANVETIA.App;
using Xunit;

// The stacker's command line, run as its users run it (the exe with arguments, under
// Mono), against the engine stand-in beside it.
public class CliTests : IDisposable
{
    /// <summary>
    /// The exe is expected next to the test assembly in the build output.
    /// </summary>
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JallaRex Stacker Free.exe");
    private readonly string root = Path.Combine(Path.GetTempPath(), "cli-" + Guid.NewGuid().ToString("N"));
    public CliTests() { Directory.CreateDirectory(root); }
    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Starts the exe with the given argument string, captures both streams and returns the exit
    /// code, failing if the run takes longer than 120 seconds.
    /// </summary>
    internal static int Run(string arguments, out string output, out string error)
    {
        using (Process process = Process.Start(new ProcessStartInfo(Exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            // Standard error is read asynchronously while standard output is read to its end.
            // Reading both one after the other could block if the child filled the unread pipe.
            var errorText = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd(); error = errorText.Result;
            Assert.True(process.WaitForExit(120000));
            return process.ExitCode;
        }
    }

    // Frame k is sharp (a fine checkerboard in its own colour) only in the k-th of three vertical
    // bands, and flat grey elsewhere.
    internal static Color Sharp(int frame, int x, int y)
    {
        Color[] colours = { Color.FromArgb(230, 40, 40), Color.FromArgb(40, 200, 60), Color.FromArgb(50, 60, 230) };
        // Even 2 x 2 cells get frame k's colour and odd ones near-black, so every frame's sharp
        // band has fine detail in a colour of its own.
        return (x / 2 + y / 2) % 2 == 0 ? colours[frame] : Color.FromArgb(20, 20, 20);
    }
    /// <summary>
    /// Each frame is band * count wide and 36 high (90 x 36 by default). A pixel is sharp only when
    /// its column's band index x / band equals k; for example, x = 45 falls in band 1 and is sharp
    /// only in frame_2. Files are named frame_1.png upward, and their paths are returned.
    /// </summary>
    internal static string[] MakeFrames(string folder, int count = 3, int band = 30)
    {
        Directory.CreateDirectory(folder);
        var paths = new string[count];
        for (int k = 0; k < count; k++)
            using (var bitmap = new Bitmap(band * count, 36))
            {
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        bitmap.SetPixel(x, y, x / band == k ? Sharp(k, x, y) : Color.FromArgb(125, 125, 125));
                bitmap.Save(paths[k] = Path.Combine(folder, "frame_" + (k + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        return paths;
    }
    // The middle of every band must come from the frame that is sharp there.
    internal static void AssertBandsFromSharpFrames(Bitmap result, int count = 3, int band = 30, int tolerance = 8)
    {
        // Samples rows 12–23 and columns 10–19 of each band, 10 pixels in from its edges; every
        // red, green and blue channel must lie within tolerance of the sharp frame's colour.
        for (int k = 0; k < count; k++)
            for (int y = 12; y < 24; y++)
                for (int x = k * band + 10; x < k * band + 20; x++)
                {
                    Color want = Sharp(k, x, y), got = result.GetPixel(x, y);
                    Assert.True(Math.Abs(want.R - got.R) <= tolerance && Math.Abs(want.G - got.G) <= tolerance && Math.Abs(want.B - got.B) <= tolerance,
                        "band " + k + " at " + x + "," + y + ": " + got + " instead of " + want);
                }
    }
    private static Bitmap Reopen(string path)
    {
        // Reads the file back through NativeImage, the same path the tests use for PNG, JPEG and
        // TIFF alike; the caller owns the returned bitmap.
        using (NativeImage image = NativeImage.Open(path)) return image.Preview();
    }

    [Fact]
    public void HelpAndVersion()
    {
        // Both --help and -h exit with 0 and print the usage text, including the exit-code
        // summary.
        Assert.Equal(0, Run("--help", out string help, out _));
        Assert.Contains("--input DIR --output FILE", help);
        Assert.Equal(0, Run("-h", out help, out _));
        Assert.Contains("Exit codes: 0 success", help);
        Assert.Equal(0, Run("--version", out string version, out _));
        Assert.Equal("1.1", version.Trim());
    }

    [Fact]
    public void ListDevicesShowsTheEngineDevices()
    {
        Assert.Equal(0, Run("--list-devices", out string output, out _));
        // The device list starts with index 0, the CPU, tab-separated.
        Assert.StartsWith("0\tCPU", output);
    }

    /// <summary>
    /// PNG and TIFF output must match the sharp frames exactly; JPEG is lossy, so that case allows
    /// 12 per channel.
    /// </summary>
    [Theory]
    [InlineData("pmax", "result.png", 0)]
    [InlineData("dmap", "result.tif", 0)]
    [InlineData("pmax-fast", "result.jpg", 12)]
    public void StacksAFolderTakingEachRegionFromItsSharpFrame(string algorithm, string name, int tolerance)
    {
        MakeFrames(Path.Combine(root, "in"));
        string output = Path.Combine(root, "out", name);
        // The summary goes to standard output and the progress, ending at "100% ", to standard
        // error.
        Assert.Equal(0, Run("--input \"" + Path.Combine(root, "in") + "\" --output \"" + output + "\" --algorithm " + algorithm, out string text, out string progress));
        Assert.Contains("Saved: " + output, text);
        Assert.Contains("Algorithm: " + algorithm + "; frames: 3", text);
        Assert.Contains("100% ", progress);
        // The missing out folder is created, and the result is the only file written into it.
        Assert.Equal(new[] { output }, Directory.GetFiles(Path.Combine(root, "out")));
        using (Bitmap result = Reopen(output))
        {
            Assert.Equal(new Size(90, 36), result.Size);
            AssertBandsFromSharpFrames(result, tolerance: tolerance);
        }
    }

    [Fact]
    public void BadArgumentsAndInputExitWithTwo()
    {
        string input = Path.Combine(root, "in"), output = Path.Combine(root, "out.png");
        MakeFrames(input, count: 2);
        // Each argument set must be rejected with exit code 2 and a message starting "Error: ",
        // for example a missing --input, an unknown option, --output without its value, an unknown
        // algorithm, a missing input folder, an unsupported .gif output or a repeated --overwrite.
        foreach (string arguments in new[] {
            "--output \"" + output + "\"",
            "--input \"" + input + "\" --output \"" + output + "\" --bogus",
            "--input \"" + input + "\" --output --gpu",
            "--input \"" + input + "\" --output \"" + output + "\" --algorithm best",
            "--input \"" + input + "\" --output \"" + output + "\" --color-noise",
            "--input \"" + input + "\" --output \"" + output + "\" --gpu fastest",
            "--input \"" + Path.Combine(root, "missing") + "\" --output \"" + output + "\"",
            "--input \"" + input + "\" --output \"" + Path.Combine(root, "out.gif") + "\"",
            "--input \"" + input + "\" --output \"" + output + "\" --overwrite --overwrite" })
        {
            Assert.Equal(2, Run(arguments, out _, out string error));
            Assert.StartsWith("Error: ", error);
        }
        // With frame_2 deleted, one frame is left: still exit 2, and no output file is created.
        File.Delete(Path.Combine(input, "frame_2.png"));
        Assert.Equal(2, Run("--input \"" + input + "\" --output \"" + output + "\"", out _, out string single));
        Assert.Contains("At least two supported input images", single);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void AnUnavailableDeviceExitsWithThree()
    {
        MakeFrames(Path.Combine(root, "in"), count: 2);
        foreach (string gpu in new[] { "cuda", "7" })
        {
            // Both an unknown device name and an index not in the device list exit with 3 and name
            // the device.
            Assert.Equal(3, Run("--input \"" + Path.Combine(root, "in") + "\" --output \"" + Path.Combine(root, "o.png") + "\" --gpu " + gpu, out _, out string error));
            Assert.Contains("Requested device is unavailable: " + gpu, error);
        }
        // Only the input folder exists in the test root, so a failed device check writes no
        // output.
        Assert.Empty(Directory.GetFiles(root));
    }

    [Fact]
    public void AnExistingOutputIsReplacedOnlyWithOverwrite()
    {
        MakeFrames(Path.Combine(root, "in"));
        // The output lies inside the input folder and already exists, so it would be both
        // overwritten and picked up as a frame.
        string output = Path.Combine(root, "in", "old.png");
        File.WriteAllText(output, "previous result");
        string arguments = "--input \"" + Path.Combine(root, "in") + "\" --output \"" + output + "\"";
        // Without --overwrite the run exits with 2 and leaves the old content untouched.
        Assert.Equal(2, Run(arguments, out _, out string error));
        Assert.Contains("Output exists; use --overwrite", error);
        Assert.Equal("previous result", File.ReadAllText(output));
        // The output inside the input folder is not stacked as a fourth frame.
        Assert.Equal(0, Run(arguments + " --overwrite", out string text, out _));
        Assert.Contains("frames: 3", text);
        using (Bitmap result = Reopen(output)) AssertBandsFromSharpFrames(result);
        // Three frames plus the replaced output make four files: nothing else was written beside
        // them.
        Assert.Equal(4, Directory.GetFiles(Path.Combine(root, "in")).Length);
    }
}
