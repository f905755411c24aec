/*
 * Turns a line measured on a shared CalibrationPictureBox into a units-per-pixel scale. The
 * preview's PixelDistance and LineChanged event feed the read-only pixel-count and resolution
 * boxes. Those boxes are recomputed whenever the line, the typed length, the length unit or the
 * resolution unit changes. Picking a saved preset in the magnification combo fills in the length
 * from the preset's scale and the current line. Confirm and apply both check the inputs and raise
 * Confirmed with a CalibrationResult, but only confirm closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScaleBarCSharp.ScaleBar;

namespace ScaleBarCSharp.Forms;

public sealed class CalibrationDialog : Form
{
    /// <summary>
    /// Preview handed in by the caller; the dialog reads its line length, writes its loupe settings
    /// and listens to LineChanged until the form closes.
    /// </summary>
    private readonly CalibrationPictureBox _preview;
    private readonly string[] _units;

    private readonly ComboBox _magCombo;
    private readonly TextBox _actualLengthEntry;
    private readonly ComboBox _unitCombo;
    private readonly TextBox _pixelCountBox;
    private readonly TextBox _resolutionBox;
    private readonly ComboBox _resUnitCombo;
    private readonly RulerDiagramPanel _diagram;
    private readonly Button _okBtn;
    private readonly Button _applyBtn;
    private readonly ToolTip _toolTips;

    /// <summary>
    /// Raised by Apply only after both the line length and the typed length are positive; handlers
    /// receive the scale, unit and optional preset name.
    /// </summary>
    public event EventHandler<CalibrationResult>? Confirmed;

    public CalibrationDialog(CalibrationPictureBox preview, string[] units)
    {
        _preview = preview;
        _units = units;

        Text = "定标";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        // The DPI scale is applied once, explicitly, in OnLoad via DpiScale.Apply.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(620, 440);
        BackColor = Color.FromArgb(252, 252, 252);

        // Title bar with its own close button.
        var titleBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 38,
            BackColor = Color.FromArgb(253, 253, 253),
        };
        var titleLabel = new Label
        {
            Text = "定标",
            Font = new Font("Microsoft YaHei UI", 11f),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
        };
        var closeBtn = new Button
        {
            Text = "×",
            Font = new Font("Segoe UI", 12f),
            FlatStyle = FlatStyle.Flat,
            Dock = DockStyle.Right,
            Width = 38,
            BackColor = titleBar.BackColor,
        };
        closeBtn.FlatAppearance.BorderSize = 0;
        closeBtn.Click += (_, _) => Close();

        titleBar.Controls.AddRange(new Control[] { titleLabel, closeBtn });

        // Body layout.
        var body = new Panel { Dock = DockStyle.Fill };

        var sidePanel = new Panel
        {
            Dock = DockStyle.Right,
            Width = 110,
            Padding = new Padding(8, 12, 8, 8),
        };

        var mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 12, 12) };

        var formTlp = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 4,
            Height = 150,
        };
        formTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        formTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Editable drop-down: typed text that matches no preset is still sent as PresetName, while
        // picking a stored preset runs OnMagSelected.
        _magCombo = MakeEditableCombo();
        PopulateMagCombo();
        // Must exist before MakeHelpLabel runs on the next statement, because that method
        // registers its tooltip here.
        _toolTips = new ToolTip { InitialDelay = 300, AutoPopDelay = 20000 };
        AddFormRow(formTlp, 0, MakeHelpLabel("放大率",
            "这里是手动填写物镜倍率,作为识别不同定标的区分;\n也可以写镜头型号、倍率等。"),
            _magCombo);

        _actualLengthEntry = new TextBox { Dock = DockStyle.Fill };
        _unitCombo = MakeUnitCombo(units);

        var lenHost = new Panel { Dock = DockStyle.Fill };
        var lenInner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        lenInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        lenInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        lenInner.Controls.Add(_actualLengthEntry, 0, 0);
        lenInner.Controls.Add(_unitCombo, 1, 0);
        AddFormRow(formTlp, 1, "实际长度", lenHost);
        lenHost.Controls.Add(lenInner);

        // Starts at 0.000 but is overwritten by the OnLineChanged call at the end of the
        // constructor.
        _pixelCountBox = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.FromArgb(249, 249, 249),
            Text = "0.000",
        };
        AddFormRow(formTlp, 2, "像素数", _pixelCountBox);

        _resolutionBox = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.FromArgb(249, 249, 249),
            Text = "--",
        };
        var resHost = new Panel { Dock = DockStyle.Fill };
        var resInner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        resInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        resInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        resInner.Controls.Add(_resolutionBox, 0, 0);
        _resUnitCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
        };
        // UpdateResolution's index switch depends on this order: 0 is pixels per micrometre, 1 per
        // millimetre, 2 per centimetre.
        _resUnitCombo.Items.AddRange(new object[]
        {
            "像素/微米",
            "像素/毫米",
            "像素/厘米",
        });
        _resUnitCombo.SelectedIndex = 0;
        _resUnitCombo.SelectedIndexChanged += (_, _) => UpdateResolution();
        resInner.Controls.Add(_resUnitCombo, 1, 0);
        AddFormRow(formTlp, 3, "分辨率", resHost);
        resHost.Controls.Add(resInner);

        _diagram = new RulerDiagramPanel { Dock = DockStyle.Fill };
        var diagramHint = new Label
        {
            Text = "用相机拍摄刻度尺之后，如图示意，定标实际长度。注意要定在刻度线的同侧。",
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(102, 102, 102),
        };
        // Docked controls are laid out from the last added backwards, so formTlp takes the top
        // edge first, the hint sits under it and the diagram fills what is left.
        mainPanel.Controls.Add(_diagram);
        mainPanel.Controls.Add(diagramHint);
        mainPanel.Controls.Add(formTlp);

        _okBtn = new Button
        {
            Text = "确定",
            Dock = DockStyle.Top,
            AutoSize = true,
        };
        _okBtn.Click += (_, _) => Apply(closeAfter: true);

        var cancelBtn = new Button
        {
            Text = "取消",
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
        };
        cancelBtn.Click += (_, _) => Close();

        // Starts disabled; UpdateApplyEnabled turns it on once the line and the typed length are
        // both positive.
        _applyBtn = new Button
        {
            Text = "应用",
            Dock = DockStyle.Top,
            AutoSize = true,
            Enabled = false,
            Margin = new Padding(0, 8, 0, 0),
        };
        _applyBtn.Click += (_, _) => Apply(closeAfter: false);

        // Loupe sits below the action buttons within the fixed-width side panel.
        var loupeTlp = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 12, 0, 0),
        };
        for (int c = 0; c < 3; c++)
            loupeTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        loupeTlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        loupeTlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        loupeTlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var loupeLabel = new Label
        {
            Text = "放大镜",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(51, 51, 51),
        };
        loupeTlp.Controls.Add(loupeLabel, 0, 0);
        loupeTlp.SetColumnSpan(loupeLabel, 3);

        var loupe2Btn = new Button { Text = "2X", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 2, 0) };
        var loupe4Btn = new Button { Text = "4X", Dock = DockStyle.Fill, Margin = new Padding(1, 0, 1, 0) };
        var loupe8Btn = new Button { Text = "8X", Dock = DockStyle.Fill, Margin = new Padding(2, 0, 0, 0) };
        loupeTlp.Controls.Add(loupe2Btn, 0, 1);
        loupeTlp.Controls.Add(loupe4Btn, 1, 1);
        loupeTlp.Controls.Add(loupe8Btn, 2, 1);

        var loupeGridBtn = new Button
        {
            Text = "像素网格",
            Dock = DockStyle.Fill,
            Margin = new Padding(1, 2, 1, 0),
        };
        loupeTlp.Controls.Add(loupeGridBtn, 0, 2);
        loupeTlp.SetColumnSpan(loupeGridBtn, 3);

        // Writes the factor to the preview and highlights the matching button; the 0.1 tolerance
        // avoids exact float equality, so a factor of 4.05 still lights 4X.
        void SetLoupeFactor(float factor)
        {
            _preview.LoupeFactor = factor;
            foreach (var (button, value) in new[] { (loupe2Btn, 2f), (loupe4Btn, 4f), (loupe8Btn, 8f) })
            {
                bool active = Math.Abs(factor - value) < 0.1f;
                button.BackColor = active ? Color.SteelBlue
                    : SystemColors.Control;
                button.ForeColor = active ? Color.White
                    : SystemColors.ControlText;
            }
        }

        void SetLoupeGrid(bool on)
        {
            _preview.LoupePixelGrid = on;
            loupeGridBtn.BackColor = on ? Color.SteelBlue : SystemColors.Control;
            loupeGridBtn.ForeColor = on ? Color.White : SystemColors.ControlText;
        }

        loupe2Btn.Click += (_, _) => SetLoupeFactor(2f);
        loupe4Btn.Click += (_, _) => SetLoupeFactor(4f);
        loupe8Btn.Click += (_, _) => SetLoupeFactor(8f);
        loupeGridBtn.Click += (_, _) => SetLoupeGrid(!_preview.LoupePixelGrid);

        // Seed the loupe card from the current preview settings instead
        // of hard-coding 4×, so re-opening the calibration dialog keeps
        // any magnification / grid toggle the user had set.
        float seedFactor = _preview.LoupeFactor;
        // Only an exact 2, 4 or 8 is kept; any other stored factor, such as 3, is replaced by 4
        // and written back to the preview through SetLoupeFactor.
        bool validFactor = seedFactor == 2f || seedFactor == 4f || seedFactor == 8f;
        SetLoupeFactor(validFactor ? _preview.LoupeFactor : 4f);
        SetLoupeGrid(_preview.LoupePixelGrid);

        // All four are top-docked and added in reverse, so from the top down the side panel shows
        // confirm, cancel, apply, then the loupe block.
        sidePanel.Controls.Add(loupeTlp);
        sidePanel.Controls.Add(_applyBtn);
        sidePanel.Controls.Add(cancelBtn);
        sidePanel.Controls.Add(_okBtn);

        body.Controls.Add(mainPanel);
        body.Controls.Add(sidePanel);

        // titleBar is added last so it docks first, taking the top strip before body fills the
        // rest.
        Controls.Add(body);
        Controls.Add(titleBar);

        // Enter runs the same Apply(closeAfter: true) as the confirm button; Escape closes without
        // raising Confirmed.
        AcceptButton = _okBtn;
        CancelButton = cancelBtn;

        // Handlers are attached only after every field exists, then the initial state is computed
        // by direct calls since none of these events has fired yet.
        _preview.LineChanged += OnLineChanged;
        _actualLengthEntry.TextChanged += (_, _) => UpdateResolution();
        _unitCombo.SelectedIndexChanged += (_, _) => UpdateResolution();
        _magCombo.SelectedIndexChanged += (_, _) => OnMagSelected();

        OnLineChanged(null, EventArgs.Empty);
        UpdateResolution();
        ActiveControl = _actualLengthEntry;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Scaling runs before base.OnLoad raises Load, using the same 620×440 design size set as
        // ClientSize in the constructor.
        DpiScale.Apply(this, new Size(620, 440));
        base.OnLoad(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Detaching stops the caller's preview from calling back into this closed dialog when its
        // line is edited later.
        _preview.LineChanged -= OnLineChanged;
        base.OnFormClosed(e);
    }

    // -- Build the editable magnification combo from saved presets ---------

    private void PopulateMagCombo()
    {
        // Each preset object is added as is, so its ToString gives the visible text and
        // OnMagSelected can read the selection back as a CalibrationPreset.
        foreach (var p in PresetStore.Load())
            _magCombo.Items.Add(p);
    }

    private void OnMagSelected()
    {
        // Returns unless the selection is a CalibrationPreset, so typed free text does nothing
        // here.
        if (_magCombo.SelectedItem is not CalibrationPreset p)
            return;
        // The preset's Dx is units per pixel, so multiplying by the current line gives a real
        // length: Dx 0.5 on a 120-pixel line fills in 60, printed with at most six decimals.
        double length = p.Dx * _preview.PixelDistance;
        _actualLengthEntry.Text = length.ToString("0.######");
        // Presets may store the ASCII "um", which is mapped to the micro-sign spelling; a unit
        // missing from the list leaves the current selection unchanged.
        string targetUnit = p.Units == "um"
            ? "µm"
            : p.Units;
        if (_unitCombo.Items.Contains(targetUnit))
            _unitCombo.SelectedItem = targetUnit;
        UpdateResolution();
    }

    private void OnLineChanged(object? sender, EventArgs e)
    {
        // Returns early if called before the constructor has created the box.
        if (_pixelCountBox is null) return;
        _pixelCountBox.Text = _preview.PixelDistance.ToString("0.000");
        UpdateResolution();
    }

    private void UpdateResolution()
    {
        // Same early exit for the controls this method reads and writes.
        if (_resolutionBox is null || _resUnitCombo is null) return;

        // A missing, unparsable or non-positive length, or a zero-length line, shows -- and still
        // refreshes the apply button.
        if (!double.TryParse(_actualLengthEntry.Text, out double length) || length <= 0
            || _preview.PixelDistance <= 0)
        {
            _resolutionBox.Text = "--";
            UpdateApplyEnabled();
            return;
        }

        string currentUnit = (string)_unitCombo.SelectedItem!;
        // length / PixelDistance is units per pixel; converting it to metres per pixel lets the
        // display unit be chosen apart from the length unit.
        double meters = ConvertUnitToMeters(
            length / _preview.PixelDistance, currentUnit);
        // ConvertUnitToMeters returns -1 for a unit SILengthDimension rejects, which ends up here.
        if (meters <= 0)
        {
            _resolutionBox.Text = "--";
            UpdateApplyEnabled();
            return;
        }

        // Inverting gives pixels per metre. Traced: 100 µm over 200 px is 0.5 µm per pixel, 5e-7 m
        // per pixel, 2e6 per metre, shown as 2 per micrometre, 2000 per millimetre or 20000 per
        // centimetre.
        double perMeter = 1.0 / meters;
        // Index 0 and any other unlisted index take the per-micrometre branch.
        double displayValue = _resUnitCombo.SelectedIndex switch
        {
            1 => perMeter / 1000.0,
            2 => perMeter / 100.0,
            _ => perMeter / 1e6,
        };
        _resolutionBox.Text = displayValue.ToString("0.####");
        UpdateApplyEnabled();
    }

    /// <summary>
    /// Converts a per-pixel length from the given unit to metres, returning -1 as a marker when the
    /// unit is not accepted.
    /// </summary>
    private static double ConvertUnitToMeters(double valuePerPx, string unit)
    {
        var dim = new SILengthDimension();
        if (!dim.IsValidUnits(unit)) return -1;
        return dim.Convert(valuePerPx, unit, "m");
    }

    private void UpdateApplyEnabled()
    {
        if (_applyBtn is null) return;
        // Decided from the line length and typed length alone; the selected unit is not consulted
        // here.
        bool ok = _preview.PixelDistance > 0
                  && double.TryParse(_actualLengthEntry.Text, out double len)
                  && len > 0;
        _applyBtn.Enabled = ok;
    }

    // -- Confirm / apply ---------------------------------------------------

    private void Apply(bool closeAfter)
    {
        // Both inputs are checked again because the confirm button and the Enter key are never
        // disabled, unlike the apply button.
        double pixels = _preview.PixelDistance;
        if (pixels <= 0)
        {
            MessageBox.Show(this, "标线两端重合,请先把它们拉开。", "无法定标",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!double.TryParse(_actualLengthEntry.Text, out double length) || length <= 0)
        {
            MessageBox.Show(this, "请输入一个大于 0 的实际长度。", "输入无效",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _actualLengthEntry.Focus();
            return;
        }

        string unit = (string)_unitCombo.SelectedItem!;
        // Dx is units per pixel in the chosen length unit: 50 µm across 250 px gives 0.2 with unit
        // µm.
        double unitsPerPixel = length / pixels;
        string magText = _magCombo.Text.Trim();
        // A blank or whitespace-only magnification label becomes null rather than an empty name.
        string? presetName = magText.Length > 0 ? magText : null;

        Confirmed?.Invoke(this, new CalibrationResult
        {
            Dx = unitsPerPixel,
            Units = unit,
            PresetName = presetName,
        });

        // The apply button passes false so the user can keep adjusting the line after sending a
        // result.
        if (closeAfter) Close();
    }

    // -- Control construction ---

    private static void AddFormRow(TableLayoutPanel tlp, int row,
        string labelText, Control input)
    {
        var lbl = new Label
        {
            Text = labelText,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(51, 51, 51),
        };
        // Hands off to the Control overload so text rows and the help-label row share one
        // placement rule.
        AddFormRow(tlp, row, lbl, input);
    }

    private static void AddFormRow(TableLayoutPanel tlp, int row,
        Control labelControl, Control input)
    {
        tlp.Controls.Add(labelControl, 0, row);
        tlp.Controls.Add(input, 1, row);
        // Each call appends one fixed 34-pixel row style, so rows must be added once each, in
        // order; the four rows use 136 of formTlp's 150 pixels.
        tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
    }

    private Control MakeHelpLabel(string text, string help)
    {
        // An instance method, unlike the other builders, because it registers the help text with
        // _toolTips.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
        };
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 0, 0),
            ForeColor = Color.FromArgb(51, 51, 51),
        };
        // Only the question mark carries the tooltip and hand cursor; hovering the label text
        // shows nothing.
        var helpMark = new Label
        {
            Text = "?",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(2, 8, 0, 0),
            ForeColor = Color.SteelBlue,
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        _toolTips.SetToolTip(helpMark, help);
        flow.Controls.AddRange(new Control[] { label, helpMark });
        return flow;
    }

    private static ComboBox MakeEditableCombo()
    {
        // DropDown style lets the user type a label that is not in the preset list.
        return new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
        };
    }

    private static ComboBox MakeUnitCombo(string[] units)
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
        };
        // Items are the caller's own strings, so OnMagSelected and UpdateResolution match and cast
        // units by these exact spellings.
        foreach (var u in units) combo.Items.Add(u);
        // Prefer the micrometre symbol when it is offered, otherwise the
        // first unit, falling back to metres.
        combo.SelectedItem = units.Contains("µm")
            ? "µm"
            : units.FirstOrDefault() ?? "m";
        return combo;
    }
}
