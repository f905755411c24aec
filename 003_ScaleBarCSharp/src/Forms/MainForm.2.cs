/*
 * Main window of the scale-bar tool. It builds a settings panel beside a preview, loads, rotates
 * and mirrors an image, and takes the per-pixel length from a modeless calibration dialog or from
 * a saved preset. It also saves a 200 dpi rendering with the measurements drawn on top. Most
 * control changes end in RefreshBar, which rebuilds ScaleBarOptions from the controls and hands
 * them to the preview. The code shares _image, _currentDx, _customBarPos and the suppression
 * flags, which stop programmatic combo changes from re-running their handlers. When the DPI
 * changes, a debounced timer closes the form with RestartPending set. CaptureSnapshot and
 * ApplySnapshot then carry the state into a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScaleBarCSharp.ScaleBar;
using static ScaleBarCSharp.ScaleBar.MathEx;

namespace ScaleBarCSharp.Forms;

public sealed class MainForm : Form
{
    /// <summary>
    /// Combo item that pairs a stored value with its display text; ToString returns Display, so the
    /// ComboBox shows Display while code reads Value back through a cast of SelectedItem.
    /// </summary>
    private sealed class ComboOption
    {
        public string Value { get; }
        public string Display { get; }

        public ComboOption(string value, string display)
        {
            Value = value;
            Display = display;
        }

        public override string ToString() => Display;
    }

    /// <summary>
    /// Four sequential ints in the same order as the Win32 RECT that WM_DPICHANGED points to in
    /// LParam, so Marshal.PtrToStructure can read it directly.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Units offered in the unit combo; the combo holds these plain strings, so SelectedItem is
    /// cast to string throughout, and "µm" is the starting and snapshot default.
    /// </summary>
    private static readonly string[] Units = { "µm", "mm", "cm", "dm", "m" };
    
    /// <summary>
    /// Value is the machine string that ParseLocation understands; Display is the text shown in the
    /// location combo.
    /// </summary>
    private static readonly (string Value, string Display)[] Locations =
    {
        ("lower right", "右下"), ("lower left", "左下"), ("upper right", "右上"), ("upper left", "左上"), ("right", "右中"), ("center", "居中"), ("lower center", "下中"), ("upper center", "上中")
    };
    /// <summary>
    /// Extra location entry appended after the presets; selecting it keeps _customBarPos instead of
    /// clearing it.
    /// </summary>
    private const string LocationManualValue = "manual";
    private const string LocationManualDisplay = "手动 (拖动标尺)";
    private const string DefaultLocationValue = "lower right";

    /// <summary>
    /// Measurement modes; the Value strings are matched in UpdateMeasurementMode to choose the
    /// preview tool, and index 0 (length) is the constructor default.
    /// </summary>
    private static readonly (string Value, string Display)[] MeasurementModes =
    {
        (ModeLength, "长度标尺 (m/cm/mm/µm…)"), (ModeMeasureLength, "长度测量 (两点距离)"), (ModeAngle, "角度测量 (三点定角)"), (ModeArea, "面积测量 (多边形/圆形)"),
    };
    private const string ModeLength = "length";
    private const string ModeMeasureLength = "measure-length";
    private const string ModeAngle = "angle";
    private const string ModeArea = "area";

    /// <summary>
    /// Preset hex colours for the bar; a picked colour outside this list is appended as one extra
    /// "custom" item per combo.
    /// </summary>
    private static readonly (string Label, string Hex)[] ColorPresets =
    {
        ("白色", "#FFFFFF"), ("黑色", "#000000"), ("红色", "#FF0000"), ("橙色", "#FFA500"), ("黄色", "#FFFF00"), ("绿色", "#008000"), ("青色", "#00FFFF"), ("蓝色", "#0000FF"), ("紫色", "#800080"), ("灰色", "#808080")
    };

    private static readonly (string Label, string Hex)[] BoxColorPresets =
    {
        ("黑色", "#000000"), ("深灰", "#404040"), ("灰色", "#808080"), ("白色", "#FFFFFF"), ("深蓝", "#0A2A5A"), ("暗红", "#5A0A0A"), ("深绿", "#0A4A1A"), ("米黄", "#F5EBC8")
    };

    /// <summary>
    /// The loaded bitmap that the preview shows once an image is open; null while the placeholder
    /// is shown, and many handlers return or show the placeholder on null.
    /// </summary>
    private Bitmap? _image;
    private string? _imgPath;
    /// <summary>
    /// True while the calibration dialog is open; the preview's SizeChanged handler checks it
    /// before redrawing the placeholder.
    /// </summary>
    private bool _calibrating;
    /// <summary>
    /// Index of the single custom colour slot in _colorCombo, or -1 until a custom colour is first
    /// added; _boxCustomColorIndex plays the same role for the box colour combo.
    /// </summary>
    private int _customColorIndex = -1;
    private int _boxCustomColorIndex = -1;

    private readonly TextBox _dxEntry;
    private readonly ComboBox _unitCombo;
    private readonly TrackBar _lenFracTrack;
    private readonly ComboBox _locationCombo;
    private readonly ComboBox _dimensionCombo;
    private readonly TrackBar _boxAlphaTrack;
    private readonly TrackBar _fontSizeTrack;
    private readonly Label _fontSizeValueLabel;
    private readonly CalibrationPictureBox _preview;
    private ComboBox _areaShapeCombo = null!;
    private Control _areaShapeRow = null!;
    private Button _clearMeasureBtn = null!;
    private Button _turnLeftBtn = null!;
    private Button _turnRightBtn = null!;
    private Button _mirrorBtn = null!;
    private Button _loupe2Btn = null!;
    private Button _loupe4Btn = null!;
    private Button _loupe8Btn = null!;
    private Button _loupeGridBtn = null!;
    private ComboBox _colorCombo = null!;
    private ComboBox _boxColorCombo = null!;
    private SplitContainer _split = null!;
    private const int DesignSplitterDistance = 300; // at 96 DPI; scaled to physical pixels in OnLoad

    // Custom bar position (set by dragging). null = standard corner placement.
    private PointF? _customBarPos;
    /// <summary>
    /// Set around programmatic location changes so OnLocationChanged does not clear _customBarPos
    /// or refresh mid-update.
    /// </summary>
    private bool _suppressLocationEvents;
    /// <summary>
    /// The open calibration dialog, used to refocus it on a second click and to close it before a
    /// DPI restart; reset to null in its FormClosed handler.
    /// </summary>
    private CalibrationDialog? _calibDialog;
    private ComboBox _presetCombo = null!;
    private Button _deletePresetBtn = null!;
    private const string PresetPlaceholder = "选择预设…";
    /// <summary>
    /// Set while the preset combo is filled or reselected in code, so its SelectedIndexChanged
    /// handler does not re-apply a preset.
    /// </summary>
    private bool _suppressPresetEvents;

    // Current calibration
    private double _currentDx = 1.0;

    /// <summary>
    /// A non-null snapshot restores a previous instance's state (used after a DPI restart);
    /// otherwise an optional path is loaded once the window is shown.
    /// </summary>
    public MainForm(Snapshot? snapshot = null, string? initialImagePath = null)
    {
        // Set the window icon (from the embedded app.ico resource).
        try
        {
            // A missing resource yields a null stream and simply leaves the default icon.
            using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("ScaleBarCSharp.app.ico");
            if (stream != null) Icon = new Icon(stream);
        }
        catch { /* icon is cosmetic */ }

        Text = "叠叠乐定标尺";
        // Manual DPI handling: see DpiScale.cs. WinForms must not rescale the
        // controls on its own; we own the pixel coordinates instead.
        AutoScaleMode = AutoScaleMode.None;
        // 96-DPI design size; OnLoad rescales the window geometry to the monitor's DPI.
        ClientSize = new Size(1000, 830);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 560);

        var outer = new Panel { Dock = DockStyle.Fill };
        var toolbarFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(2, 3, 2, 2)
        };
        // Rotate and mirror buttons stay disabled until an image is loaded or restored.
        _turnLeftBtn = MakeButton("左旋90°");
        _turnLeftBtn.Enabled = false;
        _turnLeftBtn.Click += (_, _) => TurnImage(ImageTurn.RotateLeft90);
        _turnRightBtn = MakeButton("右旋90°");
        _turnRightBtn.Enabled = false;
        _turnRightBtn.Click += (_, _) => TurnImage(ImageTurn.RotateRight90);
        _mirrorBtn = MakeButton("左右镜像");
        _mirrorBtn.Enabled = false;
        _mirrorBtn.Click += (_, _) => TurnImage(ImageTurn.MirrorX);
        // Toolbar buttons size to their text and wrap in the flow panel instead of filling it,
        // unlike MakeButton's Fill default.
        foreach (var b in new[] { _turnLeftBtn, _turnRightBtn, _mirrorBtn })
        {
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Dock = DockStyle.None; // flow mode managed by AutoSize
            b.Padding = new Padding(4, 4, 4, 4);
            toolbarFlow.Controls.Add(b);
        }

        var panel = new GroupBox { Text = "参数设置", Dock = DockStyle.Fill, Padding = new Padding(10, 18, 10, 10) };
        // Top-down, non-wrapping flow with scrolling, so rows stack vertically and the panel
        // scrolls when the window is too short.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = false,
            AutoScroll = true,
        };
        panel.Controls.Add(flow);

        // Single-widget rows use MakeFullWidth (a Dock.Top panel with a fixed height);
        // labelled rows use MakeLabeledRow, with MakeRow for several widgets side by side.

        var openBtn = MakeButton("打开图片…");
        openBtn.Click += OpenImage_Click;
        AddRow(flow, openBtn, breakAfter: true);

        var calibrateBtn = MakeButton("人工定标…");
        calibrateBtn.Click += (_, _) => StartCalibration();
        AddRow(flow, calibrateBtn, breakAfter: true);

        // Read-only display of _currentDx; the value changes only through calibration, presets or
        // a snapshot, never by typing.
        _dxEntry = new TextBox { Width = 70, Text = "1.0", ReadOnly = true, BackColor = SystemColors.Control };
        _unitCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        foreach (var u in Units) _unitCombo.Items.Add(u);
        _unitCombo.SelectedItem = "µm";

        var lenRow = MakeLabeledRow("每像素长度", MakeRow(_dxEntry, _unitCombo));
        flow.Controls.Add(lenRow);
        flow.SetFlowBreak(lenRow, true);

        _presetCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        var savePresetBtn = MakeButton("保存当前为预设");
        savePresetBtn.Click += SavePreset_Click;
        _deletePresetBtn = MakeButton("删除预设");
        _deletePresetBtn.Enabled = false;
        _deletePresetBtn.Click += DeletePreset_Click;
        // Index 0 is the placeholder text, so choosing it only disables delete; any real preset is
        // applied at once.
        _presetCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressPresetEvents) return;
            if (_presetCombo.SelectedIndex <= 0)
            {
                _deletePresetBtn.Enabled = false;
                return;
            }
            if (_presetCombo.SelectedItem is CalibrationPreset preset)
                ApplyPreset(preset);
            _deletePresetBtn.Enabled = true;
        };

        // Local factory for the small loupe toggle buttons; MinimumSize keeps them from shrinking
        // below the given width.
        Button LoupeBtn(string text, int minW) =>
            new() { Text = text, AutoSize = true, MinimumSize = new Size(minW, 0) };
        // Three rows, two columns: label plus combo in the first row, then the save and delete
        // buttons each spanning both columns; the first column is a fixed 80 px.
        var presetRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        presetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        presetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        presetRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        presetRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        presetRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        presetRow.Controls.Add(MakeLabel("预设"), 0, 0);
        presetRow.Controls.Add(_presetCombo, 1, 0);
        presetRow.Controls.Add(savePresetBtn, 0, 1);
        presetRow.SetColumnSpan(savePresetBtn, 2);
        presetRow.Controls.Add(_deletePresetBtn, 0, 2);
        presetRow.SetColumnSpan(_deletePresetBtn, 2);
        flow.Controls.Add(presetRow);
        flow.SetFlowBreak(presetRow, true);

        // Track values are percentages of the image width, 5 to 60; BuildOptions divides by 100,
        // so the default 25 becomes 0.25.
        _lenFracTrack = new TrackBar { Minimum = 5, Maximum = 60, Value = 25, TickFrequency = 5, Height = 40, Dock = DockStyle.Fill };
        flow.Controls.Add(MakeLabel("标尺长度占图宽比例"));
        var lenFracRow = MakeFullWidth(_lenFracTrack, fixedHeight: 40);
        flow.Controls.Add(lenFracRow);
        flow.SetFlowBreak(lenFracRow, true);

        _dimensionCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        foreach (var m in MeasurementModes)
            _dimensionCombo.Items.Add(new ComboOption(m.Value, m.Display));
        _dimensionCombo.SelectedIndex = 0;

        _areaShapeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        _areaShapeCombo.Items.AddRange(new object[] { "多边形", "圆形" });
        _areaShapeCombo.SelectedIndex = 0;
        // The area-shape row is shown only in area mode; UpdateMeasurementMode toggles its
        // visibility.
        _areaShapeRow = MakeLabeledRow("面积形状", _areaShapeCombo);
        _areaShapeRow.Visible = false;

        _locationCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        foreach (var l in Locations)
            _locationCombo.Items.Add(new ComboOption(l.Value, l.Display));
        _locationCombo.Items.Add(new ComboOption(LocationManualValue, LocationManualDisplay));
        // Must run after the manual entry is added so every location value, including "manual",
        // can be selected by value.
        SelectLocation(DefaultLocationValue);

        var dimensionRow = MakeLabeledRow("度量类型", _dimensionCombo);
        var locationRow = MakeLabeledRow("标尺位置", _locationCombo);
        flow.Controls.Add(dimensionRow);
        flow.Controls.Add(_areaShapeRow);

        _loupe2Btn = LoupeBtn("2X", 44);
        _loupe4Btn = LoupeBtn("4X", 44);
        _loupe8Btn = LoupeBtn("8X", 44);
        _loupe2Btn.Click += (_, _) => SetLoupeFactorUi(2f);
        _loupe4Btn.Click += (_, _) => SetLoupeFactorUi(4f);
        _loupe8Btn.Click += (_, _) => SetLoupeFactorUi(8f);
        _loupeGridBtn = LoupeBtn("网格", 60);
        // Toggles the grid from the preview's current state, so the button acts as an on/off
        // switch.
        _loupeGridBtn.Click += (_, _) => SetLoupeGridUi(!_preview.LoupePixelGrid);
        var loupeRow = MakeLabeledRow("放大镜", MakeRow(_loupe2Btn, _loupe4Btn, _loupe8Btn, _loupeGridBtn));
        flow.Controls.Add(loupeRow);
        flow.Controls.Add(locationRow);
        flow.SetFlowBreak(locationRow, true);

        _clearMeasureBtn = MakeButton("清除测量");
        _clearMeasureBtn.Enabled = false;
        // Enabled only while measurements exist, through the preview's MeasurementsChanged event
        // wired below.
        _clearMeasureBtn.Click += (_, _) => _preview.ClearMeasurements();
        AddRow(flow, _clearMeasureBtn, breakAfter: true);

        _colorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        foreach (var c in ColorPresets)
            _colorCombo.Items.Add(new ComboOption(c.Hex, c.Label));
        _colorCombo.SelectedIndex = 0;
        var colorPickBtn = new Button { Text = "选色", Width = 56 };
        colorPickBtn.Click += ChooseColor_Click;
        var colorRow = MakeLabeledRow("标尺颜色", MakeRow(_colorCombo, colorPickBtn));
        flow.Controls.Add(colorRow);

        _boxColorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        foreach (var c in BoxColorPresets)
            _boxColorCombo.Items.Add(new ComboOption(c.Hex, c.Label));
        _boxColorCombo.SelectedIndex = 0;
        var boxColorPickBtn = new Button { Text = "选色", Width = 56 };
        boxColorPickBtn.Click += ChooseBoxColor_Click;
        var boxColorRow = MakeLabeledRow("背景框颜色", MakeRow(_boxColorCombo, boxColorPickBtn));
        flow.Controls.Add(boxColorRow);
        flow.SetFlowBreak(colorRow, true);

        // Opacity as a percentage, 0 to 100; BuildOptions turns 50 into 0.5.
        _boxAlphaTrack = new TrackBar { Minimum = 0, Maximum = 100, Value = 50, TickFrequency = 10, Height = 40, Dock = DockStyle.Fill };
        flow.Controls.Add(MakeLabel("背景框透明度"));
        var boxAlphaRow = MakeFullWidth(_boxAlphaTrack, fixedHeight: 40);
        flow.Controls.Add(boxAlphaRow);
        flow.SetFlowBreak(boxAlphaRow, true);

        // Font size in points, 5 to 100; the preview's FontScale is this value divided by 10, so
        // 20 gives 2.0.
        _fontSizeTrack = new TrackBar { Minimum = 5, Maximum = 100, Value = 20, TickFrequency = 10, Height = 40, Dock = DockStyle.Fill };
        _fontSizeValueLabel = MakeLabel($"文字大小: 20 pt");
        _fontSizeValueLabel.ForeColor = Color.Black;
        flow.Controls.Add(_fontSizeValueLabel);
        var fontSizeRow = MakeFullWidth(_fontSizeTrack, fixedHeight: 40);
        flow.Controls.Add(fontSizeRow);
        flow.SetFlowBreak(fontSizeRow, true);

        _fontSizeTrack.ValueChanged += (_, _) => _fontSizeValueLabel.Text = $"文字大小: {_fontSizeTrack.Value} pt";

        var saveBtn = MakeButton("保存图片…");
        saveBtn.Click += SaveImage_Click;
        AddRow(flow, saveBtn, breakAfter: true);

        // Zoom mode keeps the whole image in view at any window size; the dark background matches
        // the placeholder bitmap.
        _preview = new CalibrationPictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(30, 30, 30),
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.None,
        };

        // Panel1 is fixed, so resizing the window grows or shrinks only the preview side.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = DesignSplitterDistance,
        };

        // The toolbar is added after the Fill panel, so it is docked first at the top and the
        // settings panel fills the space below it.
        outer.Controls.Add(panel);
        outer.Controls.Add(toolbarFlow);
        _split.Panel1.Controls.Add(outer);
        _split.Panel2.Controls.Add(_preview);
        Controls.Add(_split);

        // Shows the "open an image" placeholder until a file is loaded.
        ShowPlaceholder();

        // Bar controls wiring
        _unitCombo.SelectedIndexChanged += (_, _) => RefreshBar();
        // TrackBar.Scroll is raised by user moves, not by assigning Value, so programmatic changes
        // to these tracks do not refresh by themselves.
        _lenFracTrack.Scroll += (_, _) => RefreshBar();
        _locationCombo.SelectedIndexChanged += OnLocationChanged;
        _dimensionCombo.SelectedIndexChanged += (_, _) => UpdateMeasurementMode();
        _areaShapeCombo.SelectedIndexChanged += (_, _) => UpdateMeasurementMode();
        // The preview's label colour follows the bar colour, so the measurement labels match the
        // bar.
        _colorCombo.SelectedIndexChanged += (_, _) =>
        {
            _preview.LabelColor = SelectedBarColor;
            _preview.Invalidate();
            RefreshBar();
        };
        _boxColorCombo.SelectedIndexChanged += (_, _) => RefreshBar();
        _boxAlphaTrack.Scroll += (_, _) => RefreshBar();
        _fontSizeTrack.Scroll += (_, _) =>
        {
            _preview.FontScale = _fontSizeTrack.Value / 10f;
            _preview.Invalidate();
            RefreshBar();
        };
        _preview.ScaleBarMoved += OnScaleBarMoved;
        // The preview gets a callback instead of fixed strings, so labels use the current
        // calibration and unit.
        _preview.MeasurementLabel = LabelForMeasurement;
        _preview.FontScale = _fontSizeTrack.Value / 10f;
        _preview.LabelColor = SelectedBarColor;
        _preview.MeasurementsChanged += (_, _) =>
            _clearMeasureBtn.Enabled = _preview.Measurements.Count > 0;
        // Only refresh the placeholder geometry while no image is loaded; with an image,
        // the picture box resizes with the form and the overlay follows automatically.
        _preview.SizeChanged += (_, _) => { if (!_calibrating) ShowPlaceholder(); };

        // Presets
        PopulatePresetCombo();

        // Image drag & drop
        EnableImageDrop(this);

        // Initialize loupe UI to default factor/grid, then restore persisted state if present.
        SetLoupeFactorUi(4f);
        // Defaults are set before ApplySnapshot so that a snapshot can override them.
        SetLoupeGridUi(false);
        // The snapshot path and the initial-path path are exclusive; a snapshot wins.
        if (snapshot != null)
        {
            ApplySnapshot(snapshot);
        }
        else if (!string.IsNullOrWhiteSpace(initialImagePath))
        {
            // Defer loading until the form is shown, so the user gets a window first.
            Shown += (_, _) => LoadImageFromFile(initialImagePath);
        }
    }

    /// <summary>
    /// True when this window is closing because a DPI change (moving to a display
    /// with a different scale) requires recreating the form with a fresh DPI
    /// context. The state to restore is taken with <see cref="CaptureSnapshot"/>.
    /// </summary>
    public bool RestartPending { get; private set; }

    /// <summary>
    /// Defers recreation of the form instead of relayouting in place, because geometry is owned
    /// manually with AutoScaleMode.None.
    /// </summary>
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        ScheduleDpiRecreate(e.SuggestedRectangle);
    }

    /// <summary>
    /// WM_DPICHANGED is caught here with its suggested window rectangle and is not passed on to
    /// base.WndProc.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // WM_DPICHANGED; its LParam points to a RECT with the suggested new window bounds.
        const int WM_DPICHANGED = 0x02E0;
        if (m.Msg == WM_DPICHANGED && m.LParam != IntPtr.Zero)
        {
            var suggested = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT))!;
            ScheduleDpiRecreate(Rectangle.FromLTRB(suggested.Left, suggested.Top, suggested.Right, suggested.Bottom));
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Debounces DPI messages: each call restarts a 400 ms timer, so a burst of changes while
    /// dragging across monitors yields one restart, using the latest suggested rectangle.
    /// </summary>
    private void ScheduleDpiRecreate(Rectangle suggested)
    {
        _dpiSuggested = suggested;
        _dpiRecreateTimer ??= new System.Windows.Forms.Timer { Interval = 400 };
        _dpiRecreateTimer.Stop();
        // Removing before adding keeps exactly one Tick handler, however often this runs.
        _dpiRecreateTimer.Tick -= OnDpiRecreateTimerTick;
        _dpiRecreateTimer.Tick += OnDpiRecreateTimerTick;
        _dpiRecreateTimer.Start();
    }

    /// <summary>
    /// Closes any open calibration dialog first, then marks the restart and closes this form;
    /// whoever owns the form is expected to read RestartPending and CaptureSnapshot.
    /// </summary>
    private void OnDpiRecreateTimerTick(object? sender, EventArgs e)
    {
        _dpiRecreateTimer?.Stop();
        _calibDialog?.Close();
        RestartPending = true;
        Close();
    }

    private Rectangle _dpiSuggested = Rectangle.Empty;
    private System.Windows.Forms.Timer? _dpiRecreateTimer;

    /// <summary>
    /// Image is passed by reference, not copied, and the Measurements list is a new list holding
    /// the same Measurement objects. RestoreLocation is set only after a DPI message has been seen.
    /// </summary>
    public Snapshot CaptureSnapshot()
    {
        return new Snapshot
        {
            Image = _image,
            ImgPath = _imgPath,
            Dx = _currentDx,
            Unit = (string)_unitCombo.SelectedItem!,
            LenFrac = _lenFracTrack.Value,
            DimensionValue = ((ComboOption)_dimensionCombo.SelectedItem!).Value,
            AreaShapeIndex = _areaShapeCombo.SelectedIndex,
            Location = SelectedLocationValue,
            Color = ((ComboOption)_colorCombo.SelectedItem!).Value,
            BoxColorValue = ((ComboOption)_boxColorCombo.SelectedItem!).Value,
            BarCustomPos = _customBarPos,
            BoxAlpha = _boxAlphaTrack.Value,
            FontSize = _fontSizeTrack.Value,
            Measurements = new List<Measurement>(_preview.Measurements),
            LoupeFactor = _preview.LoupeFactor,
            LoupeGrid = _preview.LoupePixelGrid,
            RestoreLocation = _dpiSuggested.IsEmpty ? null : _dpiSuggested.Location,
        };
    }

    /// <summary>
    /// Plain state carrier between form instances; defaults cover values a caller leaves unset.
    /// </summary>
    public sealed class Snapshot
    {
        public Bitmap? Image { get; init; }
        public string? ImgPath { get; init; }
        public double Dx { get; init; }
        public string Unit { get; init; } = "µm";
        public int LenFrac { get; init; }
        public string DimensionValue { get; init; } = ModeLength;
        public int AreaShapeIndex { get; init; }
        /// <summary>
        /// Declared non-null but defaults to null; ApplySnapshot tests it before use.
        /// </summary>
        public string Location { get; init; } = null!;
        public string Color { get; init; } = "#FFFFFF";
        public string BoxColorValue { get; init; } = "#000000";
        public PointF? BarCustomPos { get; init; }
        public int BoxAlpha { get; init; }
        public int FontSize { get; init; }
        public List<Measurement> Measurements { get; init; } = new();
        public float LoupeFactor { get; init; } = 4f;
        public bool LoupeGrid { get; init; }
        public Point? RestoreLocation { get; init; }
    }

    /// <summary>
    /// The order matters here. Track values are clamped before being assigned, because a TrackBar
    /// rejects values out of range. _customBarPos is set before the location combo, and location
    /// events are suppressed so OnLocationChanged cannot clear the restored position. The image is
    /// assigned last and then followed by a refresh.
    /// </summary>
    private void ApplySnapshot(Snapshot s)
    {
        // A suggested DPI rectangle puts the new window where the system placed it, instead of
        // centering it on the screen.
        if (s.RestoreLocation is { } loc)
        {
            StartPosition = FormStartPosition.Manual;
            Location = loc;
        }

        _image = s.Image;
        _imgPath = s.ImgPath;
        _currentDx = s.Dx;
        _dxEntry.Text = s.Dx.ToString("0.######");
        // An unknown unit string leaves the current unit selected.
        if (_unitCombo.Items.Contains(s.Unit))
            _unitCombo.SelectedItem = s.Unit;
        _lenFracTrack.Value = Clamp(s.LenFrac, _lenFracTrack.Minimum, _lenFracTrack.Maximum);
        _boxAlphaTrack.Value = Clamp(s.BoxAlpha, _boxAlphaTrack.Minimum, _boxAlphaTrack.Maximum);
        _fontSizeTrack.Value = Clamp(s.FontSize, _fontSizeTrack.Minimum, _fontSizeTrack.Maximum);
        // Set directly because Scroll, which normally updates FontScale, does not fire for a
        // programmatic Value.
        _preview.FontScale = _fontSizeTrack.Value / 10f;
        _fontSizeValueLabel.Text = $"文字大小: {_fontSizeTrack.Value} pt";

        // A colour that matches a preset, ignoring case, selects it; any other colour becomes the
        // combo's custom entry.
        SelectComboColor(_colorCombo, ref _customColorIndex, s.Color);
        SelectComboColor(_boxColorCombo, ref _boxCustomColorIndex, s.BoxColorValue);

        _customBarPos = s.BarCustomPos;
        _suppressLocationEvents = true;
        if (s.BarCustomPos is not null)
            SelectLocation(LocationManualValue);
        else if (s.Location is { } location)
            SelectLocation(location);
        _suppressLocationEvents = false;

        // Math.Max guards a -1 index from a snapshot taken with nothing selected.
        _areaShapeCombo.SelectedIndex = Math.Max(0, s.AreaShapeIndex);
        // Selects the matching mode by value; the SelectedIndexChanged handler then runs
        // UpdateMeasurementMode. With no match, the current mode stays.
        for (int i = 0; i < _dimensionCombo.Items.Count; i++)
        {
            if (_dimensionCombo.Items[i] is ComboOption o && o.Value == s.DimensionValue)
            {
                _dimensionCombo.SelectedIndex = i;
                break;
            }
        }

        foreach (Measurement m in s.Measurements)
            _preview.Measurements.Add(m);
        // Set directly here instead of relying on MeasurementsChanged for the restored items.
        _clearMeasureBtn.Enabled = _preview.Measurements.Count > 0;

        SetLoupeFactorUi(s.LoupeFactor);
        SetLoupeGridUi(s.LoupeGrid);

        if (_image != null)
        {
            // The constructor's placeholder goes with the image in its place.
            _preview.Image?.Dispose();
            _preview.Image = _image;
        }
        // Toolbar transforms need an image, so they follow whether one was restored.
        _turnLeftBtn.Enabled = _turnRightBtn.Enabled = _mirrorBtn.Enabled = _image != null;

        if (_image != null) RefreshBar();
        else ShowPlaceholder();
    }

    /// <summary>
    /// Runs before the form is first shown, so the window opens already sized for the current DPI.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        // Scale the 96-DPI window geometry to the monitor's physical pixels.
        DpiScale.Apply(this, new Size(1000, 855));

        // Scale the design splitter distance, keeping it between the panel minimum
        // and the room left for the preview.
        int dpi = DpiScale.GetDpi(this);
        // Example at 144 DPI: 300 * 144 / 96 = 450 px desired, with a 270 px minimum; the maximum
        // is the client width minus the splitter width and the scaled Panel2MinSize.
        int desired = (int)Math.Round(DesignSplitterDistance * dpi / 96f);
        int minDistance = 180 * dpi / 96;
        int maxDistance = ClientSize.Width - _split.SplitterWidth - _split.Panel2MinSize * dpi / 96;
        int clamped = Math.Max(minDistance, Math.Min(desired, maxDistance));
        _split.SplitterDistance = Math.Min(desired, clamped);
        base.OnLoad(e);
    }

    // -- Layout helpers ----------------------------------------------------

    private static Label MakeLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(0, 4, 6, 0)
    };

    /// <summary>
    /// Buttons fill their row container; toolbar buttons override this to autosize.
    /// </summary>
    private static Button MakeButton(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill
    };

    /// <summary>
    /// Add a single widget to a FlowLayoutPanel as its own row. Uses a Panel with explicit bounds
    /// so the widget fills to the panel's width and the panel's height matches the widget.
    /// </summary>
    private static void AddRow(FlowLayoutPanel flow, Control control, bool breakAfter)
    {
        var container = MakeFullWidth(control);
        flow.Controls.Add(container);
        if (breakAfter)
            flow.SetFlowBreak(container, true);
    }

    /// <summary>
    /// Full-width row for a single control (label-less row). Wraps control.Dock=Fill in a Top-docked
    /// Panel whose height matches the control's preferred height, so the parent FlowLayoutPanel can fit it.
    /// </summary>
    private static Panel MakeFullWidth(Control control, int? fixedHeight = null)
    {
        control.Dock = DockStyle.Fill;
        int h = fixedHeight ?? Math.Max(control.Height, control.PreferredSize.Height);
        return new Panel
        {
            Dock = DockStyle.Top,
            Height = h + 2,
            Controls = { control },
        };
    }

    /// <summary>
    /// Widgets side by side, each auto-sized. Used for color combo + picker button,
    /// value box + unit combo and the loupe buttons.
    /// </summary>
    private static Panel MakeRow(params Control[] controls)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = controls.Length + 1,
            // Size columns to content exactly (not Percent-filling).
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = Math.Max(28, controls.Max(c => c.Height) + 4),
            Margin = new Padding(0),
        };

        // Controls fill the auto-sized columns in order; Dock is cleared so each keeps its own
        // size instead of stretching.
        foreach (var c in controls)
        {
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            c.Dock = DockStyle.None;
            c.Margin = new Padding(0, 0, 6, 0);
            table.Controls.Add(c);
        }
        // Fill remaining column so the row width defers to the parent.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        return table;
    }

    /// <summary>
    /// Two-column row: left = label (auto-sized, no wrap), right = control (fills).
    /// Built on a TableLayoutPanel.
    /// </summary>
    private static TableLayoutPanel MakeLabeledRow(string labelText, Control control)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = 30,
            ColumnStyles =
            {
                new ColumnStyle(SizeType.AutoSize),
                new ColumnStyle(SizeType.Percent, 100),
            },
            RowStyles =
            {
                new RowStyle(SizeType.AutoSize),
            },
        };

        table.Controls.Add(MakeLabel(labelText), 0, 0);
        table.Controls.Add(control, 1, 0);
        return table;
    }

    /// <summary>
    /// Lower-case extensions accepted for dropped files; the drop handler lower-cases each path's
    /// extension before comparing.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif" };

    /// <summary>
    /// Stores the new per-pixel length and shows it with up to six decimals, so 0.1234567 is
    /// displayed as "0.123457" and 2 as "2". A unit not in the combo keeps the current one.
    /// Changing the unit fires the combo handler, and a final refresh follows in any case.
    /// </summary>
    private void SetDx(double dx, string units)
    {
        _currentDx = dx;
        _dxEntry.Text = dx.ToString("0.######");
        if (_unitCombo.Items.Contains(units))
            _unitCombo.SelectedItem = units;
        RefreshBar();
    }

    /// <summary>
    /// Maps the mode combo, and for area the shape combo (index 1 = circle), to the preview's
    /// measuring tool; the plain length mode has no tool.
    /// </summary>
    private void UpdateMeasurementMode()
    {
        string mode = ((ComboOption)_dimensionCombo.SelectedItem!).Value;
        _areaShapeRow.Visible = mode == ModeArea;
        _preview.Tool = mode switch
        {
            ModeMeasureLength => MeasurementTool.Distance,
            ModeAngle => MeasurementTool.Angle,
            ModeArea => _areaShapeCombo.SelectedIndex == 1 ? MeasurementTool.Circle : MeasurementTool.Polygon,
            _ => MeasurementTool.None,
        };
        // The measuring modes keep the loupe on; the plain scale-bar mode does not.
        bool loupeOn = mode != ModeLength;
        // Assigns and repaints only on a real change, avoiding needless redraws when just the area
        // shape changes.
        if (_preview.LoupeAlwaysOn != loupeOn)
        {
            _preview.LoupeAlwaysOn = loupeOn;
            _preview.Invalidate();
        }
    }

    /// <summary>
    /// Angles need no calibration; distance and area labels read _currentDx and the unit each time
    /// they are called, so they follow later changes in calibration.
    /// </summary>
    private string LabelForMeasurement(Measurement m)
    {
        if (m.Kind == MeasurementKind.Angle)
            return MeasurementLabels.AngleLabel(m);
        return m.Kind == MeasurementKind.Distance
            ? MeasurementLabels.DistanceLabel(m, _currentDx, (string)_unitCombo.SelectedItem!)
            : MeasurementLabels.AreaLabel(m, _currentDx, (string)_unitCombo.SelectedItem!);
    }

    /// <summary>
    /// Rebuilds the combo from storage with the placeholder at index 0 and resets to it, so delete
    /// is disabled. The flag is cleared in finally even if loading throws.
    /// </summary>
    private void PopulatePresetCombo()
    {
        _suppressPresetEvents = true;
        try
        {
            var presets = PresetStore.Load();
            _presetCombo.Items.Clear();
            _presetCombo.Items.Add(PresetPlaceholder);
            foreach (var p in presets)
                _presetCombo.Items.Add(p);
            _presetCombo.SelectedIndex = 0;
            _deletePresetBtn.Enabled = false;
        }
        finally
        {
            _suppressPresetEvents = false;
        }
    }

    private void ApplyPreset(CalibrationPreset preset)
    {
        // Presets may store "um"; it is mapped to the combo's "µm". Any other unknown unit
        // produces a warning, and SetDx then keeps the current unit while still taking the
        // preset's Dx.
        string unit = preset.Units == "um" ? "µm" : preset.Units;
        if (!_unitCombo.Items.Contains(unit))
        {
            MessageBox.Show(this, $"预设里的单位 \"{unit}\" 不在可选单位中,已保留当前单位。", "预设单位无效",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        SetDx(preset.Dx, unit);
        _deletePresetBtn.Enabled = true;
    }

    /// <summary>
    /// Prompts for a name, inserts or updates a preset with the current Dx and unit, saves, then
    /// reselects it by exact name. The suppression flag stops the reselection from re-applying it.
    /// </summary>
    private void SavePreset_Click(object? sender, EventArgs e)
    {
        var (ok, name) = NamePromptForm.Ask(this, "保存预设", "输入预设名称(如 5倍、10倍):", "");
        if (!ok) return;
        name = name.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "名称不能为空。", "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Written as a negated "> 0" so that zero, negative values and NaN are all rejected.
        if (!(_currentDx > 0))
        {
            MessageBox.Show(this, "当前 每像素长度 不是有效的正数,无法保存为预设。", "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var presets = PresetStore.Load();
        var newPreset = new CalibrationPreset
        {
            Name  = name,
            Dx    = _currentDx,
            Units = (string)_unitCombo.SelectedItem!,
        };
        PresetStore.Upsert(presets, newPreset);
        PresetStore.Save(presets);

        PopulatePresetCombo();
        for (int i = 0; i < _presetCombo.Items.Count; i++)
        {
            if (_presetCombo.Items[i] is CalibrationPreset p && p.Name == name)
            {
                _suppressPresetEvents = true;
                _presetCombo.SelectedIndex = i;
                _suppressPresetEvents = false;
                break;
            }
        }
        _deletePresetBtn.Enabled = true;
    }

    /// <summary>
    /// Asks for confirmation, then removes every stored preset with the same name by ordinal
    /// comparison. Repopulating resets the combo to the placeholder and disables delete.
    /// </summary>
    private void DeletePreset_Click(object? sender, EventArgs e)
    {
        if (_presetCombo.SelectedIndex <= 0) return;
        if (_presetCombo.SelectedItem is not CalibrationPreset preset) return;
        if (MessageBox.Show(this, $"确定删除预设 \"{preset.Name}\" 吗?", "删除预设",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        var presets = PresetStore.Load();
        presets.RemoveAll(x => string.Equals(x.Name, preset.Name, StringComparison.Ordinal));
        PresetStore.Save(presets);
        PopulatePresetCombo();
    }

    // -- Calibration -----------------------------------------------------

    private void StartCalibration()
    {
        if (_image is null)
        {
            MessageBox.Show(this, "请先打开一张图片再定标。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A second click while the dialog is open would strand the first dialog
        // and leave _calibrating stuck true (dragging stops working on the preview).
        if (_calibDialog is { IsHandleCreated: true, IsDisposed: false } existing)
        {
            existing.Focus();
            return;
        }
        _calibrating = true;
        _preview.Calibrating = true;

        // Initial segment: horizontal, centered, length = image_width / 3.
        float cx = _image.Width / 2f;
        float cy = _image.Height / 2f;
        float seg = _image.Width / 3f;
        _preview.EndPoint1 = new PointF(cx - seg / 2, cy);
        _preview.EndPoint2 = new PointF(cx + seg / 2, cy);

        var dialog = new CalibrationDialog(_preview, Units);
        dialog.Owner = this;
        dialog.Confirmed += OnCalibrationConfirmed;
        dialog.FormClosed += (_, _) =>
        {
            _calibrating = false;
            _preview.Calibrating = false;
            _preview.Invalidate();
            _calibDialog = null;
        };
        _calibDialog = dialog;
        dialog.Show(this);
        // The preview gets focus so it receives mouse and key input for the endpoints while the
        // dialog stays open.
        _preview.Focus();
        _preview.Invalidate();
    }

    /// <summary>
    /// Applies the confirmed calibration first. If a preset name was given, it is also stored and
    /// selected without re-applying it.
    /// </summary>
    private void OnCalibrationConfirmed(object? sender, CalibrationResult r)
    {
        SetDx(r.Dx, r.Units);
        if (!string.IsNullOrWhiteSpace(r.PresetName))
        {
            var presets = PresetStore.Load();
            PresetStore.Upsert(presets, new CalibrationPreset
            {
                Name  = r.PresetName!,
                Dx    = r.Dx,
                Units = r.Units,
            });
            PresetStore.Save(presets);
            PopulatePresetCombo();
            for (int i = 0; i < _presetCombo.Items.Count; i++)
            {
                if (_presetCombo.Items[i] is CalibrationPreset p && p.Name == r.PresetName)
                {
                    _suppressPresetEvents = true;
                    _presetCombo.SelectedIndex = i;
                    _suppressPresetEvents = false;
                    break;
                }
            }
            _deletePresetBtn.Enabled = true;
        }
    }

    // -- Image loading ---------------------------------------------------

    private void OpenImage_Click(object? sender, EventArgs e)
    {
        // The filter lists no GIF, while dropped .gif files are accepted by the drop handler.
        using var dlg = new OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|全部|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        LoadImageFromFile(dlg.FileName);
    }

    /// <summary>
    /// Loading resets per-image state: measurements, the custom bar position and a manual location
    /// selection. A load failure is reported in a message box and changes nothing.
    /// </summary>
    private void LoadImageFromFile(string path)
    {
        try
        {
            // The new bitmap is created before the old one is disposed. If the file cannot be
            // read, the current image and its annotations stay untouched. It is read from the
            // file's bytes, because a Bitmap built from a path keeps that file open for as long as
            // the bitmap exists.
            var bmp = (Bitmap)Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            // Without an image the preview holds the placeholder, which goes instead.
            (_image ?? _preview.Image)?.Dispose();
            _image = bmp;
            _imgPath = path;
            _preview.ClearMeasurements();
            _customBarPos = null;
            // A manual location would point at the discarded custom position, so it falls back to
            // the default. Events are suppressed so the single refresh runs after the new image is
            // set.
            if (SelectedLocationValue == LocationManualValue)
            {
                _suppressLocationEvents = true;
                SelectLocation(DefaultLocationValue);
                _suppressLocationEvents = false;
            }
            _turnLeftBtn.Enabled = _turnRightBtn.Enabled = _mirrorBtn.Enabled = true;
            _preview.Image = _image;
            RefreshBar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Rotates or mirrors a clone of the image and maps every annotation into the new pixel frame.
    /// w and h are read first because MapPoint needs the dimensions from before the turn.
    /// </summary>
    private void TurnImage(ImageTurn turn)
    {
        if (_image is null) return;
        int w = _image.Width, h = _image.Height;
        var rotated = (Bitmap)_image.Clone();
        rotated.RotateFlip(ImageTransforms.ToRotateFlipType(turn));

        // Measurements and the custom bar position live in the old image's pixel
        // frame; carry them along so annotations stay on the same features.
        foreach (var m in _preview.Measurements)
            for (int i = 0; i < m.Points.Count; i++)
                m.Points[i] = ImageTransforms.MapPoint(turn, m.Points[i], w, h);
        if (_customBarPos is { } bp)
            _customBarPos = ImageTransforms.MapPoint(turn, bp, w, h);
        // The calibration endpoints are mapped too, so an open calibration segment stays on the
        // same feature.
        _preview.EndPoint1 = ImageTransforms.MapPoint(turn, _preview.EndPoint1, w, h);
        _preview.EndPoint2 = ImageTransforms.MapPoint(turn, _preview.EndPoint2, w, h);

        _image.Dispose();
        _image = rotated;
        _preview.Image = _image;
        RefreshBar();
    }

    // -- Drag & drop -----------------------------------------------------

    private void OnImageDragEnter(object? sender, DragEventArgs e)
    {
        // Copy is offered only for file drops; other data shows the no-drop cursor.
        bool hasFiles = e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false;
        e.Effect = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnImageDragDrop(object? sender, DragEventArgs e)
    {
        // Takes the first dropped path whose extension is in ImageExtensions; drops with no such
        // file are ignored.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        var imagePath = paths.FirstOrDefault(f =>
            ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        if (imagePath is null) return;
        LoadImageFromFile(imagePath);
    }

    /// <summary>
    /// Wires drag and drop on the control and, recursively, on its current children. Controls added
    /// afterwards are not covered, so the call has to come after the layout is built.
    /// </summary>
    private void EnableImageDrop(Control root)
    {
        root.AllowDrop = true;
        root.DragEnter += OnImageDragEnter;
        root.DragDrop += OnImageDragDrop;
        foreach (Control child in root.Controls) EnableImageDrop(child);
    }

    // -- Color picking ------------------------------------------------------

    private void ChooseColor_Click(object? sender, EventArgs e) => PickColor(_colorCombo, ref _customColorIndex);

    private void ChooseBoxColor_Click(object? sender, EventArgs e) => PickColor(_boxColorCombo, ref _boxCustomColorIndex);

    /// <summary>
    /// Formats the chosen colour as uppercase RGB hex without alpha, e.g. R=255, G=165, B=0 gives
    /// "#FFA500".
    /// </summary>
    private void PickColor(ComboBox combo, ref int customIndex)
    {
        using var dlg = new ColorDialog { FullOpen = true };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            string hex = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
            SetComboColor(combo, ref customIndex, hex);
        }
    }

    /// <summary>
    /// Each combo has one custom slot: the first custom colour is appended and its index stored
    /// through ref; later ones replace that item. Either way it becomes selected.
    /// </summary>
    private static void SetComboColor(ComboBox combo, ref int customIndex, string hex)
    {
        var opt = new ComboOption(hex, $"自定义 ({hex})");
        if (customIndex < 0)
        {
            combo.Items.Add(opt);
            customIndex = combo.Items.Count - 1;
        }
        else
        {
            combo.Items[customIndex] = opt;
        }
        combo.SelectedIndex = customIndex;
    }

    /// <summary>
    /// Matching ignores case, so "#ffa500" selects the orange preset; with no match, the colour
    /// goes into the custom slot.
    /// </summary>
    private static void SelectComboColor(ComboBox combo, ref int customIndex, string hex)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboOption o && o.Value.Equals(hex, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        SetComboColor(combo, ref customIndex, hex);
    }

    // -- Save ------------------------------------------------------------

    private void SaveImage_Click(object? sender, EventArgs e)
    {
        if (_image is null)
        {
            MessageBox.Show(this, "请先打开一张图片", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            DefaultExt = ".png",
            Filter = "PNG|*.png|TIFF|*.tif|JPEG|*.jpg|Bitmap|*.bmp",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // 200dpi output.
            using var result = ScaleBarRenderer.Render(_image, BuildOptions(), 200f);

            // Overlay interactive measurements (distance/angle/area) onto the saved image.
            if (_preview.Measurements.Count > 0)
            {
                // Line thickness is 1/1000 of the longer side, at least 1 px: a 4000x3000 output
                // gets 4.
                float thickness = Math.Max(1f, Math.Max(result.Width, result.Height) / 1000f);
                using var g = Graphics.FromImage(result);
                // Identity mapping: measurement points are drawn as stored, in image pixel
                // coordinates. The font size converts points to pixels at 200 dpi with integer
                // division, so 20 pt gives 20 * 200 / 72 = 55 px.
                MeasurementPainter.DrawAll(g, _preview.Measurements,
                    p => p,
                    thickness, m => LabelForMeasurement(m),
                    fontPx: _fontSizeTrack.Value * 200 / 72,
                    labelColor: SelectedBarColor);
            }

            // The extension is compared in lower case; anything other than tif/tiff, jpg/jpeg or
            // bmp is saved as PNG.
            var format = ImageFormat.Png;
            var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            if (ext is ".tif" or ".tiff") format = ImageFormat.Tiff;
            else if (ext is ".jpg" or ".jpeg") format = ImageFormat.Jpeg;
            else if (ext is ".bmp") format = ImageFormat.Bmp;
            result.Save(dlg.FileName, format);

            MessageBox.Show(this, $"{dlg.FileName}", "已保存", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // -- Bar ------------------------------------------------------------

    private ScaleBarOptions BuildOptions()
    {
        // The clamp keeps the fraction within the track's 0.05 to 0.6 range; for example 25
        // becomes 0.25.
        double frac = _lenFracTrack.Value / 100.0;

        return new ScaleBarOptions
        {
            Dx = _currentDx,
            Units = (string)_unitCombo.SelectedItem!,
            Dimension = "si-length",
            LengthFraction = Clamp(frac, 0.05, 0.6),
            Location = ParseLocation(SelectedLocationValue),
            CustomPosition = _customBarPos,
            Color = ((ComboOption)_colorCombo.SelectedItem!).Value,
            BoxColor = ((ComboOption)_boxColorCombo.SelectedItem!).Value,
            BoxAlpha = _boxAlphaTrack.Value / 100.0,
            WidthFraction = 0.02,
            Pad = 0.4,
            BorderPad = 0.3,
            Sep = 4.0,
            FrameOn = true,
            FontSize = _fontSizeTrack.Value,
            FontFamily = "Microsoft YaHei UI",
        };
    }

    /// <summary>
    /// Without an image, this redraws the placeholder instead. If building the options throws, the
    /// preview gets no options rather than the exception leaving an event handler.
    /// </summary>
    private void RefreshBar()
    {
        if (_image is null)
        {
            ShowPlaceholder();
            return;
        }
        try
        {
            _preview.BarOptions = BuildOptions();
        }
        catch
        {
            _preview.BarOptions = null;
        }
        _preview.Invalidate();
    }

    private string SelectedLocationValue
    {
        get
        {
            return ((ComboOption)_locationCombo.SelectedItem!).Value;
        }
    }

    /// <summary>
    /// Parses the selected hex; a value that cannot be parsed falls back to white.
    /// </summary>
    private Color SelectedBarColor
    {
        get
        {
            try { return ColorTranslator.FromHtml(((ComboOption)_colorCombo.SelectedItem!).Value); }
            catch { return Color.White; }
        }
    }

    /// <summary>
    /// Selects the first item whose Value matches exactly; with no match, the selection stays as it
    /// was.
    /// </summary>
    private void SelectLocation(string value)
    {
        for (int i = 0; i < _locationCombo.Items.Count; i++)
        {
            if (_locationCombo.Items[i] is ComboOption o && o.Value == value)
            {
                _locationCombo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Picking a standard location drops any dragged position; picking manual keeps it. Ignored
    /// while code is changing the combo.
    /// </summary>
    private void OnLocationChanged(object? sender, EventArgs e)
    {
        if (_suppressLocationEvents) return;
        if (SelectedLocationValue != LocationManualValue)
            _customBarPos = null;
        RefreshBar();
    }

    /// <summary>
    /// A drag stores the new position and quietly switches the combo to manual, so
    /// OnLocationChanged does not clear the position it just received.
    /// </summary>
    private void OnScaleBarMoved(object? sender, PointF pos)
    {
        _customBarPos = pos;
        if (SelectedLocationValue != LocationManualValue)
        {
            _suppressLocationEvents = true;
            SelectLocation(LocationManualValue);
            _suppressLocationEvents = false;
        }
        RefreshBar();
    }

    /// <summary>
    /// Highlights the button whose factor is within 0.1 of the given one; a factor other than 2, 4
    /// or 8 highlights none.
    /// </summary>
    private void SetLoupeFactorUi(float factor)
    {
        _preview.LoupeFactor = factor;
        foreach (var (btn, f) in new[] { (_loupe2Btn, 2f), (_loupe4Btn, 4f), (_loupe8Btn, 8f) })
        {
            bool on = Math.Abs(factor - f) < 0.1f;
            btn.BackColor = on ? Color.SteelBlue : SystemColors.Control;
            btn.ForeColor = on ? Color.White : SystemColors.ControlText;
        }
    }

    private void SetLoupeGridUi(bool on)
    {
        _preview.LoupePixelGrid = on;
        _loupeGridBtn.BackColor = on ? Color.SteelBlue : SystemColors.Control;
        _loupeGridBtn.ForeColor = on ? Color.White : SystemColors.ControlText;
    }

    /// <summary>
    /// Only acts while no image is loaded. It replaces the preview's bitmap with a placeholder of
    /// the current client size and disposes the previous one, which at this point can only be an
    /// older placeholder.
    /// </summary>
    private void ShowPlaceholder()
    {
        if (_image != null) return;
        var prev = _preview.Image;
        _preview.Image = DrawPlaceholderBitmap(_preview.ClientSize);
        if (prev != null && !ReferenceEquals(prev, _image))
            prev.Dispose();
    }

    /// <summary>
    /// Gray placeholder bitmap with centered text, on the same dark background as the image preview.
    /// </summary>
    private static Bitmap DrawPlaceholderBitmap(Size size)
    {
        // A zero or negative size, e.g. before layout or while minimized, falls back to 640x480 so
        // the Bitmap constructor gets valid dimensions.
        if (size.Width <= 0 || size.Height <= 0) size = new Size(640, 480);
        var bmp = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(30, 30, 30));
        using var brush = new SolidBrush(Color.FromArgb(0x99, 0x99, 0x99));
        using var font = new Font("Microsoft YaHei UI", 14);
        using var sf = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        g.DrawString(
            "打开一张图片,或将图片直接拖入窗口 (Open or drag an image in)",
            font, brush,
            new RectangleF(0, 0, size.Width, size.Height),
            sf);
        return bmp;
    }

    /// <summary>
    /// Case-insensitive mapping to ScaleBarLocation; DefaultLocationValue supplies the "lower
    /// right" case. Any value not listed, including "manual", maps to UpperRight.
    /// </summary>
    private static ScaleBarLocation ParseLocation(string s)
    {
        return s.ToLowerInvariant() switch
        {
            "upper right"  => ScaleBarLocation.UpperRight,
            "upper left"   => ScaleBarLocation.UpperLeft,
            "lower left"   => ScaleBarLocation.LowerLeft,
            DefaultLocationValue   => ScaleBarLocation.LowerRight,
            "right"        => ScaleBarLocation.Right,
            "center left"  => ScaleBarLocation.CenterLeft,
            "center right" => ScaleBarLocation.CenterRight,
            "lower center" => ScaleBarLocation.LowerCenter,
            "upper center" => ScaleBarLocation.UpperCenter,
            "center"       => ScaleBarLocation.Center,
            _              => ScaleBarLocation.UpperRight,
        };
    }
}
