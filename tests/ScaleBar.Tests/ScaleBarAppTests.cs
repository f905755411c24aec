/*
 * Drives ScaleBarApp end to end through reflection: private fields, handlers and Program's methods
 * are reached by name. Renaming any of them breaks these tests at run time, not at build. Each
 * test gets a fresh temp folder that also serves as XDG_DATA_HOME and holds a generated 1200 × 800
 * grey PNG with a red block; Dispose restores the old variable and deletes the folder. Modal
 * dialogs are answered by a polling timer (Answer) queued before the call that opens them.
 * Rendering is checked by reading pixels of drawn bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ScaleBarCSharp.Forms;
using ScaleBarCSharp.ScaleBar;
using Xunit;

namespace ScaleBar.Tests;

/// <summary>
/// One test per ScaleBarApp job, through MainForm's own handlers, then the rules they rest on.
/// Presets go to a temporary XDG_DATA_HOME.
/// </summary>
public sealed class ScaleBarAppTests : IDisposable
{
    /// <summary>
    /// Reaches private and static members alike. GetField and GetMethod return null for a missing
    /// name, so a wrong name in Field or Call fails as a NullReferenceException.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "scalebar-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _png;
    /// <summary>
    /// Captured before the constructor overrides it, so Dispose can put back the runner's own
    /// value; setting null removes the variable if it was unset.
    /// </summary>
    private readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ScaleBarAppTests()
    {
        Directory.CreateDirectory(_dir);
        // Presets are stored under this folder (the preset-file test writes
        // ScaleBarApp/presets.json into it), keeping the user's own presets out of reach.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        _png = MakeImage(1200, 800);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_dir, true);
    }

    // Start with an image and a language, then drop another image.
    [Fact]
    public void StartsWithImageAndLanguage_AndOpensADroppedImage()
    {
        // ApplyArguments is internal to the app assembly, hence reflection; it is static, so
        // Invoke gets null as its target.
        var apply = typeof(MainForm).Assembly.GetType("ScaleBarCSharp.Program").GetMethod("ApplyArguments", Any);
        var before = UiText.Language;
        try
        {
            // The image is the first non-option argument wherever it stands, and --language=en
            // switches T to the English text.
            Assert.Equal(_png, apply.Invoke(null, [new[] { _png, "--language=en" }]));
            Assert.Equal("Cancel", UiText.T("取消", "Cancel"));
            // Case and region suffix are ignored ("ZH-cn" gives zh), the unknown --other is
            // skipped, and b.png is the first non-option.
            Assert.Equal("b.png", apply.Invoke(null, [new[] { "--language=ZH-cn", "--other", "b.png" }]));
            Assert.Equal("取消", UiText.T("取消", "Cancel"));
        }
        finally
        {
            // Language is global static state, so it is put back for later tests.
            UiText.SetLanguage(before);
        }

        using var form = Open(_png);
        Assert.Equal(new Size(1200, 800), Field<Bitmap>(form, "_image").Size);
        Assert.True(Field<Button>(form, "_mirrorBtn").Enabled);
        // The drop lists a text file first; the form is expected to end up with the 300 × 200
        // image.
        var data = new DataObject(DataFormats.FileDrop, new[] { "notes.txt", MakeImage(300, 200) });
        Call(form, "OnImageDragDrop", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(new Size(300, 200), Field<Bitmap>(form, "_image").Size);

        // A text file named .png is refused with a box, and the open image stays.
        var broken = Path.Combine(_dir, "broken.png");
        File.WriteAllText(broken, "not an image");
        // Queued before the drop so the error box it raises is answered with OK; without it the
        // modal box would block this call.
        Answer(f => ClickButton(f, "OK"));
        Call(form, "OnImageDragDrop", form, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { broken }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(new Size(300, 200), Field<Bitmap>(form, "_image").Size);
    }

    // A DPI change closes the window and Program reopens it with the same state.
    [Fact]
    public void DpiChangeReopensTheWindowWithItsImage()
    {
        MainForm first = null, second = null;
        var ticks = 0;
        // A WinForms timer ticks on the UI thread inside Run's message loop, so its handler can
        // reach each form while Run blocks this thread.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var open = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            // Gives up after 10 s, so a window that never restarts cannot hang the run.
            if (++ticks > 200)
            {
                timer.Stop();
                open?.Close();
            }
            // Acts only once a MainForm exists and has loaded its image.
            if (open == null || Field<Bitmap>(open, "_image") == null) return;
            if (first == null)
            {
                first = open;
                // A RECT of four ints (left, top, right, bottom) = (120, 60, 1120, 900) as the
                // suggested bounds; 0x02E0 is WM_DPICHANGED, whose lParam points to such a
                // rectangle.
                var rect = Marshal.AllocHGlobal(16);
                foreach (var (at, v) in new[] { (0, 120), (4, 60), (8, 1120), (12, 900) }) Marshal.WriteInt32(rect, at, v);
                Call(open, "WndProc", Message.Create(open.Handle, 0x02E0, IntPtr.Zero, rect));
            }
            else if (open != first)
            {
                second = open;
                timer.Stop();
                open.Close();
            }
        };
        timer.Start();
        // Runs the real restart loop synchronously; the timer above closes the windows.
        typeof(MainForm).Assembly.GetType("ScaleBarCSharp.Program").GetMethod("Run", Any).Invoke(null, [_png]);
        timer.Dispose();
        Assert.NotNull(second);
        Assert.True(first.RestartPending);
        Assert.Equal(new Size(1200, 800), Field<Bitmap>(second, "_image").Size);
        // The rebuilt window keeps the image and takes the rectangle's left and top, (120, 60), as
        // its location.
        Assert.Equal(new Point(120, 60), second.Location);
    }

    // The bar's value and length for the pixel size, its unit, position and colour.
    [Fact]
    public void ScaleBarShowsANiceLengthAndFollowsUnitPositionAndColour()
    {
        using var form = Open(_png);
        var preview = Field<CalibrationPictureBox>(form, "_preview");
        // Text and pixel length agree at 200, which ties the form's starting pixel size to 1 µm
        // per pixel.
        var info = Layout(preview.BarOptions);
        Assert.Equal(("200 µm", 200.0), (info.ScaleText, info.LengthPx));
        Assert.True(info.WindowExtent.Right > 1100 && info.WindowExtent.Bottom > 700);

        // A new unit keeps the pixel length and renames the value to 200 mm; location index 3 is
        // expected to put the frame within 100 px of the top-left corner.
        Field<ComboBox>(form, "_unitCombo").SelectedItem = "mm";
        Field<ComboBox>(form, "_locationCombo").SelectedIndex = 3;
        info = Layout(preview.BarOptions);
        Assert.Equal("200 mm", info.ScaleText);
        Assert.True(info.WindowExtent.Left < 100 && info.WindowExtent.Top < 100);

        // The dragged-to point becomes the frame's top-left exactly, as CustomPosition overrides
        // Location.
        Call(form, "OnScaleBarMoved", preview, new PointF(500, 300));
        Assert.Equal(new PointF(500, 300), Layout(preview.BarOptions).WindowExtent.Location);
        Field<ComboBox>(form, "_colorCombo").SelectedIndex = 2;
        using var shown = ScaleBarRenderer.Render(Field<Bitmap>(form, "_image"), preview.BarOptions);
        // Colour index 2 must draw the bar in exact red. Its run of about 200 px, with one pixel
        // of slack, cannot be confused with the image's 20 px red block.
        Assert.InRange(LongestRun(shown, Color.Red), 199, 201);

        // The caption sits below the bar (ScaleLoc Bottom) and a label on its own side, here right.
        preview.BarOptions.Label = "W";
        preview.BarOptions.LabelLoc = SidePlacement.Right;
        using var labelled = ScaleBarRenderer.Render(Field<Bitmap>(form, "_image"), preview.BarOptions);
        var frame = Rectangle.Round(Layout(preview.BarOptions).WindowExtent);
        // Text is antialiased, so reddish pixels are collected with a loose threshold; the bar is
        // picked out as exact red in rows at least 199 pixels long.
        var red = (from y in Enumerable.Range(frame.Top, frame.Height) from x in Enumerable.Range(frame.Left, frame.Width)
                   let c = labelled.GetPixel(x, y) where c.R > 200 && c.G < 100 select new Point(x, y)).ToList();
        var bar = red.Where(p => labelled.GetPixel(p.X, p.Y).ToArgb() == Color.Red.ToArgb()).GroupBy(p => p.Y).Where(row => row.Count() >= 199).SelectMany(row => row).ToList();
        int barLeft = bar.Min(p => p.X), barRight = bar.Max(p => p.X), barTop = bar.Min(p => p.Y), barBottom = bar.Max(p => p.Y);
        // Red in the bar's columns but outside its rows is the caption, which must all lie below
        // the bar; the label must reach more than 2 px past the right end, and nothing red may lie
        // left of the bar.
        var caption = red.Where(p => p.X >= barLeft && p.X <= barRight && (p.Y < barTop || p.Y > barBottom)).ToList();
        Assert.NotEmpty(caption);
        Assert.All(caption, p => Assert.True(p.Y > barBottom));
        Assert.Contains(red, p => p.X > barRight + 2);
        Assert.DoesNotContain(red, p => p.X < barLeft);
    }

    // Calibration to a pixel size, and a preset saved, applied and deleted.
    [Fact]
    public void CalibrationSetsThePixelSize_AndPresetsAreSavedAppliedAndDeleted()
    {
        using var form = Open(_png);
        // The calibration dialog does not block this call, since no Answer is queued; it is
        // fetched from _calibDialog.
        Call(form, "StartCalibration");
        var dialog = Field<CalibrationDialog>(form, "_calibDialog");
        Field<ComboBox>(dialog, "_magCombo").Text = "10x";
        Field<TextBox>(dialog, "_actualLengthEntry").Text = "200";
        // Resolution is line pixels per unit of the typed length: "2" for 200 means the starting
        // line is 400 px long.
        Assert.Equal("2", Field<TextBox>(dialog, "_resolutionBox").Text);
        // Dragging the line's end out after the length is typed: the resolution follows the line.
        var preview = Field<CalibrationPictureBox>(form, "_preview");
        // Pressing on the line's end at (800, 400) and releasing at (1000, 400) stretches it to
        // about 600 px. The resolution box must follow with the distance over 200, to four
        // decimals.
        Call(preview, "OnMouseDown", At(preview, 800, 400));
        Call(preview, "OnMouseMove", At(preview, 1000, 400));
        Call(preview, "OnMouseUp", At(preview, 1000, 400));
        Assert.InRange(preview.PixelDistance, 590, 610);
        Assert.Equal((preview.PixelDistance / 200).ToString("0.####"), Field<TextBox>(dialog, "_resolutionBox").Text);
        // The end is put back so Apply uses the 400 px line: 200 / 400 gives dx 0.5, and the
        // magnification 10x becomes the preset shown.
        preview.EndPoint2 = new PointF(800, 400);
        Call(dialog, "Apply", true);
        var dx = Field<TextBox>(form, "_dxEntry");
        var unit = Field<ComboBox>(form, "_unitCombo");
        var presets = Field<ComboBox>(form, "_presetCombo");
        Assert.Equal(("0.5", "10x"), (dx.Text, presets.Text));

        // A different pixel size tells the second preset apart. The queued step types 20x into the
        // name dialog's only text box and presses its accept button.
        Call(form, "SetDx", 3.0, "mm");
        Answer(f => { All(f).OfType<TextBox>().Single().Text = "20x"; f.AcceptButton.PerformClick(); });
        Call(form, "SavePreset_Click", form, EventArgs.Empty);
        // Presets load in save order, the 10x from Apply first; a preset's ToString is its name.
        Assert.Equal(new[] { "10x 0.5 µm", "20x 3 mm" }, PresetStore.Load().Select(p => $"{p} {p.Dx} {p.Units}"));

        // Selecting the 10x preset writes its dx and unit back into the form.
        presets.SelectedIndex = 1;
        Assert.Equal(("0.5", "µm"), (dx.Text, (string)unit.SelectedItem));
        // Deletion asks for confirmation; Yes removes the selected 10x preset from the file. Two
        // items left after deleting one of two presets means the combo holds one entry besides the
        // remaining preset.
        Answer(f => ClickButton(f, "Yes"));
        Field<Button>(form, "_deletePresetBtn").PerformClick();
        Assert.Equal(new[] { "20x" }, PresetStore.Load().Select(p => p.Name));
        Assert.Equal(2, presets.Items.Count);
    }

    // Distance, angle, polygon and circle area placed by clicks, then cleared.
    [Fact]
    public void MeasuresDistanceAngleAndAreas_ThenClears()
    {
        using var form = Open(MakeImage(300, 200));
        // At 0.5 µm per pixel, lengths halve and areas scale by 0.25 µm² per px².
        Call(form, "SetDx", 0.5, "µm");
        var preview = Field<CalibrationPictureBox>(form, "_preview");
        var tool = Field<ComboBox>(form, "_dimensionCombo");
        tool.SelectedIndex = 1;
        // (20, 20) to (260, 200) is a 240 × 180 px 3-4-5 triangle, so 300 px, or 150 µm.
        Click(preview, (20, 20), (260, 200));
        tool.SelectedIndex = 2;
        // The angle is taken at the middle click (150, 120), between up and right: 90°.
        Click(preview, (150, 20), (150, 120), (280, 120));
        tool.SelectedIndex = 3;
        // Closed polygon, the last click repeating the first: 100 × 150 = 15000 px², or 3750 µm².
        Click(preview, (20, 40), (120, 40), (120, 190), (20, 190), (20, 40));
        Field<ComboBox>(form, "_areaShapeCombo").SelectedIndex = 1;
        // The radius is the distance between the two clicks, 40 px = 20 µm, so the area is π·400
        // µm².
        Click(preview, (200, 150), (240, 150));

        Assert.Equal("Distance Angle Polygon Circle", string.Join(" ", preview.Measurements.Select(m => m.Kind)));
        // LabelForMeasurement is private and reached by Call; AssertNear's 1% absorbs clicks
        // rounded to whole screen pixels.
        var labels = preview.Measurements.Select(m => (string)Call(form, "LabelForMeasurement", m)).ToArray();
        AssertNear(150, " µm", labels[0]);
        AssertNear(90, "°", labels[1]);
        AssertNear(3750, " µm²", labels[2]);
        AssertNear(Math.PI * 400, " µm²", labels[3]);

        Field<Button>(form, "_clearMeasureBtn").PerformClick();
        Assert.Empty(preview.Measurements);
    }

    // Rotate right, flip and rotate left move the pixels and the points alike.
    [Fact]
    public void RotateAndFlipMoveThePointsWithThePixels()
    {
        using var form = Open(_png);
        // The first point lies inside the red block (100..119, 200..219), so red under the moved
        // point proves points and pixels moved alike.
        var m = new Measurement { Kind = MeasurementKind.Distance };
        m.Points.AddRange([new PointF(110, 210), new PointF(300, 210)]);
        Field<CalibrationPictureBox>(form, "_preview").Measurements.Add(m);

        // Points map with whole sizes: turning right sends (110, 210) to (800 − 210, 110) = (590,
        // 110). The mirror sends x to 800 − 590 = 210, and turning left sends (210, 110) to (110,
        // 800 − 210) = (110, 590).
        foreach (var (button, size, at) in new[]
                 {
                     ("_turnRightBtn", new Size(800, 1200), new PointF(590, 110)),
                     ("_mirrorBtn", new Size(800, 1200), new PointF(210, 110)),
                     ("_turnLeftBtn", new Size(1200, 800), new PointF(110, 590)),
                 })
        {
            Field<Button>(form, button).PerformClick();
            var image = Field<Bitmap>(form, "_image");
            Assert.Equal((size, at), (image.Size, m.Points[0]));
            Assert.Equal(Color.Red.ToArgb(), image.GetPixel((int)at.X, (int)at.Y).ToArgb());
        }
    }

    // The saved image (TIFF here) carries the bar and the measurements.
    [Fact]
    public void SavedImageCarriesTheBarAndTheMeasurements()
    {
        using var form = Open(_png);
        var m = new Measurement { Kind = MeasurementKind.Distance };
        m.Points.AddRange([new PointF(300, 500), new PointF(900, 500)]);
        Field<CalibrationPictureBox>(form, "_preview").Measurements.Add(m);
        var file = Path.Combine(_dir, "saved.tif");
        // Two dialogs in turn: the save dialog gets the path in its editable file-name combo and
        // then Save, and a following message box gets OK.
        Answer(f =>
        {
            All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            ClickButton(f, "Save");
        }, f => ClickButton(f, "OK"));
        Call(form, "SaveImage_Click", form, EventArgs.Empty);

        // Little-endian TIFF files begin with "II*", so the .tif name is expected to select TIFF.
        Assert.Equal("II*", File.ReadAllText(file).Substring(0, 3));
        using var saved = new Bitmap(file);
        // A white run of about 200 px is the bar, as the grey image has no white of its own. Cyan
        // at (600, 500) is the midpoint of the measured line.
        Assert.InRange(LongestRun(saved, Color.White), 199, 201);
        Assert.Equal(Color.Cyan.ToArgb(), saved.GetPixel(600, 500).ToArgb());
    }

    /// <summary>
    /// Each row gives dx, target pixels and unit, then the expected length in px, value and unit.
    /// At 0.25 × 4000 the target is 1000 mm, which the 1e-9 tolerance counts as 1 m, so the bar
    /// stays 4000 px. 10 × 300 = 3000 km has no larger unit, so the nice value 2 is scaled by 1000.
    /// </summary>
    [Theory]
    [InlineData(1, 300, "µm", 200, 200, "µm")]      // rounded down to a nice value
    [InlineData(1, 3500, "µm", 2000, 2, "mm")]      // re-expressed in a larger unit
    [InlineData(0.25, 4000, "mm", 4000, 1, "m")]    // exactly 1000 mm is 1 m
    [InlineData(1, 30, "cm", 25, 25, "cm")]         // the chosen unit is kept where it fits
    [InlineData(10, 300, "km", 200, 2000, "km")]    // past the largest unit
    [InlineData(0.001, 300, "nm", 200, 0.2, "nm")]  // below the smallest unit
    public void BestLengthIsTheLargestNiceValueBelowTheTarget(double dx, double targetPx, string units,
        double lengthPx, double value, string valueUnits)
    {
        var (l, v, u) = ScaleBarCalculator.CalculateBestLength(dx, targetPx, units, Dimension.CreateDimension("si-length"));
        Assert.Equal(lengthPx, l, 6);
        Assert.Equal(value, v, 9);
        Assert.Equal(valueUnits, u);
    }

    /// <summary>
    /// ToLatex turns the Greek μm into the drawn µm. An unknown unit or dimension throws
    /// ArgumentException.
    /// </summary>
    [Fact]
    public void LengthUnitsConvertBetweenPrefixes()
    {
        var d = Dimension.CreateDimension("si-length");
        Assert.Equal(0.025, d.Convert(2.5, "cm", "m"), 12);
        Assert.Equal(1500, d.Convert(1.5, "mm", "um"), 9);
        Assert.Equal(2000, ScaleBarCalculator.CalculateExactLength(1, "mm", "µm", 0.5, d), 9);
        Assert.Equal("2.5 µm", d.CreateLabel(2.5, d.ToLatex("μm")));
        Assert.False(d.IsValidUnits("ft"));
        Assert.Throws<ArgumentException>(() => d.Convert(1, "ft", "m"));
        Assert.Throws<ArgumentException>(() => Dimension.CreateDimension("si-mass"));
    }

    /// <summary>
    /// Angles are taken at the middle point: (0, 10) and (−10, −10) seen from (0, 0) are 135°
    /// apart. The 4 × 3 right triangle is 6 px², times 2² gives 24 mm² in either winding. Distance
    /// 5 px × 1.5 gives 7.5 cm.
    /// </summary>
    [Fact]
    public void MeasurementLabelsIgnoreClickOrderAndDirection()
    {
        Assert.Equal("135°", MeasurementLabels.AngleLabel(Shape(MeasurementKind.Angle, (0, 10), (0, 0), (-10, -10))));
        Assert.Equal("24 mm²", MeasurementLabels.AreaLabel(Shape(MeasurementKind.Polygon, (0, 0), (4, 0), (0, 3)), 2, "mm"));
        Assert.Equal("24 mm²", MeasurementLabels.AreaLabel(Shape(MeasurementKind.Polygon, (0, 3), (4, 0), (0, 0)), 2, "mm"));
        Assert.Equal("78.54 m²", MeasurementLabels.AreaLabel(Shape(MeasurementKind.Circle, (1, 1), (4, 5)), 1, "m"));
        Assert.Equal("7.5 cm", MeasurementLabels.DistanceLabel(Shape(MeasurementKind.Distance, (4, 5), (1, 1)), 1.5, "cm"));
    }

    /// <summary>
    /// A file that is not JSON loads as empty. Upsert compares names case-sensitively: 10X sits
    /// beside 10x, and the third call replaces 10x in place, giving 10x:3 then 10X:2.
    /// </summary>
    [Fact]
    public void PresetStoreSurvivesABadFileAndReplacesByExactName()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "ScaleBarApp"));
        File.WriteAllText(Path.Combine(_dir, "ScaleBarApp", "presets.json"), "{not json");
        Assert.Empty(PresetStore.Load());
        var list = new List<CalibrationPreset>();
        PresetStore.Upsert(list, new CalibrationPreset { Name = "10x", Dx = 1 });
        PresetStore.Upsert(list, new CalibrationPreset { Name = "10X", Dx = 2 });
        PresetStore.Upsert(list, new CalibrationPreset { Name = "10x", Dx = 3 });
        PresetStore.Save(list);
        Assert.Equal(new[] { "10x:3", "10X:2" }, PresetStore.Load().Select(p => $"{p}:{p.Dx}"));
    }

    /// <summary>A grey image with a red 20 × 20 block at (100, 200).</summary>
    private string MakeImage(int w, int h)
    {
        var path = Path.Combine(_dir, $"{w}x{h}.png");
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Gray);
            g.FillRectangle(Brushes.Red, 100, 200, 20, 20);
        }
        bmp.Save(path);
        return path;
    }

    /// <summary>
    /// Pumps messages up to 20 times for the image to load; the form is returned either way, and
    /// later checks then fail on a missing image.
    /// </summary>
    private static MainForm Open(string path)
    {
        var form = new MainForm(null, path);
        form.Show();
        for (var i = 0; i < 20 && Field<Bitmap>(form, "_image") == null; i++) Application.DoEvents();
        return form;
    }

    /// <summary>Runs each step on the next modal dialog that opens, in order.</summary>
    private static void Answer(params Action<Form>[] steps)
    {
        // Mono's file dialogs reopen in the last one's folder; they spin for ever once it is deleted
        // and can hang when answered while drawing thumbnails: the next one opens in an empty folder.
        string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "empty-file-dialog-folder")).FullName;
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue").Invoke(null, new object[] { "FileDialog", "LastFolder", empty });
        var queue = new Queue<Action<Form>>(steps);
        // Each tick takes at most one modal, visible form not yet answered and runs the next step
        // on it; done stops a dialog that is still open being answered twice. The timer is
        // disposed after the last step.
        var done = new HashSet<Form>();
        var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && done.Add(f));
            if (dialog == null) return;
            queue.Dequeue()(dialog);
            if (queue.Count == 0) timer.Dispose();
        };
        timer.Start();
    }

    /// <summary>
    /// Press and release at the same point, as a user placing points.
    /// </summary>
    private static void Click(CalibrationPictureBox preview, params (float X, float Y)[] points)
    {
        foreach (var (x, y) in points)
        {
            var e = At(preview, x, y);
            Call(preview, "OnMouseDown", e);
            Call(preview, "OnMouseUp", e);
        }
    }

    // A left-button mouse event at an image point, in the preview's screen coordinates.
    private static MouseEventArgs At(CalibrationPictureBox preview, float x, float y)
    {
        // Image pixels are converted to control coordinates, and rounding to whole pixels moves a
        // point by up to half a screen pixel.
        var s = preview.ImageToScreen(new PointF(x, y));
        return new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(s.X), (int)Math.Round(s.Y), 0);
    }

    private static void AssertNear(double expected, string unit, string label)
    {
        Assert.EndsWith(unit, label);
        // Reads the first number in the label with the invariant culture and allows ±1%.
        Assert.InRange(double.Parse(Regex.Match(label, @"[\d.]+").Value, CultureInfo.InvariantCulture), expected * 0.99, expected * 1.01);
    }

    private static ScaleBarInfo Layout(ScaleBarOptions options)
    {
        // Drawing goes to a throwaway 1 × 1 bitmap and only the returned info is used; the
        // rectangle matches the 1200 × 800 test image, and 96 dpi sets the point-to-pixel scale.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        return ScaleBarRenderer.DrawScaleBar(g, new RectangleF(0, 0, 1200, 800), options, 96f);
    }

    /// <summary>The longest horizontal run of pixels of exactly this colour.</summary>
    private static int LongestRun(Bitmap bmp, Color c)
    {
        // A run restarts at each row and at any other colour. ToArgb is compared because Color
        // equality also compares names.
        int best = 0;
        for (int y = 0; y < bmp.Height; y++)
        {
            for (int x = 0, run = 0; x < bmp.Width; x++)
            {
                run = bmp.GetPixel(x, y).ToArgb() == c.ToArgb() ? run + 1 : 0;
                best = Math.Max(best, run);
            }
        }
        return best;
    }

    private static Measurement Shape(MeasurementKind kind, params (float X, float Y)[] points)
    {
        var m = new Measurement { Kind = kind };
        m.Points.AddRange(points.Select(p => new PointF(p.X, p.Y)));
        return m;
    }

    /// <summary>
    /// Every descendant control, each parent before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));

    /// <summary>
    /// An &amp; marking a mnemonic is removed from each button's text before comparing.
    /// </summary>
    private static void ClickButton(Form f, string text) => All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

    private static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any).Invoke(o, args);
}
