/*
 * Drives the main window's retouch mode through Gui, which reaches its private fields and handlers
 * by name, after rendering the frames that CliTests.MakeFrames writes into a per-test temporary
 * folder. Pixels are checked in the shown result bitmap (Shown) or in a saved file's preview
 * (Saved), compared with Grey or CliTests.Sharp. The last two tests call RetouchSession and
 * ResultAlignment directly. They cover painting, hover, cancelling and undo, then loading frames
 * and earlier results at the result's origin, and refusing sources that are unrelated or have
 * changed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANVETIA.App;
using Xunit;

// Manual retouch in the main window, through the handlers its mouse, keys and buttons call,
// on the frames of CliTests.MakeFrames (frame k sharp in band k, grey 125 elsewhere).
public class RetouchTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "retouch-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { Directory.Delete(root, true); }

    private static readonly Color Grey = Color.FromArgb(125, 125, 125);
    private static Color Shown(MainWindow w, int x, int y) { return Gui.Field<Bitmap>(Gui.Field<MagnifierView>(w, "_resultView"), "_bitmap").GetPixel(x, y); }
    private static Color Saved(string path, int x, int y) { using (NativeImage image = NativeImage.Open(path)) using (Bitmap b = image.Preview()) return b.GetPixel(x, y); }
    /// <summary>
    /// Makes one committed stroke along row 18 from x0 to x1, and equal ends make a single dab.
    /// End(false) commits the stroke, while End(true) cancels it, as the session test shows.
    /// </summary>
    private static void Stroke(MainWindow w, float x0, float x1, float y = 18)
    {
        Gui.Call(w, "StartRetouchStroke", new PointF(x0, y)); Gui.Call(w, "MoveRetouchStroke", new PointF(x1, y)); Gui.Call(w, "EndRetouchStroke", false);
    }
    // Renders the frames and turns retouch on with frame 1 as the source and a hard 4 px brush.
    private MainWindow RenderAndRetouch()
    {
        CliTests.MakeFrames(root);
        MainWindow w = Gui.OpenMain();
        Gui.Call(w, "LoadStackFolder", root);
        var render = (Task)Gui.Call(w, "StartRenderAsync");
        // Waits until the render task has finished and its single output is listed.
        Gui.Pump(() => render.IsCompleted && Gui.Field<ListBox>(w, "_outputList").Items.Count == 1);
        Gui.Field<CheckBox>(w, "_retouchButton").Checked = true;
        // Strokes need a loaded source, because Begin throws without one, so this waits until the
        // window reports it is ready.
        Gui.Pump(() => Gui.Field<bool>(w, "_retouchReady"));
        // With radius 4 and no feather, a dab at (45, 18) fully covers the 8 x 8 box starting at
        // (41, 14), and the pixel checks below rely on that.
        Gui.Field<TrackBar>(w, "_radiusSlider").Value = 4; Gui.Field<TrackBar>(w, "_featherSlider").Value = 0;
        return w;
    }

    [Fact]
    public void StrokesPaintTheSourceUndoAndTheTenthSavesACheckpointThatLeavingKeeps()
    {
        MainWindow w = RenderAndRetouch();
        try
        {
            var view = Gui.Field<MagnifierView>(w, "_resultView");
            // The hover preview is that 8 x 8 box, so its pixel (4, 4) is canvas point (45, 18),
            // which is grey in the source while the shown result there is still sharp.
            Gui.Call(w, "PreviewRetouch", new PointF(45, 18));
            Assert.Equal(Grey, Gui.Field<Bitmap>(view, "_retouchPreview").GetPixel(4, 4));
            Assert.Equal(CliTests.Sharp(1, 45, 18), Shown(w, 45, 18));
            // The stroke from 40 to 50 greys row 18 up to x 54 but leaves row 8 untouched.
            Stroke(w, 40, 50);
            Assert.Equal(Grey, Shown(w, 45, 18)); Assert.Equal(Grey, Shown(w, 52, 18)); Assert.Equal(CliTests.Sharp(1, 45, 8), Shown(w, 45, 8));
            // The label counts the strokes left before a checkpoint, and one of ten is now used.
            Assert.Equal("9", Gui.Field<Label>(w, "_retouchCount").Text);
            var msg = new Message();
            // Ctrl+Z is reported as handled, undoes the stroke and returns it to the count.
            Assert.True((bool)Gui.Call(w, "ProcessCmdKey", msg, Keys.Control | Keys.Z));
            Assert.Equal(CliTests.Sharp(1, 45, 18), Shown(w, 45, 18)); Assert.Equal("10", Gui.Field<Label>(w, "_retouchCount").Text);

            // Index 0 makes checkpoints PNG files.
            Gui.Field<ComboBox>(w, "_retouchFormat").SelectedIndex = 0;
            // Ten dabs at x 35 to 44 trigger the checkpoint, which is listed as the second output
            // after the render.
            for (int k = 0; k < 10; k++) Stroke(w, 35 + k, 35 + k);
            var outputs = Gui.Field<ListBox>(w, "_outputList");
            string checkpoint = ((OutputResult)outputs.Items[1]).Path;
            Assert.Matches(@"LANVETIA-output/WS_Retouch_\d{8}_\d{6}\.png$", checkpoint);
            Assert.Equal(Grey, Saved(checkpoint, 40, 18)); Assert.Equal(CliTests.Sharp(1, 40, 8), Saved(checkpoint, 40, 8));
            // The count starts over after the checkpoint.
            Assert.Equal("10", Gui.Field<Label>(w, "_retouchCount").Text);

            // The rendered result as the source paints the sharp band back; 100 % resets the zoom.
            Gui.Field<ComboBox>(w, "_retouchSourceKind").SelectedIndex = 1;
            Gui.Pump(() => Gui.Field<bool>(w, "_retouchReady"));
            // The source list preselects the render's own output.
            Assert.Same(outputs.Items[0], Gui.Field<ComboBox>(w, "_retouchSourceResult").SelectedItem);
            // The dabs had greyed (40, 18); with the render as the source, the stroke paints its
            // sharp value back.
            Stroke(w, 40, 41);
            Assert.Equal(CliTests.Sharp(1, 40, 18), Shown(w, 40, 18));
            // Zooming the result view to 3 zooms the source view along with it.
            view.SetViewport(3, new PointF(45, 18));
            Assert.Equal(3, Gui.Field<MagnifierView>(w, "_sourceView").Zoom);
            Gui.Field<Button>(w, "_retouchActualSize").PerformClick();
            Assert.Equal(1, view.Zoom); Assert.Equal(1, Gui.Field<MagnifierView>(w, "_sourceView").Zoom);

            // Loading a stack leaves retouch; the pending stroke goes into the same checkpoint.
            Gui.Call(w, "LoadStackFolder", root);
            Assert.False(Gui.Field<CheckBox>(w, "_retouchButton").Checked); Assert.Null(Gui.Field<RetouchSession>(w, "_retouch"));
            // The stroke from 40 to 41 covers x 36 to 45, so x 40 is sharp again in the file,
            // while x 47, painted by the earlier dabs, stays grey.
            Assert.Equal(CliTests.Sharp(1, 40, 18), Saved(checkpoint, 40, 18)); Assert.Equal(Grey, Saved(checkpoint, 47, 18));
            Assert.Equal(2, outputs.Items.Count);
        }
        finally { w.Dispose(); }
    }

    [Fact]
    public void AFailedCheckpointKeepsTheTenStrokesStopsTheBrushAndRetrySavesThem()
    {
        MainWindow w = RenderAndRetouch();
        try
        {
            string result = Gui.Field<string>(w, "_lastResultPath");
            // /dev/null is a file, not a folder, so nothing can be written under it and the
            // checkpoint save fails; the real path is kept so it can be restored.
            Gui.SetField(w, "_lastResultPath", "/dev/null/x.png");
            for (int k = 0; k < 9; k++) Stroke(w, 35 + k, 35 + k);
            // The failure shows a modal error, which this closes.
            Gui.DismissNextModal();
            Stroke(w, 44, 44);
            var retouch = Gui.Field<RetouchSession>(w, "_retouch");
            // The ten strokes stay pending and the Retry button appears.
            Assert.Equal(10, retouch.Count); Assert.True(Gui.Field<Button>(w, "_retouchRetry").Visible);
            // The brush is stopped, so another stroke changes neither the count nor the pixel at
            // (70, 18).
            Stroke(w, 70, 70);
            Assert.Equal(10, retouch.Count); Assert.Equal(CliTests.Sharp(2, 70, 18), Shown(w, 70, 18));
            Gui.SetField(w, "_lastResultPath", result);
            // With the path restored, Retry saves the ten strokes and clears the count.
            Gui.Field<Button>(w, "_retouchRetry").PerformClick();
            Assert.Equal(0, retouch.Count); Assert.False(Gui.Field<Button>(w, "_retouchRetry").Visible);
            string checkpoint = ((OutputResult)Gui.Field<ListBox>(w, "_outputList").Items[1]).Path;
            // No format was chosen, so the checkpoint is a TIFF, and the grey at (44, 18) shows
            // the tenth stroke was saved.
            Assert.Matches(@"WS_Retouch_\d{8}_\d{6}\.tif$", checkpoint); Assert.Equal(Grey, Saved(checkpoint, 44, 18));
        }
        finally { w.Dispose(); }
    }

    [Fact]
    public void UndoTakesBackWholeStrokesACancelledStrokeLeavesNothingAndTheHoverShowsTheStroke()
    {
        string[] frames = CliTests.MakeFrames(root);
        // Here the second frame is the target and the first frame the source, used without the
        // window.
        using (NativeImage target = NativeImage.Open(frames[1]), source = NativeImage.Open(frames[0]))
        using (var session = new RetouchSession(target))
        {
            // Reads one pixel from a snapshot of the current canvas.
            Func<int, int, Color> canvas = (x, y) => { using (NativeImage s = session.Snapshot()) using (Bitmap b = s.Preview()) return b.GetPixel(x, y); };
            Rectangle rect;
            // No source has been set yet, so starting a stroke throws.
            Assert.Throws<IOException>(() => session.Begin(new PointF(45, 18), 6, 0.5f));
            // With no source, Hover returns no bitmap but still reports the brush box, found as
            // centre minus radius with a side of twice the radius: 45 - 6 = 39, 18 - 6 = 12, 12 x
            // 12.
            Assert.Null(session.Hover(new PointF(45, 18), 6, 0.5f, out rect)); Assert.Equal(new Rectangle(39, 12, 12, 12), rect);
            session.SetSource(source, Point.Empty);
            using (Bitmap hover = session.Hover(new PointF(45, 18), 6, 0.5f, out rect))
            {
                // A stroke that does not move dirties exactly the hover box, and the patch it
                // applies matches the hover bitmap pixel for pixel.
                session.Begin(new PointF(45, 18), 6, 0.5f); Assert.Equal(rect, session.Move(new PointF(45, 18))); session.End(false);
                using (Bitmap applied = session.Patch(rect))
                    for (int y = 0; y < rect.Height; y++) for (int x = 0; x < rect.Width; x++) Assert.Equal(hover.GetPixel(x, y), applied.GetPixel(x, y));
            }
            // Feather 0.5 keeps the centre fully grey, while (40, 18), 5 px out, becomes a blend
            // of source and target.
            Assert.Equal(Grey, canvas(45, 18)); Assert.NotEqual(Grey, canvas(40, 18)); Assert.NotEqual(CliTests.Sharp(1, 40, 18), canvas(40, 18));
            session.Begin(new PointF(32, 6), 3, 0); session.Move(new PointF(40, 6)); session.End(false);
            Assert.Equal(2, session.Count); Assert.Equal(Grey, canvas(36, 6));
            // A cancelled stroke neither adds to the count nor changes the canvas.
            session.Begin(new PointF(50, 30), 3, 0); session.Move(new PointF(55, 30)); session.End(true);
            Assert.Equal(2, session.Count); Assert.Equal(CliTests.Sharp(1, 52, 30), canvas(52, 30));
            // Undo returns the area it restored, which is the box of the stroke from (32, 6) to
            // (40, 6) with radius 3: x 29 to 43 (width 14) and y 3 to 9 (height 6).
            Assert.Equal(new Rectangle(29, 3, 14, 6), session.Undo());
            Assert.Equal(1, session.Count); Assert.Equal(CliTests.Sharp(1, 36, 6), canvas(36, 6)); Assert.Equal(Grey, canvas(45, 18));
            session.Undo();
            // Undo on an empty history returns Rectangle.Empty, and by now the first stroke is
            // gone too.
            Assert.Equal(Rectangle.Empty, session.Undo()); Assert.Equal(0, session.Count); Assert.Equal(CliTests.Sharp(1, 45, 18), canvas(45, 18));
        }
    }

    [Fact]
    public void FramesAndResultsLoadAtTheResultOriginAndUnrelatedOrChangedFilesAreRefused()
    {
        string[] frames = CliTests.MakeFrames(root);
        // The alignment is built from the first two frames only, so frames[2] does not belong to
        // this job.
        ResultAlignment alignment = ResultAlignment.FromJob(new IntPtr(1), ResultAlignment.CaptureInputs(frames.Take(2).ToArray()), 0);
        Func<NativeImage, int, int, Color> at = (image, x, y) => { using (image) using (Bitmap b = image.Preview()) return b.GetPixel(x, y); };
        // This is a 40 x 20 crop at result origin (30, 5), so its pixel (10, 5) is result point
        // (40, 10).
        Assert.Equal(CliTests.Sharp(1, 40, 10), at(alignment.LoadFrame(frames[1], new Point(30, 5), new Size(40, 20)), 10, 5));
        var earlier = new OutputResult { Path = frames[0], Origin = new Point(20, 0), Alignment = alignment };
        // The earlier output sits at (20, 0), so crop pixel (5, 5) is result point (35, 10), which
        // is (15, 10) within that output.
        Assert.Equal(CliTests.Sharp(0, 15, 10), at(alignment.LoadResult(earlier, new Point(30, 5), new Size(40, 20)), 5, 5));

        // Returns the message of the IOException that the load must throw, which is then compared
        // with the localized texts.
        Func<Action, string> refused = load => Assert.Throws<IOException>(load).Message;
        string unrelated = Locales.Translate("retouch_source_unrelated"), changed = Locales.Translate("retouch_source_changed");
        Assert.Equal(unrelated, refused(() => alignment.LoadFrame(frames[2], Point.Empty, new Size(90, 36))));
        // A result from a job over other inputs is unrelated, and so is a result with no
        // alignment.
        var foreign = new OutputResult { Path = frames[2], Alignment = ResultAlignment.FromJob(new IntPtr(1), ResultAlignment.CaptureInputs(new[] { frames[2] }), 0) };
        Assert.Equal(unrelated, refused(() => alignment.LoadResult(foreign, Point.Empty, new Size(90, 36))));
        Assert.Equal(unrelated, refused(() => alignment.LoadResult(new OutputResult { Path = frames[0] }, Point.Empty, new Size(90, 36))));
        // Moving an input's write time a minute ahead makes it count as changed, and a deleted
        // input also counts as changed rather than unrelated.
        File.SetLastWriteTimeUtc(frames[0], DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(changed, refused(() => alignment.LoadFrame(frames[0], Point.Empty, new Size(90, 36))));
        File.Delete(frames[1]);
        Assert.Equal(changed, refused(() => alignment.LoadFrame(frames[1], Point.Empty, new Size(90, 36))));
    }
}
