/*
 * Two test classes share this file. MainWindowTests opens one main window per test and drives
 * loading, rendering, cancelling, dust marks, the output list and batch runs through its fields,
 * menu items, keys and handlers, waiting on the message loop through Gui. It uses frames from
 * CliTests.MakeFrames or from Frames here, which adds a grey right quarter and dark spots.
 * MainWindowRulesTests starts the exe under Mono and closes its window through X11 to check the
 * process exits with 0, then calls the static naming, sorting, grouping and sequence rules
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cli;
using LANVETIA.App;
using Xunit;

// The main window: loading, rendering, dust marks, the output list, batch runs and closing, driven
// through its own menu items, buttons, keys and handlers on frames made here; then the rules it rests on.
public class MainWindowTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "main-" + Guid.NewGuid().ToString("N"));
    private readonly MainWindow w;
    /// <summary>
    /// A fresh main window per test; Dispose drains the message loop before deleting the folder,
    /// because the window may still hold files in it.
    /// </summary>
    public MainWindowTests() { Directory.CreateDirectory(root); w = Gui.OpenMain(); }
    public void Dispose() { w.Dispose(); Application.DoEvents(); Directory.Delete(root, true); }

    private T F<T>(string name) { return Gui.Field<T>(w, name); }
    private ListBox Sources { get { return F<ListBox>("_fileList"); } }
    private ListBox Outputs { get { return F<ListBox>("_outputList"); } }
    private string Status { get { return F<ToolStripStatusLabel>("_statusText").Text; } }
    /// <summary>
    /// Calls ProcessCmdKey with an empty message and returns whether the window handled the key.
    /// </summary>
    private bool Key(Keys keys) { return (bool)Gui.Call(w, "ProcessCmdKey", new Message(), keys); }
    private ToolStripItem Menu(string key)
    {
        // Finds the first drop-down item, in any top-level menu, whose text is the translation of
        // key.
        return w.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).First(i => i.Text == Locales.Translate(key));
    }
    private void Render()
    {
        // Waits until the task has completed, the Render button is enabled again and a new output
        // has been listed, so the result and its list entry are both present, with up to 60
        // seconds allowed.
        int count = Outputs.Items.Count;
        F<Button>("_btnRender").PerformClick();
        Gui.Pump(() => F<Task>("_renderTask").IsCompleted && F<Button>("_btnRender").Enabled && Outputs.Items.Count > count, 60000);
    }
    private static Bitmap Open(string path) { using (NativeImage image = NativeImage.Open(path)) return image.Preview(); }
    // Frames of w x h, frame k sharp (a checkerboard) in the k-th of three bands over the left
    // 3/4, flat grey elsewhere; each spot is a dark disc drawn in the frames listed with it.
    private static void Frames(string folder, int width, int height, params (int frame, int x, int y)[] spots)
    {
        Directory.CreateDirectory(folder);
        for (int k = 0; k < 3; k++)
            using (var bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var checker = new HatchBrush(HatchStyle.SmallCheckerBoard, CliTests.Sharp(k, 0, 0), Color.FromArgb(20, 20, 20)))
            {
                g.Clear(Color.FromArgb(125, 125, 125));
                g.FillRectangle(checker, k * width / 4, 0, width / 4, height);
                foreach (var spot in spots.Where(s => s.frame < 0 || s.frame == k)) g.FillEllipse(Brushes.Black, spot.x - 3, spot.y - 3, 7, 7);
                bitmap.Save(Path.Combine(folder, "frame_" + (k + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
    }
    /// <summary>
    /// Passes when every channel is within 20 of the background grey 125.
    /// </summary>
    private static void AssertGrey(Color c) { Assert.True(Math.Abs(c.R - 125) < 20 && Math.Abs(c.G - 125) < 20 && Math.Abs(c.B - 125) < 20, c.ToString()); }

    [Fact]
    public void LoadStackSortsSkipsWarnsPreviewsReordersAndDeletes()
    {
        string dir = Path.Combine(root, "bee");
        CliTests.MakeFrames(dir);
        // Renaming frame_3 to frame_10 checks numeric ordering: 1, 2, 10 rather than text order.
        File.Move(Path.Combine(dir, "frame_3.png"), Path.Combine(dir, "frame_10.png"));
        // The two copies are named like a timestamped result and a batch result, so loading must
        // skip them; notes.txt is not an image.
        File.Copy(Path.Combine(dir, "frame_1.png"), Path.Combine(dir, "WS_Pmax_20240101_120000.png"));
        File.Copy(Path.Combine(dir, "frame_1.png"), Path.Combine(dir, "bee_batch_g001.png"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { dir }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
        Gui.Call(w, "OnDragEnter", drop);
        Assert.Equal(DragDropEffects.Copy, drop.Effect);
        Gui.Call(w, "OnDragDrop", drop);
        Assert.Equal(new[] { "frame_1.png", "frame_2.png", "frame_10.png" }, Sources.Items.Cast<string>());
        // The status tells what was loaded (frames, mean size in MB), then the skipped results once.
        double meanMb = Sources.Items.Cast<string>().Average(n => new FileInfo(Path.Combine(dir, n)).Length) / (1024.0 * 1024.0);
        string loaded = Locales.FormatTranslated("status_loaded_fmt", 3, meanMb) + "  " + Locales.FormatTranslated("status_skipped_results", 2);
        Assert.Equal(loaded, Status);
        // The numbering 1, 2, 10 shows the sequence warning; once frame_10 is deleted, the
        // remaining 2 and 1 clear it.
        Assert.True(F<Label>("_sequenceWarning").Visible);
        // The list and the slider show a frame each and follow each other.
        var view = F<MagnifierView>("_sourceView");
        Sources.ClearSelected(); Sources.SetSelected(2, true);
        // Selection loads the preview asynchronously, so the wait covers both the "3 / 3" label
        // and the bitmap.
        Gui.Pump(() => F<Label>("_sourceInfo").Text == "3 / 3" && Gui.Field<Bitmap>(view, "_bitmap") != null);
        Assert.Equal(2, F<TrackBar>("_sourceSlider").Value);
        Bitmap shown = Gui.Field<Bitmap>(view, "_bitmap");
        // In the third frame x = 10 lies in grey band 0 and x = 70 in its sharp band 2; Sharp(2,
        // 70, 20) gives 35 + 10 = 45, which is odd, so the dark checker colour.
        Assert.Equal(new[] { Color.FromArgb(125, 125, 125), CliTests.Sharp(2, 70, 20) }.Select(c => c.ToArgb()), new[] { shown.GetPixel(10, 20), shown.GetPixel(70, 20) }.Select(c => c.ToArgb()));
        F<TrackBar>("_sourceSlider").Value = 0;
        Assert.Equal(0, Sources.SelectedIndex);
        // The order toggle reverses the list in place.
        F<CheckBox>("_btnSourceOrder").Checked = true;
        Assert.Equal(new[] { "frame_10.png", "frame_2.png", "frame_1.png" }, Sources.Items.Cast<string>());
        // Delete selected through the list's context menu, all through Ctrl+A and Delete.
        Sources.ClearSelected(); Sources.SetSelected(0, true);
        Sources.ContextMenuStrip.Items[0].PerformClick();
        Assert.Equal(new[] { "frame_2.png", "frame_1.png" }, Sources.Items.Cast<string>());
        Assert.False(F<Label>("_sequenceWarning").Visible);
        Sources.Focus();
        // Ctrl+A must select both remaining frames before Delete removes them.
        Assert.True(Key(Keys.Control | Keys.A) && Sources.SelectedIndices.Count == 2 && Key(Keys.Delete));
        Assert.Empty(Sources.Items);
        // Loading the folder again gives the same three frames and the same status as the drop.
        Gui.Call(w, "LoadStackFolder", dir);
        Assert.Equal(3, Sources.Items.Count);
        Assert.Equal(loaded, Status);
        Menu("action_clear_stack").PerformClick();
        Assert.Empty(Sources.Items);
        Assert.Equal(Locales.Translate("msg_no_stack"), Status);
        // xunit waits for the window's async previews, whose ends run only in the message loop.
        Gui.Pump(() => F<HashSet<Task>>("_previewTasks").Count == 0);
    }

    [Fact]
    public void RenderSavesBesideTheFirstFrameShowsAndCancels()
    {
        // Results go into a fixed-name subfolder beside the first frame.
        string dir = Path.Combine(root, "in"), output = Path.Combine(dir, "LANVETIA-output");
        CliTests.MakeFrames(dir);
        Gui.Call(w, "LoadStackFolder", dir);
        // File names carry time to the second, so the earliest allowed stamp is taken one second
        // before rendering.
        DateTime start = DateTime.Now.AddSeconds(-1);
        Render();
        F<RadioButton>("_rbDmap").Checked = true; F<CheckBox>("_fastCheck").Checked = true;
        Render();
        // Both names have a 15-character stamp, so ordering by length puts the shorter WS_Pmax_
        // name before WS_F_Dmap_.
        var names = Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n.Length).ToArray();
        Assert.Equal(2, names.Length);
        foreach (var (name, prefix) in names.Zip(new[] { "WS_Pmax_", "WS_F_Dmap_" }, (n, p) => (n, p)))
        {
            DateTime time = DateTime.ParseExact(name.Substring(prefix.Length, 15), "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(time >= start && time <= DateTime.Now, name);
            // The name must be exactly prefix, stamp and .png, with no counter suffix, and the two
            // stacking methods must each produce matching bands.
            Assert.Equal(prefix + time.ToString("yyyyMMdd_HHmmss") + ".png", name);
            using (Bitmap saved = Open(Path.Combine(output, name))) CliTests.AssertBandsFromSharpFrames(saved);
        }
        Assert.Equal(Directory.GetFiles(output).OrderBy(p => p), Outputs.Items.Cast<OutputResult>().Select(i => i.Path).OrderBy(p => p));
        CliTests.AssertBandsFromSharpFrames(F<Bitmap>("_fusionBitmap"));
        Assert.Contains(Locales.Translate("msg_render_done"), Status);
        Assert.Contains(Locales.FormatTranslated("status_output_size", 90, 36), Status);
        // Cancel, by the button and by Esc, on a stack large enough to be stopped.
        string big = Path.Combine(root, "big");
        // 2400 x 1600 frames make a render long enough to be stopped part way.
        Frames(big, 2400, 1600);
        Gui.Call(w, "LoadStackFolder", big);
        foreach (bool byButton in new[] { true, false })
        {
            F<Button>("_btnRender").PerformClick();
            // One pass clicks Cancel once it is enabled; the other presses Esc, which the window
            // must handle.
            Assert.True(byButton ? F<Button>("_btnCancel").Enabled : Key(Keys.Escape));
            if (byButton) F<Button>("_btnCancel").PerformClick();
            Gui.Pump(() => F<Task>("_renderTask").IsCompleted && F<Button>("_btnRender").Enabled, 60000);
            Assert.Equal(Locales.Translate("msg_cancelled"), Status);
        }
        // A cancelled render must not even create the output folder.
        Assert.False(Directory.Exists(Path.Combine(big, "LANVETIA-output")));
    }

    [Fact]
    public void DustMarksAreDrawnDeletedAndAppliedWithTheEngineMarks()
    {
        string dir = Path.Combine(root, "dust");
        // Spot A stands in every frame (the engine finds it), spot B in frame 1 only (marked by hand).
        Frames(dir, 400, 200, (-1, 350, 150), (0, 350, 50));
        Gui.Call(w, "LoadStackFolder", dir);
        var view = F<MagnifierView>("_sourceView");
        Gui.Pump(() => Gui.Field<Bitmap>(view, "_bitmap") != null);
        F<CheckBox>("_sensorCheck").Checked = true;
        F<CheckBox>("_manualDustButton").Checked = true;
        // Converts image coordinates to view pixels with the view's offset and zoom, then drags a
        // 16-pixel square centred on the point. For example, at zoom 0.5 and offset (10, 0), image
        // x 342 maps to 10 + 171 = 181.
        Action<int, int> mark = (x, y) =>
        {
            PointF offset = Gui.Field<PointF>(view, "_offset"); double zoom = Gui.Field<double>(view, "_zoom");
            Func<int, int, MouseEventArgs> at = (dx, dy) => new MouseEventArgs(MouseButtons.Left, 1, (int)(offset.X + (x + dx) * zoom), (int)(offset.Y + (y + dy) * zoom), 0);
            Gui.Call(view, "OnMouseDown", at(-8, -8)); Gui.Call(view, "OnMouseMove", at(8, 8)); Gui.Call(view, "OnMouseUp", at(8, 8));
        };
        mark(350, 50); mark(320, 100);
        // Two marks give six values, three per mark; Delete, with the view focused, leaves one
        // mark of three.
        Assert.Equal(6, view.ManualDustSnapshot().Length);
        Assert.True(view.ContainsFocus && Key(Keys.Delete));
        Assert.Equal(3, view.ManualDustSnapshot().Length);
        // Esc leaves manual marking, and the label counts 1 manual mark before rendering.
        Assert.True(Key(Keys.Escape));
        Assert.False(F<CheckBox>("_manualDustButton").Checked);
        Assert.Equal(Locales.FormatTranslated("manual_dust_count", 1, 0, 0), F<Label>("_sensorLabel").Text);
        Render();
        float[] marks = Gui.Field<float[]>(view, "_sensorMarks");
        Assert.Equal(5, marks.Length);
        // The engine's mark is stored as five floats: the first two are spot A's position as
        // fractions of the frame, 350/400 = 0.875 and 150/200 = 0.75, and the fifth is 0.
        Assert.True(Math.Abs(marks[0] - 350 / 400f) < 0.02 && Math.Abs(marks[1] - 150 / 200f) < 0.03 && marks[4] == 0, string.Join(",", marks));
        Assert.Equal(Locales.FormatTranslated("manual_dust_count", 1, 1, 0), F<Label>("_sensorLabel").Text);
        Bitmap result = F<Bitmap>("_fusionBitmap");
        // Both the engine-found spot and the hand-marked spot are removed, leaving the background
        // grey.
        AssertGrey(result.GetPixel(350, 150)); AssertGrey(result.GetPixel(350, 50));
        F<CheckBox>("_sensorCheck").Checked = false;
        // Turning sensor cleaning off clears the engine marks.
        Assert.Empty(Gui.Field<float[]>(view, "_sensorMarks"));
    }

    [Fact]
    public void OutputListReloadsSavesInThreeFormatsDeletesAndShowsTheFolder()
    {
        string dir = Path.Combine(root, "in");
        CliTests.MakeFrames(dir);
        Gui.Call(w, "LoadStackFolder", dir);
        Render();
        F<RadioButton>("_rbDmap").Checked = true;
        Render();
        var first = (OutputResult)Outputs.Items[0];
        Outputs.SelectedIndex = 0;
        // Selecting an output makes it the last result and loads its image into the fusion view.
        Assert.Equal(first.Path, F<string>("_lastResultPath"));
        CliTests.AssertBandsFromSharpFrames(F<Bitmap>("_fusionBitmap"));
        // File > Save (Ctrl+S), a double-click on the list and its context menu open the save dialog.
        var saves = new (string name, Action open, byte[] magic)[] {
            ("a.png", () => Menu("action_save").PerformClick(), new byte[] { 0x89, 0x50, 0x4E, 0x47 }),
            ("b.jpg", () => Gui.Call(Outputs, "OnDoubleClick", EventArgs.Empty), new byte[] { 0xFF, 0xD8, 0xFF }),
            ("c.tif", () => Outputs.ContextMenuStrip.Items[0].PerformClick(), new byte[] { 0x49, 0x49, 0x2A, 0x00 }) };
        foreach (var save in saves)
        {
            string path = Path.Combine(root, save.name);
            Gui.AnswerFileDialog(path);
            save.open();
            Gui.Pump(() => File.Exists(path));
            Assert.Equal(save.magic, File.ReadAllBytes(path).Take(save.magic.Length));
            // 12 per channel allows for JPEG loss; PNG and TIFF fit within it too.
            using (Bitmap saved = Open(path)) CliTests.AssertBandsFromSharpFrames(saved, tolerance: 12);
        }
        Assert.Equal(16, TiffBitsPerSample(File.ReadAllBytes(Path.Combine(root, "c.tif"))));
        // Open output folder asks explorer.exe (the stand-in on PATH) to show the selected file.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs")), log = Path.Combine(root, "explorer.log");
        if (!Environment.GetEnvironmentVariable("PATH").Split(':').Contains(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
        F<Button>("_btnOpenOutputFolder").PerformClick();
        // Waiting for a newline makes sure the whole line has been written before it is compared.
        Gui.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("\n"));
        Assert.Equal(first.Path + "\n", File.ReadAllText(log));
        // Delete output removes the file and shows the next result.
        Outputs.ContextMenuStrip.Items[1].PerformClick();
        Assert.False(File.Exists(first.Path));
        Assert.Single(Outputs.Items);
        Assert.Equal(((OutputResult)Outputs.Items[0]).Path, F<string>("_lastResultPath"));
    }
    /// <summary>
    /// Reads the TIFF little-endian: the first IFD offset sits at byte 4, followed by a 2-byte
    /// entry count and 12-byte entries of tag, type, count and value. For tag 258, BitsPerSample, a
    /// count above 2 means the shorts do not fit in 4 bytes, so the field is an offset to them; for
    /// example, RGB with count 3 points to 16,16,16 and returns 16. It returns 0 when the tag is
    /// missing.
    /// </summary>
    private static int TiffBitsPerSample(byte[] tiff)
    {
        int ifd = BitConverter.ToInt32(tiff, 4), entries = BitConverter.ToUInt16(tiff, ifd);
        for (int i = 0, e = ifd + 2; i < entries; i++, e += 12)
            if (BitConverter.ToUInt16(tiff, e) == 258) return BitConverter.ToUInt16(tiff, BitConverter.ToInt32(tiff, e + 4) > 2 ? BitConverter.ToInt32(tiff, e + 8) : e + 8);
        return 0;
    }

    [Fact]
    public void BatchRendersGroupsUnderUniqueNamesAndStops()
    {
        string dir = Path.Combine(root, "bee");
        CliTests.MakeFrames(dir);
        // Copies make six frames, two groups of three when the group size is 3.
        for (int k = 1; k <= 3; k++) File.Copy(Path.Combine(dir, "frame_" + k + ".png"), Path.Combine(dir, "frame_" + (k + 3) + ".png"));
        // An existing g001.tif must be kept, so the first group's result is written as g001_2.tif
        // instead.
        File.WriteAllText(Path.Combine(dir, "bee_batch_g001.tif"), "earlier run");
        // Arms a dismissal that fills the batch dialog's folder, group size and format index
        // before confirming it; format 2 gives the .tif names checked below.
        Action<string, int, int> batch = (folder, size, format) => Gui.DismissNextModal(DialogResult.OK, form =>
        {
            var dialog = (BatchDialog)form;
            dialog.Source.Text = folder; dialog.GroupSize.Value = size; dialog.Format.SelectedIndex = format;
        });
        batch(dir, 3, 2);
        Menu("action_batch_process").PerformClick();
        // A second dismissal answers the modal dialog shown when the batch ends.
        Gui.DismissNextModal();
        Gui.Pump(() => F<Task>("_renderTask") == null && File.Exists(Path.Combine(dir, "bee_batch_g002.tif")), 60000);
        Assert.Equal("earlier run", File.ReadAllText(Path.Combine(dir, "bee_batch_g001.tif")));
        foreach (string name in new[] { "bee_batch_g001_2.tif", "bee_batch_g002.tif" })
            using (Bitmap result = Open(Path.Combine(dir, name))) CliTests.AssertBandsFromSharpFrames(result);
        // Six frames, the earlier file and two results make nine files.
        Assert.Equal(9, Directory.GetFiles(dir).Length);
        // Stop in the progress dialog ends the batch before its last group.
        string big = Path.Combine(root, "big");
        Frames(big, 2400, 1600);
        for (int k = 1; k <= 3; k++) File.Copy(Path.Combine(big, "frame_" + k + ".png"), Path.Combine(big, "frame_" + (k + 3) + ".png"));
        // Six big frames in groups of 2 make three groups, so the progress line reads 1/3 or 1 /
        // 3.
        batch(big, 2, 0);
        Menu("action_batch_process").PerformClick();
        var progress = Application.OpenForms.OfType<BatchProgressDialog>().Single();
        Gui.Pump(() => progress.Line.Text.Contains("1/3") || progress.Line.Text.Contains("1 / 3"));
        // The dismissal is armed before Stop, to close the modal dialog Stop opens.
        Gui.DismissNextModal();
        progress.Stop.PerformClick();
        Gui.Pump(() => F<Task>("_renderTask") == null, 60000);
        Assert.True(progress.IsDisposed);
        // Stopping after the first group leaves fewer than three results.
        Assert.True(Directory.GetFiles(big, "big_batch_g*").Length < 3);
    }

    [Fact]
    public void ClosingCancelsTheRenderBeforeTheWindowCloses()
    {
        string big = Path.Combine(root, "big");
        Frames(big, 2400, 1600);
        Gui.Call(w, "LoadStackFolder", big);
        bool reachedSecondPass = false;
        // The second pass would end the process (OnFormClosed): this test vetoes it, as the code allows.
        w.FormClosing += (s, e) => { if (Gui.Field<bool>(w, "_closeReady")) { reachedSecondPass = true; e.Cancel = true; } };
        F<Button>("_btnRender").PerformClick();
        Menu("action_exit").PerformClick();
        Gui.Pump(() => reachedSecondPass, 30000);
        // Exit during a render must cancel it and wait for the task to end before closing.
        Assert.True(F<Task>("_renderTask").IsCompleted && F<int>("_cancelFlag") == 1);
        Assert.False(Directory.Exists(Path.Combine(big, "LANVETIA-output")));
    }

}

// The exe in its own process (closing the window ends it), and the rules the main window rests on.
public class MainWindowRulesTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
    public MainWindowRulesTests() { Directory.CreateDirectory(root); }
    public void Dispose() { Directory.Delete(root, true); }

    [Fact]
    public void TheExeExitsWhenItsWindowIsClosed()
    {
        // Mono runs the exe directly so the test can watch the real process exit.
        var start = new ProcessStartInfo("mono", "\"" + CliTests.Exe + "\"") { UseShellExecute = false };
        IntPtr display = XOpenDisplay(null), window = IntPtr.Zero;
        // Windows this test process left on the display (disposed, not yet destroyed) are not the child's.
        var stale = Windows(display, "JallaRex Stacker");
        using (Process process = Process.Start(start))
        {
            try
            {
                var clock = Stopwatch.StartNew();
                while ((window = Windows(display, "JallaRex Stacker").Except(stale).FirstOrDefault()) == IntPtr.Zero && clock.Elapsed.TotalSeconds < 60 && !process.HasExited) Thread.Sleep(200);
                Assert.NotEqual(IntPtr.Zero, window);
                Thread.Sleep(1000);
                var message = new long[24];
                // Fills a client-message event (display, target window, 32-bit data format)
                // carrying WM_PROTOCOLS and WM_DELETE_WINDOW, the same close request a window
                // manager sends when a user closes a window.
                message[0] = 33; message[3] = (long)display; message[4] = (long)window; message[6] = 32;
                message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                // XSendEvent returns 0 on failure; XFlush pushes the event out before the display
                // is closed.
                Assert.NotEqual(0, XSendEvent(display, window, false, 0, message));
                XFlush(display);
            }
            finally { XCloseDisplay(display); }
            // The child is killed if it is still running after 20 seconds, then the test fails
            // unless it exited by itself with code 0.
            bool exited = process.WaitForExit(20000);
            if (!exited) process.Kill();
            Assert.True(exited, "still running");
            Assert.Equal(0, process.ExitCode);
        }
    }
    // The top-level windows whose title starts with the given text.
    private static List<IntPtr> Windows(IntPtr display, string title)
    {
        var found = new List<IntPtr>();
        // Lists the root window's children; when the query fails, the list stays empty.
        if (XQueryTree(display, XDefaultRootWindow(display), out _, out _, out IntPtr children, out uint count) == 0) return found;
        var windows = new IntPtr[count];
        // The child array is copied into managed memory before XFree releases it, and each fetched
        // name is freed after it is read.
        if (count > 0) { Marshal.Copy(children, windows, 0, (int)count); XFree(children); }
        foreach (IntPtr child in windows)
            if (XFetchName(display, child, out IntPtr name) != 0)
            {
                string text = Marshal.PtrToStringAnsi(name); XFree(name);
                if (text != null && text.StartsWith(title)) found.Add(child);
            }
        return found;
    }
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
    [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
    [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, long mask, long[] ev);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);

    [Fact]
    public void NaturalSortAndResultSkipping()
    {
        var names = new List<string> { "/a/img10.png", "/a/IMG2.png", "/a/img1b.png", "/a/img1.png", "/b/img1.png" };
        Gui.Call(typeof(MainWindow), "NaturalSort", names);
        // Digits compare by value and case is ignored (img1, img1b, IMG2, img10); equal names keep
        // their folder order, /a before /b.
        Assert.Equal(new[] { "/a/img1.png", "/b/img1.png", "/a/img1b.png", "/a/IMG2.png", "/a/img10.png" }, names);
        // Accepted results: timestamped names with an optional F_ or retouch part and counter, and
        // the folder name plus a fixed suffix with an optional numeric counter, as .png in any
        // case. The folder is given both with and without a trailing slash.
        foreach (string result in new[] { "WS_Pmax_20240229_235959.jpg", "WSF_Dmap_20240101_000000_3.tif", "ws_f_retouch_20240101_120000.png", "bee_lanvetia.png", "bee_lanvetia_12.PNG" })
            Assert.True(MainWindow.IsGeneratedResult("/x/bee/" + result, "/x/bee/"), result);
        // Rejected: a stamp whose day does not exist in its year, a stamp without seconds, the
        // folder-named form as .jpg or with a non-numeric counter, and another folder's name.
        foreach (string frame in new[] { "WS_Pmax_20230229_120000.png", "WS_Pmax_20240101_1200.png", "bee_lanvetia.jpg", "bee_lanvetia_a.png", "ant_lanvetia.png" })
            Assert.False(MainWindow.IsGeneratedResult("/x/bee/" + frame, "/x/bee"), frame);
        Func<string, bool> batch = name => (bool)Gui.Call(typeof(MainWindow), "IsBatchResult", "/x/bee/" + name, "/x/bee");
        // Batch results are the folder name in any case, then _batch_g, digits and an optional
        // counter; a missing or non-digit group number, or another folder's name, does not count.
        Assert.True(batch("bee_batch_g001.png") && batch("BEE_batch_g002_2.jpg"));
        Assert.False(batch("bee_batch_g.png") || batch("bee_batch_gx1.png") || batch("ant_batch_g001.png"));
    }

    [Fact]
    public void SequenceWarningFlagsIrregularNumbering()
    {
        Func<long[], string[], bool> warn = (stamps, names) => FileSequenceHelper.HasIrregularNumbering(names, stamps);
        long[] same = { 5, 5, 5 }, uneven = { 1, 5, 6 };
        // Steady steps such as 12, 14, 16, or names without numbers, give no warning; uneven steps
        // (12, 14, 17), mixed prefixes, repeated numbers or a name without a number all do.
        Assert.False(warn(same, new[] { "IMG_1", "IMG_9" }));
        Assert.False(warn(new long[] { 10, 20, 30 }, new[] { "a", "b", "c" }));
        Assert.False(warn(uneven, new[] { "IMG_0012.jpg", "IMG_0014.jpg", "IMG_0016.jpg" }));
        Assert.True(warn(uneven, new[] { "IMG_0012", "IMG_0014", "IMG_0017" }));
        Assert.True(warn(same, new[] { "IMG_1", "DSC_2", "IMG_3" }));
        Assert.True(warn(same, new[] { "IMG_1", "IMG_1", "IMG_1" }));
        Assert.True(warn(same, new[] { "IMG_1", "IMG_2", "front" }));
    }

    [Fact]
    public void BatchGroupsAndUniqueOutputNames()
    {
        Func<int, int, int[]> sizes = (count, per) => MainWindow.BuildBatchGroups(Enumerable.Range(0, count).Select(i => "f" + i).ToList(), per).Select(g => g.Count).ToArray();
        // Seven frames in threes give 3, 2, 2; five in twos give 2, 3; a size of 1 still gives
        // pairs; one frame gives one group; none gives no groups.
        Assert.Equal(new[] { 3, 2, 2 }, sizes(7, 3));
        Assert.Equal(new[] { 2, 3 }, sizes(5, 2));
        Assert.Equal(new[] { 2, 2 }, sizes(4, 1));
        Assert.Equal(new[] { 1 }, sizes(1, 5));
        Assert.Empty(sizes(0, 3));
        Assert.Equal(new[] { 2, 2 }, sizes(4, 3));
        // The second group of seven in threes holds f3 and f4, right after the first group's f0 to
        // f2.
        Assert.Equal(new[] { "f3", "f4" }, MainWindow.BuildBatchGroups(Enumerable.Range(0, 7).Select(i => "f" + i).ToList(), 3)[1]);
        File.WriteAllText(Path.Combine(root, "bee_batch_g007.jpg"), "");
        // The group number is padded to three digits; an existing .jpg moves only that extension
        // to _2, while .png keeps the plain name.
        Assert.Equal(Path.Combine(root, "bee_batch_g007_2.jpg"), MainWindow.BatchOutputPath(root, "bee", 7, ".jpg"));
        Assert.Equal(Path.Combine(root, "bee_batch_g007.png"), MainWindow.BatchOutputPath(root, "bee", 7, ".png"));
        // A true flag gives the F_ prefix and method 1 gives Dmap, followed by the stamp in
        // yyyyMMdd_HHmmss form.
        Assert.Equal("WS_F_Dmap_20240102_030405", ResultFiles.ResultName(true, 1, new DateTime(2024, 1, 2, 3, 4, 5)));
        File.WriteAllText(Path.Combine(root, "WS_Pmax_1.tif"), ""); File.WriteAllText(Path.Combine(root, "WS_Pmax_1_2.tif"), "");
        // With _1 and _1_2 already taken, the next free name is _1_3, and the format name TIFF
        // maps to .tif.
        Assert.Equal(Path.Combine(root, "WS_Pmax_1_3.tif"), ResultFiles.OutputPath(root, "WS_Pmax_1", "TIFF"));
    }
}
