/*
 * Builds the main window of a scale-bar tool, with a settings column on the left and a
 * CalibrationPictureBox preview on the right. Every setting change goes through RefreshBar, which
 * rebuilds a ScaleBarOptions from the controls and hands it to the preview. Saving renders the
 * same options onto the image with ScaleBarRenderer and paints the preview's measurements on top.
 * The loaded bitmap in _image is shared with the preview, so loading, turning and the placeholder
 * swap dispose old bitmaps in a set order. A DPI change closes the form after a delay, and
 * CaptureSnapshot and the constructor's Snapshot argument carry the session into a new form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScaleBarCSharp.ScaleBar;

namespace ScaleBarCSharp.Forms;

public sealed class MainForm : Form
{
    /// <summary>
    /// Keys stored in combo items and snapshots, never shown to the user; the manual key marks a
    /// bar position set by dragging.
    /// </summary>
    private const string LocationManualValue = "manual";
    private const string DefaultLocationValue = "lower right";
    /// <summary>
    /// Values of the measurement tool combo; UpdateMeasurementMode maps them to a preview tool, and
    /// only the length mode leaves the tool off.
    /// </summary>
    private const string ModeLength = "length";
    private const string ModeMeasureLength = "measure-length";
    private const string ModeAngle = "angle";
    private const string ModeArea = "area";

    /// <summary>
    /// Unit choices as displayed. ApplyPreset maps a stored "um" to "µm" before looking it up, and
    /// SetDx ignores any unit not in this list.
    /// </summary>
    private static readonly string[] Units = ["µm", "mm", "cm", "dm", "m"];
    /// <summary>
    /// Each Value string must match a case in ParseLocation; the manual entry is not here and is
    /// appended to the combo last.
    /// </summary>
    private static readonly (string Value, string Display)[] Locations =
    [
        ("lower right", UiText.T("右下", "Lower right")),
        ("lower left", UiText.T("左下", "Lower left")),
        ("upper right", UiText.T("右上", "Upper right")),
        ("upper left", UiText.T("左上", "Upper left")),
        ("right", UiText.T("右中", "Center right")),
        ("center", UiText.T("居中", "Center")),
        ("lower center", UiText.T("下中", "Lower center")),
        ("upper center", UiText.T("上中", "Upper center")),
    ];
    private static readonly string LocationManualDisplay = UiText.T("手动 (拖动标尺)", "Manual (drag bar)");
    private static readonly (string Value, string Label)[] MeasurementModes =
    [
        (ModeLength,        UiText.T("长度标尺 (m/cm/mm/µm…)", "Scale bar (m/cm/mm/µm…)")),
        (ModeMeasureLength, UiText.T("长度测量 (两点距离)", "Distance (2 points)")),
        (ModeAngle,         UiText.T("角度测量 (三点定角)", "Angle (3 points)")),
        (ModeArea,          UiText.T("面积测量 (多边形/圆形)", "Area (polygon or circle)")),
    ];
    /// <summary>
    /// The hex strings become ComboOption values; the bar color is read back from them with
    /// ColorTranslator.FromHtml and passed to the renderer as text.
    /// </summary>
    private static readonly (string Label, string Hex)[] ColorPresets =
    [
        (UiText.T("白色", "White"), "#FFFFFF"), (UiText.T("黑色", "Black"), "#000000"),
        (UiText.T("红色", "Red"), "#FF0000"),   (UiText.T("橙色", "Orange"), "#FFA500"),
        (UiText.T("黄色", "Yellow"), "#FFFF00"),(UiText.T("绿色", "Green"), "#008000"),
        (UiText.T("青色", "Cyan"), "#00FFFF"),  (UiText.T("蓝色", "Blue"), "#0000FF"),
        (UiText.T("紫色", "Purple"), "#800080"),(UiText.T("灰色", "Gray"), "#808080"),
    ];
    private static readonly (string Label, string Hex)[] BoxColorPresets =
    [
        (UiText.T("黑色", "Black"), "#000000"),       (UiText.T("深灰", "Dark gray"), "#404040"),
        (UiText.T("灰色", "Gray"), "#808080"),        (UiText.T("白色", "White"), "#FFFFFF"),
        (UiText.T("深蓝", "Dark blue"), "#0A2A5A"),   (UiText.T("暗红", "Dark red"), "#5A0A0A"),
        (UiText.T("深绿", "Dark green"), "#0A4A1A"),  (UiText.T("米黄", "Beige"), "#F5EBC8"),
    ];
    /// <summary>
    /// Item zero of the preset combo is this plain string and every later item is a
    /// CalibrationPreset, which the handlers tell apart by index and by type.
    /// </summary>
    private static readonly string PresetPlaceholder = UiText.T("选择预设…", "Select a preset…");
    /// <summary>
    /// Extensions accepted by drag and drop, compared after lowercasing.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif"];

    /// <summary>
    /// Plain carrier for the form's state, filled by CaptureSnapshot and read by ApplySnapshot when
    /// passed to the constructor. The defaults cover properties a caller leaves unset, and zero
    /// slider values are clamped to each slider's minimum when applied.
    /// </summary>
    public sealed class Snapshot
    {
        /// <summary>
        /// The same Bitmap object the old form held, not a copy; ApplySnapshot makes it the new
        /// form's image.
        /// </summary>
        public Bitmap Image { get; init; }
        public string ImgPath { get; init; }
        public double Dx { get; init; }
        public string Unit { get; init; } = "µm";
        public int LenFrac { get; init; }
        public string DimensionValue { get; init; } = ModeLength;
        public int AreaShapeIndex { get; init; }
        public string Location { get; init; }
        public string Color { get; init; } = "#FFFFFF";
        public string BoxColorValue { get; init; } = "#000000";
        /// <summary>
        /// Image-space position of a dragged bar; when set, it wins over Location and selects the
        /// manual entry.
        /// </summary>
        public PointF? BarCustomPos { get; init; }
        public float LoupeFactor { get; init; } = 4f;
        public bool LoupeGrid { get; init; }
        public int BoxAlpha { get; init; }
        public int FontSize { get; init; }
        public List<Measurement> Measurements { get; init; } = [];
        /// <summary>
        /// Top-left corner of the last WM_DPICHANGED suggestion; null when no such message arrived.
        /// </summary>
        public Point? RestoreLocation { get; init; }
    }

    /// <summary>
    /// The loaded picture, shared by reference with the preview's Image. It stays null until a load
    /// or a snapshot supplies one, and until then the preview shows the placeholder.
    /// </summary>
    private Bitmap _image;
    private string _imgPath;
    /// <summary>
    /// Length of one pixel in the unit chosen in _unitCombo; the read-only text box only mirrors
    /// it.
    /// </summary>
    private double _currentDx = 1.0;
    /// <summary>
    /// True while a calibration dialog is open; the preview's resize handler skips redrawing the
    /// placeholder then.
    /// </summary>
    private bool _calibrating;
    /// <summary>
    /// Index of the single custom-color entry in the combo, or -1 before any custom color has been
    /// added.
    /// </summary>
    private int _customColorIndex = -1;
    private int _boxCustomColorIndex = -1;
    /// <summary>
    /// Bar position set by dragging in the preview. It is cleared when a fixed location is picked
    /// or a new image is loaded, and it is mapped along when the image is turned.
    /// </summary>
    private PointF? _customBarPos;
    /// <summary>
    /// Set around location changes made by code, so OnLocationChanged neither clears _customBarPos
    /// nor refreshes partway through an update.
    /// </summary>
    private bool _suppressLocationEvents;
    private CalibrationDialog _calibDialog;
    /// <summary>
    /// Window rectangle suggested by the last DPI change message; Empty until one arrives.
    /// </summary>
    private Rectangle _dpiSuggested = Rectangle.Empty;

    private readonly TextBox _dxEntry;
    private readonly ComboBox _unitCombo;
    private readonly TrackBar _lenFracTrack;
    private readonly ComboBox _locationCombo;
    private readonly ComboBox _dimensionCombo;
    private ComboBox _areaShapeCombo;
    private Control _areaShapeRow;
    private ComboBox _presetCombo;
    private Button _deletePresetBtn;
    /// <summary>
    /// Set while code changes the preset selection itself, so the selection handler does not apply
    /// a preset a second time.
    /// </summary>
    private bool _suppressPresetEvents;
    private readonly TrackBar _boxAlphaTrack;
    private readonly TrackBar _fontSizeTrack;
    private Label _fontSizeValueLabel;
    private Button _clearMeasureBtn;
    private Button _turnLeftBtn, _turnRightBtn, _mirrorBtn;
    private Button _loupe2Btn, _loupe4Btn, _loupe8Btn, _loupeGridBtn;
    private readonly ComboBox _colorCombo;
    private readonly ComboBox _boxColorCombo;
    private readonly CalibrationPictureBox _preview;
    private SplitContainer _split;
    /// <summary>
    /// Splitter position at 96 DPI; OnLoad scales it to the form's DPI.
    /// </summary>
    private const int DesignSplitterDistance = 300;
    /// <summary>
    /// Created on the first DPI change and reused afterwards; each new message restarts it.
    /// </summary>
    private Timer _dpiRecreateTimer;

    /// <summary>
    /// Builds every control in code and attaches the change handlers only after the defaults are
    /// set, so those first selections trigger no refreshes. A snapshot takes precedence over an
    /// initial path, and the path is loaded only once the Shown event fires.
    /// </summary>
    public MainForm(MainForm.Snapshot snapshot = null, string initialImagePath = null)
    {
        Text = UiText.T("叠叠乐定标尺", "JallaRex Scale Bar");
        try
        {
            using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("ScaleBarCSharp.app.ico");
            if (stream != null)
            {
                Icon = new Icon(stream);
            }
        }
        catch
        {
            // 图标加载失败不应影响主流程。
        }

        // Automatic scaling is off; DPI is handled by DpiScale in OnLoad and by the restart on
        // WM_DPICHANGED.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(1000, 830);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 560);

        var left = new Panel { Dock = DockStyle.Fill };
        var toolbarFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(2, 3, 2, 2),
        };
        // The turn buttons stay disabled until an image is loaded or restored, because TurnImage
        // needs a bitmap.
        _turnLeftBtn = MakeButton(UiText.T("左旋90°", "Rotate left 90°"));
        _turnLeftBtn.Enabled = false;
        _turnLeftBtn.Click += (_, _) => TurnImage(ImageTurn.RotateLeft90);
        _turnRightBtn = MakeButton(UiText.T("右旋90°", "Rotate right 90°"));
        _turnRightBtn.Enabled = false;
        _turnRightBtn.Click += (_, _) => TurnImage(ImageTurn.RotateRight90);
        _mirrorBtn = MakeButton(UiText.T("左右镜像", "Flip horizontally"));
        _mirrorBtn.Enabled = false;
        _mirrorBtn.Click += (_, _) => TurnImage(ImageTurn.MirrorX);
        foreach (var btn in new[] { _turnLeftBtn, _turnRightBtn, _mirrorBtn })
        {
            btn.AutoSize = true;
            btn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btn.Dock = DockStyle.None;
            btn.Padding = new Padding(4, 4, 4, 4);
            toolbarFlow.Controls.Add(btn);
        }

        var settingsGroup = new GroupBox { Text = UiText.T("参数设置", "Settings"), Dock = DockStyle.Fill, Padding = new Padding(10, 18, 10, 10) };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = false, AutoScroll = true,
        };
        settingsGroup.Controls.Add(flow);

        var openBtn = MakeButton(UiText.T("打开图片…", "Open image…"));
        openBtn.Click += OpenImage_Click;
        AddRow(flow, openBtn, breakAfter: true);

        var calibBtn = MakeButton(UiText.T("人工定标…", "Calibrate…"));
        calibBtn.Click += (_, _) => StartCalibration();
        AddRow(flow, calibBtn, breakAfter: true);

        // Read-only, so the pixel size changes only through calibration, presets or a snapshot, by
        // way of SetDx or ApplySnapshot.
        _dxEntry = new TextBox { Width = 70, Text = "1.0", ReadOnly = true, BackColor = SystemColors.Control };
        _unitCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        foreach (var u in Units) _unitCombo.Items.Add(u);
        _unitCombo.SelectedItem = "µm";
        var pixelRow = MakeLabeledRow(UiText.T("每像素长度", "Pixel size"), MakeRow(_dxEntry, _unitCombo));
        flow.Controls.Add(pixelRow);
        flow.SetFlowBreak(pixelRow, true);

        _presetCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        var savePresetBtn = MakeButton(UiText.T("保存当前为预设", "Save as preset"));
        savePresetBtn.Click += SavePreset_Click;
        _deletePresetBtn = MakeButton(UiText.T("删除预设", "Delete preset"));
        _deletePresetBtn.Enabled = false;
        _deletePresetBtn.Click += DeletePreset_Click;
        // Index 0 is the placeholder, so picking it only disables Delete; picking a real preset
        // applies it at once through ApplyPreset.
        _presetCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressPresetEvents) return;
            if (_presetCombo.SelectedIndex <= 0)
            {
                _deletePresetBtn.Enabled = false;
                return;
            }
            if (_presetCombo.SelectedItem is CalibrationPreset preset)
            {
                ApplyPreset(preset);
            }
            _deletePresetBtn.Enabled = true;
        };
        // Three rows: the label and combo, then the save and delete buttons, each spanning both
        // columns.
        var presetGroup = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        presetGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        presetGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        presetGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        presetGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        presetGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        presetGroup.Controls.Add(MakeLabel(UiText.T("预设", "Preset")), 0, 0);
        presetGroup.Controls.Add(_presetCombo, 1, 0);
        presetGroup.Controls.Add(savePresetBtn, 0, 1);
        presetGroup.SetColumnSpan(savePresetBtn, 2);
        presetGroup.Controls.Add(_deletePresetBtn, 0, 2);
        presetGroup.SetColumnSpan(_deletePresetBtn, 2);
        flow.Controls.Add(presetGroup);
        flow.SetFlowBreak(presetGroup, true);

        // Slider in percent of image width, from 5 to 60; BuildOptions divides by 100, so the
        // default 25 gives 0.25.
        _lenFracTrack = new TrackBar { Minimum = 5, Maximum = 60, Value = 25, TickFrequency = 5, Height = 40, Dock = DockStyle.Fill };
        flow.Controls.Add(MakeLabel(UiText.T("标尺长度占图宽比例", "Scale bar length (fraction of image width)")));
        var lenFracRow = MakeFullWidth(_lenFracTrack, fixedHeight: 40);
        flow.Controls.Add(lenFracRow);
        flow.SetFlowBreak(lenFracRow, true);

        _dimensionCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        foreach (var (value, display) in MeasurementModes) _dimensionCombo.Items.Add(new ComboOption(value, display));
        _dimensionCombo.SelectedIndex = 0;
        _areaShapeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        _areaShapeCombo.Items.AddRange(new object[] { UiText.T("多边形", "Polygon"), UiText.T("圆形", "Circle") });
        _areaShapeCombo.SelectedIndex = 0;
        // Hidden until the area tool is chosen; UpdateMeasurementMode toggles it.
        _areaShapeRow = MakeLabeledRow(UiText.T("面积形状", "Shape"), _areaShapeCombo);
        _areaShapeRow.Visible = false;

        _locationCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        foreach (var (value, display) in Locations) _locationCombo.Items.Add(new ComboOption(value, display));
        // The manual entry is added last; SelectLocation finds entries by value, not by position.
        _locationCombo.Items.Add(new ComboOption(LocationManualValue, LocationManualDisplay));
        // Selected before OnLocationChanged is attached, so no refresh runs here.
        SelectLocation(DefaultLocationValue);

        var typeRow = MakeLabeledRow(UiText.T("度量类型", "Tool"), _dimensionCombo);
        var positionRow = MakeLabeledRow(UiText.T("标尺位置", "Position"), _locationCombo);
        flow.Controls.Add(typeRow);
        flow.Controls.Add(_areaShapeRow);

        // Local factory for the loupe buttons, which keep their own size instead of filling the
        // row like MakeButton buttons.
        Button LoupeBtn(string text, int minW) => new() { Text = text, AutoSize = true, MinimumSize = new Size(minW, 0) };
        _loupe2Btn = LoupeBtn("2X", 44); _loupe4Btn = LoupeBtn("4X", 44); _loupe8Btn = LoupeBtn("8X", 44);
        _loupe2Btn.Click += (_, _) => SetLoupeFactorUi(2f);
        _loupe4Btn.Click += (_, _) => SetLoupeFactorUi(4f);
        _loupe8Btn.Click += (_, _) => SetLoupeFactorUi(8f);
        _loupeGridBtn = LoupeBtn(UiText.T("网格", "Grid"), 60);
        // Toggles from the preview's current grid state, so the button follows the preview even
        // after a snapshot has set it.
        _loupeGridBtn.Click += (_, _) => SetLoupeGridUi(!_preview.LoupePixelGrid);
        var loupeRow = MakeLabeledRow(UiText.T("放大镜", "Loupe"), MakeRow(_loupe2Btn, _loupe4Btn, _loupe8Btn, _loupeGridBtn));
        flow.Controls.Add(loupeRow);
        // The position row is added after the loupe row although it was built earlier, so it
        // appears below the loupe row.
        flow.Controls.Add(positionRow);
        flow.SetFlowBreak(positionRow, true);

        _clearMeasureBtn = MakeButton(UiText.T("清除测量", "Clear measurements"));
        _clearMeasureBtn.Enabled = false;
        // Clearing goes through the preview, whose MeasurementsChanged event then disables this
        // button.
        _clearMeasureBtn.Click += (_, _) => _preview.ClearMeasurements();
        AddRow(flow, _clearMeasureBtn, breakAfter: true);

        _colorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        foreach (var (label, hex) in ColorPresets) _colorCombo.Items.Add(new ComboOption(hex, label));
        _colorCombo.SelectedIndex = 0;
        var colorPick = new Button { Text = UiText.T("选色", "Pick…"), Width = 56 };
        colorPick.Click += ChooseColor_Click;
        var colorRow = MakeLabeledRow(UiText.T("标尺颜色", "Bar color"), MakeRow(_colorCombo, colorPick));
        flow.Controls.Add(colorRow);

        _boxColorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        foreach (var (label, hex) in BoxColorPresets) _boxColorCombo.Items.Add(new ComboOption(hex, label));
        _boxColorCombo.SelectedIndex = 0;
        var boxColorPick = new Button { Text = UiText.T("选色", "Pick…"), Width = 56 };
        boxColorPick.Click += ChooseBoxColor_Click;
        var boxColorRow = MakeLabeledRow(UiText.T("背景框颜色", "Box color"), MakeRow(_boxColorCombo, boxColorPick));
        flow.Controls.Add(boxColorRow);
        flow.SetFlowBreak(colorRow, true);

        // Opacity in percent; BuildOptions passes Value / 100, so the default 50 gives 0.5.
        _boxAlphaTrack = new TrackBar { Minimum = 0, Maximum = 100, Value = 50, TickFrequency = 10, Height = 40, Dock = DockStyle.Fill };
        flow.Controls.Add(MakeLabel(UiText.T("背景框透明度", "Box opacity")));
        var alphaRow = MakeFullWidth(_boxAlphaTrack, fixedHeight: 40);
        flow.Controls.Add(alphaRow);
        flow.SetFlowBreak(alphaRow, true);

        // Font size in points, from 5 to 100; the preview gets Value / 10 as FontScale, so 20 pt
        // gives 2.0.
        _fontSizeTrack = new TrackBar { Minimum = 5, Maximum = 100, Value = 20, TickFrequency = 10, Height = 40, Dock = DockStyle.Fill };
        _fontSizeValueLabel = MakeLabel(UiText.T("文字大小: 20 pt", "Font size: 20 pt"));
        _fontSizeValueLabel.ForeColor = Color.Black;
        flow.Controls.Add(_fontSizeValueLabel);
        var fontRow = MakeFullWidth(_fontSizeTrack, fixedHeight: 40);
        flow.Controls.Add(fontRow);
        flow.SetFlowBreak(fontRow, true);
        // Keeps the label in step with the slider whenever its value changes, including changes
        // made by code.
        _fontSizeTrack.ValueChanged += (_, _) =>
        {
            _fontSizeValueLabel.Text = UiText.T(
                $"文字大小: {_fontSizeTrack.Value} pt",
                $"Font size: {_fontSizeTrack.Value} pt");
        };

        var saveBtn = MakeButton(UiText.T("保存图片…", "Save image…"));
        saveBtn.Click += SaveImage_Click;
        AddRow(flow, saveBtn, breakAfter: true);

        // Zoom keeps the whole image visible at its own aspect ratio inside the preview.
        _preview = new CalibrationPictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(30, 30, 30),
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.None,
        };

        // Panel1 is fixed, so resizing the window changes only the preview's width.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = DesignSplitterDistance,
        };

        left.Controls.Add(settingsGroup);
        left.Controls.Add(toolbarFlow);
        _split.Panel1.Controls.Add(left);
        _split.Panel2.Controls.Add(_preview);
        Controls.Add(_split);

        // Puts a placeholder bitmap into the empty preview; ApplySnapshot and LoadImageFromFile
        // dispose it when a real image takes its place.
        ShowPlaceholder();

        // Handlers are attached only now, after all default selections, so the setup above raises
        // none of them.
        _unitCombo.SelectedIndexChanged += (_, _) => RefreshBar();
        _lenFracTrack.Scroll += (_, _) => RefreshBar();
        _locationCombo.SelectedIndexChanged += OnLocationChanged;
        _dimensionCombo.SelectedIndexChanged += (_, _) => UpdateMeasurementMode();
        _areaShapeCombo.SelectedIndexChanged += (_, _) => UpdateMeasurementMode();
        _colorCombo.SelectedIndexChanged += (_, _) =>
        {
            _preview.LabelColor = SelectedBarColor;
            _preview.Invalidate();
            RefreshBar();
        };
        _boxColorCombo.SelectedIndexChanged += (_, _) => RefreshBar();
        _boxAlphaTrack.Scroll += (_, _) => RefreshBar();
        // Scroll updates the preview's font scale and the bar, while the ValueChanged handler
        // above only updates the label.
        _fontSizeTrack.Scroll += (_, _) => { _preview.FontScale = _fontSizeTrack.Value / 10f; _preview.Invalidate(); RefreshBar(); };
        _preview.ScaleBarMoved += OnScaleBarMoved;
        // The preview asks this form for label text, so labels always use the current pixel size
        // and unit.
        _preview.MeasurementLabel = LabelForMeasurement;
        _preview.FontScale = _fontSizeTrack.Value / 10f;
        _preview.LabelColor = SelectedBarColor;
        _preview.MeasurementsChanged += (_, _) => _clearMeasureBtn.Enabled = _preview.Measurements.Count > 0;
        // Redraws the placeholder at the new preview size; ShowPlaceholder returns at once when an
        // image is loaded.
        _preview.SizeChanged += (_, _) =>
        {
            if (!_calibrating) ShowPlaceholder();
        };

        PopulatePresetCombo();
        // Called after all controls exist, because EnableImageDrop walks the control tree as it
        // stands at the time of the call.
        EnableImageDrop(this);
        SetLoupeFactorUi(4f);
        SetLoupeGridUi(false);

        // A snapshot restores state during construction, while a start-up path waits for Shown, so
        // that image loads with the window already on screen.
        if (snapshot != null)
        {
            ApplySnapshot(snapshot);
        }
        else if (!string.IsNullOrWhiteSpace(initialImagePath))
        {
            Shown += (_, _) => LoadImageFromFile(initialImagePath);
        }
    }

    /// <summary>
    /// Set only by the DPI timer just before Close, so a true value after the form closes marks a
    /// close for a DPI change and not one by the user.
    /// </summary>
    public bool RestartPending { get; private set; }

    /// <summary>
    /// Catches WM_DPICHANGED, whose lParam points to the suggested window rectangle as a RECT. The
    /// message is not passed to base, so the form's own DPI handling does not run; a restart is
    /// scheduled instead.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        const int WM_DPICHANGED = 0x02E0;
        if (m.Msg == WM_DPICHANGED && m.LParam != IntPtr.Zero)
        {
            var rect = Marshal.PtrToStructure<RECT>(m.LParam);
            ScheduleDpiRecreate(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Debounces DPI messages: each call stores the newest rectangle and restarts a 400 ms timer,
    /// so a run of messages leads to one restart with the last suggestion. Removing the handler
    /// before adding it keeps exactly one subscription however often this runs.
    /// </summary>
    private void ScheduleDpiRecreate(Rectangle suggested)
    {
        _dpiSuggested = suggested;
        _dpiRecreateTimer ??= new Timer { Interval = 400 };
        _dpiRecreateTimer.Stop();
        _dpiRecreateTimer.Tick -= OnDpiRecreateTimerTick;
        _dpiRecreateTimer.Tick += OnDpiRecreateTimerTick;
        _dpiRecreateTimer.Start();
    }

    /// <summary>
    /// Closes any open calibration dialog first, then flags the restart and closes this form.
    /// </summary>
    private void OnDpiRecreateTimerTick(object sender, EventArgs e)
    {
        _dpiRecreateTimer?.Stop();
        _calibDialog?.Close();
        RestartPending = true;
        Close();
    }

    /// <summary>
    /// Copies control values into a Snapshot for a new form. The measurement list is a fresh list
    /// holding the same Measurement objects, and the image is passed by reference. RestoreLocation
    /// is set only when a DPI message supplied a rectangle.
    /// </summary>
    public MainForm.Snapshot CaptureSnapshot()
    {
        var restoreLocation = _dpiSuggested.IsEmpty ? (Point?)null : _dpiSuggested.Location;
        return new MainForm.Snapshot
        {
            Image = _image,
            ImgPath = _imgPath,
            Dx = _currentDx,
            Unit = (string)_unitCombo.SelectedItem,
            LenFrac = _lenFracTrack.Value,
            DimensionValue = ((ComboOption)_dimensionCombo.SelectedItem).Value,
            AreaShapeIndex = _areaShapeCombo.SelectedIndex,
            Location = SelectedLocationValue,
            Color = ((ComboOption)_colorCombo.SelectedItem).Value,
            BoxColorValue = ((ComboOption)_boxColorCombo.SelectedItem).Value,
            BarCustomPos = _customBarPos,
            BoxAlpha = _boxAlphaTrack.Value,
            FontSize = _fontSizeTrack.Value,
            Measurements = new List<Measurement>(_preview.Measurements),
            LoupeFactor = _preview.LoupeFactor,
            LoupeGrid = _preview.LoupePixelGrid,
            RestoreLocation = restoreLocation,
        };
    }

    /// <summary>
    /// Restores a snapshot into freshly built controls. Change handlers are already attached, so
    /// combo selections made here can run UpdateMeasurementMode and the other handlers. Location
    /// changes are suppressed explicitly, and the bar or placeholder is drawn once at the end.
    /// </summary>
    private void ApplySnapshot(MainForm.Snapshot s)
    {
        // After a DPI restart, the new form opens where the system suggested instead of centered.
        if (s.RestoreLocation is { } pos)
        {
            StartPosition = FormStartPosition.Manual;
            Location = pos;
        }

        _image = s.Image;
        _imgPath = s.ImgPath;
        _currentDx = s.Dx;
        _dxEntry.Text = s.Dx.ToString("0.######");
        if (_unitCombo.Items.Contains(s.Unit))
        {
            _unitCombo.SelectedItem = s.Unit;
        }

        // TrackBar.Value throws outside Minimum..Maximum, so stored values are clamped. An unset
        // snapshot's 0 becomes 5 for length and font size and stays 0 for opacity.
        _lenFracTrack.Value = MathEx.Clamp(s.LenFrac, _lenFracTrack.Minimum, _lenFracTrack.Maximum);
        _boxAlphaTrack.Value = MathEx.Clamp(s.BoxAlpha, _boxAlphaTrack.Minimum, _boxAlphaTrack.Maximum);
        _fontSizeTrack.Value = MathEx.Clamp(s.FontSize, _fontSizeTrack.Minimum, _fontSizeTrack.Maximum);
        // Set directly because the Scroll handler, which normally sets FontScale, fires only on
        // user action and not when Value is assigned in code.
        _preview.FontScale = _fontSizeTrack.Value / 10f;
        // Written explicitly so the label shows the clamped value whether or not ValueChanged
        // fired.
        _fontSizeValueLabel.Text = UiText.T(
            $"文字大小: {_fontSizeTrack.Value} pt",
            $"Font size: {_fontSizeTrack.Value} pt");

        // A stored color that matches no preset, compared without regard to case, goes into the
        // custom entry.
        SelectComboColor(_colorCombo, ref _customColorIndex, s.Color);
        SelectComboColor(_boxColorCombo, ref _boxCustomColorIndex, s.BoxColorValue);

        _customBarPos = s.BarCustomPos;
        // Suppressed so OnLocationChanged neither clears the restored custom position nor
        // refreshes before the image is in place.
        _suppressLocationEvents = true;
        // A custom position always selects the manual entry; a Location value that matches no
        // entry leaves the default selection.
        if (s.BarCustomPos != null)
        {
            SelectLocation(LocationManualValue);
        }
        else if (s.Location != null)
        {
            SelectLocation(s.Location);
        }

        _suppressLocationEvents = false;

        // An index of -1, meaning nothing was selected at capture time, falls back to polygon.
        _areaShapeCombo.SelectedIndex = Math.Max(0, s.AreaShapeIndex);
        // An unknown mode value leaves the first mode, the scale bar, selected.
        for (var i = 0; i < _dimensionCombo.Items.Count; i++)
        {
            if (_dimensionCombo.Items[i] is ComboOption option && option.Value == s.DimensionValue)
            {
                _dimensionCombo.SelectedIndex = i;
                break;
            }
        }

        // These are the same Measurement objects as in the old form's list; the button state is
        // set from the count right after.
        foreach (var m in s.Measurements)
        {
            _preview.Measurements.Add(m);
        }

        _clearMeasureBtn.Enabled = _preview.Measurements.Count > 0;
        SetLoupeFactorUi(s.LoupeFactor);
        SetLoupeGridUi(s.LoupeGrid);

        if (_image != null)
        {
            // The constructor's placeholder goes with the image in its place.
            _preview.Image?.Dispose();
            _preview.Image = _image;
        }

        // The turn buttons follow whether an image came with the snapshot.
        _turnLeftBtn.Enabled = _turnRightBtn.Enabled = _mirrorBtn.Enabled = _image != null;
        if (_image != null)
        {
            RefreshBar();
        }
        else
        {
            ShowPlaceholder();
        }
    }

    /// <summary>
    /// Scales the splitter from its 96-DPI design value and keeps it between a scaled 180-pixel
    /// minimum and the room left after the preview's minimum width. At 192 DPI with a 1000-pixel
    /// client, splitter width 4 and Panel2MinSize 25, the scaled value is 600, the minimum 360 and
    /// the maximum 1000 − 4 − 50 = 946, so the splitter lands at 600.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        DpiScale.Apply(this, new Size(1000, 855));
        var scaledSplitter = (int)Math.Round(DesignSplitterDistance * (DpiScale.GetDpi(this) / 96f));
        var minSplitter = 180 * DpiScale.GetDpi(this) / 96;
        var maxSplitter = ClientSize.Width - _split.SplitterWidth - _split.Panel2MinSize * DpiScale.GetDpi(this) / 96;
        var clampedSplitter = Math.Max(minSplitter, Math.Min(scaledSplitter, maxSplitter));
        _split.SplitterDistance = Math.Min(scaledSplitter, clampedSplitter);
        // base.OnLoad raises Load after these layout changes, so Load handlers see the scaled
        // sizes.
        base.OnLoad(e);
    }

    private static Label MakeLabel(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(0, 4, 6, 0) };

    /// <summary>
    /// Buttons fill their parent; MakeFullWidth or the preset table decides their size.
    /// </summary>
    private static Button MakeButton(string text) => new() { Text = text, Dock = DockStyle.Fill };

    /// <summary>
    /// Adds a control as its own full-width row; breakAfter starts a new line in the flow after it.
    /// </summary>
    private static void AddRow(FlowLayoutPanel flow, Control control, bool breakAfter)
    {
        var row = MakeFullWidth(control);
        flow.Controls.Add(row);
        if (breakAfter) flow.SetFlowBreak(row, true);
    }

    /// <summary>
    /// Wraps a control in a top-docked panel that the control fills. Without fixedHeight, the
    /// height is the larger of the current and preferred heights plus 2 pixels, so a 23-pixel
    /// button gives a 25-pixel row.
    /// </summary>
    private static Panel MakeFullWidth(Control control, int? fixedHeight = null)
    {
        control.Dock = DockStyle.Fill;
        var h = fixedHeight ?? Math.Max(control.Height, control.PreferredSize.Height);
        return new Panel
        {
            Dock = DockStyle.Top,
            Height = h + 2,
            Controls = { control },
        };
    }

    /// <summary>
    /// Lays controls side by side at their own widths in autosized columns, with a trailing 100%
    /// column taking the spare width so they stay packed to the left. The height is at least 28, or
    /// the tallest control plus 4. At least one control is needed, because Max throws on an empty
    /// sequence.
    /// </summary>
    private static Panel MakeRow(params Control[] controls)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = controls.Length + 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = Math.Max(28, controls.Max(c => c.Height) + 4),
            Margin = new Padding(0),
        };
        foreach (var c in controls)
        {
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            c.Dock = DockStyle.None;
            c.Margin = new Padding(0, 0, 6, 0);
            table.Controls.Add(c);
        }
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }

    /// <summary>
    /// Puts the label in an autosized first column and lets the control take the remaining width.
    /// </summary>
    private static TableLayoutPanel MakeLabeledRow(string labelText, Control control)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = 30,
            ColumnStyles = { new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.Percent, 100) },
            RowStyles = { new RowStyle(SizeType.AutoSize) },
        };
        row.Controls.Add(MakeLabel(labelText), 0, 0);
        row.Controls.Add(control, 1, 0);
        return row;
    }

    /// <summary>
    /// The one place that changes the pixel size: it stores the value, shows it with up to six
    /// decimals, selects the unit if it is in the list, and redraws. A unit outside the list keeps
    /// the current unit while the value still changes. For example, 0.0001234567 shows as 0.000123.
    /// </summary>
    private void SetDx(double dx, string units)
    {
        _currentDx = dx;
        _dxEntry.Text = dx.ToString("0.######");
        if (_unitCombo.Items.Contains(units))
        {
            _unitCombo.SelectedItem = units;
        }

        RefreshBar();
    }

    /// <summary>
    /// Maps the chosen mode to a preview tool: the scale-bar mode gives none, and area gives circle
    /// when shape index 1 is chosen and polygon otherwise. The loupe is forced on in every
    /// measuring mode, and the preview redraws only when that setting actually changes.
    /// </summary>
    private void UpdateMeasurementMode()
    {
        var mode = ((ComboOption)_dimensionCombo.SelectedItem).Value;
        _areaShapeRow.Visible = mode == ModeArea;
        _preview.Tool = mode switch
        {
            ModeMeasureLength => MeasurementTool.Distance,
            ModeAngle => MeasurementTool.Angle,
            ModeArea => _areaShapeCombo.SelectedIndex == 1 ? MeasurementTool.Circle : MeasurementTool.Polygon,
            _ => MeasurementTool.None,
        };
        var alwaysOn = mode != ModeLength;
        if (_preview.LoupeAlwaysOn != alwaysOn)
        {
            _preview.LoupeAlwaysOn = alwaysOn;
            _preview.Invalidate();
        }
    }

    /// <summary>
    /// Angles need no calibration. Distance and area labels use the pixel size and unit current at
    /// drawing time, so a new calibration relabels existing measurements. Every kind other than
    /// angle and distance is labeled as an area.
    /// </summary>
    private string LabelForMeasurement(Measurement m)
    {
        if (m.Kind == MeasurementKind.Angle)
        {
            return MeasurementLabels.AngleLabel(m);
        }

        return m.Kind == MeasurementKind.Distance
            ? MeasurementLabels.DistanceLabel(m, _currentDx, (string)_unitCombo.SelectedItem)
            : MeasurementLabels.AreaLabel(m, _currentDx, (string)_unitCombo.SelectedItem);
    }

    /// <summary>
    /// Rebuilds the combo from the store with the placeholder first and selected. The flag is reset
    /// in finally, so a failing load cannot leave selection events switched off.
    /// </summary>
    private void PopulatePresetCombo()
    {
        _suppressPresetEvents = true;
        try
        {
            var presets = PresetStore.Load();
            _presetCombo.Items.Clear();
            _presetCombo.Items.Add(PresetPlaceholder);
            foreach (var p in presets) _presetCombo.Items.Add(p);
            _presetCombo.SelectedIndex = 0;
            _deletePresetBtn.Enabled = false;
        }
        finally
        {
            _suppressPresetEvents = false;
        }
    }

    /// <summary>
    /// Accepts the ASCII spelling "um" for micrometres. An unknown unit only triggers a warning:
    /// SetDx still applies the preset's pixel size and keeps whatever unit is selected.
    /// </summary>
    private void ApplyPreset(CalibrationPreset preset)
    {
        var units = preset.Units == "um" ? "µm" : preset.Units;
        if (!_unitCombo.Items.Contains(units))
        {
            MessageBox.Show(this,
                UiText.T(
                    $"预设里的单位 \"{units}\" 不在可选单位中,已保留当前单位。",
                    $"The preset uses an unknown unit (\"{units}\"). The current unit will be used."),
                UiText.T("预设单位无效", "Invalid preset unit"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        SetDx(preset.Dx, units);
        _deletePresetBtn.Enabled = true;
    }

    /// <summary>
    /// Asks for a name, checks both the name and the pixel size, writes the preset and selects it
    /// again.
    /// </summary>
    private void SavePreset_Click(object sender, EventArgs e)
    {
        var (ok, name) = NamePromptForm.Ask(
            this,
            UiText.T("保存预设", "Save preset"),
            UiText.T("输入预设名称(如 5倍、10倍):", "Enter a preset name (e.g. 5× or 10×)."),
            "");
        if (!ok) return;
        name = name.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, UiText.T("名称不能为空。", "Enter a name for the preset."), UiText.T("无法保存", "Cannot save"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Written as a negated comparison so that NaN, which fails every comparison, is rejected
        // along with zero and negative values.
        if (!(_currentDx > 0))
        {
            MessageBox.Show(this,
                UiText.T("当前 每像素长度 不是有效的正数,无法保存为预设。", "Set a positive pixel size before saving a preset."),
                UiText.T("无法保存", "Cannot save"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Reloads from the store instead of using the combo items, upserts by name and saves
        // before rebuilding the combo.
        var list = PresetStore.Load();
        var preset = new CalibrationPreset { Name = name, Dx = _currentDx, Units = (string)_unitCombo.SelectedItem };
        PresetStore.Upsert(list, preset);
        PresetStore.Save(list);
        // Rebuilding resets the selection to the placeholder, hence the search below.
        PopulatePresetCombo();

        // Selects the saved preset again by exact name; suppression keeps the handler from
        // applying it a second time, which would rerun SetDx.
        for (var i = 0; i < _presetCombo.Items.Count; i++)
        {
            if (_presetCombo.Items[i] is not CalibrationPreset p || p.Name != name) continue;

            _suppressPresetEvents = true;
            _presetCombo.SelectedIndex = i;
            _suppressPresetEvents = false;
            break;
        }

        _deletePresetBtn.Enabled = true;
    }

    /// <summary>
    /// After a yes/no prompt, removes every stored preset with the selected name (ordinal match).
    /// Rebuilding the combo then selects the placeholder again and disables Delete.
    /// </summary>
    private void DeletePreset_Click(object sender, EventArgs e)
    {
        if (_presetCombo.SelectedIndex <= 0)
        {
            return;
        }
        if (_presetCombo.SelectedItem is not CalibrationPreset preset) return;
        if (MessageBox.Show(this, UiText.T($"确定删除预设 \"{preset.Name}\" 吗?", $"Delete preset \"{preset.Name}\"?"),
                UiText.T("删除预设", "Delete preset"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        var list = PresetStore.Load();
        list.RemoveAll(x => string.Equals(x.Name, preset.Name, StringComparison.Ordinal));
        PresetStore.Save(list);
        PopulatePresetCombo();
    }

    /// <summary>
    /// Opens a modeless calibration dialog over the preview, or focuses the one already open. The
    /// two end points start as a horizontal segment one third of the image width long, centred on
    /// the image: a 1200×900 image gives (400, 450) and (800, 450).
    /// </summary>
    private void StartCalibration()
    {
        if (_image == null)
        {
            MessageBox.Show(this, UiText.T("请先打开一张图片再定标。", "Open an image before calibrating."), UiText.T("提示", "JallaRex Scale Bar"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_calibDialog is { IsHandleCreated: true, IsDisposed: false })
        {
            _calibDialog.Focus();
            return;
        }

        _calibrating = true;
        _preview.Calibrating = true;
        var cx = _image.Width / 2f;
        var cy = _image.Height / 2f;
        var len = _image.Width / 3f;
        _preview.EndPoint1 = new PointF(cx - len / 2f, cy);
        _preview.EndPoint2 = new PointF(cx + len / 2f, cy);

        var dlg = new CalibrationDialog(_preview, Units);
        dlg.Owner = this;
        dlg.Confirmed += OnCalibrationConfirmed;
        // Runs however the dialog closes, clearing the calibration flags and the dialog reference
        // so a new calibration can start.
        dlg.FormClosed += (_, _) =>
        {
            _calibrating = false;
            _preview.Calibrating = false;
            _preview.Invalidate();
            _calibDialog = null;
        };
        _calibDialog = dlg;
        dlg.Show(this);
        // Focus goes back to the preview after the dialog is shown.
        _preview.Focus();
        _preview.Invalidate();
    }

    /// <summary>
    /// Applies the measured pixel size. A non-blank preset name also stores the result as a preset
    /// and selects it without applying it again, as in SavePreset_Click.
    /// </summary>
    private void OnCalibrationConfirmed(object sender, CalibrationResult r)
    {
        SetDx(r.Dx, r.Units);
        if (string.IsNullOrWhiteSpace(r.PresetName)) return;

        var list = PresetStore.Load();
        PresetStore.Upsert(list, new CalibrationPreset { Name = r.PresetName, Dx = r.Dx, Units = r.Units });
        PresetStore.Save(list);
        PopulatePresetCombo();
        for (var i = 0; i < _presetCombo.Items.Count; i++)
        {
            if (_presetCombo.Items[i] is not CalibrationPreset p || p.Name != r.PresetName) continue;

            _suppressPresetEvents = true;
            _presetCombo.SelectedIndex = i;
            _suppressPresetEvents = false;
            break;
        }

        _deletePresetBtn.Enabled = true;
    }

    /// <summary>
    /// Cancelling the dialog changes nothing.
    /// </summary>
    private void OpenImage_Click(object sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog
        {
            Title = UiText.T("选择图片", "Select an image"),
            Filter = UiText.T("图片|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|全部|*.*", "Images|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|All files|*.*"),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        LoadImageFromFile(dlg.FileName);
    }

    /// <summary>
    /// The new Bitmap is created before the old one is disposed. If loading throws, the current
    /// image, measurements and bar position stay as they were. It is read from the file's bytes,
    /// so the file stays free to be saved over.
    /// </summary>
    private void LoadImageFromFile(string path)
    {
        try
        {
            var bmp = (Bitmap)Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            // Without an image the preview holds the placeholder, which goes instead.
            (_image ?? _preview.Image)?.Dispose();
            _image = bmp;
            _imgPath = path;
            // Measurements and a dragged bar position belong to the previous image, so both are
            // dropped.
            _preview.ClearMeasurements();
            _customBarPos = null;
            // With the dragged position gone, a manual selection has nothing to place, so it falls
            // back to lower right; suppression leaves the redraw for the end.
            if (SelectedLocationValue == LocationManualValue)
            {
                _suppressLocationEvents = true;
                SelectLocation(DefaultLocationValue);
                _suppressLocationEvents = false;
            }

            _turnLeftBtn.Enabled = _turnRightBtn.Enabled = _mirrorBtn.Enabled = true;
            // The preview gets the image after the state is reset, and RefreshBar then draws the
            // bar for it.
            _preview.Image = _image;
            RefreshBar();
        }
        catch (Exception ex)
        {
            // Errors are reported in a message box instead of propagating.
            MessageBox.Show(this, ex.Message, UiText.T("打开失败", "Could not open image"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Rotates or mirrors the image and keeps all image-space geometry aligned with it. The size is
    /// read before turning because MapPoint needs the width and height from before the turn. The
    /// turn is done on a clone, so the old bitmap is disposed only once the new one exists.
    /// </summary>
    private void TurnImage(ImageTurn turn)
    {
        if (_image == null) return;

        var w = _image.Width;
        var h = _image.Height;
        var clone = (Bitmap)_image.Clone();
        clone.RotateFlip(ImageTransforms.ToRotateFlipType(turn));

        // Points are rewritten in place in each measurement's list, so the preview's existing
        // Measurement objects follow the turn.
        foreach (var m in _preview.Measurements)
        {
            for (var i = 0; i < m.Points.Count; i++)
            {
                m.Points[i] = ImageTransforms.MapPoint(turn, m.Points[i], w, h);
            }
        }

        if (_customBarPos is { } pos)
        {
            _customBarPos = ImageTransforms.MapPoint(turn, pos, w, h);
        }

        // The calibration end points are mapped too, so they stay on the same image features.
        _preview.EndPoint1 = ImageTransforms.MapPoint(turn, _preview.EndPoint1, w, h);
        _preview.EndPoint2 = ImageTransforms.MapPoint(turn, _preview.EndPoint2, w, h);

        _image.Dispose();
        _image = clone;
        _preview.Image = _image;
        RefreshBar();
    }

    /// <summary>
    /// Accepts any file drop as a copy; the extension is checked only on drop.
    /// </summary>
    private void OnImageDragEnter(object sender, DragEventArgs e)
    {
        var hasFile = e.Data?.GetDataPresent(DataFormats.FileDrop) == true;
        e.Effect = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnImageDragDrop(object sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }

        // Takes the first dropped file with an image extension and ignores the others; a drop with
        // no such file does nothing.
        var path = files.FirstOrDefault(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        if (path == null) return;

        LoadImageFromFile(path);
    }

    /// <summary>
    /// Enables dropping on the control and, recursively, on every child that exists at the time of
    /// the call.
    /// </summary>
    private void EnableImageDrop(Control root)
    {
        root.AllowDrop = true;
        root.DragEnter += OnImageDragEnter;
        root.DragDrop += OnImageDragDrop;
        foreach (Control child in root.Controls)
        {
            EnableImageDrop(child);
        }
    }

    private void ChooseColor_Click(object sender, EventArgs e) => PickColor(_colorCombo, ref _customColorIndex);
    private void ChooseBoxColor_Click(object sender, EventArgs e) => PickColor(_boxColorCombo, ref _boxCustomColorIndex);

    /// <summary>
    /// The dialog color is reduced to #RRGGBB without alpha and always goes into the custom entry,
    /// even when it equals a preset: picking pure orange gives a custom #FFA500 entry.
    /// </summary>
    private void PickColor(ComboBox combo, ref int customIndex)
    {
        using var dialog = new ColorDialog { FullOpen = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        SetComboColor(combo, ref customIndex, hex);
    }

    /// <summary>
    /// Keeps at most one custom entry per combo. The first custom color is appended and its index
    /// is stored in customIndex, and later custom colors replace that item. Selecting it raises the
    /// combo's change handler and so refreshes the bar.
    /// </summary>
    private static void SetComboColor(ComboBox combo, ref int customIndex, string hex)
    {
        var option = new ComboOption(hex, UiText.T($"自定义 ({hex})", $"Custom ({hex})"));
        if (customIndex < 0)
        {
            combo.Items.Add(option);
            customIndex = combo.Items.Count - 1;
        }
        else
        {
            combo.Items[customIndex] = option;
        }

        combo.SelectedIndex = customIndex;
    }

    /// <summary>
    /// Selects the preset whose hex matches, ignoring case, and creates or replaces the custom
    /// entry only when no preset matches.
    /// </summary>
    private static void SelectComboColor(ComboBox combo, ref int customIndex, string hex)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboOption option && option.Value.Equals(hex, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = option;
                return;
            }
        }

        SetComboColor(combo, ref customIndex, hex);
    }

    /// <summary>
    /// Renders the bar onto a new bitmap, paints the measurements on it and saves it in the format
    /// chosen by the file extension.
    /// </summary>
    private void SaveImage_Click(object sender, EventArgs e)
    {
        if (_image == null)
        {
            MessageBox.Show(this, UiText.T("请先打开一张图片", "Open an image first."), UiText.T("提示", "JallaRex Scale Bar"), MessageBoxButtons.OK, MessageBoxIcon.Information);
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
            // The rendered bitmap is disposed when the block ends, whether saving succeeds or
            // throws.
            using var output = ScaleBarRenderer.Render(_image, BuildOptions(), 200f);
            if (_preview.Measurements.Count > 0)
            {
                // 测量图版面和屏幕预览一致(基于输入图),直接按输入图换算。
                var linearScale = Math.Max(1f, Math.Max(output.Width, output.Height) / 1000f);
                // Line widths grow with the output as max(1, longest side / 1000), so 3000×2000
                // gives 3 and anything up to 1000 pixels gives 1.
                using var g = Graphics.FromImage(output);
                // Points pass through unchanged. The font size converts points to pixels at 200
                // per inch: 20 pt gives 20 × 200 / 72 = 55 after integer division.
                MeasurementPainter.DrawAll(
                    g, _preview.Measurements, p => p, linearScale, LabelForMeasurement,
                    _fontSizeTrack.Value * 200 / 72,
                    SelectedBarColor);
            }

            // PNG is the default; .tif/.tiff, .jpg/.jpeg and .bmp choose their own formats, and
            // any other extension is written as PNG.
            var format = System.Drawing.Imaging.ImageFormat.Png;
            var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            if (ext is ".tif" or ".tiff")
            {
                format = System.Drawing.Imaging.ImageFormat.Tiff;
            }
            else if (ext is ".jpg" or ".jpeg")
            {
                format = System.Drawing.Imaging.ImageFormat.Jpeg;
            }
            else if (ext is ".bmp")
            {
                format = System.Drawing.Imaging.ImageFormat.Bmp;
            }

            output.Save(dlg.FileName, format);
            MessageBox.Show(this, dlg.FileName, UiText.T("已保存", "Image saved"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.T("保存失败", "Could not save image"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Turns the controls into renderer options, with fixed spacing, frame and width values.
    /// ParseLocation also receives the manual value, and the dragged position is passed alongside
    /// as CustomPosition.
    /// </summary>
    private ScaleBarOptions BuildOptions()
    {
        // Converts the slider percent to a fraction, clamped again to the slider's 0.05–0.6 range.
        var frac = _lenFracTrack.Value / 100.0;
        return new ScaleBarOptions
        {
            Dx = _currentDx,
            Units = (string)_unitCombo.SelectedItem,
            Dimension = "si-length",
            LengthFraction = MathEx.Clamp(frac, 0.05, 0.6),
            Location = ParseLocation(SelectedLocationValue),
            CustomPosition = _customBarPos,
            Color = ((ComboOption)_colorCombo.SelectedItem).Value,
            BoxColor = ((ComboOption)_boxColorCombo.SelectedItem).Value,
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
    /// Central redraw for every setting: with no image it shows the placeholder, otherwise it
    /// rebuilds the options. If building them throws, BarOptions becomes null and the preview is
    /// still invalidated.
    /// </summary>
    private void RefreshBar()
    {
        if (_image == null)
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

    /// <summary>
    /// Key of the selected location entry, compared against the constants and not the display text.
    /// </summary>
    private string SelectedLocationValue => ((ComboOption)_locationCombo.SelectedItem).Value;

    /// <summary>
    /// Parses the selected hex for the preview; a value that cannot be parsed falls back to white
    /// instead of throwing.
    /// </summary>
    private Color SelectedBarColor
    {
        get
        {
            try
            {
                return ColorTranslator.FromHtml(((ComboOption)_colorCombo.SelectedItem).Value);
            }
            catch
            {
                return Color.White;
            }
        }
    }

    /// <summary>
    /// Selects by key, and an unknown key leaves the selection as it is. It raises
    /// OnLocationChanged unless the caller has set the suppression flag.
    /// </summary>
    private void SelectLocation(string value)
    {
        for (var i = 0; i < _locationCombo.Items.Count; i++)
        {
            if (_locationCombo.Items[i] is ComboOption option && option.Value == value)
            {
                _locationCombo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Picking a fixed location drops the dragged position; picking manual keeps it, so the bar
    /// stays where it was last dragged.
    /// </summary>
    private void OnLocationChanged(object sender, EventArgs e)
    {
        if (_suppressLocationEvents) return;

        if (SelectedLocationValue != LocationManualValue)
        {
            _customBarPos = null;
        }

        RefreshBar();
    }

    /// <summary>
    /// A drag stores the new position and switches the combo to manual under suppression, then
    /// redraws once.
    /// </summary>
    private void OnScaleBarMoved(object sender, PointF pos)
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
    /// Highlights the button within 0.1 of the factor. A factor other than 2, 4 or 8 still reaches
    /// the preview but leaves all three buttons unhighlighted.
    /// </summary>
    private void SetLoupeFactorUi(float factor)
    {
        _preview.LoupeFactor = factor;
        foreach (var (btn, f) in new[] { (_loupe2Btn, 2f), (_loupe4Btn, 4f), (_loupe8Btn, 8f) })
        {
            var active = Math.Abs(factor - f) < 0.1f;
            btn.BackColor = active ? Color.SteelBlue : SystemColors.Control;
            btn.ForeColor = active ? Color.White : SystemColors.ControlText;
        }
    }

    private void SetLoupeGridUi(bool on)
    {
        _preview.LoupePixelGrid = on;
        _loupeGridBtn.BackColor = on ? Color.SteelBlue : SystemColors.Control;
        _loupeGridBtn.ForeColor = on ? Color.White : SystemColors.ControlText;
    }

    /// <summary>
    /// Does anything only when no image is loaded. The new placeholder is installed before the old
    /// one is disposed, and the old one is kept if it is the loaded image.
    /// </summary>
    private void ShowPlaceholder()
    {
        if (_image != null) return;

        var old = _preview.Image;
        _preview.Image = DrawPlaceholderBitmap(_preview.ClientSize);
        if (old != null && !ReferenceEquals(old, _image)) old.Dispose();
    }

    /// <summary>
    /// A zero or negative size, as before the preview is laid out, falls back to 640×480, because a
    /// Bitmap needs positive dimensions.
    /// </summary>
    private static Bitmap DrawPlaceholderBitmap(Size size)
    {
        if (size.Width <= 0 || size.Height <= 0) size = new Size(640, 480);

        var bmp = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(30, 30, 30));
        using var brush = new SolidBrush(Color.FromArgb(153, 153, 153));
        using var font = new Font("Microsoft YaHei UI", 14f);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        g.DrawString(
            UiText.T("打开一张图片,或将图片直接拖入窗口", "Open an image or drag it into this window"),
            font, brush,
            new RectangleF(0, 0, size.Width, size.Height),
            format);
        return bmp;
    }

    /// <summary>
    /// Maps location keys to enum values after lowercasing them. It also handles center left and
    /// center right, which no combo entry offers.
    /// </summary>
    private static ScaleBarLocation ParseLocation(string s) => s.ToLowerInvariant() switch
    {
        "upper right" => ScaleBarLocation.UpperRight,
        "upper left" => ScaleBarLocation.UpperLeft,
        "lower left" => ScaleBarLocation.LowerLeft,
        DefaultLocationValue => ScaleBarLocation.LowerRight,
        "right" => ScaleBarLocation.Right,
        "center left" => ScaleBarLocation.CenterLeft,
        "center right" => ScaleBarLocation.CenterRight,
        "lower center" => ScaleBarLocation.LowerCenter,
        "upper center" => ScaleBarLocation.UpperCenter,
        "center" => ScaleBarLocation.Center,
        // “手动(拖动标尺)”已在读取处映射为 CustomPosition,这里回退到右上。
        _ => ScaleBarLocation.UpperRight,
    };

    /// <summary>
    /// Combo item pairing a stored key with its shown text; ToString returns the text, which the
    /// ComboBox displays.
    /// </summary>
    private sealed class ComboOption
    {
        public string Value { get; }
        public string Display { get; }

        public ComboOption(string value, string display) { Value = value; Display = display; }

        public override string ToString() => Display;
    }

    /// <summary>
    /// Mirrors the Win32 RECT layout of four ints so Marshal.PtrToStructure can read the
    /// WM_DPICHANGED rectangle.
    /// </summary>
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
