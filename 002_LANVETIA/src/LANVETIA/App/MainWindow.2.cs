/*
 * Runs the main window of an image-stacking tool. It loads a sequence of source images, previews
 * one frame at a time, and passes the stack to a native engine job that aligns and fuses it. The
 * fused result is shown next to the sources and saved automatically. Settings, batch runs and
 * device choice are reached from the menu, and each engine run happens on a worker thread that
 * reports back through BeginInvoke. `_renderTask`, `_cancelFlag` and `_closing` are shared by
 * every background path: they block overlapping runs, carry cancel requests into the engine, and
 * let shutdown wait for outstanding work. Layout sizes are recorded in 96-DPI units and rescaled
 * whenever the DPI changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Appearance;

namespace LANVETIA.App {
    /// <summary>
    /// All fields are touched on the UI thread except `_cancelFlag`, `_closing` and
    /// `_sourcePreviewVersion`, which worker code reads through Volatile or the volatile modifier.
    /// </summary>
    internal class MainWindow : Form {
        /// <summary>
        /// Kept in a field so Dispose can release the icon extracted from the executable; it is
        /// released only when disposing is true.
        /// </summary>
        private readonly Icon _applicationIcon;

        /// <summary>
        /// Every language other than "en" gets the default contact dialog; only "en" gets the
        /// English variant.
        /// </summary>
        private void ShowContact() {
            if (Locales.Lang != "en") {
                using var dlg = ContactDialog.Create(Font);
                dlg.ShowDialog(this);
                return;
            }
            using var en = ContactDialog.CreateEnglish(Font);
            en.ShowDialog(this);
        }

        private MagnifierView _sourceView, _resultView;
        private TrackBar _sourceSlider;
        private Label _sourceInfo;
        private RadioButton _rbPmax, _rbDmap;
        private CheckBox _cbGpu;
        private GroupBox _sensorGroup;
        private CheckBox _sensorCheck;
        private CheckBox _manualDustButton;
        private readonly AppearanceSettings _preferences;
        private CheckBox _fastCheck;
        private CheckBox _autoCropCheck;
        /// <summary>
        /// Called before BuildRightPanel has created the label (for example, by check-box events
        /// during construction), so it returns until `_sensorLabel` exists.
        /// </summary>
        private void UpdateSensorLabel() {
            if (_sensorLabel == null) {
                return;
            }
            // The manual dust snapshot stores three floats per marked spot, so the spot count is
            // the length divided by three; a 12-element snapshot means 4 spots.
            int manualCount = _sourceView.ManualDustSnapshot().Length / 3;
            // With manual spots, the text depends on whether detection is on: both manual and
            // detected counts, or a "paused" form with only the manual count. With no manual
            // spots, only the detected dust and hot-pixel counts are shown.
            _sensorLabel.Text = manualCount > 0
                ? (_sensorCheck.Checked ? Locales.TranslateFormat("manual_dust_count", manualCount, _detectedDust, _detectedHot)
                                        : Locales.TranslateFormat("manual_dust_paused", manualCount))
                : Locales.TranslateFormat("sensor_count_fmt", _detectedDust, _detectedHot);
        }
        /// <summary>
        /// Removes only the engine-detected marks and zeroes their counts. Manually placed dust
        /// stays in the view, so the label can still report a manual count afterwards.
        /// </summary>
        private void ClearSensorMarks() {
            _sourceView.SetSensorMarks(null);
            _detectedDust = _detectedHot = 0;
            UpdateSensorLabel();
        }
        private Label _sensorLabel;
        private ListBox _fileList;
        private ListBox _outputList;
        private Label _sourceImagesLabel;
        private Label _outputLabel;
        private Label _sequenceWarning;
        private CheckBox _btnSourceOrder;
        /// <summary>
        /// The status text is held as a factory rather than a string so SetLanguage can run it
        /// again and re-translate whatever status is showing.
        /// </summary>
        private Func<string> _statusTextFactory = () => Locales.Translate("msg_no_stack");
        private readonly ToolTip _helpTips = new ToolTip();
        private Button _btnReset, _btnCancel, _btnRender, _btnOpenOutputFolder, _btnCalibrate;
        private Label _statusGpu;
        private ToolStripProgressBar _progress;
        private ToolStripStatusLabel _statusText;
        private Label _resultZoomLabel;

        /// <summary>
        /// Compared against ToLowerInvariant extensions, so every entry must be lowercase and
        /// include the leading dot.
        /// </summary>
        private static readonly string[] StackExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };
        private readonly List<string> _stackPaths = new List<string>();
        /// <summary>
        /// Holds every running source-preview decode so OnFormClosing can wait for them. Each task
        /// removes itself when its await finishes.
        /// </summary>
        private readonly HashSet<Task> _previewTasks = new HashSet<Task>();
        /// <summary>
        /// Lets one preview decode run at a time; later requests queue behind it and usually find
        /// themselves stale once they get in.
        /// </summary>
        private readonly SemaphoreSlim _previewGate = new SemaphoreSlim(1, 1);
        private Bitmap _fusionBitmap;
        private NativeImage _fusionImage;
        private string _lastResultPath, _resultName;
        private Point _resultOrigin;
        private System.Windows.Forms.Timer _statusTimer;
        /// <summary>
        /// An int rather than a bool so it can be passed by ref into the engine's run call and read
        /// or written with Volatile. Zero means run, nonzero means cancel.
        /// </summary>
        private int _cancelFlag = 0;
        private Task _renderTask;
        /// <summary>
        /// Read by worker lambdas and progress callbacks without locking, hence volatile. Once set,
        /// every late UI update is dropped.
        /// </summary>
        private volatile bool _closing;
        /// <summary>
        /// `_closeReady` lets the second Close call pass straight through OnFormClosing.
        /// `_closeTimedOut` tells OnFormClosed to skip the engine shutdown because work may still
        /// be running.
        /// </summary>
        private bool _closeReady, _closeTimedOut;
        private bool _sourceOrderReverse;
        /// <summary>
        /// Re-entrancy guard between the slider and the file list, so a change made by one of them
        /// in code does not echo back and start a second preview.
        /// </summary>
        private bool _syncingSources;
        /// <summary>
        /// Incremented for each preview request and each stack rebuild. A decode that finishes with
        /// an older number is discarded.
        /// </summary>
        private int _sourcePreviewVersion;
        /// <summary>
        /// Bumped whenever the stack list is rebuilt. A render captures it at start and paints
        /// detected sensor marks only if the stack has not changed since.
        /// </summary>
        private int _sourceStackVersion;
        private int _detectedDust, _detectedHot;
        /// <summary>
        /// Two cores are left free, with the result clamped to 1–16. For example, 8 cores give 6, 2
        /// cores give 1 and 32 cores give 16. ApplyDeviceThreadDefault replaces this with all cores
        /// when the engine device is not CUDA.
        /// </summary>
        private int _threadCount = Math.Max(1, Math.Min(16, Environment.ProcessorCount - 2));
        private SplitContainer _mainSplit, _viewSplit;
        private TableLayoutPanel _rightPanel, _statusGrid;
        private Panel _buttonsPanel;
        /// <summary>
        /// These lists record logical (96-DPI) sizes. ApplyDpiMetrics always scales from these
        /// originals, so repeated DPI changes do not compound rounding.
        /// </summary>
        private readonly List<KeyValuePair<RowStyle, int>> _absoluteRows = new List<KeyValuePair<RowStyle, int>>();
        private readonly List<KeyValuePair<Control, int>> _fixedHeights = new List<KeyValuePair<Control, int>>();
        private readonly List<KeyValuePair<Control, int>> _fixedWidths = new List<KeyValuePair<Control, int>>();
        /// <summary>
        /// The last applied DPI factor, used by SizeChanged handlers that run layout between DPI
        /// changes.
        /// </summary>
        private float _currentDpiScale = 1f;
        private bool _dpiMetricsApplied;

        /// <summary>
        /// Order matters: preferences set the language, cache and GPU environment before any text
        /// is translated, and the palette is chosen before controls are built so they pick up theme
        /// colours. RestoreDevicePreference runs after BuildLayout because it sets `_cbGpu`.
        /// UpdateDynamicStatus needs `_statusGpu` to exist.
        /// </summary>
        public MainWindow() {
            _preferences = AppearanceSettings.LoadDefault();
            Locales.Lang = _preferences.Language;
            _preferences.ApplyCacheDirectory();
            _preferences.ApplyGpuEnvironment();
            DarkTheme.SetPalette(_preferences.IsLightTheme);
            Text = Locales.Translate("app_title");
            _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = _applicationIcon;
            Font = DarkTheme.UiFont();
            // Automatic scaling is off; ApplyDpiMetrics rescales the tracked sizes by hand
            // instead.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = DarkTheme.WindowBg;
            ForeColor = DarkTheme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1400, 900);
            MinimumSize = new Size(1000, 640);
            AllowDrop = true;
            KeyPreview = true;
            BuildMenu();
            BuildLayout();
            DarkTheme.Apply(this);
            RestoreDevicePreference();
            ApplyDeviceThreadDefault();
            UpdateDynamicStatus(null, null);

            // The tick every two seconds refreshes the device label and re-checks whether the
            // selected output file still exists, which enables or disables the output buttons.
            _statusTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _statusTimer.Tick += UpdateDynamicStatus;
            _statusTimer.Start();
            DpiChanged += (s, e) => ApplyDpiMetrics();
        }

        /// <summary>
        /// The icon and tooltip component are released only on a disposing call, after the base
        /// class has disposed the controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing && _applicationIcon != null) {
                _applicationIcon.Dispose();
            }
            if (disposing) {
                _helpTips.Dispose();
            }
        }

        /// <summary>
        /// ApplyDpiMetrics needs a window handle for the DPI query and for CreateGraphics, so the
        /// first scaling pass waits for handle creation unless one has already run.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (!_dpiMetricsApplied) {
                ApplyDpiMetrics();
            }
        }

        /// <summary>
        /// Records the row style object itself together with its logical height; ApplyDpiMetrics
        /// later writes scaled heights back into it.
        /// </summary>
        private void TrackRow(TableLayoutPanel panel, int index, int logicalHeight) {
            _absoluteRows.Add(new KeyValuePair<RowStyle, int>(panel.RowStyles[index], logicalHeight));
        }

        private void TrackHeight(Control control, int logicalHeight) {
            _fixedHeights.Add(new KeyValuePair<Control, int>(control, logicalHeight));
        }

        private void TrackWidth(Control control, int logicalWidth) {
            _fixedWidths.Add(new KeyValuePair<Control, int>(control, logicalWidth));
        }

        /// <summary>
        /// Uses the DPI reported for this window's handle and the working area of the screen that
        /// holds most of the form.
        /// </summary>
        private void ApplyDpiMetrics() {
            ApplyDpiMetrics(Native.WindowDpi(Handle), Screen.FromControl(this).WorkingArea);
        }

        /// <summary>
        /// Scales every tracked size by dpi/96 and keeps the window inside the working area. At 144
        /// DPI (scale 1.5) the wanted client size is 2100×1350. On a 1920×1040 working area with a
        /// 16×39 frame, it is clamped to 1896 wide (1920−16−8) and 993 high (1040−39−8).
        /// </summary>
        internal void ApplyDpiMetrics(int dpi, Rectangle wa) {
            float scale = dpi / 96f;
            _currentDpiScale = scale;
            SuspendLayout();
            try {
                // The frame size is worked out from the current outer and client sizes, so the
                // clamp applies to the whole window and not just its client area.
                int borderWidth = Math.Max(0, Width - ClientSize.Width);
                int borderHeight = Math.Max(0, Height - ClientSize.Height);
                ClientSize = new Size(
                    Math.Min((int)(1400 * scale), Math.Max(100, wa.Width - borderWidth - 8)),
                    Math.Min((int)(900 * scale), Math.Max(100, wa.Height - borderHeight - 8)));
                // The minimum size is also clamped to the working area so a high-DPI minimum can
                // never exceed the screen.
                MinimumSize = new Size(
                    Math.Min((int)(1000 * scale), wa.Width),
                    Math.Min((int)(640 * scale), wa.Height));
                foreach (var row in _absoluteRows) {
                    // The (int) cast truncates to whole pixels, so absolute rows get
                    // the same rounding as the controls below.
                    row.Key.Height = (int)(row.Value * scale);
                }
                foreach (var control in _fixedHeights) {
                    control.Key.Height = (int)(control.Value * scale);
                }
                foreach (var control in _fixedWidths) {
                    control.Key.Width = (int)(control.Value * scale);
                }
                // The view splitter is moved only when the container is wider than the new
                // distance plus a few pixels, so the splitter keeps a position that fits.
                if (_viewSplit.Width > (int)(300 * scale) + 4) {
                    _viewSplit.SplitterDistance = (int)(300 * scale);
                }

                // Measuring "Ag" covers both ascender and descender height, so the status row fits
                // the status font plus 6 scaled pixels of padding.
                using (var canvas = CreateGraphics()) {
                    Font statusFont = _statusGpu.Font ?? DarkTheme.StatusFont();
                    Size sample = TextRenderer.MeasureText(canvas, "Ag", statusFont);
                    int rowHeight = sample.Height + (int)(6 * scale);
                    _statusGrid.RowStyles[1].Height = rowHeight;
                    // The bottom row must hold at least the measured status row plus room for the
                    // button row above it, so the row is only ever enlarged here.
                    int dustMinimum = rowHeight + (int)(44 * scale);
                    if (_rightPanel.RowStyles[3].Height < dustMinimum) {
                        _rightPanel.RowStyles[3].Height = dustMinimum;
                    }
                    // The right panel's minimum width is the largest of several needs: the device
                    // label, 304 logical pixels, the three render buttons, the sensor group's
                    // check box plus dust button with all margins, and the two output buttons plus
                    // 72 scaled pixels.
                    Size label = TextRenderer.MeasureText(canvas, GpuStatusText(), statusFont);
                    int minimumWidth = Math.Max(label.Width + (int)(14 * scale), (int)(304 * scale));
                    minimumWidth = Math.Max(minimumWidth, RenderButtonsMinimumWidth(scale));
                    Size dust = TextRenderer.MeasureText(canvas, _manualDustButton.Text, _manualDustButton.Font);
                    int dustWidth = dust.Width + (int)(24 * scale);
                    Size check = _sensorCheck.GetPreferredSize(Size.Empty);
                    int rightWidth = check.Width + dustWidth + _sensorCheck.Margin.Horizontal
                        + _manualDustButton.Margin.Horizontal + _sensorGroup.Padding.Horizontal
                        + _sensorGroup.Parent.Padding.Horizontal + _sensorGroup.Parent.Margin.Horizontal;
                    minimumWidth = Math.Max(minimumWidth, rightWidth);
                    Size open = TextRenderer.MeasureText(_btnOpenOutputFolder.Text, _btnOpenOutputFolder.Font);
                    int calibrateWidth = open.Width + TextRenderer.MeasureText(_btnCalibrate.Text, _btnCalibrate.Font).Width
                        + (int)(72 * scale);
                    minimumWidth = Math.Max(minimumWidth, calibrateWidth);
                    _rightPanel.MinimumSize = new Size(minimumWidth, 0);
                    // The limit is the panel's minimum width plus a vertical scrollbar, but it
                    // always leaves at least 180 scaled pixels for the image views (and is never
                    // below 100). At scale 1 with a minimum of 320, a 17-pixel scrollbar and a
                    // 1400-pixel split, it is min(337, 1220) = 337.
                    int rightPanelMaximum = Math.Min(minimumWidth + SystemInformation.VerticalScrollBarWidth,
                        Math.Max(100, _mainSplit.Width - (int)(180 * scale)));
                    // Using this value as Panel2MinSize keeps the right panel from being dragged
                    // narrower than its contents.
                    _mainSplit.Panel2MinSize = rightPanelMaximum;
                    _rightPanel.Height = Math.Max((int)(640 * scale), _rightPanel.Parent.ClientSize.Height);
                    // Places the splitter so the right panel gets exactly the computed width; for
                    // example 1400 − 337 − 2 = 1061. The move is skipped when the result would be
                    // below 1 or the split is too narrow.
                    int requestedSplit = Math.Min(ClientSize.Width, _mainSplit.Width) - rightPanelMaximum - _mainSplit.SplitterWidth;
                    if (requestedSplit >= 1 && _mainSplit.Width > minimumWidth + 4) {
                        _mainSplit.SplitterDistance = requestedSplit;
                    }
                }
            }
            finally {
                // Layout is resumed in finally so an exception during measurement cannot leave the
                // form with layout suspended.
                ResumeLayout(true);
            }
            // This second pass runs after layout has resumed, so it measures with the fonts now in
            // effect. It sizes the caption labels and toggle buttons to their text and then
            // re-runs the button row layout.
            using (var canvas = CreateGraphics()) {
                _manualDustButton.AutoSize = false;
                _manualDustButton.Width = TextRenderer.MeasureText(canvas, _manualDustButton.Text, _manualDustButton.Font).Width
                    + (int)(24 * scale);
                _btnSourceOrder.Width = Math.Max((int)(88 * scale),
                    TextRenderer.MeasureText(canvas, _btnSourceOrder.Text, _btnSourceOrder.Font).Width + (int)(24 * scale));
                _sourceImagesLabel.Width = TextRenderer.MeasureText(canvas, _sourceImagesLabel.Text, _sourceImagesLabel.Font).Width
                    + (int)(6 * scale);
                _outputLabel.Width = TextRenderer.MeasureText(canvas, _outputLabel.Text, _outputLabel.Font).Width
                    + (int)(6 * scale);
                LayoutRenderButtons(scale);
            }
            // Only the first pass centres the window on the working area; later DPI or language
            // passes leave its position alone. With a 1920-wide area and a 1412-wide window, Left
            // becomes (1920−1412)/2 = 254.
            if (!_dpiMetricsApplied) {
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
                _dpiMetricsApplied = true;
            }
        }

        /// <summary>
        /// For OpenCL or CPU devices, all cores are used. On CUDA, the current value is left
        /// unchanged rather than restored to the field's clamped default.
        /// </summary>
        private void ApplyDeviceThreadDefault() {
            if (Engine.lanvetia_device_kind() != Engine.DeviceCuda) {
                _threadCount = Math.Max(1, Environment.ProcessorCount);
            }
        }

        /// <summary>
        /// Closing happens in two phases. The first pass lets FormClosing subscribers veto, then
        /// cancels the close itself, stops work and waits. The finally block sets `_closeReady` and
        /// calls Close again, and that second call takes the early branch. `_closing` stops
        /// repeated close requests from running the sequence twice.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e) {
            if (_closeReady) {
                base.OnFormClosing(e);
                return;
            }
            base.OnFormClosing(e);
            if (e.Cancel) {
                return;
            }
            e.Cancel = true;
            if (_closing) {
                return;
            }
            _closing = true;
            try {
                // Raises the cancel flag so a running engine job or batch loop sees it and stops.
                Volatile.Write(ref _cancelFlag, 1);
                _statusTimer.Stop();
                // Disabling the form blocks input while the window waits for work to drain.
                Enabled = false;
                SetStatus(() => Locales.Translate("status_closing"));
                // The render task joins the preview tasks so the wait covers both kinds of
                // background work.
                var pending = _previewTasks.ToList();
                Task render = _renderTask;
                if (render != null) {
                    pending.Add(render);
                }
                if (pending.Count > 0) {
                    try {
                        // The wait is capped at 20 seconds by racing against Task.Delay; tasks
                        // still running after that are left behind.
                        await Task.WhenAny(Task.WhenAll(pending), Task.Delay(20000));
                    } catch (Exception) {
                    }
                    // Records whether anything was still running when the wait ended, which
                    // decides in OnFormClosed whether the engine shutdown call is made.
                    _closeTimedOut = pending.Any(t => !t.IsCompleted);
                }
                // The registration cache is cleared on the thread pool so the UI thread stays
                // responsive during the call.
                await Task.Run(() => Engine.lanvetia_clear_registration_cache());
            } finally {
                _closeReady = true;
                Close();
            }
        }

        /// <summary>
        /// Releases displayed images and the native result, then exits the process from a dedicated
        /// foreground thread. The engine is shut down only if nothing timed out during closing, and
        /// the 200 ms pause comes before Environment.Exit(0). Because the thread is not a
        /// background thread, the process stays alive until it finishes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            _statusTimer.Dispose();
            _sourceView.ClearImage();
            _resultView.ClearImage();
            _fusionBitmap = null;
            ReplaceOriginalResult(null);
            base.OnFormClosed(e);
            // shutdown, exit
            var worker = new Thread(() => {
                if (!_closeTimedOut) {
                    try { Engine.lanvetia_engine_shutdown(); } catch (Exception) {}
                }
                Thread.Sleep(200);
                Environment.Exit(0);
            }) { IsBackground = false, Name = "lanvetia-exit" };
            worker.Start();
        }

        /// <summary>
        /// Items that must not run during a render are disabled when their menu opens, because the
        /// render state is only checked at that moment. The raw-conversion handler checks again on
        /// click.
        /// </summary>
        private void BuildMenu() {
            var menu = new MenuStrip {
                BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.TextBright,
                Renderer = new DarkMenuRenderer(), Font = DarkTheme.UiFont()
            };

            var file = new ToolStripMenuItem(Locales.Translate("menu_file"));
            var openFolder = new ToolStripMenuItem(Locales.Translate("action_open_folder"), null, (s, e) => OpenFolderDialog()) { ShortcutKeys = Keys.Control | Keys.O };
            var save = new ToolStripMenuItem(Locales.Translate("action_save"), null, (s, e) => SaveResult()) { ShortcutKeys = Keys.Control | Keys.S };
            var clear = new ToolStripMenuItem(Locales.Translate("action_clear_stack"), null, (s, e) => ClearStack());
            var exit = new ToolStripMenuItem(Locales.Translate("action_exit"), null, (s, e) => Close());
            file.DropDownItems.Add(openFolder);
            file.DropDownItems.Add(save);
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(clear);
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(exit);

            var tools = new ToolStripMenuItem(Locales.Translate("menu_tools"));
            tools.DropDownItems.Add(Locales.Translate("action_batch_process"), null, (s, e) => ShowBatchDialog());
            var rawConversion = tools.DropDownItems.Add(Locales.Translate("action_raw_conversion"), null,
                (s, e) => {
                if (_renderTask != null && !_renderTask.IsCompleted) {
                    return;
                }
                using var conversion = new RawConversionDialog();
                conversion.ShowDialog(this);
            });
            tools.DropDownOpening += (s, e) => rawConversion.Enabled = _renderTask == null || _renderTask.IsCompleted;

            var settings = new ToolStripMenuItem(Locales.Translate("menu_settings"));
            var language = new ToolStripMenuItem(Locales.Translate("menu_language"));
            var langEn = new ToolStripMenuItem(Locales.Translate("action_lang_en")) { Checked = Locales.Lang == "en" };
            var langZh = new ToolStripMenuItem(Locales.Translate("action_lang_zh")) { Checked = Locales.Lang != "en" };
            // The check marks are set from the resulting Locales.Lang rather than from the clicked
            // item, because SetLanguage leaves the language unchanged if saving the preference
            // fails.
            langEn.Click += (s, e) => { SetLanguage("en"); langEn.Checked = Locales.Lang == "en"; langZh.Checked = !langEn.Checked; };
            langZh.Click += (s, e) => { SetLanguage("zh"); langZh.Checked = Locales.Lang != "en"; langEn.Checked = !langZh.Checked; };
            language.DropDownItems.Add(langEn);
            language.DropDownItems.Add(langZh);
            settings.DropDownItems.Add(language);
            settings.DropDownItems.Add(Locales.Translate("action_gpu_settings"), null, (s, e) => ShowDeviceSettings());
            var gpuMode = settings.DropDownItems.Add(Locales.Translate("gpu_mode_settings"), null, (s, e) => ShowGpuModeSettings());
            settings.DropDownOpening += (s, e) => gpuMode.Enabled = _renderTask == null || _renderTask.IsCompleted;
            settings.DropDownItems.Add(Locales.Translate("action_thread_settings"), null, (s, e) => ShowThreadSettings());
            settings.DropDownItems.Add(Locales.Translate("image_settings"), null, (s, e) => ShowImageSettings());
            var interfaceColors = new ToolStripMenuItem(Locales.Translate("interface_colors"));
            var light = new ToolStripMenuItem(Locales.Translate("theme_light")) { Checked = _preferences.IsLightTheme };
            var dark = new ToolStripMenuItem(Locales.Translate("theme_dark")) { Checked = !_preferences.IsLightTheme };
            // The theme marks likewise follow the stored preference, which SetInterfaceTheme
            // restores if saving or applying throws.
            light.Click += (s, e) => { SetInterfaceTheme(true); light.Checked = _preferences.IsLightTheme; dark.Checked = !_preferences.IsLightTheme; };
            dark.Click += (s, e) => { SetInterfaceTheme(false); light.Checked = _preferences.IsLightTheme; dark.Checked = !_preferences.IsLightTheme; };
            interfaceColors.DropDownItems.AddRange(new ToolStripItem[] { light, dark });
            settings.DropDownItems.Add(interfaceColors);
            var cacheSettings = settings.DropDownItems.Add(Locales.Translate("cache_settings"), null, (s, e) => ShowCacheSettings());
            settings.DropDownOpening += (s, e) => cacheSettings.Enabled = _renderTask == null || _renderTask.IsCompleted;

            var help = new ToolStripMenuItem(Locales.Translate("menu_help"));
            help.DropDownItems.Add(Locales.Translate("action_env_info"), null, (s, e) => ShowEnvInfo());
            help.DropDownItems.Add(Locales.Translate("action_contact"), null, (s, e) => ShowContact());
            help.DropDownItems.Add(new ToolStripSeparator());
            // Opens the language-specific web page with shell execution, which uses the default
            // browser. Any launch failure is shown in an error box.
            help.DropDownItems.Add(Locales.Translate("action_check_updates"), null, (s, e) => {
                try {
                    Process.Start(new ProcessStartInfo(Locales.Lang == "en" ? "https://www.focus-stacking.example/" : "https://cn.focus-stacking.example/") { UseShellExecute = true });
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
            help.DropDownItems.Add(Locales.Translate("action_about"), null, (s, e) => MessageBox.Show(this, Locales.Translate("about_text"),
                Locales.Translate("about_title"), MessageBoxButtons.OK, MessageBoxIcon.Information));

            // Each top-level menu gets the bright text colour before it is added to the strip.
            foreach (ToolStripMenuItem m in new ToolStripMenuItem[] { file, tools, settings, help }) {
                m.ForeColor = DarkTheme.TextBright; menu.Items.Add(m);
            }
            MainMenuStrip = menu;
            Controls.Add(menu);
        }

        /// <summary>
        /// The window is split into image views on the left and a scrollable control column on the
        /// right. FixedPanel.Panel2 keeps the right column's width when the window resizes, so only
        /// the views grow or shrink.
        /// </summary>
        private void BuildLayout() {
            var split = new SplitContainer {
                Size = ClientSize, Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel2, Panel2MinSize = 320,
                SplitterDistance = Math.Max(600, ClientSize.Width - 340), SplitterWidth = 2,
                BackColor = DarkTheme.WindowBg
            };
            _mainSplit = split;
            var viewSplit = new SplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                SplitterDistance = 300, SplitterWidth = 2, BackColor = DarkTheme.WindowBg
            };
            _viewSplit = viewSplit;
            viewSplit.Panel1.Controls.Add(BuildImagePanel(true));
            viewSplit.Panel2.Controls.Add(BuildImagePanel(false));
            split.Panel1.Controls.Add(viewSplit);

            var rightScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var rightContent = BuildRightPanel();
            rightContent.Dock = DockStyle.Top;
            rightScroll.Controls.Add(rightContent);
            split.Panel2.Controls.Add(rightScroll);
            // The right column follows the scroll area's height but never drops below 640 scaled
            // pixels, so a short window shows a scrollbar instead of squeezing rows.
            rightScroll.ClientSizeChanged += (s, e) => rightContent.Height = Math.Max((int)(640 * _currentDpiScale), rightScroll.ClientSize.Height);

            var strip = new StatusStrip {
                BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.Text, SizingGrip = false,
                ShowItemToolTips = true
            };
            _statusText = new ToolStripStatusLabel(Locales.Translate("msg_no_stack")) {
                Spring = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = DarkTheme.Text
            };
            // The progress bar stays hidden until a render or batch run starts.
            _progress = new ToolStripProgressBar { Width = 260, Visible = false };
            strip.Items.Add(_statusText); strip.Items.Add(_progress);

            Controls.Add(split); Controls.Add(strip);
            // Bringing the filled split to the front makes it dock last, so it takes only the
            // space left after the menu and status strip.
            split.BringToFront();
        }

        /// <summary>
        /// Builds a title / view / footer column. The title row and footer row have fixed heights
        /// and are tracked for DPI scaling. The source variant gets a frame counter and a slider in
        /// the footer; the result variant gets a zoom label.
        /// </summary>
        private Control BuildImagePanel(bool isSource) {
            var panel = new TableLayoutPanel {
                Dock = DockStyle.Fill, BackColor = DarkTheme.WindowBg,
                ColumnCount = 1, RowCount = 3
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            TrackRow(panel, 0, 25);
            TrackRow(panel, 2, 40);
            var title = new Label {
                Dock = DockStyle.Fill, Text = Locales.Translate(isSource ? "source_title" : "result_title"),
                BackColor = DarkTheme.TitleBg, ForeColor = ColorTranslator.FromHtml("#aaa"),
                TextAlign = ContentAlignment.MiddleLeft, Font = DarkTheme.UiFont()
            };
            var view = new MagnifierView { Dock = DockStyle.Fill, Hint = Locales.Translate(isSource ? "drag_hint" : "result_hint") };
            var footerPanel = new Panel { Dock = DockStyle.Fill, BackColor = ColorTranslator.FromHtml("#2a2a2a") };
            var info = new Label {
                Text = "-- / --", Width = 60, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = DarkTheme.Text, Font = DarkTheme.UiFont(), Left = 10, Top = 10, Height = 20
            };
            TrackBar bar = null;
            Label? zoomInfo = null;

            if (isSource) {
                _sourceView = view;
                _sourceInfo = info;
                // The slider starts at range 0–0 and disabled; RefreshFileList sets its maximum
                // and enables it once a stack is loaded.
                bar = new TrackBar {
                    Left = 76, Top = 6, Width = footerPanel.Width - 160,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Minimum = 0, Maximum = 0, Enabled = false, TickStyle = TickStyle.None
                };
                bar.BackColor = ColorTranslator.FromHtml("#2a2a2a");
                // Moving the slider selects only the matching list entry. The list is changed
                // under `_syncingSources` so its handler does not preview a second time; the frame
                // is then shown once here.
                bar.ValueChanged += (s, e) => {
                    if (_syncingSources || _stackPaths.Count == 0) {
                        return;
                    }
                    _syncingSources = true;
                    try {
                        _fileList.ClearSelected();
                        _fileList.SetSelected(bar.Value, true);
                    } finally {
                        _syncingSources = false;
                    }
                    ShowSourceFrame(bar.Value);
                };
            } else {
                _resultView = view;
                zoomInfo = new Label {
                    Text = "--", Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft, AutoSize = false,
                    ForeColor = DarkTheme.Text, Font = DarkTheme.UiFont(),
                    Padding = new Padding(10, 0, 0, 0)
                };
                _resultZoomLabel = zoomInfo;
                // The label update is posted through BeginInvoke, and any failure to post, for
                // example before the handle exists, is ignored.
                _resultView.ZoomChanged += () => {
                    try { BeginInvoke(new Action(UpdateResultZoomLabel)); }
                    catch { }
                };
            }
            if (isSource) {
                var navBar = new TableLayoutPanel {
                    Dock = DockStyle.Fill, ColumnCount = 2
                };
                navBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                navBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                info.AutoSize = true; info.Dock = DockStyle.Fill;
                // Always non-null here, because the slider is created in the source branch above.
                bar!.Dock = DockStyle.Fill;
                navBar.Controls.Add(info, 0, 0);
                navBar.Controls.Add(bar, 1, 0);
                footerPanel.Controls.Add(navBar);
            }
            if (zoomInfo != null) {
                footerPanel.Controls.Add(zoomInfo);
            }

            if (isSource) {
                _sourceSlider = bar;
            }
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(view, 0, 1);
            panel.Controls.Add(footerPanel, 0, 2);
            return panel;
        }

        /// <summary>
        /// Builds four rows: settings (293 logical pixels), source list (33%), output list (27%)
        /// and a 70-pixel status block. Row 3's height can later be raised by ApplyDpiMetrics to
        /// fit the measured status text.
        /// </summary>
        private Control BuildRightPanel() {
            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, ColumnCount = 1, RowCount = 4,
                MinimumSize = new Size(280, 0)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 293));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 27));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            _rightPanel = root;
            TrackRow(root, 0, 293);
            TrackRow(root, 3, 70);

            var panel = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, Padding = new Padding(10, 8, 10, 4) };

            var fusionGroup = new GroupBox {
                Text = Locales.Translate("group_fusion"), Dock = DockStyle.Top, Height = 140,
                ForeColor = ColorTranslator.FromHtml("#aaa"), BackColor = DarkTheme.PanelBg, Font = DarkTheme.UiFont()
            };
            TrackHeight(fusionGroup, 140);
            var fusionFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, BackColor = DarkTheme.PanelBg, WrapContents = false
            };
            _rbPmax = new RadioButton { Text = Locales.Translate("radio_pmax"), Checked = true, AutoSize = true };
            _rbDmap = new RadioButton { Text = Locales.Translate("radio_dmap"), AutoSize = true };
            DarkTheme.StyleRadio(_rbPmax); DarkTheme.StyleRadio(_rbDmap);
            fusionFlow.Controls.Add(_rbPmax); fusionFlow.Controls.Add(_rbDmap);
            _fastCheck = new CheckBox {
                Text = Locales.Translate("check_fast_pmax"), AutoSize = true, Checked = false
            };
            DarkTheme.StyleCheck(_fastCheck);
            fusionFlow.Controls.Add(_fastCheck);
            _helpTips.SetToolTip(_fastCheck, Locales.Translate("tip_fast_pmax"));
            _autoCropCheck = new CheckBox {
                Text = Locales.Translate("check_auto_crop"), AutoSize = true, Checked = true
            };
            DarkTheme.StyleCheck(_autoCropCheck);
            fusionFlow.Controls.Add(_autoCropCheck);
            _helpTips.SetToolTip(_autoCropCheck, Locales.Translate("tip_auto_crop"));
            fusionGroup.Controls.Add(fusionFlow);
            // Never shown, but still read for the run options. The device dialog and the saved
            // preference set it to false only for device index 0.
            _cbGpu = new CheckBox { Text = Locales.Translate("check_gpu_accel"), Checked = true, Visible = false };
            DarkTheme.StyleCheck(_cbGpu);

            // 传感器区
            var sensorGroup = new GroupBox {
                Text = Locales.Translate("sensor_group"), Dock = DockStyle.Top, Height = 85,
                ForeColor = ColorTranslator.FromHtml("#aaa"), BackColor = DarkTheme.PanelBg, Font = DarkTheme.UiFont()
            };
            TrackHeight(sensorGroup, 85);
            var sensorFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, WrapContents = true
            };
            _sensorCheck = new CheckBox { Text = Locales.Translate("sensor_detect"), AutoSize = true };
            // Unchecking detection clears the detected marks and counts. Checking it only
            // refreshes the label, because marks appear only after the next render.
            _sensorCheck.CheckedChanged += (s, e) => {
                if (!_sensorCheck.Checked) {
                    ClearSensorMarks();
                } else {
                    UpdateSensorLabel();
                }
            };
            DarkTheme.StyleCheck(_sensorCheck);
            _sensorLabel = new Label {
                Text = Locales.Translate("sensor_none"), ForeColor = DarkTheme.TextDim,
                Font = DarkTheme.UiFont(), AutoSize = true
            };
            // This depends on BuildLayout having built the source view before the right panel;
            // otherwise `_sourceView` would still be null here.
            _sourceView.ManualDustChanged += (s, e) => UpdateSensorLabel();
            sensorFlow.Controls.Add(_sensorCheck);
            // Starts disabled; RefreshFileList enables it once a stack exists and no render is
            // running.
            _manualDustButton = new CheckBox {
                Text = Locales.Translate("manual_dust"), Appearance = Appearance.Button, AutoSize = false, Width = 150,
                Enabled = false, TextAlign = ContentAlignment.MiddleCenter
            };
            TrackHeight(_manualDustButton, 30);
            DarkTheme.StyleCheck(_manualDustButton);
            // Entering manual mode turns ROI mode off and focuses the view, so Delete and Escape
            // reach ProcessCmdKey while the view contains the focus.
            _manualDustButton.CheckedChanged += (s, e) => {
                _sourceView.ManualDustMode = _manualDustButton.Checked;
                if (_manualDustButton.Checked) {
                    _sourceView.RoiMode = false;
                    _sourceView.Focus();
                }
            };
            _helpTips.SetToolTip(_manualDustButton, Locales.Translate("manual_dust_tip"));
            sensorFlow.Controls.Add(_manualDustButton);
            // The flow break puts the count label on its own line under the check box and button.
            sensorFlow.SetFlowBreak(_manualDustButton, true);
            sensorFlow.Controls.Add(_sensorLabel);
            sensorGroup.Controls.Add(sensorFlow);
            _sensorGroup = sensorGroup;

            // 按钮行
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = DarkTheme.PanelBg };
            _buttonsPanel = buttons;
            TrackHeight(buttons, 44);
            _btnReset = new Button { Text = Locales.Translate("btn_reset"), Left = 10, Top = 6, Width = 116, Height = 32, TextAlign = ContentAlignment.MiddleCenter };
            _btnCancel = new Button { Text = Locales.Translate("settings_cancel"), Left = 134, Top = 6, Width = 64, Height = 32, Enabled = false, TextAlign = ContentAlignment.MiddleCenter };
            // Cancel and Render share a starting Left; LayoutRenderButtons places all three side
            // by side from measured text.
            _btnRender = new Button { Text = Locales.Translate("btn_render"), Left = 134, Top = 6, Width = 156, Height = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleCenter };
            TrackHeight(_btnReset, 32); TrackHeight(_btnCancel, 32); TrackHeight(_btnRender, 32);
            DarkTheme.StyleButton(_btnReset, false); DarkTheme.StyleButton(_btnCancel, false); DarkTheme.StyleButton(_btnRender, true);
            _btnReset.Click += (s, e) => ResetToDefault();
            _btnCancel.Click += (s, e) => CancelRender();
            // A click while a render is already running is handled by StartRenderAsync itself,
            // which turns it into a cancel.
            _btnRender.Click += async (s, e) => await StartRenderAsync();
            buttons.Controls.Add(_btnReset); buttons.Controls.Add(_btnCancel); buttons.Controls.Add(_btnRender);
            buttons.SizeChanged += (s, e) => LayoutRenderButtons(_currentDpiScale);
            // The first layout uses scale 1; ApplyDpiMetrics runs it again at the real scale once
            // the handle exists.
            LayoutRenderButtons(1f);

            panel.Controls.Add(buttons);
            panel.Controls.Add(sensorGroup);
            panel.Controls.Add(fusionGroup);
            panel.Controls.Add(_cbGpu);

            var sourceList = BuildListPanel(true, out _sourceImagesLabel, out _btnSourceOrder, out _fileList);
            _helpTips.SetToolTip(_btnSourceOrder, Locales.Translate("tip_source_order"));
            _fileList.SelectionMode = SelectionMode.MultiExtended;
            // The stack is reversed only when the check state differs from the tracked direction,
            // so resetting the box in code to match `_sourceOrderReverse` just updates the
            // caption. Reversing invalidates cached registration and rebuilds the list from the
            // first item.
            _btnSourceOrder.CheckedChanged += (s, e) => {
                if (_btnSourceOrder.Checked != _sourceOrderReverse) {
                    _stackPaths.Reverse();
                    Engine.lanvetia_clear_registration_cache();
                    _sourceOrderReverse = _btnSourceOrder.Checked;
                    RefreshFileList();
                }
                _btnSourceOrder.Text = Locales.Translate(_sourceOrderReverse ? "btn_order_reverse" : "btn_order_forward");
            };
            // Negative indices (an empty selection) are ignored. Otherwise the slider follows the
            // list under the guard, and the frame is previewed once.
            _fileList.SelectedIndexChanged += (s, e) => {
                if (_syncingSources || _fileList.SelectedIndex < 0) {
                    return;
                }
                int index = _fileList.SelectedIndex;
                _syncingSources = true;
                try {
                    _sourceSlider.Value = index;
                } finally {
                    _syncingSources = false;
                }
                ShowSourceFrame(index);
            };
            // A right-click on an unselected item makes that item the only selection, so the
            // context menu acts on what is under the cursor. A right-click on an empty area clears
            // the selection. The clear runs under the guard so it does not start a preview, but
            // the following SetSelected previews normally.
            _fileList.MouseDown += (s, e) => {
                if (e.Button != MouseButtons.Right) {
                    return;
                }
                int index = _fileList.IndexFromPoint(e.Location);
                if (index < 0 || !_fileList.GetSelected(index)) {
                    _syncingSources = true;
                    try {
                        _fileList.ClearSelected();
                    } finally {
                        _syncingSources = false;
                    }
                    if (index >= 0) {
                        _fileList.SetSelected(index, true);
                    }
                }
            };
            var sourceMenu = new ContextMenuStrip {
                Renderer = new DarkMenuRenderer(), BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.Text
            };
            var deleteSource = sourceMenu.Items.Add(Locales.Translate("action_delete_source"), null, (s, e) => DeleteSourceImages(false));
            var deleteAllSources = sourceMenu.Items.Add(Locales.Translate("action_delete_all_sources"), null, (s, e) => DeleteSourceImages(true));
            // Delete is enabled only with a selection; Delete-all is enabled whenever the stack is
            // non-empty.
            sourceMenu.Opening += (s, e) => {
                deleteSource.Enabled = _fileList.SelectedIndices.Count > 0;
                deleteAllSources.Enabled = _stackPaths.Count > 0;
            };
            _fileList.ContextMenuStrip = sourceMenu;
            var outputList = BuildListPanel(false, out _outputLabel, out _, out _outputList);
            _outputList.DoubleClick += (s, e) => SaveResult();
            _outputList.SelectedIndexChanged += (s, e) => ShowOutputResult();
            // IndexFromPoint returns -1 over empty space, which clears the output selection before
            // the menu opens.
            _outputList.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) _outputList.SelectedIndex = _outputList.IndexFromPoint(e.Location); };
            var resultMenu = new ContextMenuStrip {
                Renderer = new DarkMenuRenderer(), BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.Text
            };
            var saveOutput = resultMenu.Items.Add(Locales.Translate("action_save"), null, (s, e) => SaveResult());
            var deleteOutput = resultMenu.Items.Add(Locales.Translate("action_delete_output"), null, (s, e) => DeleteOutputResult());
            // Because && binds tighter than ||, the menu is suppressed either when there is no
            // result bitmap and no selected output, or when it was opened from the output list
            // with nothing selected. Save needs a result bitmap; Delete is enabled whenever the
            // menu is allowed to show.
            resultMenu.Opening += (s, e) => {
                e.Cancel = _fusionBitmap == null && _outputList.SelectedItem == null ||
                    ReferenceEquals(resultMenu.SourceControl, _outputList) && _outputList.SelectedIndex < 0;
                saveOutput.Enabled = _fusionBitmap != null;
                deleteOutput.Enabled = !e.Cancel;
            };
            _outputList.ContextMenuStrip = resultMenu;
            _resultView.ContextMenuStrip = resultMenu;
            // The top row holds the two output buttons side by side. The bottom row holds the
            // device label across both columns, and its height is replaced by the measured status
            // row in ApplyDpiMetrics.
            var statusPanel = new TableLayoutPanel {
                Dock = DockStyle.Fill, BackColor = DarkTheme.StatusBg,
                ColumnCount = 2, RowCount = 2
            };
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            statusPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            _btnOpenOutputFolder = new Button {
                Text = Locales.Translate("btn_open_output_folder"), Dock = DockStyle.Fill,
                Margin = new Padding(6, 6, 4, 6), Enabled = false
            };
            _btnCalibrate = new Button {
                Text = Locales.Translate("btn_calibrate"), Dock = DockStyle.Fill,
                Margin = new Padding(4, 6, 6, 6), Enabled = false
            };
            DarkTheme.StyleButton(_btnOpenOutputFolder, false);
            DarkTheme.StyleButton(_btnCalibrate, false);
            _btnOpenOutputFolder.Click += (s, e) => OpenOutputFolder();
            _btnCalibrate.Click += (s, e) => CalibrateOutput();
            statusPanel.Controls.Add(_btnOpenOutputFolder, 0, 0);
            statusPanel.Controls.Add(_btnCalibrate, 1, 0);
            _statusGpu = MakeStatusLabel();
            statusPanel.Controls.Add(_statusGpu, 0, 1);
            statusPanel.SetColumnSpan(_statusGpu, 2);
            _statusGrid = statusPanel;

            root.Controls.Add(panel, 0, 0);
            root.Controls.Add(sourceList, 0, 1);
            root.Controls.Add(outputList, 0, 2);
            root.Controls.Add(statusPanel, 0, 3);
            return root;
        }

        private Label MakeStatusLabel() => new Label {
            Dock = DockStyle.Fill, ForeColor = ColorTranslator.FromHtml("#ccc"),
            Font = DarkTheme.StatusFont(), BackColor = DarkTheme.StatusBg,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 2, 0, 0)
        };

        /// <summary>
        /// Returns the header-plus-list panel. For the output list, `orderBtn` is returned as null
        /// and callers discard it.
        /// </summary>
        private Control BuildListPanel(bool isSource, out Label caption, out CheckBox orderBtn, out ListBox list) {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, ColumnCount = 1, RowCount = 2, Padding = new Padding(10, 10, 10, 10) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TrackRow(panel, 0, 32);
            var header = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg };
            caption = new Label {
                Text = Locales.TranslateFormat(isSource ? "label_source_images" : "label_output", 0), Dock = DockStyle.Left, AutoSize = true, Width = 150,
                ForeColor = DarkTheme.Text, Font = DarkTheme.UiFont(), TextAlign = ContentAlignment.MiddleLeft
            };
            header.Controls.Add(caption);
            orderBtn = null!;
            if (isSource) {
                // A hidden "!" marker next to the source caption. UpdateSequenceWarning shows it
                // when the file sequence looks out of order.
                _sequenceWarning = new Label {
                    Text = "!", Dock = DockStyle.Left, Width = 24,
                    TextAlign = ContentAlignment.MiddleCenter, Visible = false,
                    Font = new Font(caption.Font, FontStyle.Bold),
                    ForeColor = Color.Red, AccessibleName = Locales.Translate("tip_sequence_warning")
                };
                // Any later change to its fore colour is immediately reverted, so the marker
                // always stays red.
                _sequenceWarning.ForeColorChanged += (s, e) => {
                    if (_sequenceWarning.ForeColor != Color.Red) {
                        _sequenceWarning.ForeColor = Color.Red;
                    }
                };
                TrackWidth(_sequenceWarning, 24);
                header.Controls.Add(_sequenceWarning);
                _sequenceWarning.BringToFront();
                _helpTips.SetToolTip(_sequenceWarning, Locales.Translate("tip_sequence_warning"));
                orderBtn = new CheckBox {
                    Text = Locales.Translate("btn_order_forward"), Appearance = Appearance.Button, Dock = DockStyle.Right,
                    Width = 88, Height = 26, Enabled = false,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                DarkTheme.StyleButton(orderBtn, false);
                TrackWidth(orderBtn, 88);
                TrackHeight(orderBtn, 26);
                header.Controls.Add(orderBtn);
            }
            list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            DarkTheme.StyleList(list);
            panel.Controls.Add(header, 0, 0); panel.Controls.Add(list, 0, 1);
            return panel;
        }

        /// <summary>
        /// Restores only the method and option controls and the two view positions; the stack, its
        /// order and manual dust are left untouched.
        /// </summary>
        private void ResetToDefault() {
            _rbPmax.Checked = true; _cbGpu.Checked = true;
            _sensorCheck.Checked = false;
            _fastCheck.Checked = false; _autoCropCheck.Checked = true;
            _sourceView.ResetView(); _resultView.ResetView();
        }

        protected override void OnDragEnter(DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effect = DragDropEffects.Copy;
            }
        }
        /// <summary>
        /// Drops are ignored while a render or batch run is active. Paths come from StackSequence,
        /// but LoadStackFiles sorts them again.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs e) {
            string[] dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (dropped == null || dropped.Length == 0) return;
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            try {
                LoadStackFiles(StackSequence.DroppedPathsInOrder(dropped));
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        private void OpenFolderDialog() {
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog {
                ShowNewFolderButton = false
            }) {
                if (folderDialog.ShowDialog(this) == DialogResult.OK) {
                    LoadStackFolder(folderDialog.SelectedPath);
                }
            }
        }
        /// <summary>
        /// Directory.EnumerateFiles is lazy, so errors while listing the folder surface inside
        /// LoadStackFiles, which shows them itself.
        /// </summary>
        private void LoadStackFolder(string folder) {
            if (_renderTask != null && !_renderTask.IsCompleted) {
                return;
            }
            try {
                LoadStackFiles(Directory.EnumerateFiles(folder));
            }
            catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }
        /// <summary>
        /// Candidates are de-duplicated case-insensitively, filtered by extension, and cleared of
        /// this program's own render and batch outputs. Skipped outputs are counted. If nothing
        /// remains, a warning is shown and the current stack is kept. Otherwise the new stack
        /// replaces the old one completely, with manual dust and the order toggle reset.
        /// </summary>
        private void LoadStackFiles(IEnumerable<string> candidates) {
            var paths = new List<string>();
            int skippedResults = 0;
            try {
                foreach (string path in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (Array.IndexOf(StackExtensions, ext) >= 0) {
                        string folder = Path.GetDirectoryName(path) ?? "";
                        if (IsGeneratedResult(path, folder) || IsBatchResult(path, folder)) { ++skippedResults; }
                        else paths.Add(path);
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (paths.Count == 0) {
                MessageBox.Show(this, Locales.Translate("msg_no_stack"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Natural sorting replaces whatever order the candidates arrived in, including the
            // order a drop produced.
            NaturalSort(paths);
            // Clears cached registration before the stack changes, since cached data belongs to
            // the previous image set.
            Engine.lanvetia_clear_registration_cache();
            _stackPaths.Clear();
            _stackPaths.AddRange(paths);
            _sourceView.ClearManualDust();
            // The tracked direction is reset before the check box, so the CheckedChanged handler
            // sees no difference and does not reverse the new list.
            _sourceOrderReverse = false;
            _btnSourceOrder.Checked = false;
            RefreshFileList();
            if (skippedResults > 0) {
                // The skipped count is appended to the current status, so the status keeps its
                // earlier message and adds this suffix.
                AppendStatus(() => "  " + Locales.TranslateFormat("status_skipped_results", skippedResults));
            }
        }

        /// <summary>
        /// Matches outputs written by the render: WS, WSF or WS_F, then _Dmap or _Pmax, then a
        /// valid yyyyMMdd_HHmmss stamp and an optional _N, e.g. "WS_Pmax_20240101_120000_2". It
        /// also matches "&lt;folder&gt;_lanvetia.png" and "&lt;folder&gt;_lanvetia_&lt;digits&gt;.png".
        /// </summary>
        internal static bool IsGeneratedResult(string path, string folder) {
            Match modeTimestamp = Regex.Match(Path.GetFileNameWithoutExtension(path), @"^WS(?:F|_F)?_(?:Dmap|Pmax)_(\d{8}_\d{6})(?:_\d+)?$", RegexOptions.IgnoreCase);
            if (modeTimestamp.Success && DateTime.TryParseExact(modeTimestamp.Groups[1].Value,
                    "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) {
                return true;
            }
            if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // The expected name comes from the folder's last segment. Trailing separators are
            // trimmed first so the segment is not empty, and any dotted suffix is dropped: folder
            // "C:\shots\day.1" gives "day_lanvetia".
            string expected = Path.GetFileNameWithoutExtension(folder.TrimEnd('\\', '/')) + "_lanvetia";
            string actual = Path.GetFileNameWithoutExtension(path);
            if (actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) return true;
            if (!actual.StartsWith(expected + "_", StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = actual.Substring(expected.Length + 1);
            // The suffix must be all digits, so "x_lanvetia_2" counts as a result but "x_lanvetia_final"
            // does not.
            return suffix.Length > 0 && suffix.All(c => c >= '0' && c <= '9');
        }
        /// <summary>
        /// Matches names that BatchOutputPath produces: the folder name, "_batch_g", then digits,
        /// optionally followed by "_" and anything. For folder "shots", "shots_batch_g003" and
        /// "shots_batch_g003_2" match because the part before the first underscore is "003", but
        /// "shots_batch_gx" does not. Unlike IsGeneratedResult, the extension is not checked.
        /// </summary>
        private static bool IsBatchResult(string path, string folder) {
            string expected = Path.GetFileNameWithoutExtension(folder.TrimEnd('\\', '/')) + "_batch_g";
            string actual = Path.GetFileNameWithoutExtension(path);
            if (!actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = actual.Substring(expected.Length);
            int u = rest.IndexOf('_');
            if (u >= 0) rest = rest.Substring(0, u);
            return rest.Length > 0 && rest.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Returns the window to its empty state: stack, preview, order toggle, current result,
        /// output list and status. Files on disk are not touched.
        /// </summary>
        private void ClearStack() {
            Engine.lanvetia_clear_registration_cache();
            _stackPaths.Clear(); RefreshFileList();
            _sourceView.ClearImage(); _sourceView.Hint = Locales.Translate("drag_hint"); _sourceView.Invalidate();
            _sourceSlider.Maximum = 0; _sourceSlider.Enabled = false;
            _sourceOrderReverse = false; _btnSourceOrder.Checked = false; _btnSourceOrder.Enabled = false;
            _resultView.ClearImage(); _fusionBitmap = null; ReplaceOriginalResult(null);
            _lastResultPath = null;
            _resultName = null;
            _resultOrigin = Point.Empty;
            _resultView.Hint = Locales.Translate("result_hint"); _resultView.Invalidate();
            _outputList.Items.Clear(); _outputLabel.Text = Locales.TranslateFormat("label_output", 0); UpdateOutputActions();
            SetStatus(() => Locales.Translate("msg_no_stack"));
        }

        /// <summary>
        /// Names are compared by their natural keys, case-insensitively. Equal keys fall back to an
        /// ordinal comparison of the full paths, so the order is fully determined.
        /// </summary>
        private static void NaturalSort(List<string> paths) {
            paths.Sort((a, b) => {
                string na = NaturalKey(Path.GetFileName(a).ToLowerInvariant());
                string nb = NaturalKey(Path.GetFileName(b).ToLowerInvariant());
                int comparison = string.CompareOrdinal(na, nb);
                return comparison != 0 ? comparison : string.CompareOrdinal(a, b);
            });
        }

        private static string NaturalKey(string name) {
            name = Regex.Replace(name, @"\d+", m => m.Value.PadLeft(20, '0'));
            var result = new StringBuilder();
            bool previousDigit = false;
            foreach (char c in name) {
                bool digit = c >= '0' && c <= '9';
                if (digit != previousDigit) result.Append('\u0001');
                result.Append(c);
                previousDigit = digit;
            }
            return result.ToString();
        }

        /// <summary>
        /// Removes entries from the stack list only; no file is deleted. Indices are removed from
        /// highest to lowest so earlier indices stay valid. Deleting items 1 and 3 of five removes
        /// 3, then 1, and selects index 1. After deleting everything, the requested index is -1,
        /// which RefreshFileList clamps and then ignores because the list is empty.
        /// </summary>
        private void DeleteSourceImages(bool all) {
            int[] indices = all
                ? Enumerable.Range(0, _stackPaths.Count).ToArray()
                : _fileList.SelectedIndices.Cast<int>().OrderBy(i => i).ToArray();
            if (indices.Length == 0) {
                return;
            }
            Engine.lanvetia_clear_registration_cache();
            for (int i = indices.Length - 1; i >= 0; --i) {
                _stackPaths.RemoveAt(indices[i]);
            }
            RefreshFileList(Math.Min(indices[0], _stackPaths.Count - 1));
        }

        /// <summary>
        /// Order matters here. The stack version bump stops an in-flight render from painting marks
        /// on a changed stack, and the preview version bump drops pending decodes. The list is
        /// rebuilt under the guard so its selection events do not start previews, and exactly one
        /// frame is shown at the end.
        /// </summary>
        private void RefreshFileList(int selectedIndex = 0) {
            UpdateSequenceWarning();
            _sourceStackVersion++;
            ClearSensorMarks();
            _sourcePreviewVersion++;
            _syncingSources = true;
            _fileList.BeginUpdate();
            try {
                _fileList.Items.Clear();
                foreach (string path in _stackPaths)
                    _fileList.Items.Add(Path.GetFileName(path));
                _sourceSlider.Maximum = Math.Max(0, _stackPaths.Count - 1);
                _sourceSlider.Enabled = _btnSourceOrder.Enabled = _stackPaths.Count > 0;
                // Manual dust marking needs images and no run in progress; an emptied stack also
                // drops any manual spots and leaves manual mode.
                _manualDustButton.Enabled = _stackPaths.Count > 0 && (_renderTask == null || _renderTask.IsCompleted);
                if (_stackPaths.Count == 0) {
                    _sourceView.ClearManualDust();
                    _manualDustButton.Checked = false;
                }
                selectedIndex = Math.Max(0, Math.Min(selectedIndex, _stackPaths.Count - 1));
                _sourceSlider.Value = selectedIndex;
                if (_stackPaths.Count > 0) {
                    _fileList.SetSelected(selectedIndex, true);
                }
            }
            finally {
                _fileList.EndUpdate();
                _syncingSources = false;
            }
            _sourceImagesLabel.Text = Locales.TranslateFormat("label_source_images", _stackPaths.Count);
            _sourceView.ClearImage();
            if (_stackPaths.Count > 0) {
                ShowSourceFrame(selectedIndex);
            }
            else {
                _sourceInfo.Text = "0 / 0";
                _sourceView.Hint = Locales.Translate("drag_hint");
                _sourceView.Invalidate();
            }
        }

        /// <summary>
        /// At least three images are needed before the creation times are checked. If any file's
        /// time cannot be read because of IO or permission errors, the sequence is treated as
        /// suspicious instead of being hidden.
        /// </summary>
        private void UpdateSequenceWarning() {
            bool suspicious = false;
            if (_stackPaths.Count >= 3) {
                try {
                    var times = _stackPaths.Select(p => File.GetCreationTimeUtc(p).Ticks).ToList();
                    suspicious = StackSequence.IsSuspiciousSequence(_stackPaths, times);
                }
                catch (IOException) {
                    suspicious = true;
                }
                catch (UnauthorizedAccessException) {
                    suspicious = true;
                }
            }
            _sequenceWarning.Visible = suspicious;
            _sequenceWarning.AccessibleName = Locales.Translate("tip_sequence_warning");
            _helpTips.SetToolTip(_sequenceWarning, Locales.Translate("tip_sequence_warning"));
        }

        /// <summary>
        /// The frame counter updates at once, but the decode waits 60 ms first. Rapid slider moves
        /// each bump the version, so earlier tasks wake, see a newer number and quit without
        /// decoding. The version is checked again after waiting for the gate, because a queued
        /// request may have become stale while it waited.
        /// </summary>
        private async void ShowSourceFrame(int index) {
            if (_closing || index < 0 || index >= _stackPaths.Count) {
                return;
            }
            int version = ++_sourcePreviewVersion;
            _sourceInfo.Text = $"{index + 1} / {_stackPaths.Count}";
            string path = _stackPaths[index];
            var task = Task.Run(async () => {
                await Task.Delay(60);
                if (_closing || version != Volatile.Read(ref _sourcePreviewVersion)) {
                    return null;
                }
                await _previewGate.WaitAsync();
                try {
                    if (_closing || version != Volatile.Read(ref _sourcePreviewVersion)) {
                        return null;
                    }
                    // A failed decode simply produces no preview; the previous image remains
                    // cleared.
                    int rc = Engine.lanvetia_decode_preview(Engine.Utf8(path), 1600, out IntPtr buffer, out int width, out int height);
                    if (rc != Engine.Ok) {
                        return null;
                    }
                    try {
                        // The native buffer is copied into a managed Bitmap and always freed in
                        // finally, even if building the bitmap throws.
                        return _closing ? null : BuildBitmap(buffer, width, height);
                    }
                    finally {
                        Engine.lanvetia_free_buffer(buffer);
                    }
                }
                finally {
                    // The gate is released in finally so a decode error cannot block every later
                    // preview.
                    _previewGate.Release();
                }
            });
            _previewTasks.Add(task);
            try {
                var preview = await task;
                if (preview == null) {
                    return;
                }
                // The await resumes on the UI thread. The bitmap is displayed only if the form is
                // still open, no newer preview was requested, and the same path still sits at that
                // index. Otherwise it is disposed here because nothing else owns it.
                if (!_closing && !IsDisposed && version == _sourcePreviewVersion
                    && _stackPaths.Count > index && _stackPaths[index] == path) {
                    _sourceView.SetImage(preview);
                }
                else {
                    preview.Dispose();
                }
            }
            catch (Exception ex) {
                // A decode exception is shown as the status text, except while closing.
                if (!_closing) SetStatus(() => ex.Message);
            }
            finally {
                _previewTasks.Remove(task);
            }
        }

        /// <summary>
        /// The source holds tightly packed 3-byte pixels (stride width×3), while GDI+ pads each
        /// bitmap row to a multiple of 4 bytes. Rows are therefore copied one at a time through a
        /// managed buffer. At width 101, the source stride is 303 and the bitmap stride is 304.
        /// Format24bppRgb stores bytes as blue, green, red, matching the input order. The caller
        /// keeps ownership of the native buffer.
        /// </summary>
        internal static Bitmap BuildBitmap(IntPtr bgr, int width, int height) {
            var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var rect = new Rectangle(0, 0, width, height);
            var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            int srcStride = width * 3;
            byte[] row = new byte[srcStride];
            for (int y = 0; y < height; y++) {
                Marshal.Copy(new IntPtr(bgr.ToInt64() + (long)y * srcStride), row, 0, srcStride);
                Marshal.Copy(row, 0, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), srcStride);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        /// <summary>
        /// The device name is read into a 160-byte buffer and prefixed with the backend kind; any
        /// other kind is reported as CPU.
        /// </summary>
        private string GpuStatusText() {
            byte[] name = new byte[160];
            switch (Engine.lanvetia_device_kind()) {
            case Engine.DeviceCuda:
                Engine.lanvetia_device_name(name, name.Length);
                return Locales.TranslateFormat("status_gpu_fmt", "CUDA: " + Engine.GetString(name));
            case Engine.DeviceOpencl:
                Engine.lanvetia_device_name(name, name.Length);
                return Locales.TranslateFormat("status_gpu_fmt", "OpenCL: " + Engine.GetString(name));
            default:
                return Locales.TranslateFormat("status_gpu_fmt", "CPU");
            }
        }

        /// <summary>
        /// Shared by the constructor, the 2-second timer, device changes and language changes.
        /// </summary>
        private void UpdateDynamicStatus(object sender, EventArgs e) {
            _statusGpu.Text = GpuStatusText();
            UpdateOutputActions();
        }

        /// <summary>
        /// Refused while a run is active. The dialog lists each device's description (1 KB buffer
        /// each) and preselects the current device. A failed selection reports the device as busy
        /// and saves nothing. On success, the chosen description text is stored so
        /// RestoreDevicePreference can match it by name on the next start.
        /// </summary>
        private void ShowDeviceSettings() {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            var labels = new List<string>();
            for (int i = 0; i < Engine.lanvetia_device_count(); i++) { var buffer = new byte[1024]; Engine.lanvetia_device_description(i, buffer, buffer.Length); labels.Add(Engine.GetString(buffer)); }
            using (var dlg = new DeviceSettingsDialog(labels.ToArray(), Engine.lanvetia_selected_device())) {
                var cb = dlg.Choices;
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    if (Engine.lanvetia_select_device(cb.SelectedIndex) != Engine.Ok) { MessageBox.Show(this, Locales.Translate("msg_device_busy")); return; }
                    _cbGpu.Checked = cb.SelectedIndex != 0;
                    ApplyDeviceThreadDefault();
                    UpdateDynamicStatus(null, null);
                    SaveDevicePreference(cb.Text);
                }
            }
        }
        private static string DevicePreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free", "device.txt");
        private void SaveDevicePreference(string value) {
            // Failure to write the preference is silently ignored for IO and permission errors;
            // the device stays selected for this session.
            try { Directory.CreateDirectory(Path.GetDirectoryName(DevicePreferencePath) ?? ""); File.WriteAllText(DevicePreferencePath, value); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// The saved text matches a device if it equals the current description, the legacy
        /// description, or a CUDA description with "CUDA: " written as "OpenCL: ". The first
        /// matching device is selected. If the match was not by the current description, the file
        /// is rewritten with it so later starts match directly.
        /// </summary>
        private void RestoreDevicePreference() {
            try {
                if (!File.Exists(DevicePreferencePath)) return;
                string saved = File.ReadAllText(DevicePreferencePath);
                for (int i = 0; i < Engine.lanvetia_device_count(); i++) {
                    var buffer = new byte[1024]; Engine.lanvetia_device_description(i, buffer, buffer.Length); string label = Engine.GetString(buffer);
                    Engine.lanvetia_device_legacy_description(i, buffer, buffer.Length); string legacy = Engine.GetString(buffer);
                    bool migratedCuda = label.Contains("CUDA: ") && saved == label.Replace("CUDA: ", "OpenCL: ");
                    if (saved == label || saved == legacy || migratedCuda) { Engine.lanvetia_select_device(i); _cbGpu.Checked = i != 0; if (saved != label) SaveDevicePreference(label); break; }
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The preference is saved before the palette changes. If saving or re-styling throws, the
        /// stored flag is restored and the error is shown.
        /// </summary>
        private void SetInterfaceTheme(bool light) {
            bool previous = _preferences.IsLightTheme;
            try {
                _preferences.IsLightTheme = light;
                _preferences.SaveDefault();
                DarkTheme.SetPalette(light);
                DarkTheme.Apply(this);
            }
            catch (Exception ex) {
                _preferences.IsLightTheme = previous;
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        /// <summary>
        /// Any value other than "en" becomes "zh". The preference is saved first; if that fails,
        /// the interface language is not changed. After switching, captions of this form and its
        /// owned forms are refreshed, along with every text built with arguments and the status
        /// factory. The layout is then re-measured for the new text widths, with ClientSize
        /// restored so the window keeps its size.
        /// </summary>
        private void SetLanguage(string language) {
            language = language == "en" ? "en" : "zh";
            if (Locales.Lang == language) return;
            string previousInterface = Locales.Lang;
            string previousPreference = _preferences.Language;
            try {
                _preferences.Language = language;
                _preferences.SaveDefault();
            } catch (Exception ex) {
                _preferences.Language = previousPreference;
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
                return;
            }
            Locales.Lang = language;
            // Refreshes the startup promotional content for the new language.
            StartupAds.Refresh(language);
            SuspendLayout();
            try {
                Locales.RefreshCaptions(this, previousInterface);
                foreach (Form form in OwnedForms) Locales.RefreshCaptions(form, previousInterface);
                _sourceView.Hint = Locales.Translate("drag_hint");
                _resultView.Hint = Locales.Translate("result_hint");
                _sourceImagesLabel.Text = Locales.TranslateFormat("label_source_images", _stackPaths.Count);
                _outputLabel.Text = Locales.TranslateFormat("label_output", _outputList.Items.Count);
                _btnOpenOutputFolder.Text = Locales.Translate("btn_open_output_folder");
                _btnCalibrate.Text = Locales.Translate("btn_calibrate");
                _btnSourceOrder.Text = Locales.Translate(_sourceOrderReverse ? "btn_order_reverse" : "btn_order_forward");
                _helpTips.SetToolTip(_fastCheck, Locales.Translate("tip_fast_pmax"));
                _helpTips.SetToolTip(_autoCropCheck, Locales.Translate("tip_auto_crop"));
                _helpTips.SetToolTip(_manualDustButton, Locales.Translate("manual_dust_tip"));
                _helpTips.SetToolTip(_btnSourceOrder, Locales.Translate("tip_source_order"));
                _sequenceWarning.AccessibleName = Locales.Translate("tip_sequence_warning");
                _helpTips.SetToolTip(_sequenceWarning, Locales.Translate("tip_sequence_warning"));
                UpdateSensorLabel();
                UpdateResultZoomLabel(); UpdateDynamicStatus(null, null); SetStatus(_statusTextFactory);
                if (IsHandleCreated) {
                    Size logicalSize = ClientSize;
                    // ApplyDpiMetrics resets ClientSize to its default, so the size taken before
                    // the call is put back afterwards.
                    ApplyDpiMetrics();
                    ClientSize = logicalSize;
                }
            } finally {
                ResumeLayout(true);
            }
        }
        /// <summary>
        /// Shows the zoom as a rounded percentage, so a Zoom of 0.256 reads "26%". Without an image
        /// it shows "--".
        /// </summary>
        private void UpdateResultZoomLabel() {
            if (_resultZoomLabel != null) {
                _resultZoomLabel.Text = _resultView.HasImage
                    ? Locales.TranslateFormat("label_zoom", Math.Round(_resultView.Zoom * 100d) + "%")
                    : "--";
            }
        }
        /// <summary>
        /// The tooltip repeats the full text because the spring label can clip long status lines.
        /// </summary>
        private void SetStatus(Func<string> text) {
            _statusTextFactory = text;
            _statusText.Text = text();
            _statusText.ToolTipText = _statusText.Text;
        }
        /// <summary>
        /// Chains the factories so both parts are re-translated later. If the status reads "Done"
        /// and the appended part is "  1200×800", a language switch rebuilds both halves.
        /// </summary>
        private void AppendStatus(Func<string> text) {
            Func<string> previous = _statusTextFactory;
            SetStatus(() => previous() + text());
        }
        /// <summary>
        /// Engine progress messages matching these exact, case-sensitive prefixes are reported as
        /// aligning; every other message is reported as stacking.
        /// </summary>
        private static string ProgressText(string msg) => Locales.Translate(msg == "validating source stack"
            || msg.StartsWith("registration", StringComparison.Ordinal)
            || msg.StartsWith("v34 ", StringComparison.Ordinal) || msg.StartsWith("warp ", StringComparison.Ordinal)
            || msg.StartsWith("CMOS", StringComparison.Ordinal) || msg.StartsWith("Fast: alignment", StringComparison.Ordinal)
            || msg.StartsWith("Fast: registration", StringComparison.Ordinal)
            || msg.StartsWith("Fast: similarity registration", StringComparison.Ordinal)
            || msg.StartsWith("Fast: full-size alignment", StringComparison.Ordinal) ? "status_aligning" : "status_stacking");

        /// <summary>
        /// The directory is validated, then saved; if saving throws, the old value is restored and
        /// the exception rethrown to the caller. The registration cache is cleared and the new
        /// directory applied only after a successful save.
        /// </summary>
        private void ApplyCacheSelection(string directory) {
            string selected = AppearanceSettings.ValidateCacheDirectory(directory);
            string previous = _preferences.CacheDirectory;
            try {
                _preferences.CacheDirectory = selected;
                _preferences.SaveDefault();
            }
            catch {
                _preferences.CacheDirectory = previous;
                throw;
            }
            Engine.lanvetia_clear_registration_cache();
            _preferences.ApplyCacheDirectory();
        }
        /// <summary>
        /// Refused while a run is active, because changing the cache directory clears cached
        /// registration.
        /// </summary>
        private void ShowCacheSettings() {
            if (_renderTask != null && !_renderTask.IsCompleted) {
                return;
            }
            using var dialog = new CacheSettingsDialog(_preferences.EffectiveCacheDirectory);
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            try {
                ApplyCacheSelection(dialog.SelectedDirectory);
            }
            catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        /// <summary>
        /// Changes only the stored format, which later automatic saves and the save dialog use;
        /// current results are not rewritten.
        /// </summary>
        private void ShowImageSettings() {
            using var dialog = new ImageSettingsDialog(_preferences.OutputFormat);
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            string previous = _preferences.OutputFormat;
            try {
                _preferences.OutputFormat = dialog.SelectedFormat;
                _preferences.SaveDefault();
            } catch (Exception ex) {
                _preferences.OutputFormat = previous;
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        /// <summary>
        /// On a save failure, the old flag is restored and the GPU environment applied again, so
        /// environment and stored preference stay in step.
        /// </summary>
        private void ShowGpuModeSettings() {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            using var dialog = new GpuModeDialog(_preferences.GpuFriendly);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            bool previous = _preferences.GpuFriendly;
            try {
                _preferences.GpuFriendly = dialog.GpuFriendly;
                _preferences.SaveDefault();
                _preferences.ApplyGpuEnvironment();
            }
            catch (Exception ex) {
                _preferences.GpuFriendly = previous;
                _preferences.ApplyGpuEnvironment();
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        /// <summary>
        /// Swaps in the new native result before disposing the old one; passing null just releases
        /// the current result.
        /// </summary>
        private void ReplaceOriginalResult(NativeImage image) {
            NativeImage old = _fusionImage;
            _fusionImage = image;
            if (old != null) {
                old.Dispose();
            }
        }

        /// <summary>
        /// The chosen count is stored as is; runs apply Math.Max(1, …) when building options.
        /// </summary>
        private void ShowThreadSettings() {
            using var dialog = new ThreadSettingsDialog(_threadCount);
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                _threadCount = (int)dialog.Count.Value;
            }
        }

        /// <summary>
        /// Everything a batch run needs, captured on the UI thread so the worker never reads
        /// controls.
        /// </summary>
        private sealed class BatchSpec {
            public List<List<string>> Groups;
            public Engine.RenderOptions Options; public string OutputFolder, Ext, Prefix;
        }
        /// <summary>
        /// `Ok` counts saved groups. `Failures` holds translated per-group messages. Cancelled
        /// groups are not counted as failures.
        /// </summary>
        internal sealed class BatchRunResult {
            public int Ok; public bool Cancelled; public readonly List<string> Failures = new List<string>();
        }
        /// <summary>
        /// Files are split into groups of `perGroup` (at least 2), and a trailing single file is
        /// never left on its own. Seven files in threes give [3,3,1]; the previous group has 3, so
        /// it gives one file and the result is [3,2,2]. Five files in twos give [2,2,1]; the
        /// previous group has only 2, so the tail merges and the result is [2,3]. One file alone
        /// stays a single group, and an empty list gives no groups.
        /// </summary>
        internal static List<List<string>> BuildBatchGroups(List<string> files, int perGroup) {
            var groups = new List<List<string>>();
            if (perGroup < 2) perGroup = 2;
            for (int i = 0; i < files.Count; i += perGroup)
                groups.Add(files.GetRange(i, Math.Min(perGroup, files.Count - i)));
            if (groups.Count > 1 && groups[groups.Count - 1].Count == 1) {
                var tail = groups[groups.Count - 1];
                var prev = groups[groups.Count - 2];
                if (prev.Count >= 3) {
                    tail.Insert(0, prev[prev.Count - 1]);
                    prev.RemoveAt(prev.Count - 1);
                } else {
                    groups.RemoveAt(groups.Count - 1);
                    prev.AddRange(tail);
                }
            }
            return groups;
        }

        /// <summary>
        /// The index is zero-padded to three digits, and existing files are never overwritten.
        /// Prefix "shots", index 4 and ".png" give "shots_batch_g004.png", then
        /// "shots_batch_g004_2.png", "_3" and so on. IsBatchResult recognises all of these forms.
        /// </summary>
        internal static string BatchOutputPath(string folder, string prefix, int index, string ext) {
            string basePath = prefix + "_batch_g" + index.ToString("D3");
            string path = Path.Combine(folder, basePath + ext);
            int collision = 2;
            while (File.Exists(path)) path = Path.Combine(folder, basePath + "_" + collision++ + ext);
            return path;
        }

        /// <summary>
        /// Refused while a run is active. After OK, the source folder is scanned without recursion
        /// and filtered exactly as LoadStackFiles filters. At least two images are required, and
        /// the output folder defaults to the source folder and is created if missing. Method and
        /// the fast option come from the dialog. Auto-crop, GPU, thread count and sensor detection
        /// come from the main window, and no manual dust is passed.
        /// </summary>
        private void ShowBatchDialog() {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            using (var dlg = new BatchDialog(_rbPmax.Checked, _fastCheck.Checked, _preferences.OutputFormat)) {
                var srcBox = dlg.Source;
                var dstBox = dlg.Destination;
                var num = dlg.GroupSize;
                var rbP = dlg.Pmax;
                var cbFast = dlg.Fast;
                var cbFormat = dlg.Format;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string src = srcBox.Text.Trim();
                if (src.Length == 0 || !Directory.Exists(src)) {
                MessageBox.Show(this, Locales.Translate("batch_need_folder"), 
                        Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var files = new List<string>();
            foreach (string file in Directory.EnumerateFiles(src)) {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (Array.IndexOf(StackExtensions, ext) >= 0
                    && !IsGeneratedResult(file, src) && !IsBatchResult(file, src)) files.Add(file);
            }
                NaturalSort(files);
                if (files.Count < 2) {
                MessageBox.Show(this, Locales.Translate("batch_too_few"),
                        Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string outFolder = dstBox.Text.Trim();
            if (outFolder.Length == 0) outFolder = src;
            try {
                if (!Directory.Exists(outFolder)) {
                        Directory.CreateDirectory(outFolder);
                        SetStatus(() => Locales.Translate("batch_output_created"));
                }
            } catch (Exception exCreate) {
                MessageBox.Show(this, exCreate.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Engine.RenderOptions opts = Engine.RenderOptions.Create();
            opts.Reserved[0] = 1;
            opts.Method = rbP.Checked ? Engine.MethodPmax3 : Engine.MethodDmap2;
            opts.Reserved[1] = cbFast.Checked ? 1 : 0;
            opts.Reserved[2] = _autoCropCheck.Checked ? 1 : -1;
            opts.UseGpu = _cbGpu.Checked ? 1 : 0;
            opts.ThreadCount = Math.Max(1, _threadCount);
            opts.SensorDustEnabled = _sensorCheck.Checked ? 1 : 0;
            string parentName = Path.GetFileNameWithoutExtension(src.TrimEnd('\\', '/'));
            var spec = new BatchSpec {
                Groups = BuildBatchGroups(files, (int)num.Value),
                Options = opts, OutputFolder = outFolder, Ext = cbFormat.SelectedIndex == 1 ? ".jpg" : cbFormat.SelectedIndex == 2 ? ".tif" : ".png",
                Prefix = string.IsNullOrEmpty(parentName) ? "batch" : parentName
            };
            StartBatch(spec);
            }
        }

        /// <summary>
        /// Runs on a worker thread, one engine job per group. Cancel is checked before each group.
        /// Paths are passed as pinned, null-terminated UTF-8 byte arrays, and the pins are held
        /// until the job has run, then freed in finally together with the job. An error in one
        /// group is recorded and the loop moves on to the next.
        /// </summary>
        internal static BatchRunResult RunBatchGroups(List<List<string>> groups, Engine.RenderOptions template,
            string outputFolder, string ext, string prefix, string transform, Engine.ProgressFn tick,
            ref int cancelFlag, Action<int> groupStarted) {
            var result = new BatchRunResult();
            for (int gi = 0; gi < groups.Count; gi++) {
                if (Volatile.Read(ref cancelFlag) != 0) {
                    result.Cancelled = true;
                    break;
                }
                // Reports the zero-based group index before work starts so progress can be
                // computed across groups.
                if (groupStarted != null) groupStarted(gi);
                var group = groups[gi];
                var pins = new GCHandle[group.Count];
                IntPtr job = IntPtr.Zero;
                try {
                    job = Engine.lanvetia_job_create();
                    var ptrs = new IntPtr[group.Count];
                    for (int i = 0; i < group.Count; i++) {
                        var bytes = Encoding.UTF8.GetBytes(group[i] + "\0");
                        pins[i] = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        ptrs[i] = pins[i].AddrOfPinnedObject();
                    }
                    if (Engine.lanvetia_job_set_stack(job, ptrs, ptrs.Length) != Engine.Ok) throw new Exception("set_stack failed");
                    var groupOptions = template;
                    Engine.lanvetia_job_set_options(job, ref groupOptions);
                    int rc = Engine.lanvetia_job_run(job, tick, IntPtr.Zero, ref cancelFlag);
                    // A successful group is saved under its one-based index. A cancelled return
                    // adds nothing. Any other code records the engine's error text, or "rc=" plus
                    // the code when there is none.
                    if (rc == Engine.Ok) {
                        using (var native = NativeImage.FromJob(job)) OutputFiles.Save(native, BatchOutputPath(outputFolder, prefix, gi + 1, ext));
                        ++result.Ok;
                    } else if (rc != Engine.ErrCancelled) {
                        Engine.lanvetia_job_get_result_info(job, out Engine.JobResultInfo info);
                        result.Failures.Add(Locales.TranslateFormat("batch_failed_item", gi + 1, info.Error ?? ("rc=" + rc)));
                    }
                } catch (Exception ex) {
                    result.Failures.Add(Locales.TranslateFormat("batch_failed_item", gi + 1, ex.Message));
                } finally {
                    foreach (var pin in pins) if (pin.IsAllocated) pin.Free();
                    if (job != IntPtr.Zero) Engine.lanvetia_job_free(job);
                }
            }
            // Checked again after the loop so a cancel raised during the last group still marks
            // the run as cancelled.
            if (Volatile.Read(ref cancelFlag) != 0) result.Cancelled = true;
            return result;
        }

        /// <summary>
        /// Shows a modeless progress box whose Stop button raises the shared cancel flag.
        /// `_renderTask` holds the batch task, so other run-guarded actions are refused, the main
        /// Cancel button and Escape work, and closing waits for it. The finally block restores the
        /// buttons and closes the box before the summary appears.
        /// </summary>
        private async void StartBatch(BatchSpec spec) {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            Volatile.Write(ref _cancelFlag, 0);
            _btnRender.Enabled = false;
            _btnCancel.Enabled = true;
            _progress.Visible = true;
            _progress.Value = 0;

            var box = new BatchProgressDialog();
            var barBox = box.Bar;
            var lineBox = box.Line;
            var stop = box.Stop;
            stop.Click += (s, e) => {
                Volatile.Write(ref _cancelFlag, 1);
                stop.Enabled = false;
            };
            box.Show(this);

            int currentGroup = 0;
            // Overall progress spreads each group's percentage over the whole run. With 4 groups,
            // group index 1 at 50% gives (1.5×100)/4 = 37. Updates are posted to the box, and
            // errors from posting, such as after the box is gone, are ignored.
            Engine.ProgressFn tick = (pct, msgPtr, user) => {
                string msg = Engine.PtrToUtf8(msgPtr);
                int overall = (int)(((currentGroup + pct / 100.0) * 100.0) / spec.Groups.Count);
                try {
                    box.BeginInvoke((Action)(() => {
                        if (box.IsDisposed) return;
                        barBox.Value = Math.Max(0, Math.Min(100, overall));
                        lineBox.Text = Locales.TranslateFormat("batch_progress_fmt", currentGroup + 1, spec.Groups.Count, ProgressText(msg));
                    }));
                } catch { }
            };

            int done = 0;
            var failures = new List<string>();
            bool cancelled = false;
            try {
                var task = Task.Run(() => RunBatchGroups(spec.Groups, spec.Options, spec.OutputFolder, spec.Ext, spec.Prefix,
                    "", tick, ref _cancelFlag, gi => currentGroup = gi));
                _renderTask = task;
                var run = await task;
                done = run.Ok;
                failures = run.Failures;
                cancelled = run.Cancelled;
            } catch (Exception ex) {
                failures.Add(ex.Message);
            } finally {
                _renderTask = null;
                _btnRender.Enabled = true;
                _btnCancel.Enabled = false;
                _progress.Visible = false;
                try {
                    if (!box.IsDisposed) box.Close();
                    box.Dispose();
                } catch { }
            }
            // A cancelled run reports only cancellation; otherwise the summary gives completed
            // groups out of the total. Failures are listed underneath, and the warning icon is
            // used only when there are failures and no cancellation.
            string summary = cancelled ? Locales.Translate("batch_cancelled") : Locales.TranslateFormat("batch_done_fmt", done, spec.Groups.Count);
            if (failures.Count > 0) summary += "\n" + string.Join("\n", failures);
            MessageBox.Show(this, summary, Locales.Translate("batch_title"), MessageBoxButtons.OK, (failures.Count > 0 && !cancelled)
                ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// VRAM bytes are divided by 2^30 to give GiB, so 8589934592 bytes reads as 8.0.
        /// </summary>
        private void ShowEnvInfo() {
            byte[] vb = new byte[64]; Engine.lanvetia_engine_version(vb, vb.Length);
            byte[] nb = new byte[160]; Engine.lanvetia_device_name(nb, nb.Length);
            ulong vram = Engine.lanvetia_device_vram_bytes();
            string text = Locales.TranslateFormat("env_fmt",
                Engine.GetString(vb), Engine.GetString(nb), vram / 1073741824.0);
            MessageBox.Show(this, text,
                Locales.Translate("action_env_info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The three text widths plus a fixed allowance of 112 scaled pixels for padding, gaps and
        /// margins, plus the parent panel's own padding and margin.
        /// </summary>
        private int RenderButtonsMinimumWidth(float scale) {
            int reset = TextRenderer.MeasureText(_btnReset.Text, _btnReset.Font).Width;
            int cancel = TextRenderer.MeasureText(_btnCancel.Text, _btnCancel.Font).Width;
            int render = TextRenderer.MeasureText(_btnRender.Text, _btnRender.Font).Width;
            return reset + cancel + render + (int)(112 * scale)
                + _buttonsPanel.Parent.Padding.Horizontal + _buttonsPanel.Parent.Margin.Horizontal;
        }

        /// <summary>
        /// Returns until the buttons exist, because SizeChanged can fire while the panel is being
        /// built. Buttons are placed left to right with scaled gaps, each sized to its text plus 24
        /// scaled pixels. Render then stretches to fill the remaining width, leaving a right margin
        /// equal to the left one, but never below its own text width.
        /// </summary>
        private void LayoutRenderButtons(float scale) {
            if (_btnCancel == null || _btnRender == null) {
                return;
            }
            int gap = (int)(8 * scale);
            int left = (int)(10 * scale);
            int padding = (int)(24 * scale);
            _btnReset.Left = left;
            _btnReset.Width = TextRenderer.MeasureText(_btnReset.Text, _btnReset.Font).Width + padding;
            _btnCancel.Left = _btnReset.Right + gap;
            _btnCancel.Width = TextRenderer.MeasureText(_btnCancel.Text, _btnCancel.Font).Width + padding;
            _btnRender.Left = _btnCancel.Right + gap;
            _btnRender.Width = Math.Max(TextRenderer.MeasureText(_btnRender.Text, _btnRender.Font).Width + padding,
                _buttonsPanel.ClientSize.Width - _btnRender.Left - left);
        }

        /// <summary>
        /// Only raises the flag. The engine or batch loop notices it, and the run's own completion
        /// code restores the UI.
        /// </summary>
        private void CancelRender() {
            if (_renderTask == null || _renderTask.IsCompleted) return;
            Volatile.Write(ref _cancelFlag, 1);
            _btnCancel.Enabled = false;
            SetStatus(() => Locales.Translate("msg_cancelling"));
        }

        /// <summary>
        /// Everything the worker needs is captured on the UI thread first: options, output format,
        /// stack version, a copy of the paths and the manual dust snapshot. Later list edits
        /// therefore cannot affect the run. Manual dust is sent only while detection is checked.
        /// Fewer than two images is refused with a warning.
        /// </summary>
        private async Task StartRenderAsync() {
            if (_closing) return;
            if (_renderTask != null && !_renderTask.IsCompleted) { CancelRender(); return; }
            if (_stackPaths.Count < 2) { MessageBox.Show(this, Locales.Translate("msg_need_images"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Engine.RenderOptions opts = Engine.RenderOptions.Create();
            ClearSensorMarks();
            string outputFormat = _preferences.OutputFormat;
            int sourceVersion = _sourceStackVersion;
            float[] manualDust = _sensorCheck.Checked ? _sourceView.ManualDustSnapshot() : new float[0];
            var renderClock = Stopwatch.StartNew();
            // Selects which timing message is used: one combined figure for fast Pmax on CUDA,
            // separate align and fuse figures otherwise.
            bool combinedCudaAlignment = Engine.lanvetia_device_kind() == Engine.DeviceCuda
                && _fastCheck.Checked && _rbPmax.Checked;
            opts.Reserved[0] = 1;
            opts.Method = _rbPmax.Checked ? Engine.MethodPmax3 : Engine.MethodDmap2;
            opts.Reserved[1] = _fastCheck.Checked ? 1 : 0;
            opts.Reserved[2] = _autoCropCheck.Checked ? 1 : -1;
            opts.UseGpu = _cbGpu.Checked ? 1 : 0;
            opts.ThreadCount = Math.Max(1, _threadCount);
            opts.SensorDustEnabled = _sensorCheck.Checked ? 1 : 0;
            _progress.Visible = true; _progress.Value = 0;
            SetStatus(() => Locales.Translate("status_aligning"));
            _btnRender.Enabled = false; _btnCancel.Enabled = true;
            _sourceView.Enabled = false;
            _manualDustButton.Enabled = false;
            Volatile.Write(ref _cancelFlag, 0);

            IntPtr job = IntPtr.Zero;
            var paths = _stackPaths.ToList();

            // The engine calls this from its own thread. The update is posted to the UI thread and
            // skipped once closing starts. The status factory checks the cancel flag each time it
            // runs, so a pending cancel shows instead of the stage name.
            Engine.ProgressFn cb = (pct, msgPtr, user) => {
                if (_closing) return;
                string msg = Engine.PtrToUtf8(msgPtr);
                try {
                    BeginInvoke((Action)(() => {
                        if (_closing) return;
                        _progress.Value = Math.Max(0, Math.Min(100, pct));
                        SetStatus(() => Volatile.Read(ref _cancelFlag) != 0 ? Locales.Translate("msg_cancelling") : ProgressText(msg));
                    }));
                } catch { }
            };

            _renderTask = Task.Run(() => {
                try {
                    // 构建 job
                    job = Engine.lanvetia_job_create();
                    var ptrs = new IntPtr[paths.Count];
                    var pins = new GCHandle[paths.Count];
                    for (int i = 0; i < paths.Count; i++) {
                        var bytes = Encoding.UTF8.GetBytes(paths[i] + "\0");
                        pins[i] = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        ptrs[i] = pins[i].AddrOfPinnedObject();
                    }
                    // The pinned path buffers are released as soon as set_stack has returned.
                    int stackResult = Engine.lanvetia_job_set_stack(job, ptrs, ptrs.Length);
                    for (int i = 0; i < pins.Length; i++) pins[i].Free();
                    if (stackResult != Engine.Ok) throw new Exception("set_stack failed");
                    Engine.lanvetia_job_set_options(job, ref opts);
                    // Manual dust is passed with its spot count, three floats per spot.
                    if (Engine.lanvetia_job_set_manual_dust(job, manualDust, manualDust.Length / 3) != Engine.Ok) {
                        throw new Exception(Locales.Translate("manual_dust_invalid"));
                    }

                    var info = new Engine.JobResultInfo();
                    var registration = new Engine.RegistrationInfo();
                    // Result info, registration info, cache-hit state and the output rectangle are
                    // read even after a failed run, so error text is available. Only the first two
                    // rectangle values are used, as the result's origin.
                    int rc = Engine.lanvetia_job_run(job, cb, IntPtr.Zero, ref _cancelFlag);
                    Engine.lanvetia_job_get_result_info(job, out info);
                    Engine.lanvetia_job_get_registration_info(job, out registration);
                    bool registrationReused = Engine.lanvetia_job_registration_cache_hit(job) == 1;
                    int[] r = new int[4]; Engine.lanvetia_job_get_output_rect(job, r);
                    float[] sensorMarks = null;
                    if (rc == Engine.Ok && opts.SensorDustEnabled != 0) {
                        // A first call with no buffer returns the spot count. A negative count is
                        // an error, and each spot takes five floats. `checked` makes an
                        // overflowing size throw instead of allocating a wrong-sized array.
                        int spotCount = Engine.lanvetia_job_get_sensor_marks(job, null, 0);
                        if (spotCount < 0) throw new Exception("Cannot read sensor detection results");
                        sensorMarks = new float[checked(spotCount * 5)];
                        if (spotCount > 0 && Engine.lanvetia_job_get_sensor_marks(job, sensorMarks, spotCount) != spotCount) {
                            throw new Exception("Cannot copy sensor detection results");
                        }
                    }
                    string resultName = OutputFiles.ResultName(opts.Reserved[1] == 1, opts.Method, DateTime.Now);
                    string errorText = info.Error ?? ("rc=" + rc);

                    Bitmap result = null;
                    NativeImage original = null;
                    // A native result and its preview are built only for a successful run while
                    // the window is open. If the preview fails, the native image is disposed
                    // before the exception propagates.
                    if (rc == Engine.Ok && !_closing) {
                        original = NativeImage.FromJob(job);
                        try { result = original.Preview(); } catch { original.Dispose(); throw; }
                    }
                    string savedPath = null;
                    string saveError = null;
                    // The result is auto-saved to an output folder beside the first source image,
                    // under a unique name in the preferred format. A save failure is kept as text
                    // and reported later instead of aborting the run.
                    if (result != null && !_closing) {
                        try {
                            string folder = Path.Combine(
                                Path.GetDirectoryName(paths[0]) ?? ".", "LANVETIA-output");
                            Directory.CreateDirectory(folder);
                            savedPath = OutputFiles.UniquePath(folder, resultName, outputFormat);
                            OutputFiles.Save(original, savedPath);
                        } catch (Exception exSave) { savedPath = null; saveError = exSave.Message; }
                    }

                    try {
                        // Ownership of the bitmap and native image passes to this posted action.
                        // It disposes both if the window is closing, or keeps them as the current
                        // result on success. Detected marks are painted only if detection is still
                        // checked and the stack has not changed since the run started.
                        BeginInvoke((Action)(() => {
                            if (_closing) {
                                if (result != null) result.Dispose();
                                if (original != null) original.Dispose();
                                return;
                            }
                            if (rc == Engine.Ok && result != null) {
                                if (opts.SensorDustEnabled != 0 && _sensorCheck.Checked && sourceVersion == _sourceStackVersion) {
                                    _sourceView.SetSensorMarks(sensorMarks);
                                    _detectedDust = info.DustSpots;
                                    _detectedHot = info.HotPixels;
                                    UpdateSensorLabel();
                                }
                                _outputList.ClearSelected();
                                _lastResultPath = savedPath;
                                _resultName = resultName;
                                var origin = new Point(r[0], r[1]);
                                ReplaceOriginalResult(original);
                                _fusionBitmap = result;
                                // The comparison uses the previous result's origin and the new
                                // one, and the new origin is then stored for the next comparison.
                                _resultView.SetComparisonImage(_fusionBitmap, _resultOrigin, origin);
                                _resultOrigin = origin;
                                _resultView.SetRoi(null);
                                SetStatus(() => Locales.Translate("msg_render_done") + Locales.TranslateFormat(
                                    combinedCudaAlignment ? "timing_combined" : "timing_separate",
                                    info.AlignSeconds, info.FuseSeconds) + "  "
                                    + (registrationReused ? Locales.Translate("status_registration_reused") + "； " : "")
                                    + RegistrationSummary(registration) + "  [" + info.Device + "]");
                                OutputResult added = null;
                                if (savedPath != null) {
                                    var entry = new OutputResult { Path = savedPath, Origin = origin };
                                    added = entry;
                                    _outputList.Items.Add(entry);
                                    _outputList.SelectedItem = entry;
                                    _outputLabel.Text = Locales.TranslateFormat("label_output", _outputList.Items.Count);
                                } else if (saveError != null) {
                                    MessageBox.Show(this, Locales.Translate("msg_auto_save_failed") + "\n" + saveError,
                                        Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                int outputWidth = result.Width, outputHeight = result.Height;
                                AppendStatus(() => "  " + Locales.TranslateFormat("status_output_size", outputWidth, outputHeight));
                                double elapsed = renderClock.Elapsed.TotalSeconds;
                                // The status is built in layers: done message with timings,
                                // registration info and device, then the output size appended,
                                // then total time prefixed. The final factory is stored on the new
                                // output entry so selecting it later restores this status.
                                var completedStatus = _statusTextFactory;
                                SetStatus(() => Locales.TranslateFormat("timing_total", elapsed) + "  " + completedStatus());
                                if (added != null) added.StatusText = _statusTextFactory;
                            } else {
                                if (result != null) result.Dispose();
                                if (original != null) original.Dispose();
                                SetStatus(() => "");
                                if (rc != Engine.ErrCancelled) {
                                    MessageBox.Show(this, errorText, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                else {
                                    SetStatus(() => Locales.Translate("msg_cancelled"));
                                }
                            }
                        }));
                    }
                    catch {
                        if (result != null) result.Dispose();
                        if (original != null) original.Dispose();
                        throw;
                    }
                } catch (Exception ex) {
                    try {
                        BeginInvoke((Action)(() => {
                            if (!_closing) {
                                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }));
                    } catch { }
                } finally {
                    if (job != IntPtr.Zero) { Engine.lanvetia_job_free(job); }
                    try {
                        BeginInvoke((Action)(() => {
                            if (_closing) {
                                return;
                            }
                            _progress.Visible = false;
                            _btnRender.Enabled = true;
                            _btnCancel.Enabled = false;
                            _sourceView.Enabled = true;
                            _manualDustButton.Enabled = _stackPaths.Count > 0;
                        }));
                    } catch { }
                }
            });
            await _renderTask;
        }

        /// <summary>
        /// Maps the registration kind to a message. For kind 3 the scale ratio is shown as a
        /// percentage change (1.023 gives 2.3) together with the one-based reference frame. Any
        /// kind other than 1–4 is reported as registration skipped.
        /// </summary>
        private static string RegistrationSummary(Engine.RegistrationInfo info) {
            if (info.Kind == 4) {
                return Locales.Translate("status_fast_done");
            }
            if (info.Kind == 3) {
                return Locales.TranslateFormat("status_breathing_done", (info.ScaleRatio - 1.0) * 100.0, info.ReferenceIndex + 1);
            }
            if (info.Kind == 2) {
                return Locales.Translate("status_similarity_done");
            }
            if (info.Kind == 1) {
                return Locales.Translate("status_grid_done");
            }
            return Locales.Translate("status_registration_skipped");
        }

        /// <summary>
        /// Restores the status stored with the entry. If that entry is already the displayed
        /// result, nothing is reloaded. Otherwise the file is reopened, previewed, compared against
        /// the previous origin and made current. On failure, the current result is cleared and a
        /// warning is shown.
        /// </summary>
        private void ShowOutputResult() {
            UpdateOutputActions();
            if (_outputList.SelectedItem is not OutputResult item) return;
            if (item.StatusText != null) SetStatus(item.StatusText);
            if (_fusionBitmap != null && item.Path == _lastResultPath) return;
            try {
                NativeImage original = NativeImage.Open(item.Path);
                Bitmap display;
                try { display = original.Preview(); } catch { original.Dispose(); throw; }
                _resultView.SetComparisonImage(display, _resultOrigin, item.Origin);
                _resultView.SetRoi(null);
                ReplaceOriginalResult(original);
                _fusionBitmap = display;
                _lastResultPath = item.Path;
                _resultName = Path.GetFileNameWithoutExtension(item.Path);
                _resultOrigin = item.Origin;
            } catch (Exception ex) {
                _resultView.ClearImage();
                _fusionBitmap = null;
                ReplaceOriginalResult(null);
                _lastResultPath = null;
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns null both when nothing is selected and when the selected file no longer exists,
        /// so the output buttons turn off after an outside deletion.
        /// </summary>
        private string SelectedOutputPath() {
            if (_outputList.SelectedItem is not OutputResult item || !File.Exists(item.Path)) return null;
            return Path.GetFullPath(item.Path);
        }

        private void UpdateOutputActions() {
            bool enabled = SelectedOutputPath() != null;
            _btnOpenOutputFolder.Enabled = enabled;
            _btnCalibrate.Enabled = enabled;
        }

        /// <summary>
        /// Asks Windows Explorer to open the folder with the file selected; the path is quoted so
        /// spaces survive.
        /// </summary>
        private void OpenOutputFolder() {
            string path = SelectedOutputPath();
            if (path == null) { UpdateOutputActions(); return; }
            try {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select," + RawTherapeeConverter.QuoteArgument(path))
                    { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Launches the calibrator executable from a subfolder of the application directory with
        /// the selected file as its quoted argument. If the executable is missing, a not-found
        /// error is shown instead.
        /// </summary>
        private void CalibrateOutput() {
            string path = SelectedOutputPath();
            if (path == null) { UpdateOutputActions(); return; }
            try {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "ScaleBar", "ScaleBarApp.exe");
                if (!File.Exists(exe)) {
                    throw new FileNotFoundException(Locales.Translate("msg_calibrator_missing"), exe);
                }
                Process.Start(new ProcessStartInfo(exe, RawTherapeeConverter.QuoteArgument(path)) {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected output file from disk and removes its entry, then selects the entry
        /// now at the same position (or the last one) and shows it. Opened from the result view
        /// with no selection, it only clears the displayed result. If the delete throws, nothing
        /// else changes.
        /// </summary>
        private void DeleteOutputResult() {
            var item = _outputList.SelectedItem as OutputResult;
            int deletedIndex = _outputList.SelectedIndex;
            try {
                if (item != null) {
                    File.Delete(item.Path);
                }
                _resultView.ClearImage();
                _fusionBitmap = null;
                ReplaceOriginalResult(null);
                _lastResultPath = null;
                _resultName = null;
                _resultOrigin = Point.Empty;
                if (item != null) {
                    _outputList.Items.Remove(item);
                }
                if (_outputList.Items.Count > 0) {
                    _outputList.SelectedIndex = Math.Max(0, Math.Min(deletedIndex, _outputList.Items.Count - 1));
                    ShowOutputResult();
                }
                _outputLabel.Text = Locales.TranslateFormat("label_output", _outputList.Items.Count);
                UpdateOutputActions();
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Works on the handle returned by Retain, released when the block ends, rather than on
        /// `_fusionImage`, which other actions may replace while the dialog is open. FilterIndex is
        /// 1-based in SaveFileDialog, hence the +1 on the format's index. The default name is the
        /// last result's name or "WS_result".
        /// </summary>
        private void SaveResult() {
            if (_fusionImage == null) { MessageBox.Show(this, Locales.Translate("msg_no_result"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (NativeImage image = _fusionImage.Retain())
            using (var dlg = new SaveFileDialog {
                Title = Locales.Translate("save_title"), FileName = _resultName ?? "WS_result",
                InitialDirectory = string.IsNullOrEmpty(_lastResultPath) ? null : Path.GetDirectoryName(_lastResultPath),
                Filter = OutputFiles.Filter, FilterIndex = OutputFiles.FilterIndex(_preferences.OutputFormat) + 1,
                DefaultExt = OutputFiles.Extension(_preferences.OutputFormat), AddExtension = true, OverwritePrompt = true
            }) {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    try { OutputFiles.Save(image, dlg.FileName); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            }
        }

        /// <summary>
        /// Keys are checked in priority order. Delete in the source view removes selected dust only
        /// if there is some. Escape there leaves manual dust mode. In the file list, Ctrl+A selects
        /// all under the guard (so no per-item previews) and Delete removes the selection from the
        /// stack. Any other Escape cancels a running job.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (_sourceView.ContainsFocus && keyData == Keys.Delete && _sourceView.DeleteSelectedDust()) return true;
            if (_sourceView.ContainsFocus && keyData == Keys.Escape && _manualDustButton.Checked) { _manualDustButton.Checked = false; return true; }
            if (_fileList.ContainsFocus) {
                if (keyData == (Keys.Control | Keys.A)) {
                    _syncingSources = true;
                    _fileList.BeginUpdate();
                    try {
                        for (int i = 0; i < _fileList.Items.Count; ++i) {
                            _fileList.SetSelected(i, true);
                        }
                    }
                    finally {
                        _fileList.EndUpdate();
                        _syncingSources = false;
                    }
                    return true;
                }
                if (keyData == Keys.Delete) {
                    DeleteSourceImages(false);
                    return true;
                }
            }
            if (keyData == Keys.Escape && _renderTask != null && !_renderTask.IsCompleted) { CancelRender(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
