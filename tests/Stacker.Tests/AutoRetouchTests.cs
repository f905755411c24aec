/*
 * Builds three 120 x 80 PNGs in a per-test temp folder and drives the auto-retouch window through
 * its private fields, the way a user drives it. Two sources are each textured only around one
 * patch, A or B, grown by six pixels; the target is textured everywhere except inside A and B.
 * Detected loads the files through the action buttons, answers each file dialog before the click
 * that opens it, and runs detection, so every test starts from two pending regions. Click and Idle
 * wait until the window is idle and its refresh timer has stopped, so assertions read settled
 * state.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LANVETIA.App;
using Xunit;

// The auto-retouch window, through its buttons and views as a user drives them, on a target
// whose patches A and B are blurred (flat) and two sources, each sharp only around one patch.
public class AutoRetouchTests : IDisposable
{
    /// <summary>
    /// xunit makes a new instance for each test, so every test writes into its own uniquely named
    /// folder, and Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "auto-retouch-" + Guid.NewGuid().ToString("N"));
    public AutoRetouchTests() { Directory.CreateDirectory(root); }
    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Both patches lie inside the 120 x 80 images: A spans x 70–99 and y 10–33, B spans x 12–39
    /// and y 44–69.
    /// </summary>
    private static readonly Rectangle A = new Rectangle(70, 10, 30, 24), B = new Rectangle(12, 44, 28, 26);
    private static readonly Color Flat = Color.FromArgb(125, 50, 65);
    /// <summary>
    /// Texture is a checkerboard of 2 x 2 cells: (0,0) gives 0, which is even, so red; (2,0) gives
    /// 1, which is odd, so blue. Neighbouring cells differ sharply, while Flat has no detail at
    /// all.
    /// </summary>
    private static Color Texture(int x, int y) { return (x / 2 + y / 2) % 2 == 0 ? Color.FromArgb(220, 60, 40) : Color.FromArgb(30, 40, 90); }
    private static Point Centre(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }
    /// <summary>
    /// Writes a PNG into the test folder with Texture wherever sharp(x, y) holds and Flat
    /// elsewhere, then returns its full path.
    /// </summary>
    private string Image(string name, Func<int, int, bool> sharp)
    {
        using (var bitmap = new Bitmap(120, 80))
        {
            for (int y = 0; y < 80; y++) for (int x = 0; x < 120; x++) bitmap.SetPixel(x, y, sharp(x, y) ? Texture(x, y) : Flat);
            bitmap.Save(Path.Combine(root, name), System.Drawing.Imaging.ImageFormat.Png);
        }
        return Path.Combine(root, name);
    }

    private static void Click(AutoRetouchWindow w, string button) { Gui.Field<Button>(w, button).PerformClick(); Idle(w); }
    /// <summary>
    /// Clicks start background work, so a wait needs both the busy flag cleared and the refresh
    /// timer stopped; without the second check an assertion could read a view that has not yet been
    /// redrawn.
    /// </summary>
    private static void Idle(AutoRetouchWindow w) { Gui.Pump(() => !Gui.Field<bool>(w, "busy") && !Gui.Field<System.Windows.Forms.Timer>(w, "refreshTimer").Enabled); }
    /// <summary>
    /// The bitmap currently drawn by the right magnifier, scanned pixel by pixel by the colour
    /// checks.
    /// </summary>
    private static Bitmap Right(AutoRetouchWindow w) { return Gui.Field<Bitmap>(Gui.Field<MagnifierView>(w, "right"), "_bitmap"); }
    /// <summary>
    /// Joins the State of every review in list order, for example "Retouch,Skip" after approving
    /// region 1 and skipping region 2.
    /// </summary>
    private static string States(AutoRetouchWindow w) { return string.Join(",", Gui.Field<IList>(w, "reviews").Cast<object>().Select(r => Gui.Field<object>(r, "State"))); }

    // Loads the sources and the target through the window's buttons and detects the regions.
    private AutoRetouchWindow Detected()
    {
        // Source A is textured over A grown by 6 on each side (x 64–105, y 4–39), so it carries
        // detail exactly where the target is flat at A.
        string a = Image("source_a.png", (x, y) => Rectangle.Inflate(A, 6, 6).Contains(x, y));
        string b = Image("source_b.png", (x, y) => Rectangle.Inflate(B, 6, 6).Contains(x, y));
        // The target is the reverse: textured everywhere except inside A and B, so detection
        // should find exactly those two flat patches.
        string target = Image("target.png", (x, y) => !A.Contains(x, y) && !B.Contains(x, y));
        var w = new AutoRetouchWindow(); w.Show();
        var actions = Gui.Field<FlowLayoutPanel>(w, "actions");
        // Both source paths go into one file-name box, each in quotes, so the first action button
        // loads two sources. The answer is armed before the click because the dialog is modal and
        // PerformClick only returns once it closes.
        Gui.AnswerFileDialog("\"" + a + "\" \"" + b + "\""); ((Button)actions.Controls[0]).PerformClick(); Idle(w);
        Gui.AnswerFileDialog(target); ((Button)actions.Controls[1]).PerformClick(); Idle(w);
        Click(w, "detect");
        return w;
    }

    [Fact]
    public void DetectsTheBlurredPatchesTriesReviewsAndSavesTheGreenOnesRetouched()
    {
        // Walks the full flow: detect, try a region while the button is held, approve or skip each
        // region, repair and save, then reopen the saved file.
        AutoRetouchWindow w = Detected();
        try
        {
            var regions = Gui.Field<ListBox>(w, "regions");
            Assert.Equal(2, regions.Items.Count);
            AutoRetouchRegion[] found = Gui.Field<IList>(w, "reviews").Cast<object>().Select(r => Gui.Field<AutoRetouchRegion>(r, "Region")).ToArray();
            // Region ids count from 1, while sources are indices into the loaded list: region 1 at
            // A comes from source_a (0) and region 2 at B from source_b (1).
            Assert.Equal(new[] { 1, 2 }, found.Select(r => r.Id)); Assert.Equal(new[] { 0, 1 }, found.Select(r => r.Source));
            // The first region must lie within A grown by 4 pixels per side and cover more than
            // 540 pixels, three quarters of A's 30 x 24 = 720.
            Assert.True(Rectangle.Inflate(A, 4, 4).Contains(new Rectangle(found[0].X, found[0].Y, found[0].Width, found[0].Height)) && found[0].Area > A.Width * A.Height * 3 / 4);

            // Holding "try region" shows region 1 repaired from source A and region 2 untouched.
            var tryCurrent = Gui.Field<Button>(w, "tryCurrent"); var press = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            // The comparison preview exists only while "try region" is held down, so it is read
            // fresh each time.
            Func<Bitmap> held = () => Gui.Field<Bitmap>(Gui.Field<MagnifierView>(w, "right"), "comparisonPreview");
            Gui.Call(tryCurrent, "OnMouseDown", press);
            Gui.Pump(() => held() != null);
            // Centre(A) is (85, 22) and Centre(B) is (26, 57). Only the current region is tried,
            // so the preview shows source A's texture at A and keeps the target's flat colour at
            // B.
            Assert.Equal(Texture(Centre(A).X, Centre(A).Y), held().GetPixel(Centre(A).X, Centre(A).Y)); Assert.Equal(Flat, held().GetPixel(Centre(B).X, Centre(B).Y));
            Gui.Call(tryCurrent, "OnMouseUp", press);
            Assert.Null(held());

            // Approving region 1 moves the selection on to region 2, the next one still pending.
            Click(w, "approve");
            Assert.Equal(1, regions.SelectedIndex);
            Click(w, "skip");
            Assert.Equal("Retouch,Skip", States(w));
            Click(w, "repair");
            string proposed = null, saved = Path.Combine(root, "target_retouched.tif");
            // The name is typed without an extension and the file is expected as .tif; proposed
            // records the name the dialog offered before it is overwritten.
            Gui.AnswerFileDialog(Path.Combine(root, "target_retouched"), name => proposed = name);
            Click(w, "save");
            Assert.Equal("target_retouched", proposed);
            using (NativeImage image = NativeImage.Open(saved)) using (Bitmap result = image.Preview())
            {
                Assert.Equal(Texture(Centre(A).X, Centre(A).Y), result.GetPixel(Centre(A).X, Centre(A).Y));
                // A pixel near A's corner, (72, 13), is textured too, so the whole region was
                // repaired and not just its middle.
                Assert.Equal(Texture(A.X + 2, A.Y + 3), result.GetPixel(A.X + 2, A.Y + 3));
                // The skipped region B stays flat, and a pixel outside both regions keeps the
                // target's own texture.
                Assert.Equal(Flat, result.GetPixel(Centre(B).X, Centre(B).Y)); Assert.Equal(Texture(5, 5), result.GetPixel(5, 5));
            }
        }
        finally { w.Dispose(); }
    }

    [Fact]
    public void ImageClicksPickRegionsByIdDecisionsAdvanceBulkActionsAndThresholdChangesResetTheReview()
    {
        // Checks region picking on the image, the colour of the region outlines by state, how
        // decisions advance, the bulk actions, and how a threshold change stops the review until
        // detection runs again.
        AutoRetouchWindow w = Detected();
        try
        {
            var regions = Gui.Field<ListBox>(w, "regions");
            // The click handler returns whether the point fell inside a region; a miss leaves the
            // selection as it was.
            var pick = Gui.Field<MagnifierView>(w, "right").ImagePointClick;
            Assert.True(pick(Centre(B))); Assert.Equal(1, regions.SelectedIndex);
            Assert.False(pick(new Point(5, 5))); Assert.Equal(1, regions.SelectedIndex);
            Assert.True(pick(Centre(A))); Assert.Equal(0, regions.SelectedIndex);
            // Scans every pixel of the right view for an exact ARGB match, so each state's outline
            // colour can be checked as present or absent.
            Func<Color, bool> drawn = c => { Bitmap b = Right(w); for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) if (b.GetPixel(x, y).ToArgb() == c.ToArgb()) return true; return false; };
            Color pending = Color.FromArgb(245, 200, 35), retouch = Color.FromArgb(45, 190, 95), skip = Color.FromArgb(235, 70, 70);
            Idle(w);
            Assert.True(drawn(pending) && drawn(Color.White)); Assert.False(drawn(retouch) || drawn(skip));

            // A decision moves on to the next pending region; Next pending wraps around.
            Click(w, "skip");
            Assert.Equal("Skip,Pending", States(w)); Assert.Equal(1, regions.SelectedIndex);
            Click(w, "approve");
            // Once no region is pending, the Next button is disabled.
            Assert.Equal("Skip,Retouch", States(w)); Assert.False(Gui.Field<Button>(w, "next").Enabled);
            Assert.True(drawn(skip) && drawn(retouch)); Assert.False(drawn(pending));
            // Reset puts region 1 back to pending; Next, starting from index 1, then wraps around
            // to it at index 0.
            regions.SelectedIndex = 0; Click(w, "reset");
            regions.SelectedIndex = 1; Click(w, "next");
            Assert.Equal("Pending,Retouch", States(w)); Assert.Equal(0, regions.SelectedIndex);

            // The batch menu's first item sets every region to Skip.
            Gui.Field<ContextMenuStrip>(w, "batchMenu").Items[0].PerformClick(); Idle(w);
            Assert.Equal("Skip,Skip", States(w));
            Click(w, "approveAll");
            Assert.Equal("Retouch,Retouch", States(w));

            // Another threshold freezes the review until Update regions detects again, all pending.
            Gui.Field<NumericUpDown>(w, "threshold").Value = 30;
            Assert.False(Gui.Field<Button>(w, "approve").Enabled); Assert.False(Gui.Field<Button>(w, "repair").Enabled);
            Click(w, "update");
            Assert.Equal("Pending,Pending", States(w)); Assert.True(Gui.Field<Button>(w, "approve").Enabled);
        }
        finally { w.Dispose(); }
    }

    [Fact]
    public void OpensFromToolsFromTheRetouchHeaderAndAlone()
    {
        // The timer is armed before open runs, because a modal ShowDialog blocks until closed. The
        // tick records the type of the first modal form and cancels it; seen stays null if no
        // modal form appeared.
        Func<Action, Type> modalOpenedBy = open =>
        {
            Type seen = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms) if (f.Modal) { timer.Dispose(); seen = f.GetType(); f.DialogResult = DialogResult.Cancel; return; } };
            timer.Start(); open(); return seen;
        };
        MainWindow main = Gui.OpenMain();
        try
        {
            // Searches every top-level menu's drop-down items for the translated label; Single
            // also fails if the label appears more than once.
            ToolStripItem tools = main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>())
                .Single(i => i.Text == Locales.Translate("auto_retouch_standalone"));
            Assert.Equal(typeof(AutoRetouchWindow), modalOpenedBy(tools.PerformClick));
            Assert.Equal(typeof(AutoRetouchWindow), modalOpenedBy(Gui.Field<Button>(main, "_btnAutoRetouch").PerformClick));
        }
        finally { main.Dispose(); }
        // Alone, the program stays up with the window instead of running the command line.
        using (Process alone = Process.Start(new ProcessStartInfo(CliTests.Exe, "--auto-retouch") { UseShellExecute = false }))
        {
            Assert.False(alone.WaitForExit(4000));
            alone.Kill();
        }
    }
}
