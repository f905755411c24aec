/*
 * Main window that turns a list of image files into one fused result through the native engine,
 * shows source frames and the result side by side, and keeps a list of saved outputs. Loading,
 * sorting and filtering fill _stackPaths, whose indices are shared by the file list, the frame
 * slider and ShowSourceFrame. StartRenderAsync and StartBatch run engine jobs on the thread pool
 * and publish _renderTask so other commands refuse to start; results come back to the UI thread
 * through BeginInvoke. The shown result is held twice, as the native image _fusionImage and the
 * preview _fusionBitmap, and both are replaced together when a render ends or an output is
 * selected. Retouch mode paints from an aligned frame or another result onto that image, up to ten
 * strokes before a checkpoint is saved, and every change of stack or shown result first goes
 * through FinishRetouchForChange, which can veto it. Version counters and sync flags stop late
 * previews and echoed control events from undoing newer state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cli;

namespace LANVETIA.App
{
    /// <summary>
    /// Background tasks work on values copied before they start and otherwise read only _closing,
    /// the preview version counter, the preview gate and the cancel flag; control updates from them
    /// are posted back with BeginInvoke.
    /// </summary>
    internal class MainWindow : Form
    {
        /// <summary>
        /// Compared against Path.GetExtension after ToLowerInvariant, so entries must stay lower
        /// case; the same list filters both the interactive stack and batch folders.
        /// </summary>
        private static readonly string[] StackExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };
        private readonly Icon _applicationIcon;
        private MagnifierView _sourceView, _resultView;
        private TrackBar _sourceSlider;
        private Label _sourceInfo;
        private RadioButton _rbPmax, _rbDmap;
        private CheckBox _cbGpu;
        private GroupBox _sensorGroup;
        private CheckBox _sensorCheck, _manualDustButton;
        private readonly AppearanceSettings _preferences;
        private CheckBox _fastCheck, _autoCropCheck;
        private Label _sensorLabel, _sequenceWarning;
        private ListBox _fileList, _outputList;
        private Label _sourceImagesLabel, _outputLabel;
        private CheckBox _btnSourceOrder;
        private Button _btnReset, _btnCancel, _btnRender, _btnOpenOutputFolder, _btnCalibrate, _btnAutoRetouch;
        private Label _statusGpu;
        private ToolStripProgressBar _progress;
        private ToolStripStatusLabel _statusText;
        private Label _resultZoomLabel;
        /// <summary>
        /// _fusionBitmap is the preview drawn in the result view and _fusionImage the full native
        /// result behind it; they change together, and _fusionImage is owned by this window and
        /// swapped only through ReplaceOriginalResult, which disposes the old one.
        /// </summary>
        private Bitmap _fusionBitmap;
        private NativeImage _fusionImage;
        /// <summary>
        /// Alignment data for the shown result, required before retouch can load frames in the
        /// result's geometry; cleared whenever the result is cleared.
        /// </summary>
        private ResultAlignment _resultAlignment;
        /// <summary>
        /// _lastResultPath names the file of the result now shown, or null if it was never saved;
        /// ShowOutputResult uses it to skip reloading, and the save dialog and retouch checkpoints
        /// use its folder. _resultName is the default file name when saving.
        /// </summary>
        private string _lastResultPath, _resultName;
        /// <summary>
        /// Top-left of the engine's output rectangle for the shown result, read from
        /// lanvetia_job_get_output_rect; handed to the result view when results change and used as
        /// the base of the retouch viewport centre.
        /// </summary>
        private Point _resultOrigin;
        private System.Windows.Forms.Timer _statusTimer;
        /// <summary>
        /// Frame paths in stack order; an index here is the same index in _fileList and on
        /// _sourceSlider whenever the sources show frames.
        /// </summary>
        private readonly List<string> _stackPaths = new List<string>();
        /// <summary>
        /// Holds 0 or 1 and is passed by ref to the engine so a running job sees cancellation;
        /// written with Volatile.Write from the UI and reset to 0 before each render or batch.
        /// </summary>
        private int _cancelFlag;
        /// <summary>
        /// Non-null and incomplete while a render or batch runs; drag and drop, folder loading,
        /// several menu items and settings dialogs check it and do nothing during a run.
        /// </summary>
        private Task _renderTask;
        /// <summary>
        /// Volatile because worker tasks and engine progress callbacks read it to drop late work
        /// once closing has begun.
        /// </summary>
        private volatile bool _closing;
        /// <summary>
        /// _closeReady lets the second Close call pass straight to the base handler; _closeTimedOut
        /// records that some task outlived the close wait, so OnFormClosed skips engine shutdown.
        /// </summary>
        private bool _closeReady;
        private bool _closeTimedOut;
        /// <summary>
        /// Tracks whether _stackPaths is currently reversed; the order toggle compares its Checked
        /// state with this to tell a user click from a programmatic reset.
        /// </summary>
        private bool _sourceOrderReverse;
        /// <summary>
        /// Set while code changes the file list, slider or result chooser itself, so their change
        /// handlers return instead of loading the same frame again or bouncing the selection back.
        /// </summary>
        private bool _syncingSources;
        /// <summary>
        /// Running preview loads; OnFormClosing waits on a snapshot of this set. The gate below
        /// lets only one preview decode run at a time.
        /// </summary>
        private readonly HashSet<Task> _previewTasks = new HashSet<Task>();
        private readonly SemaphoreSlim _previewGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Bumped for every preview request and for any change that makes pending previews stale; a
        /// load is shown only if the number is unchanged when it completes.
        /// </summary>
        private int _sourcePreviewVersion;
        /// <summary>
        /// Bumped each time the stack list is rebuilt; a render keeps the value it started with, so
        /// sensor marks from an older stack are not drawn on new frames.
        /// </summary>
        private int _sourceStackVersion;
        /// <summary>
        /// Dust and hot-pixel counts from the last render with detection on, shown by
        /// UpdateSensorLabel and zeroed by ClearSensorMarks.
        /// </summary>
        private int _detectedDust;
        private int _detectedHot;
        private SplitContainer _mainSplit, _viewSplit;
        private TableLayoutPanel _rightPanel, _statusGrid;
        private Panel _buttonsPanel;
        /// <summary>
        /// Row heights, control heights and widths in 96-dpi units, registered while building and
        /// multiplied by the current scale in ApplyDpiMetrics; entries are never removed.
        /// </summary>
        private readonly List<KeyValuePair<RowStyle, int>> _absoluteRows = new List<KeyValuePair<RowStyle, int>>();
        private readonly List<KeyValuePair<Control, int>> _fixedHeights = new List<KeyValuePair<Control, int>>();
        private readonly List<KeyValuePair<Control, int>> _fixedWidths = new List<KeyValuePair<Control, int>>();
        /// <summary>
        /// dpi / 96 from the last ApplyDpiMetrics call, read by handlers that size controls later,
        /// such as the right pane height, the render buttons and the retouch layout.
        /// </summary>
        private float _currentDpiScale = 1f;
        /// <summary>
        /// False until the first ApplyDpiMetrics pass, which also centres the window on the work
        /// area.
        /// </summary>
        private bool _dpiMetricsApplied;
        private readonly ToolTip _helpTips = new ToolTip();
        /// <summary>
        /// Processor count minus two, kept between 1 and 16: 8 logical processors give 6, 2 give 1,
        /// 32 give 16. ApplyDeviceThreadDefault replaces it with the full processor count when the
        /// engine's device is not CUDA.
        /// </summary>
        private int _threadCount = Math.Max(1, Math.Min(16, Environment.ProcessorCount - 2));
        private CheckBox _retouchButton;
        private Label _retouchCount;
        private Label _radiusValue, _featherValue;
        private TrackBar _radiusSlider, _featherSlider;
        private ComboBox _retouchSourceKind, _retouchSourceResult, _retouchFormat;
        private Button _retouchUndo, _retouchRetry, _retouchActualSize;
        private TableLayoutPanel _retouchTools, _imagePanel;
        private FlowLayoutPanel _retouchHeader;
        /// <summary>
        /// The status text is kept as a function, not a string, so SetLanguage can rebuild it in
        /// the new language and output items can store and replay it.
        /// </summary>
        private Func<string> _statusTextFactory = () => Locales.Translate("msg_no_stack");
        /// <summary>
        /// Shared zoom of the linked source and result views in retouch mode; _retouchCenter holds
        /// their shared centre in world coordinates.
        /// </summary>
        private double _retouchZoom = 1;
        /// <summary>
        /// Open retouch session over the shown result, or null; it survives leaving retouch mode
        /// and is disposed only by DisposeRetouch or Dispose.
        /// </summary>
        private RetouchSession _retouch;
        /// <summary>
        /// File written by the last checkpoint of this session; later checkpoints overwrite it
        /// while the chosen format matches its extension.
        /// </summary>
        private string _retouchPath;
        /// <summary>
        /// Aligned source image handed to the session; owned here and disposed by
        /// ReleaseRetouchSource.
        /// </summary>
        private NativeImage _retouchSource;
        /// <summary>
        /// True only after ShowRetouchSource has installed a source; painting and hover previews
        /// need it.
        /// </summary>
        private bool _retouchReady;
        /// <summary>
        /// Set while code changes the retouch toggle or combo items, so ToggleRetouch and the
        /// source-kind handler ignore those changes.
        /// </summary>
        private bool _changingRetouch;
        /// <summary>
        /// _savingRetouch marks a checkpoint write in progress and counts as busy in
        /// UpdateRetouchState; _selectingRetouchOutput stops ShowOutputResult from reacting to
        /// selections made by code.
        /// </summary>
        private bool _savingRetouch;
        private bool _selectingRetouchOutput;
        /// <summary>
        /// _retouchViewsLinked is true between BeginRetouchComparison and EndRetouchComparison; the
        /// two flags after it stop the views' change events from feeding back into viewport and
        /// layout updates.
        /// </summary>
        private bool _retouchViewsLinked;
        private bool _syncingRetouchViews;
        private bool _layingOutRetouchViews;
        private PointF _retouchCenter;
        /// <summary>
        /// Splitter position from before retouch mode, restored by EndRetouchComparison.
        /// </summary>
        private int _retouchPreviousSplit;

        /// <summary>
        /// Preferences are loaded and exported before any engine call, and the palette is set
        /// before controls are built so they take the chosen theme's colours.
        /// RestoreDevicePreference must come before ApplyDeviceThreadDefault, because the thread
        /// default depends on the selected device kind. The timer then refreshes the device text
        /// and output buttons every two seconds.
        /// </summary>
        public MainWindow()
        {
            _preferences = AppearanceSettings.LoadDefault();
            _preferences.ExportCacheDirectory();
            _preferences.ExportGpuMode();
            DarkTheme.SetPalette(_preferences.LightTheme);
            Text = Locales.Translate("app_title");
            _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = _applicationIcon;
            Font = DarkTheme.UiFont();
            // Automatic scaling is off because ApplyDpiMetrics rescales the tracked sizes itself.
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
            _statusTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _statusTimer.Tick += UpdateDynamicStatus;
            _statusTimer.Start();
        }
        /// <summary>
        /// WM_DPICHANGED (0x02E0) rescales the layout, as DpiDialog does; Mono's Forms has no
        /// DpiChanged event.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x02E0) ApplyDpiMetrics();
        }
        /// <summary>
        /// The retouch session and its source are disposed before the base class tears down the
        /// controls; the icon and tooltip component are released after.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _retouch != null) { _retouch.Dispose(); _retouch = null; }
            if (disposing && _retouchSource != null) { _retouchSource.Dispose(); _retouchSource = null; }
            base.Dispose(disposing);
            if (disposing && _applicationIcon != null)
                _applicationIcon.Dispose();
            if (disposing)
                _helpTips.Dispose();
        }
        private void ShowContact()
        {
            // English gets its own dialog; every other language uses the default one.
            if (Locales.Lang == "en")
            {
                using (var dialog = ContactDialog.CreateEnglish(Font))
                    dialog.ShowDialog(this);
                return;
            }
            using (var dialog = ContactDialog.Create(Font))
                dialog.ShowDialog(this);
        }
        /// <summary>
        /// Picks one of three texts: manual spots with detection on, including detected counts;
        /// manual spots while detection is off; or detected counts alone when no spot was placed by
        /// hand. Returns early if the label has not been built yet.
        /// </summary>
        private void UpdateSensorLabel()
        {
            if (_sensorLabel == null) return;
            // The snapshot holds three floats per spot, so 6 values mean 2 spots.
            int manual = _sourceView.ManualDustSnapshot().Length / 3;
            _sensorLabel.Text = manual > 0
                ? (_sensorCheck.Checked
                    ? Locales.FormatTranslated("manual_dust_count", manual, _detectedDust, _detectedHot)
                    : Locales.FormatTranslated("manual_dust_paused", manual))
                : Locales.FormatTranslated("sensor_count_fmt", _detectedDust, _detectedHot);
        }
        /// <summary>
        /// Removes the marks drawn on the source view and zeroes the counts, so the label falls
        /// back to zero detections.
        /// </summary>
        private void ClearSensorMarks()
        {
            _sourceView.SetSensorMarks(null);
            _detectedDust = _detectedHot = 0;
            UpdateSensorLabel();
        }
        /// <summary>
        /// The first DPI pass waits for a window handle, since Native.WindowDpi reads the DPI of
        /// that handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!_dpiMetricsApplied) ApplyDpiMetrics();
        }
        /// <summary>
        /// Keeps the RowStyle object itself with its 96-dpi height, so later rescaling changes the
        /// live row.
        /// </summary>
        private void TrackRow(TableLayoutPanel panel, int index, int logicalHeight)
        {
            _absoluteRows.Add(new KeyValuePair<RowStyle, int>(panel.RowStyles[index], logicalHeight));
        }
        private void TrackHeight(Control control, int logicalHeight)
        {
            _fixedHeights.Add(new KeyValuePair<Control, int>(control, logicalHeight));
        }
        private void TrackWidth(Control control, int logicalWidth)
        {
            _fixedWidths.Add(new KeyValuePair<Control, int>(control, logicalWidth));
        }
        /// <summary>
        /// Uses this window's DPI and the working area of the screen it is on.
        /// </summary>
        private void ApplyDpiMetrics()
        {
            ApplyDpiMetrics(Native.WindowDpi(Handle), Screen.FromControl(this).WorkingArea);
        }
        /// <summary>
        /// Rescales every size tracked in 96-dpi units, then fits the right pane to the widest of
        /// its texts and gives the rest to the image views. ClientSize is capped by the work area.
        /// SplitContainer positions are set inside the suspended layout and again after it resumes,
        /// because ResumeLayout can change the widths they depend on.
        /// </summary>
        internal void ApplyDpiMetrics(int dpi, Rectangle wa)
        {
            // At 144 dpi the scale is 1.5, so the 1400 by 900 default becomes 2100 by 1350 before
            // capping.
            float scale = dpi / 96f; _currentDpiScale = scale; int reserved = 0;
            SuspendLayout();
            try
            {
                // chrome and border are the window's non-client width and height, taken off the
                // work area so the whole frame fits: a 1920-wide area with 16 px of chrome allows
                // at most 1896 client pixels, keeping 8 px spare.
                int chrome = Math.Max(0, Width - ClientSize.Width), border = Math.Max(0, Height - ClientSize.Height);
                ClientSize = new Size(Math.Min((int)(1400 * scale), Math.Max(100, wa.Width - chrome - 8)),
                                      Math.Min((int)(900 * scale), Math.Max(100, wa.Height - border - 8)));
                // The minimum size scales too but never exceeds the work area.
                MinimumSize = new Size(Math.Min((int)(1000 * scale), wa.Width), Math.Min((int)(640 * scale), wa.Height));
                foreach (var item in _absoluteRows)
                    item.Key.Height = (int)(item.Value * scale);
                foreach (var item in _fixedHeights)
                    item.Key.Height = (int)(item.Value * scale);
                foreach (var item in _fixedWidths)
                    item.Key.Width = (int)(item.Value * scale);
                // Only set when the split is wide enough to hold the value, keeping the distance
                // inside the container.
                if (_viewSplit.Width > (int)(300 * scale) + 4)
                    _viewSplit.SplitterDistance = (int)(300 * scale);
                using (Graphics g = CreateGraphics())
                {
                    Font font = _statusGpu.Font ?? DarkTheme.StatusFont();
                    // Status row height is the measured height of "Ag" in the status font plus 6
                    // scaled pixels.
                    int statusHeight = TextRenderer.MeasureText(g, "Ag", font).Height + (int)(6 * scale);
                    _statusGrid.RowStyles[1].Height = statusHeight;
                    int footerHeight = statusHeight + (int)(44 * scale);
                    // The footer row only grows here; a larger height set earlier is kept.
                    if (_rightPanel.RowStyles[3].Height < footerHeight) _rightPanel.RowStyles[3].Height = footerHeight;
                    // The right pane must fit the longest of: the device text, 304 scaled pixels,
                    // the three render buttons, the sensor row with its check box, manual button,
                    // margins and paddings, and the two footer buttons.
                    int panelWidth = Math.Max(TextRenderer.MeasureText(g, GpuStatusText(), font).Width + (int)(14 * scale), (int)(304 * scale));
                    panelWidth = Math.Max(panelWidth, RenderButtonsMinimumWidth(scale));
                    int manual = TextRenderer.MeasureText(g, _manualDustButton.Text, _manualDustButton.Font).Width + (int)(24 * scale);
                    int sensor = _sensorCheck.GetPreferredSize(Size.Empty).Width + manual + _sensorCheck.Margin.Horizontal + _manualDustButton.Margin.Horizontal + _sensorGroup.Padding.Horizontal + _sensorGroup.Parent.Padding.Horizontal + _sensorGroup.Parent.Margin.Horizontal;
                    panelWidth = Math.Max(panelWidth, sensor);
                    int footer = TextRenderer.MeasureText(_btnOpenOutputFolder.Text, _btnOpenOutputFolder.Font).Width + TextRenderer.MeasureText(_btnCalibrate.Text, _btnCalibrate.Font).Width + (int)(72 * scale);
                    panelWidth = Math.Max(panelWidth, footer);
                    _rightPanel.MinimumSize = new Size(panelWidth, 0);
                    // The reserved width is the pane plus a vertical scroll bar, but it leaves at
                    // least 180 scaled pixels to the views and is never below 100.
                    int max = Math.Min(panelWidth + SystemInformation.VerticalScrollBarWidth, Math.Max(100, _mainSplit.Width - (int)(180 * scale)));
                    reserved = max;
                    _mainSplit.Panel2MinSize = max; _rightPanel.Height = Math.Max((int)(640 * scale), _rightPanel.Parent.ClientSize.Height);
                    // The splitter goes where the reserved width begins; it is set only when that
                    // position is positive and the split is wider than the pane.
                    int desired = Math.Min(ClientSize.Width, _mainSplit.Width) - max - _mainSplit.SplitterWidth;
                    if (desired >= 1 && _mainSplit.Width > panelWidth + 4) _mainSplit.SplitterDistance = desired;
                }
            }
            finally { ResumeLayout(true); }
            // Applied again after layout has resumed, since the split's width may have changed: a
            // 1400-wide split with 330 reserved and a 2-pixel splitter gets distance 1068.
            if (reserved > 0 && _mainSplit.Width > reserved + _mainSplit.SplitterWidth)
                _mainSplit.SplitterDistance = _mainSplit.Width - reserved - _mainSplit.SplitterWidth;
            if (_viewSplit.Width > 8)
                _viewSplit.SplitterDistance = Math.Min((int)(300 * scale), (_viewSplit.Width - _viewSplit.SplitterWidth) / 2);
            using (Graphics g = CreateGraphics())
            {
                // The manual dust button is sized from its text, which depends on the language.
                _manualDustButton.AutoSize = false;
                _manualDustButton.Width = TextRenderer.MeasureText(g, _manualDustButton.Text, _manualDustButton.Font).Width + (int)(24 * scale);
                _btnSourceOrder.Width = Math.Max((int)(88 * scale), TextRenderer.MeasureText(g, _btnSourceOrder.Text, _btnSourceOrder.Font).Width + (int)(24 * scale));
                _sourceImagesLabel.Width = TextRenderer.MeasureText(g, _sourceImagesLabel.Text, _sourceImagesLabel.Font).Width + (int)(6 * scale);
                _outputLabel.Width = TextRenderer.MeasureText(g, _outputLabel.Text, _outputLabel.Font).Width + (int)(6 * scale);
                LayoutRenderButtons(scale);
                LayoutRetouch();
            }
            // The first pass also centres the window on the work area, since the size chosen here
            // differs from the one set in the constructor.
            if (!_dpiMetricsApplied)
            {
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
                _dpiMetricsApplied = true;
            }
        }
        /// <summary>
        /// For any device other than CUDA the thread count becomes all logical processors,
        /// replacing a count chosen earlier in the thread dialog; with CUDA it is left as it is.
        /// </summary>
        private void ApplyDeviceThreadDefault()
        {
            if (Engine.lanvetia_device_kind() != Engine.DeviceCuda)
            {
                _threadCount = Math.Max(1, Environment.ProcessorCount);
            }
        }
        /// <summary>
        /// Closing runs in two passes. The first cancels the close, signals cancellation, waits up
        /// to 20 seconds for preview and render tasks, clears the registration cache off the UI
        /// thread, then calls Close again; the second pass sees _closeReady and closes for real.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            if (_closeReady) { base.OnFormClosing(e); return; }
            base.OnFormClosing(e);
            // If another handler already cancelled, the window stays open and nothing is stopped.
            if (e.Cancel) return;
            e.Cancel = true;
            // Further close requests while the first pass is waiting are swallowed.
            if (_closing) return;
            // Unsaved retouch strokes are checkpointed first; if that save fails the close is
            // abandoned with _closing still false, so the user can try again.
            if (!FinishRetouchForChange()) return;
            _closing = true;
            try
            {
                // Stops a running render or batch at its next check of the flag.
                Volatile.Write(ref _cancelFlag, 1);
                _statusTimer.Stop();
                // Disabling the form blocks input while the awaits below keep the message loop
                // running.
                Enabled = false;
                SetStatus(() => Locales.Translate("status_closing"));
                // A copy, because each preview task removes itself from the set when it finishes.
                var pending = _previewTasks.ToList();
                if (_renderTask != null) pending.Add(_renderTask);
                if (pending.Count > 0)
                {
                    // Returns when all tasks end or after 20 seconds, whichever comes first; task
                    // faults are ignored here.
                    try { await Task.WhenAny(Task.WhenAll(pending), Task.Delay(20000)); }
                    catch (Exception) { }
                    // Tasks still running after the wait make OnFormClosed skip engine shutdown.
                    _closeTimedOut = pending.Any(t => !t.IsCompleted);
                }
                await Task.Run(() => Engine.lanvetia_clear_registration_cache());
            }
            finally
            {
                _closeReady = true;
                // Mono's Forms ignores WM_CLOSE on a disabled form, so the window is enabled again.
                Enabled = true;
                Close();
            }
        }
        /// <summary>
        /// Drops the images, then ends the process from a foreground thread: engine shutdown,
        /// skipped after a timed-out close and with errors ignored, a 200 ms pause, then
        /// Environment.Exit(0). Being a foreground thread, it keeps the process alive until it has
        /// run.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _statusTimer.Dispose();
            _sourceView.ClearImage();
            _resultView.ClearImage();
            _fusionBitmap = null;
            ReplaceOriginalResult(null);
            base.OnFormClosed(e);
            new System.Threading.Thread(() =>
            {
                if (!_closeTimedOut) { try { Engine.lanvetia_engine_shutdown(); } catch (Exception) { } }
                System.Threading.Thread.Sleep(200);
                Environment.Exit(0);
            }) { IsBackground = false, Name = "lanvetia-exit" }.Start();
        }
        /// <summary>
        /// Builds the File, Tools, Settings and Help menus. Items that must not run during a render
        /// are disabled each time their menu opens, and the handlers of most of them check
        /// _renderTask again.
        /// </summary>
        private void BuildMenu()
        {
            var menu = new MenuStrip { BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.TextBright, Renderer = new DarkMenuRenderer(), Font = DarkTheme.UiFont() };
            var file = new ToolStripMenuItem(Locales.Translate("menu_file"));
            var open = new ToolStripMenuItem(Locales.Translate("action_open_folder"), null, (s, e) => OpenFolderDialog()) { ShortcutKeys = Keys.Control | Keys.O };
            var save = new ToolStripMenuItem(Locales.Translate("action_save"), null, (s, e) => SaveResult()) { ShortcutKeys = Keys.Control | Keys.S };
            var clear = new ToolStripMenuItem(Locales.Translate("action_clear_stack"), null, (s, e) => ClearStack());
            var exit = new ToolStripMenuItem(Locales.Translate("action_exit"), null, (s, e) => Close());
            file.DropDownItems.Add(open); file.DropDownItems.Add(save); file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(clear); file.DropDownItems.Add(new ToolStripSeparator()); file.DropDownItems.Add(exit);
            var functions = new ToolStripMenuItem(Locales.Translate("menu_tools"));
            functions.DropDownItems.Add(Locales.Translate("auto_retouch_standalone"), null, (s, e) => ShowAutoRetouch());
            functions.DropDownItems.Add(Locales.Translate("action_batch_process"), null, (s, e) => ShowBatchDialog());
            // Raw conversion refuses to open while a render or batch runs.
            var rawConversion = functions.DropDownItems.Add(Locales.Translate("action_raw_conversion"), null, (s, e) =>
            {
                if (_renderTask != null && !_renderTask.IsCompleted) return;
                using (var dialog = new RawConversionDialog()) dialog.ShowDialog(this);
            });
            functions.DropDownOpening += (s, e) => rawConversion.Enabled = _renderTask == null || _renderTask.IsCompleted;
            var settings = new ToolStripMenuItem(Locales.Translate("menu_settings"));
            var language = new ToolStripMenuItem(Locales.Translate("menu_language"));
            var langEn = new ToolStripMenuItem(Locales.Translate("action_lang_en")) { Checked = Locales.Lang == "en" };
            var langZh = new ToolStripMenuItem(Locales.Translate("action_lang_zh")) { Checked = Locales.Lang != "en" };
            // Check marks are read back from Locales.Lang after SetLanguage, so a failed save
            // leaves them as they were.
            langEn.Click += (s, e) => { SetLanguage("en"); langEn.Checked = Locales.Lang == "en"; langZh.Checked = !langEn.Checked; };
            langZh.Click += (s, e) => { SetLanguage("zh"); langZh.Checked = Locales.Lang != "en"; langEn.Checked = !langZh.Checked; };
            language.DropDownItems.Add(langEn); language.DropDownItems.Add(langZh);
            settings.DropDownItems.Add(language);
            settings.DropDownItems.Add(Locales.Translate("action_gpu_settings"), null, (s, e) => ShowDeviceSettings());
            var gpuMode = settings.DropDownItems.Add(Locales.Translate("gpu_mode_settings"), null, (s, e) => ShowGpuModeSettings());
            settings.DropDownOpening += (s, e) => gpuMode.Enabled = _renderTask == null || _renderTask.IsCompleted;
            settings.DropDownItems.Add(Locales.Translate("action_thread_settings"), null, (s, e) => ShowThreadSettings());
            settings.DropDownItems.Add(Locales.Translate("image_settings"), null, (s, e) => ShowImageSettings());
            AddQualitySetting(settings, "quality_chroma", true);
            AddQualitySetting(settings, "quality_edges", false);
            var theme = new ToolStripMenuItem(Locales.Translate("interface_colors"));
            var light = new ToolStripMenuItem(Locales.Translate("theme_light")) { Checked = _preferences.LightTheme };
            var dark = new ToolStripMenuItem(Locales.Translate("theme_dark")) { Checked = !_preferences.LightTheme };
            // Same pattern for the theme: the marks follow _preferences.LightTheme, which
            // SetInterfaceTheme restores on failure.
            light.Click += (s, e) => { SetInterfaceTheme(true); light.Checked = _preferences.LightTheme; dark.Checked = !_preferences.LightTheme; };
            dark.Click += (s, e) => { SetInterfaceTheme(false); light.Checked = _preferences.LightTheme; dark.Checked = !_preferences.LightTheme; };
            theme.DropDownItems.AddRange(new ToolStripItem[] { light, dark });
            settings.DropDownItems.Add(theme);
            var cacheSettings = settings.DropDownItems.Add(Locales.Translate("cache_settings"), null, (s, e) => ShowCacheSettings());
            settings.DropDownOpening += (s, e) => cacheSettings.Enabled = _renderTask == null || _renderTask.IsCompleted;
            var help = new ToolStripMenuItem(Locales.Translate("menu_help"));
            help.DropDownItems.Add(Locales.Translate("action_env_info"), null, (s, e) => ShowEnvInfo());
            help.DropDownItems.Add(Locales.Translate("action_contact"), null, (s, e) => ShowContact());
            help.DropDownItems.Add(new ToolStripSeparator());
            // Opens a web page chosen by language through the shell; a failure is shown as an
            // error box.
            help.DropDownItems.Add(Locales.Translate("action_check_updates"), null, (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo(Locales.Lang == "en" ? "https://www.stacker-vendor.example/" : "https://cn.stacker-vendor.example/") { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            });
            help.DropDownItems.Add(Locales.Translate("action_about"), null, (s, e) => MessageBox.Show(this, Locales.Translate("about_text"), Locales.Translate("about_title"), MessageBoxButtons.OK, MessageBoxIcon.Information));
            foreach (ToolStripMenuItem item in new[] { file, functions, settings, help })
            {
                item.ForeColor = DarkTheme.TextBright;
                menu.Items.Add(item);
            }
            // The strip becomes the form's main menu and is added before the split container.
            MainMenuStrip = menu; Controls.Add(menu);
        }
        private void ShowAutoRetouch()
        {
            using (var dialog = new AutoRetouchWindow())
                dialog.ShowDialog(this);
        }

        /// <summary>
        /// Builds the two-pane layout: the left pane holds the retouch header, the retouch tool row
        /// and the source and result views; the right pane, fixed in width when the window resizes,
        /// holds options, lists and status in a scrolling panel.
        /// </summary>
        private void BuildLayout()
        {
            var mainSplit = new SplitContainer { Size = ClientSize, Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel2, Panel2MinSize = 320, SplitterDistance = Math.Max(600, ClientSize.Width - 340), SplitterWidth = 2, BackColor = DarkTheme.WindowBg };
            _mainSplit = mainSplit;
            var viewSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 300, SplitterWidth = 2, BackColor = DarkTheme.WindowBg };
            _viewSplit = viewSplit;
            viewSplit.Panel1.Controls.Add(BuildImagePanel(true));
            viewSplit.Panel2.Controls.Add(BuildImagePanel(false));
            // Row 0 is the retouch header, row 1 the retouch tools with height 0 until
            // LayoutRetouch shows them, row 2 the two image views.
            var comparison = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Margin = Padding.Empty };
            comparison.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            comparison.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            comparison.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            comparison.Controls.Add(BuildRetouchHeader(comparison), 0, 0);
            comparison.Controls.Add(viewSplit, 0, 2);
            mainSplit.Panel1.Controls.Add(comparison);
            // The content is docked to the top with a height of at least 640 scaled pixels, so the
            // panel scrolls when the window is shorter and stretches when it is taller.
            var rightScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var rightContent = BuildRightPanel();
            rightContent.Dock = DockStyle.Top;
            rightScroll.Controls.Add(rightContent);
            mainSplit.Panel2.Controls.Add(rightScroll);
            rightScroll.ClientSizeChanged += (s, e) =>
            {
                rightContent.Height = Math.Max((int)(640 * _currentDpiScale), rightScroll.ClientSize.Height);
            };
            var statusBar = new StatusStrip { BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.Text, SizingGrip = false, ShowItemToolTips = true };
            _statusText = new ToolStripStatusLabel(Locales.Translate("msg_no_stack")) { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = DarkTheme.Text };
            _progress = new ToolStripProgressBar { Width = 260, Visible = false };
            statusBar.Items.Add(_statusText); statusBar.Items.Add(_progress);
            // BringToFront puts the filling split first in z-order, so it is docked last and takes
            // only the space left by the menu and status bar.
            Controls.Add(mainSplit); Controls.Add(statusBar); mainSplit.BringToFront();
        }

        /// <summary>
        /// Builds a captioned viewer with a footer; the source variant gets a frame counter and
        /// slider, the result variant a zoom label. It stores the viewer and footer controls in the
        /// matching fields.
        /// </summary>
        private Control BuildImagePanel(bool isSource)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = DarkTheme.WindowBg, ColumnCount = 1, RowCount = 3 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            TrackRow(panel, 0, 25);
            TrackRow(panel, 2, 40);
            var caption = new Label { Dock = DockStyle.Fill, Text = Locales.Translate(isSource ? "source_title" : "result_title"), BackColor = DarkTheme.TitleBg, ForeColor = ColorTranslator.FromHtml("#aaa"), TextAlign = ContentAlignment.MiddleLeft, Font = DarkTheme.UiFont() };
            var viewer = new MagnifierView { Dock = DockStyle.Fill, Hint = Locales.Translate(isSource ? "drag_hint" : "result_hint") };
            var footerPanel = new Panel { Dock = DockStyle.Fill, BackColor = ColorTranslator.FromHtml("#2a2a2a") };
            // Placeholder counter until a stack is loaded.
            var leftInfo = new Label { Text = "-- / --", Width = 60, TextAlign = ContentAlignment.MiddleCenter, ForeColor = DarkTheme.Text, Font = DarkTheme.UiFont(), Left = 10, Top = 10, Height = 20 };
            Label zoom = null;
            TrackBar slider = null;
            if (isSource)
            {
                _sourceView = viewer; _sourceInfo = leftInfo;
                // Maximum 0 and disabled until RefreshFileList sets the range from the stack size.
                slider = new TrackBar { Left = 76, Top = 6, Width = footerPanel.Width - 160, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Minimum = 0, Maximum = 0, Enabled = false, TickStyle = TickStyle.None };
                slider.BackColor = ColorTranslator.FromHtml("#2a2a2a");
                // Slider moves are routed by mode: with results as retouch sources the index picks
                // a result; otherwise it selects the same index in the multi-select file list,
                // replacing any selection, then loads that frame.
                slider.ValueChanged += (s, e) =>
                {
                    if (_syncingSources) return;
                    if (ResultAsSource) { ShowRetouchSource(slider.Value); return; }
                    if (_stackPaths.Count == 0) return;
                    _syncingSources = true; try { _fileList.ClearSelected(); _fileList.SetSelected(slider.Value, true); }
                    finally { _syncingSources = false; }
                    ShowSourceFrame(slider.Value);
                };
            }
            else
            {
                _resultView = viewer; zoom = new Label { Text = "--", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoSize = false, ForeColor = DarkTheme.Text, Font = DarkTheme.UiFont(), Padding = new Padding(10, 0, 0, 0) };
                _resultZoomLabel = zoom;
                // The label update is posted to the UI thread, and a failure to post, for example
                // before the handle exists, is ignored.
                _resultView.ZoomChanged += () => { try { BeginInvoke((System.Action)UpdateResultZoomLabel); } catch { } };
            }
            if (isSource)
            {
                var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                leftInfo.AutoSize = true; leftInfo.Dock = DockStyle.Fill;
                slider.Dock = DockStyle.Fill;
                footer.Controls.Add(leftInfo, 0, 0); footer.Controls.Add(slider, 1, 0);
                footerPanel.Controls.Add(footer);
            }
            if (zoom != null)
            {
                footerPanel.Controls.Add(zoom);
            }
            if (isSource) _sourceSlider = slider;
            panel.Controls.Add(caption, 0, 0); panel.Controls.Add(viewer, 0, 1); panel.Controls.Add(footerPanel, 0, 2);
            return panel;
        }

        /// <summary>
        /// Builds the right pane: fusion options, sensor tools and render buttons in a fixed top
        /// row, then the source list, the output list and a footer with output buttons and device
        /// status. Rows of 293 and 70 are tracked for DPI scaling; the two list rows share the rest
        /// as 33 and 27 percent.
        /// </summary>
        private Control BuildRightPanel()
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, ColumnCount = 1, RowCount = 4, MinimumSize = new Size(280, 0) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 293f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 33f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 27f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f)); _rightPanel = panel; TrackRow(panel, 0, 293); TrackRow(panel, 3, 70);
            var top = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, Padding = new Padding(10, 8, 10, 4) };
            var group = new GroupBox { Text = Locales.Translate("group_fusion"), Dock = DockStyle.Top, Height = 140, ForeColor = ColorTranslator.FromHtml("#aaa"), BackColor = DarkTheme.PanelBg, Font = DarkTheme.UiFont() }; TrackHeight(group, 140);
            var choices = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, BackColor = DarkTheme.PanelBg, WrapContents = false };
            _rbPmax = new RadioButton { Text = Locales.Translate("radio_pmax"), Checked = true, AutoSize = true };
            _rbDmap = new RadioButton { Text = Locales.Translate("radio_dmap"), AutoSize = true };
            DarkTheme.StyleRadio(_rbPmax); DarkTheme.StyleRadio(_rbDmap); choices.Controls.Add(_rbPmax); choices.Controls.Add(_rbDmap);
            _fastCheck = new CheckBox { Text = Locales.Translate("check_fast_pmax"), AutoSize = true, Checked = false };
            DarkTheme.StyleCheck(_fastCheck); choices.Controls.Add(_fastCheck);
            _helpTips.SetToolTip(_fastCheck, Locales.Translate("tip_fast_pmax"));
            _autoCropCheck = new CheckBox { Text = Locales.Translate("check_auto_crop"), AutoSize = true, Checked = true };
            DarkTheme.StyleCheck(_autoCropCheck); choices.Controls.Add(_autoCropCheck);
            _helpTips.SetToolTip(_autoCropCheck, Locales.Translate("tip_auto_crop"));
            group.Controls.Add(choices); top.Controls.Add(group);
            // Hidden check box that only stores the GPU choice: device selection sets it and each
            // render reads it into UseGpu.
            _cbGpu = new CheckBox { Text = Locales.Translate("check_gpu_accel"), Checked = true, Visible = false }; DarkTheme.StyleCheck(_cbGpu);
            var sensorGroup = new GroupBox { Text = Locales.Translate("sensor_group"), Dock = DockStyle.Top, Height = 85, ForeColor = ColorTranslator.FromHtml("#aaa"), BackColor = DarkTheme.PanelBg, Font = DarkTheme.UiFont() }; TrackHeight(sensorGroup, 85);
            var sensor = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, WrapContents = true };
            _sensorCheck = new CheckBox { Text = Locales.Translate("sensor_detect"), AutoSize = true };
            // Turning detection off removes old marks; turning it on only refreshes the label,
            // since marks come from the next render.
            _sensorCheck.CheckedChanged += (s, e) => { if (!_sensorCheck.Checked) ClearSensorMarks(); else UpdateSensorLabel(); };
            DarkTheme.StyleCheck(_sensorCheck);
            _sensorLabel = new Label { Text = Locales.Translate("sensor_none"), ForeColor = DarkTheme.TextDim, Font = DarkTheme.UiFont(), AutoSize = true };
            _sourceView.ManualDustChanged += (s, e) => UpdateSensorLabel();
            sensor.Controls.Add(_sensorCheck);
            // Disabled until a stack is loaded and while rendering; RefreshFileList and the render
            // cleanup enable it.
            _manualDustButton = new CheckBox { Text = Locales.Translate("manual_dust"), Appearance = Appearance.Button, AutoSize = false, Width = 150, Enabled = false, TextAlign = ContentAlignment.MiddleCenter }; TrackHeight(_manualDustButton, 30); DarkTheme.StyleCheck(_manualDustButton);
            // Manual dust placement and region selection exclude each other, so entering this mode
            // turns region selection off and focuses the view for Delete and Escape.
            _manualDustButton.CheckedChanged += (s, e) =>
            {
                _sourceView.ManualDustMode = _manualDustButton.Checked;
                if (_manualDustButton.Checked) { _sourceView.RoiMode = false; _sourceView.Focus(); }
            };
            _helpTips.SetToolTip(_manualDustButton, Locales.Translate("manual_dust_tip"));
            sensor.Controls.Add(_manualDustButton); sensor.SetFlowBreak(_manualDustButton, true);
            sensor.Controls.Add(_sensorLabel);
            sensorGroup.Controls.Add(sensor);
            _sensorGroup = sensorGroup;
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = DarkTheme.PanelBg }; _buttonsPanel = buttons; TrackHeight(buttons, 44);
            _btnReset = new Button { Text = Locales.Translate("btn_reset"), Left = 10, Top = 6, Width = 116, Height = 32, TextAlign = ContentAlignment.MiddleCenter };
            _btnCancel = new Button { Text = Locales.Translate("settings_cancel"), Left = 134, Top = 6, Width = 64, Height = 32, Enabled = false, TextAlign = ContentAlignment.MiddleCenter };
            // Render starts at the same Left as Cancel; LayoutRenderButtons places all three side
            // by side.
            _btnRender = new Button { Text = Locales.Translate("btn_render"), Left = 134, Top = 6, Width = 156, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleCenter };
            TrackHeight(_btnReset, 32); TrackHeight(_btnCancel, 32); TrackHeight(_btnRender, 32);
            DarkTheme.StyleButton(_btnReset); DarkTheme.StyleButton(_btnCancel); DarkTheme.StyleButton(_btnRender, true);
            _btnReset.Click += (s, e) => ResetToDefault();
            _btnCancel.Click += (s, e) => CancelRender();
            _btnRender.Click += async (s, e) => await StartRenderAsync();
            buttons.Controls.Add(_btnReset); buttons.Controls.Add(_btnCancel); buttons.Controls.Add(_btnRender);
            // Laid out again on every resize with the current scale; the call below gives the
            // 96-dpi starting layout.
            buttons.SizeChanged += (s, e) => LayoutRenderButtons(_currentDpiScale);
            LayoutRenderButtons(1);
            top.Controls.Add(buttons); top.Controls.Add(sensorGroup); top.Controls.Add(group); top.Controls.Add(_cbGpu);
            var sourceList = BuildListPanel(true, out _sourceImagesLabel, out _btnSourceOrder, out _fileList);
            _helpTips.SetToolTip(_btnSourceOrder, Locales.Translate("tip_source_order")); _fileList.SelectionMode = SelectionMode.MultiExtended;
            // Reacts only when the toggle differs from _sourceOrderReverse, so resets that set
            // both to false just refresh the caption. A failed retouch save puts the toggle back,
            // which re-enters here with equal values. Reversing clears the engine's registration
            // cache, since the frame order has changed.
            _btnSourceOrder.CheckedChanged += (s, e) =>
            {
                if (_btnSourceOrder.Checked != _sourceOrderReverse)
                {
                    if (!FinishRetouchForChange()) { _btnSourceOrder.Checked = _sourceOrderReverse; return; }
                    _stackPaths.Reverse(); Engine.lanvetia_clear_registration_cache(); _sourceOrderReverse = _btnSourceOrder.Checked;
                    RefreshFileList();
                }
                _btnSourceOrder.Text = Locales.Translate(_sourceOrderReverse ? "btn_order_reverse" : "btn_order_forward");
            };
            // Uses the first selected index; the multi-selection serves deleting. Picking a frame
            // while retouch uses results switches the source kind back to frames, which reloads
            // the retouch sources.
            _fileList.SelectedIndexChanged += (s, e) =>
            {
                if (_syncingSources || _fileList.SelectedIndex < 0) return;
                int i = _fileList.SelectedIndex;
                if (ResultAsSource) _retouchSourceKind.SelectedIndex = 0;
                _syncingSources = true; try { _sourceSlider.Value = i; }
                finally { _syncingSources = false; }
                ShowSourceFrame(i);
            };
            // Right-click on an unselected row selects only that row; right-click on a selected
            // row keeps the whole selection so the menu's delete applies to all of it. Clearing
            // runs under the sync flag so no preview starts for the empty selection.
            _fileList.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                int i = _fileList.IndexFromPoint(e.Location);
                if (i < 0 || !_fileList.GetSelected(i))
                {
                    _syncingSources = true;
                    try { _fileList.ClearSelected(); }
                    finally { _syncingSources = false; }
                    if (i >= 0) _fileList.SetSelected(i, true);
                }
            };
            var sourceMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.Text };
            var deleteSource = sourceMenu.Items.Add(Locales.Translate("action_delete_source"), null, (s, e) => DeleteSourceImages(false));
            var deleteAllSources = sourceMenu.Items.Add(Locales.Translate("action_delete_all_sources"), null, (s, e) => DeleteSourceImages(true));
            // Menu items are enabled from the current selection each time the menu opens.
            sourceMenu.Opening += (s, e) =>
            {
                deleteSource.Enabled = _fileList.SelectedIndices.Count > 0;
                deleteAllSources.Enabled = _stackPaths.Count > 0;
            };
            _fileList.ContextMenuStrip = sourceMenu;
            var outputList = BuildListPanel(false, out _outputLabel, out CheckBox _, out _outputList);
            _outputList.DoubleClick += (s, e) => SaveResult();
            _outputList.SelectedIndexChanged += (s, e) => ShowOutputResult();
            // Right-click selects the row under the pointer, or clears the selection with index -1
            // over empty space, before the menu opens.
            _outputList.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) _outputList.SelectedIndex = _outputList.IndexFromPoint(e.Location); };
            var resultMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = DarkTheme.PanelBg, ForeColor = DarkTheme.Text };
            var saveOutput = resultMenu.Items.Add(Locales.Translate("action_save"), null, (s, e) => SaveResult());
            var deleteOutput = resultMenu.Items.Add(Locales.Translate("action_delete_output"), null, (s, e) => DeleteOutputResult());
            // Shared by the output list and the result view. It does not open when there is
            // neither a shown result nor a selected item, or when opened on the list with nothing
            // selected; Save also needs a result bitmap.
            resultMenu.Opening += (s, e) =>
            {
                e.Cancel = (_fusionBitmap == null && _outputList.SelectedItem == null) ||
                    (resultMenu.SourceControl == _outputList && _outputList.SelectedIndex < 0);
                saveOutput.Enabled = _fusionBitmap != null;
                deleteOutput.Enabled = !e.Cancel;
            };
            _outputList.ContextMenuStrip = resultMenu;
            _resultView.ContextMenuStrip = resultMenu;
            // Two equal columns for the footer buttons over a device status row; ApplyDpiMetrics
            // later replaces the 26-pixel row height with a measured one.
            var outputActions = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = DarkTheme.StatusBg, ColumnCount = 2, RowCount = 2 }; outputActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); outputActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); outputActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); outputActions.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            _btnOpenOutputFolder = new Button { Text = Locales.Translate("btn_open_output_folder"), Dock = DockStyle.Fill, Margin = new Padding(6, 6, 4, 6), Enabled = false };
            _btnCalibrate = new Button { Text = Locales.Translate("btn_calibrate"), Dock = DockStyle.Fill, Margin = new Padding(4, 6, 6, 6), Enabled = false };
            DarkTheme.StyleButton(_btnOpenOutputFolder); DarkTheme.StyleButton(_btnCalibrate);
            _btnOpenOutputFolder.Click += (s, e) => OpenOutputFolder();
            _btnCalibrate.Click += (s, e) => CalibrateOutput();
            outputActions.Controls.Add(_btnOpenOutputFolder, 0, 0); outputActions.Controls.Add(_btnCalibrate, 1, 0);
            _statusGpu = MakeStatusLabel(); outputActions.Controls.Add(_statusGpu, 0, 1); outputActions.SetColumnSpan(_statusGpu, 2);
            _statusGrid = outputActions;
            panel.Controls.Add(top, 0, 0); panel.Controls.Add(sourceList, 0, 1); panel.Controls.Add(outputList, 0, 2); panel.Controls.Add(outputActions, 0, 3);
            return panel;
        }
        private Label MakeStatusLabel()
        {
            return new Label { Dock = DockStyle.Fill, ForeColor = ColorTranslator.FromHtml("#ccc"), Font = DarkTheme.StatusFont(), BackColor = DarkTheme.StatusBg, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 2, 0, 0) };
        }
        /// <summary>
        /// Builds a caption row over a list box. Only the source variant gets the sequence warning
        /// and the order toggle; for outputs, orderBtn stays null.
        /// </summary>
        private Control BuildListPanel(bool isSource, out Label caption, out CheckBox orderBtn, out ListBox list)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg, ColumnCount = 1, RowCount = 2, Padding = new Padding(10) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); TrackRow(panel, 0, 32);
            var head = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.PanelBg };
            caption = new Label { Text = Locales.FormatTranslated(isSource ? "label_source_images" : "label_output", 0), Dock = DockStyle.Left, AutoSize = true, Width = 150, ForeColor = DarkTheme.Text, Font = DarkTheme.UiFont(), TextAlign = ContentAlignment.MiddleLeft };
            head.Controls.Add(caption);
            orderBtn = null;
            if (isSource)
            {
                // 序列异常标识: 贴近文件列表的警告提示
                _sequenceWarning = new Label { Text = "!", Dock = DockStyle.Left, Width = 24, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Visible = false, Font = new System.Drawing.Font(caption.Font, FontStyle.Bold), ForeColor = Color.Red, AccessibleName = Locales.Translate("tip_sequence_warning") };
                // Any later change of the warning's colour is reverted to red, keeping it red
                // whatever colours are applied afterwards.
                _sequenceWarning.ForeColorChanged += (s, e) => { if (_sequenceWarning.ForeColor != Color.Red) _sequenceWarning.ForeColor = Color.Red; };
                TrackWidth(_sequenceWarning, 24); head.Controls.Add(_sequenceWarning); _sequenceWarning.BringToFront(); _helpTips.SetToolTip(_sequenceWarning, Locales.Translate("tip_sequence_warning"));
                orderBtn = new CheckBox { Text = Locales.Translate("btn_order_forward"), Appearance = Appearance.Button, Dock = DockStyle.Right, Width = 88, Height = 26, Enabled = false, TextAlign = ContentAlignment.MiddleCenter }; DarkTheme.StyleButton(orderBtn); TrackWidth(orderBtn, 88); TrackHeight(orderBtn, 26); head.Controls.Add(orderBtn);
            }
            list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true }; DarkTheme.StyleList(list);
            panel.Controls.Add(head, 0, 0); panel.Controls.Add(list, 0, 1);
            return panel;
        }

        /// <summary>
        /// Restores default fusion options. In retouch mode the views are linked, so instead of
        /// resetting each view it ends the stroke and puts the shared viewport at 100% on the
        /// result centre: origin (100, 50) and an 800 by 600 preview give centre (500, 350).
        /// </summary>
        private void ResetToDefault()
        {
            _rbPmax.Checked = true; _cbGpu.Checked = true; _sensorCheck.Checked = false;
            _fastCheck.Checked = false; _autoCropCheck.Checked = true;
            if (RetouchMode) { _resultView.FinishRetouchStroke(false); _retouchZoom = 1; _retouchCenter = new PointF(_resultOrigin.X + _fusionBitmap.Width / 2f, _resultOrigin.Y + _fusionBitmap.Height / 2f); ApplyRetouchViewport(); return; }
            _sourceView.ResetView(); _resultView.ResetView();
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Ignored while a render runs; dropped folders and files are expanded by
        /// FileSequenceHelper.CollectFiles and then filtered like a folder load.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs e)
        {
            string[] items = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (items == null || items.Length == 0) return;
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            try
            {
                LoadStackFiles(FileSequenceHelper.CollectFiles(items));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        private void OpenFolderDialog()
        {
            using (var dialog = new FolderBrowserDialog { ShowNewFolderButton = false })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    LoadStackFolder(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Only the folder's top level is listed; subfolders are not searched.
        /// </summary>
        private void LoadStackFolder(string folder)
        {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            try { LoadStackFiles(Directory.EnumerateFiles(folder)); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
            }
        }

        /// <summary>
        /// Keeps unique paths, compared without case, that have a stack extension and are not this
        /// program's own outputs, sorts them naturally and replaces the stack. An empty selection
        /// leaves the current stack untouched. The replacement happens only after
        /// FinishRetouchForChange agrees, and it clears the registration cache, manual dust and
        /// reverse order.
        /// </summary>
        private void LoadStackFiles(IEnumerable<string> candidates)
        {
            var files = new List<string>();
            int skippedResults = 0;
            try
            {
                // The candidates may be enumerated lazily, so I/O errors can surface inside this
                // loop; they end the load with an error box.
                foreach (string path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (Array.IndexOf(StackExtensions, ext) < 0) continue;
                    string folder = Path.GetDirectoryName(path) ?? "";
                    // Earlier fusion, retouch and batch outputs are skipped and counted, so
                    // running again on the same folder does not feed results back in.
                    if (IsGeneratedResult(path, folder) || IsBatchResult(path, folder)) { skippedResults++; continue; }
                    files.Add(path);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (files.Count == 0)
            {
                MessageBox.Show(this, Locales.Translate("msg_no_stack"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            NaturalSort(files);
            if (!FinishRetouchForChange()) return;
            Engine.lanvetia_clear_registration_cache();
            _stackPaths.Clear(); _stackPaths.AddRange(files);
            _sourceView.ClearManualDust();
            _sourceOrderReverse = false;
            _btnSourceOrder.Checked = false;
            RefreshFileList();
            // Mean file size in MiB: files of 10, 20 and 30 MiB give 20.
            double meanMb = files.Average(f => new FileInfo(f).Length) / (1024.0 * 1024.0);
            SetStatus(() => Locales.FormatTranslated("status_loaded_fmt", files.Count, meanMb));
            if (skippedResults > 0)
                AppendStatus(() => "  " + Locales.FormatTranslated("status_skipped_results", skippedResults));
        }

        /// <summary>
        /// True for file names this program writes as results. The pattern accepts WS, WSF or WS_F,
        /// then Dmap, Pmax or Retouch, then an eight-digit and a six-digit stamp that must parse as
        /// a real date and time, then an optional _number, in any letter case and with any
        /// extension.
        /// </summary>
        internal static bool IsGeneratedResult(string path, string folder)
        {
            var match = Regex.Match(Path.GetFileNameWithoutExtension(path), @"^WS(?:F|_F)?_(?:Dmap|Pmax|Retouch)_(\d{8}_\d{6})(?:_\d+)?$", RegexOptions.IgnoreCase);
            if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return true;
            if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)) return false;
            // Also matches PNGs named after the folder with "_lanvetia", optionally followed by
            // _digits. For folder "bee", bee_lanvetia.png and bee_lanvetia_2.png match, but bee_lanvetia_a.png
            // does not. Trailing separators are trimmed so the folder name is not empty. A dotted
            // folder name loses its extension: "set.1" gives "set".
            string expected = Path.GetFileNameWithoutExtension(folder.TrimEnd('\\', '/')) + "_lanvetia";
            string name = Path.GetFileNameWithoutExtension(path);
            if (string.Equals(name, expected, StringComparison.OrdinalIgnoreCase)) return true;
            if (!name.StartsWith(expected + "_", StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = name.Substring(expected.Length + 1);
            return suffix.Length > 0 && suffix.All(c => c >= '0' && c <= '9');
        }

        // 批量模式输出(<文件夹>_batch_g###[_n]) 不得作为源照片再进堆栈, 否则重跑会把成果累进下一轮
        private static bool IsBatchResult(string path, string folder)
        {
            // For folder "bee", bee_batch_g001 and bee_batch_g001_2 match, as does
            // bee_batch_g001_x, because only the text before the first underscore after the prefix
            // must be digits; bee_batch_g_2 does not. The extension is not checked.
            string expected = Path.GetFileNameWithoutExtension(folder.TrimEnd('\\', '/')) + "_batch_g";
            string name = Path.GetFileNameWithoutExtension(path);
            if (!name.StartsWith(expected, StringComparison.OrdinalIgnoreCase)) return false;
            string rest = name.Substring(expected.Length);
            int idx = rest.IndexOf('_');
            if (idx >= 0) rest = rest.Substring(0, idx);
            return rest.Length > 0 && rest.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Empties the stack, the shown result and the output list after pending retouch strokes
        /// are saved; files on disk are left alone.
        /// </summary>
        private void ClearStack()
        {
            if (!FinishRetouchForChange()) return;
            Engine.lanvetia_clear_registration_cache();
            _stackPaths.Clear(); RefreshFileList();
            _sourceView.ClearImage(); _sourceView.Hint = Locales.Translate("drag_hint"); _sourceView.Invalidate();
            _sourceSlider.Maximum = 0; _sourceSlider.Enabled = false;
            _sourceOrderReverse = false; _btnSourceOrder.Checked = false; _btnSourceOrder.Enabled = false;
            _resultView.ClearImage(); _fusionBitmap = null; ReplaceOriginalResult(null); _lastResultPath = null; _resultName = null; _resultOrigin = Point.Empty;
            _resultView.Hint = Locales.Translate("result_hint"); _resultView.Invalidate();
            _outputList.Items.Clear();
            _outputLabel.Text = Locales.FormatTranslated("label_output", 0);
            UpdateOutputActions();
            SetStatus(() => Locales.Translate("msg_no_stack"));
        }

        /// <summary>
        /// Orders by the natural key of the lower-cased file name; equal keys fall back to ordinal
        /// comparison of the full paths, so same-named files from different folders still sort in a
        /// fixed order.
        /// </summary>
        private static void NaturalSort(List<string> paths)
        {
            paths.Sort((a, b) =>
            {
                string na = NaturalKey(Path.GetFileName(a).ToLowerInvariant());
                string nb = NaturalKey(Path.GetFileName(b).ToLowerInvariant());
                int byName = string.CompareOrdinal(na, nb);
                return byName != 0 ? byName : string.CompareOrdinal(a, b);
            });
        }

        /// <summary>
        /// Digit runs are padded with zeros to 20 places, so "img2" sorts before "img10". Each
        /// switch between a digit run and a non-digit run is marked with \x01, which sorts below
        /// every printable character: "a1b" becomes "a\x0100…01\x01b".
        /// </summary>
        private static string NaturalKey(string name)
        {
            // Runs longer than 20 digits keep their length, since PadLeft never truncates.
            name = Regex.Replace(name, @"\d+", m => m.Value.PadLeft(20, '0'));
            var key = new StringBuilder();
            bool numeric = false;
            foreach (char character in name)
            {
                bool isDigit = character >= '0' && character <= '9';
                if (isDigit != numeric) key.Append('\x01');
                key.Append(character);
                numeric = isDigit;
            }
            return key.ToString();
        }

        /// <summary>
        /// Removes the chosen indices from the highest down, so lower indices stay valid. With 5
        /// frames and {1, 3} selected, 3 and then 1 go, leaving 3 frames with index 1 selected.
        /// Deleting everything gives -1, which RefreshFileList clamps to 0.
        /// </summary>
        private void DeleteSourceImages(bool all)
        {
            int[] indices = all ? Enumerable.Range(0, _stackPaths.Count).ToArray() :
                _fileList.SelectedIndices.Cast<int>().OrderBy(i => i).ToArray();
            if (indices.Length == 0) return;
            if (!FinishRetouchForChange()) return;
            Engine.lanvetia_clear_registration_cache();
            for (int i = indices.Length - 1; i >= 0; i--) _stackPaths.RemoveAt(indices[i]);
            RefreshFileList(Math.Min(indices[0], _stackPaths.Count - 1));
        }

        /// <summary>
        /// Rebuilds every view of the stack after _stackPaths changed. Both version counters are
        /// bumped first, so sensor marks from renders and preview loads started for the old list
        /// are dropped. The list and slider are filled under the sync flag so their handlers start
        /// no previews; one preview is then started for the selected frame.
        /// </summary>
        private void RefreshFileList(int selectedIndex = 0)
        {
            UpdateSequenceWarning();
            _sourceStackVersion++;
            ClearSensorMarks();
            _sourcePreviewVersion++;
            _syncingSources = true;
            _fileList.BeginUpdate();
            try
            {
                _fileList.Items.Clear();
                foreach (string path in _stackPaths) _fileList.Items.Add(Path.GetFileName(path));
                _sourceSlider.Maximum = Math.Max(0, _stackPaths.Count - 1);
                _sourceSlider.Enabled = _btnSourceOrder.Enabled = _stackPaths.Count > 0;
                _manualDustButton.Enabled = _stackPaths.Count > 0 && (_renderTask == null || _renderTask.IsCompleted);
                if (_stackPaths.Count == 0) { _sourceView.ClearManualDust(); _manualDustButton.Checked = false; }
                // Clamped into range: with an empty stack, min(index, -1) is -1 and the max makes
                // it 0, which the slider's maximum of 0 accepts.
                selectedIndex = Math.Max(0, Math.Min(selectedIndex, _stackPaths.Count - 1));
                _sourceSlider.Value = selectedIndex; if (_stackPaths.Count > 0) _fileList.SetSelected(selectedIndex, true);
            }
            finally { _fileList.EndUpdate(); _syncingSources = false; }
            _sourceImagesLabel.Text = Locales.FormatTranslated("label_source_images", _stackPaths.Count);
            _sourceView.ClearImage();
            if (_stackPaths.Count > 0) ShowSourceFrame(selectedIndex);
            else { _sourceInfo.Text = "0 / 0"; _sourceView.Hint = Locales.Translate("drag_hint"); _sourceView.Invalidate(); }
        }

        /// <summary>
        /// Shows the warning for stacks of three or more whose numbering FileSequenceHelper finds
        /// irregular given the files' creation times; if a time cannot be read, the warning is
        /// shown as well.
        /// </summary>
        private void UpdateSequenceWarning()
        {
            bool warn = false;
            if (_stackPaths.Count >= 3)
            {
                try
                {
                    var stamps = _stackPaths.Select(p => File.GetCreationTimeUtc(p).Ticks).ToList();
                    warn = FileSequenceHelper.HasIrregularNumbering(_stackPaths, stamps);
                }
                catch (IOException) { warn = true; }
                catch (UnauthorizedAccessException) { warn = true; }
            }
            _sequenceWarning.Visible = warn;
            _sequenceWarning.AccessibleName = Locales.Translate("tip_sequence_warning");
            _helpTips.SetToolTip(_sequenceWarning, Locales.Translate("tip_sequence_warning"));
        }

        /// <summary>
        /// Loads a frame preview off the UI thread. Each call takes a new version number; the
        /// worker waits 60 ms and checks the version before and after the single-slot gate, so fast
        /// slider moves decode only the last frame. The bitmap is shown only if the version is
        /// still current, the window is open and the same path is still at that index; otherwise it
        /// is disposed.
        /// </summary>
        private async void ShowSourceFrame(int index)
        {
            if (RetouchMode) { ShowRetouchSource(index); return; }
            if (_closing || index < 0 || index >= _stackPaths.Count) return;
            int version = ++_sourcePreviewVersion;
            _sourceInfo.Text = string.Format("{0} / {1}", index + 1, _stackPaths.Count);
            string path = _stackPaths[index];
            var task = Task.Run(async () =>
            {
                await Task.Delay(60);
                if (_closing || version != Volatile.Read(ref _sourcePreviewVersion)) return null;
                await _previewGate.WaitAsync();
                try
                {
                    if (_closing || version != Volatile.Read(ref _sourcePreviewVersion)) return null;
                    IntPtr buffer;
                    int w, h;
                    // 1600 is passed to the engine's preview decoder; the returned buffer belongs
                    // to the engine and is freed right after copying.
                    if (Engine.lanvetia_decode_preview(Engine.Utf8(path), 1600, out buffer, out w, out h) != Engine.Ok) return null;
                    try { return _closing ? null : BuildBitmap(buffer, w, h); }
                    finally { Engine.lanvetia_free_buffer(buffer); }
                }
                finally { _previewGate.Release(); }
            });
            _previewTasks.Add(task);
            try
            {
                Bitmap bitmap = await task;
                if (bitmap == null) return;
                if (!_closing && !IsDisposed && version == _sourcePreviewVersion && _stackPaths.Count > index && _stackPaths[index] == path)
                    _sourceView.SetImage(bitmap);
                else bitmap.Dispose();
            }
            catch (Exception ex) { if (!_closing) SetStatus(() => ex.Message); }
            finally { _previewTasks.Remove(task); }
        }

        /// <summary>
        /// Copies tightly packed 3-byte pixels row by row into a 24-bit bitmap whose rows may be
        /// padded: width 5 gives 15 source bytes per row but a stride of 16. Bytes are copied as
        /// they are into GDI+'s blue, green, red pixel order. Offsets are computed in 64 bits so
        /// large images do not overflow.
        /// </summary>
        internal static Bitmap BuildBitmap(IntPtr bgr, int w, int h)
        {
            var bitmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var rect = new Rectangle(0, 0, w, h);
            var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int rowBytes = w * 3;
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(new IntPtr(bgr.ToInt64() + (long)y * rowBytes), row, 0, rowBytes);
                Marshal.Copy(row, 0, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), rowBytes);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// Builds the device line from the engine's device kind; CUDA and OpenCL add the device
        /// name read into a 160-byte buffer, any other kind shows CPU.
        /// </summary>
        private string GpuStatusText()
        {
            byte[] name = new byte[160];
            switch (Engine.lanvetia_device_kind())
            {
                case Engine.DeviceCuda: Engine.lanvetia_device_name(name, name.Length); return Locales.FormatTranslated("status_gpu_fmt", "CUDA: " + Engine.GetString(name));
                case Engine.DeviceOpencl: Engine.lanvetia_device_name(name, name.Length); return Locales.FormatTranslated("status_gpu_fmt", "OpenCL: " + Engine.GetString(name));
                default: return Locales.FormatTranslated("status_gpu_fmt", "CPU");
            }
        }

        private void UpdateDynamicStatus(object sender, EventArgs e)
        {
            _statusGpu.Text = GpuStatusText();
            UpdateOutputActions();
        }
        /// <summary>
        /// Lists device descriptions read into 1024-byte buffers and applies the dialog's choice.
        /// If the engine refuses, a busy message is shown and nothing else changes. On success,
        /// index 0 clears the hidden GPU flag and any other index sets it, the thread default is
        /// recomputed, and the description text is saved for the next start.
        /// </summary>
        private void ShowDeviceSettings()
        {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            var devices = new List<string>();
            for (int i = 0; i < Engine.lanvetia_device_count(); i++)
            {
                byte[] data = new byte[1024];
                Engine.lanvetia_device_description(i, data, data.Length);
                devices.Add(Engine.GetString(data));
            }
            using (var dialog = new DeviceSettingsDialog(devices.ToArray(), Engine.lanvetia_selected_device()))
            {
                ComboBox combo = dialog.Choices;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (Engine.lanvetia_select_device(combo.SelectedIndex) != Engine.Ok) { MessageBox.Show(this, Locales.Translate("msg_device_busy")); return; }
                    _cbGpu.Checked = (combo.SelectedIndex != 0);
                    ApplyDeviceThreadDefault();
                    UpdateDynamicStatus(null, null);
                    SaveDevicePreference(combo.Text);
                }
            }
        }
        /// <summary>
        /// Device preference file in the user's local application data folder.
        /// </summary>
        private static string DevicePreferencePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free 1.1", "device.txt"); }
        }
        /// <summary>
        /// Creates the folder if needed; I/O and access errors are ignored, so the choice is simply
        /// not remembered.
        /// </summary>
        private void SaveDevicePreference(string value)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(DevicePreferencePath)); File.WriteAllText(DevicePreferencePath, value); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Falls back to an older folder's file when the current one is missing. The saved text
        /// selects the first device whose current or legacy description matches, or a CUDA device
        /// whose description with "CUDA: " replaced by "OpenCL: " equals it. A match by anything
        /// other than the current description rewrites the file with that description.
        /// </summary>
        private void RestoreDevicePreference()
        {
            try
            {
                string path = DevicePreferencePath;
                if (!File.Exists(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free", "device.txt");
                if (!File.Exists(path)) return;
                string saved = File.ReadAllText(path);
                for (int i = 0; i < Engine.lanvetia_device_count(); i++)
                {
                    byte[] data = new byte[1024], legacy = new byte[1024];
                    Engine.lanvetia_device_description(i, data, data.Length);
                    string current = Engine.GetString(data);
                    Engine.lanvetia_device_legacy_description(i, legacy, legacy.Length);
                    bool renamedBackend = current.Contains("CUDA: ") && saved == current.Replace("CUDA: ", "OpenCL: ");
                    if ((saved == current || saved == Engine.GetString(legacy)) | renamedBackend)
                    {
                        Engine.lanvetia_select_device(i); _cbGpu.Checked = i != 0;
                        if (saved != current) SaveDevicePreference(current);
                        break;
                    }
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Adds a check item bound to one of two preferences. The preference is flipped and saved;
        /// only a successful save moves the check mark, and a failed one restores the old value.
        /// </summary>
        private void AddQualitySetting(ToolStripMenuItem settings, string caption, bool chroma)
        {
            var item = new ToolStripMenuItem(Locales.Translate(caption)) { Checked = chroma ? _preferences.UseChroma : _preferences.EdgeProfiles };
            item.Click += (s, e) =>
            {
                bool before = item.Checked;
                if (chroma) _preferences.UseChroma = !before; else _preferences.EdgeProfiles = !before;
                try { _preferences.Save(); item.Checked = !before; }
                catch (Exception ex)
                {
                    if (chroma) _preferences.UseChroma = before; else _preferences.EdgeProfiles = before;
                    MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
                }
            };
            settings.DropDownItems.Add(item);
        }
        /// <summary>
        /// Reserved[3] becomes 1 only when Reserved[1] is 0 and the method's preference is on:
        /// Dmap2 reads UseChroma, any other method EdgeProfiles. Callers must set Method and
        /// Reserved[1] before calling.
        /// </summary>
        private void SetQualityOptions(ref Engine.RenderOptions opts)
        {
            bool chroma = opts.Method == Engine.MethodDmap2 ? _preferences.UseChroma : _preferences.EdgeProfiles;
            opts.Reserved[3] = ((opts.Reserved[1] == 0) && chroma) ? 1 : 0;
        }
        /// <summary>
        /// Saves before recolouring; any failure restores the old value in memory and shows the
        /// error.
        /// </summary>
        private void SetInterfaceTheme(bool light)
        {
            bool before = _preferences.LightTheme;
            try { _preferences.LightTheme = light; _preferences.Save(); DarkTheme.SetPalette(light); DarkTheme.Apply(this); }
            catch (Exception ex) { _preferences.LightTheme = before; MessageBox.Show(this, ex.Message, Locales.Translate("msg_error")); }
        }
        /// <summary>
        /// Accepts en or zh, and any other value means zh. The preference is saved before anything
        /// changes, so a failed save leaves the language as it was. Captions are then refreshed
        /// from the previous language, and texts built from counts or state are rebuilt one by one.
        /// </summary>
        private void SetLanguage(string language)
        {
            language = language == "en" ? "en" : "zh";
            if (Locales.Lang == language) return;
            string previous = Locales.Lang;
            try { _preferences.Language = language; _preferences.Save(); }
            catch (Exception ex) { _preferences.Language = previous; MessageBox.Show(this, ex.Message, Locales.Translate("msg_error")); return; }
            Locales.Lang = language; StartupAds.Refresh(language);
            SuspendLayout();
            try
            {
                Locales.RefreshCaptions(this, previous);
                foreach (Form owned in OwnedForms) Locales.RefreshCaptions(owned, previous);
                _sourceView.Hint = Locales.Translate("drag_hint"); _resultView.Hint = Locales.Translate("result_hint");
                _sourceImagesLabel.Text = Locales.FormatTranslated("label_source_images", _stackPaths.Count);
                _outputLabel.Text = Locales.FormatTranslated("label_output", _outputList.Items.Count);
                _btnOpenOutputFolder.Text = Locales.Translate("btn_open_output_folder"); _btnCalibrate.Text = Locales.Translate("btn_calibrate");
                _btnSourceOrder.Text = Locales.Translate(_sourceOrderReverse ? "btn_order_reverse" : "btn_order_forward");
                _helpTips.SetToolTip(_fastCheck, Locales.Translate("tip_fast_pmax")); _helpTips.SetToolTip(_autoCropCheck, Locales.Translate("tip_auto_crop")); _helpTips.SetToolTip(_manualDustButton, Locales.Translate("manual_dust_tip"));
                _helpTips.SetToolTip(_btnSourceOrder, Locales.Translate("tip_source_order"));
                _sequenceWarning.AccessibleName = Locales.Translate("tip_sequence_warning"); _helpTips.SetToolTip(_sequenceWarning, Locales.Translate("tip_sequence_warning"));
                UpdateSensorLabel();
                // Items are replaced under _changingRetouch so the source-kind handler does not
                // reload sources; the format index is saved and put back because replacing items
                // can change the selection.
                _changingRetouch = true;
                try
                {
                    _retouchSourceKind.Items[0] = Locales.Translate("retouch_frames");
                    _retouchSourceKind.Items[1] = Locales.Translate("retouch_results");
                    int selected = _retouchFormat.SelectedIndex;
                    _retouchFormat.Items[0] = Locales.Translate("retouch_png");
                    _retouchFormat.Items[1] = Locales.Translate("retouch_jpg");
                    _retouchFormat.Items[2] = Locales.Translate("image_tiff16");
                    _retouchFormat.SelectedIndex = selected;
                }
                finally { _changingRetouch = false; }
                UpdateRetouchBrush(); UpdateRetouchState();
                UpdateResultZoomLabel(); UpdateDynamicStatus(null, null); SetStatus(_statusTextFactory);
                // New texts change measured widths, so the DPI pass runs again, then the old
                // client size is restored so the window keeps its size.
                if (IsHandleCreated)
                {
                    Size size = ClientSize;
                    ApplyDpiMetrics();
                    ClientSize = size;
                }
            }
            finally { ResumeLayout(true); }
        }
        /// <summary>
        /// A zoom of 0.254 shows as 25%; "--" when there is no image.
        /// </summary>
        private void UpdateResultZoomLabel()
        {
            if (_resultZoomLabel != null) _resultZoomLabel.Text = _resultView.HasImage ? Locales.FormatTranslated("label_zoom", Math.Round(_resultView.Zoom * 100).ToString() + "%") : "--";
        }
        /// <summary>
        /// The factory runs once now and again whenever the status is rebuilt; the tooltip repeats
        /// the text, which the springing label may cut off.
        /// </summary>
        private void SetStatus(Func<string> text)
        {
            _statusTextFactory = text;
            _statusText.Text = text();
            _statusText.ToolTipText = _statusText.Text;
        }
        /// <summary>
        /// Chains onto the current factory, so both parts are rebuilt together on a language
        /// change.
        /// </summary>
        private void AppendStatus(Func<string> text)
        {
            Func<string> previous = _statusTextFactory;
            SetStatus(() => previous() + text());
        }
        /// <summary>
        /// Maps the engine's English progress messages to two status keys: the exact
        /// source-validation message and the listed prefixes mean aligning, everything else means
        /// stacking.
        /// </summary>
        private static string ProgressText(string msg)
        {
            return Locales.Translate(msg == "validating source stack" ||
                msg.StartsWith("registration", StringComparison.Ordinal) ||
                msg.StartsWith("v34 ", StringComparison.Ordinal) ||
                msg.StartsWith("warp ", StringComparison.Ordinal) ||
                msg.StartsWith("CMOS", StringComparison.Ordinal) ||
                msg.StartsWith("Fast: alignment", StringComparison.Ordinal) ||
                msg.StartsWith("Fast: registration", StringComparison.Ordinal) ||
                msg.StartsWith("Fast: similarity registration", StringComparison.Ordinal) ||
                msg.StartsWith("Fast: full-size alignment", StringComparison.Ordinal)
                    ? "status_aligning" : "status_stacking");
        }
        /// <summary>
        /// Validates and saves the new cache folder, restoring the old value and rethrowing if
        /// saving fails; only after a successful save is the registration cache cleared and
        /// ExportCacheDirectory called.
        /// </summary>
        private void ApplyCacheSelection(string directory)
        {
            string selected = AppearanceSettings.ValidateCacheDirectory(directory);
            string previous = _preferences.CacheDirectory;
            try
            {
                _preferences.CacheDirectory = selected;
                _preferences.Save();
            }
            catch
            {
                _preferences.CacheDirectory = previous;
                throw;
            }
            Engine.lanvetia_clear_registration_cache();
            _preferences.ExportCacheDirectory();
        }

        /// <summary>
        /// Unavailable while a render runs; errors from validation or saving are shown in a message
        /// box.
        /// </summary>
        private void ShowCacheSettings()
        {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            using (var dialog = new CacheSettingsDialog(_preferences.EffectiveCacheDirectory))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { ApplyCacheSelection(dialog.SelectedDirectory); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error")); }
            }
        }
        /// <summary>
        /// Stores the default output format; a failed save restores the previous one.
        /// </summary>
        private void ShowImageSettings()
        {
            using (var dialog = new ImageSettingsDialog(_preferences.OutputFormat))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string previous = _preferences.OutputFormat;
                try { _preferences.OutputFormat = dialog.SelectedFormat; _preferences.Save(); }
                catch (Exception ex)
                {
                    _preferences.OutputFormat = previous;
                    MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
                }
            }
        }

        /// <summary>
        /// The GPU mode is exported again after a failed save, so the exported value matches the
        /// restored one.
        /// </summary>
        private void ShowGpuModeSettings()
        {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            using (var dialog = new GpuModeDialog(_preferences.GpuFriendly))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                bool previous = _preferences.GpuFriendly;
                try { _preferences.GpuFriendly = dialog.GpuFriendly; _preferences.Save(); _preferences.ExportGpuMode(); }
                catch (Exception ex)
                {
                    _preferences.GpuFriendly = previous;
                    _preferences.ExportGpuMode();
                    MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"));
                }
            }
        }

        /// <summary>
        /// Takes ownership of image and disposes the previous one after the swap. Clearing with
        /// null also drops the alignment; setting a new image leaves _resultAlignment for the
        /// caller to set.
        /// </summary>
        private void ReplaceOriginalResult(NativeImage image)
        {
            NativeImage previous = _fusionImage;
            _fusionImage = image;
            if (image == null) _resultAlignment = null;
            if (previous != null) previous.Dispose();
        }

        /// <summary>
        /// The dialog's count replaces the thread count; a later device change may reset it for
        /// non-CUDA devices.
        /// </summary>
        private void ShowThreadSettings()
        {
            using (var dialog = new ThreadSettingsDialog(_threadCount))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) _threadCount = (int)dialog.Count.Value;
            }
        }

        /// <summary>
        /// Cuts the files into groups of perGroup, at least 2, and avoids a lone last file: it
        /// takes the last file of a previous group holding 3 or more, otherwise it joins that
        /// group. 7 files by 3 give 3, 3, 1, then 3, 2, 2; 5 files by 2 give 2, 2, 1, then 2, 3. A
        /// single file stays a group of one, and no files give no groups.
        /// </summary>
        internal static List<List<string>> BuildBatchGroups(List<string> files, int perGroup)
        {
            var groups = new List<List<string>>();
            if (perGroup < 2) perGroup = 2;
            for (int i = 0; i < files.Count; i += perGroup)
                groups.Add(files.GetRange(i, Math.Min(perGroup, files.Count - i)));
            if (groups.Count > 1 && groups[groups.Count - 1].Count == 1)
            {
                var last = groups[groups.Count - 1]; var prev = groups[groups.Count - 2];
                if (prev.Count >= 3) { last.Insert(0, prev[prev.Count - 1]); prev.RemoveAt(prev.Count - 1); }
                else { groups.RemoveAt(groups.Count - 1); prev.AddRange(last); }
            }
            return groups;
        }

        /// <summary>
        /// Prefix bee and index 7 give bee_batch_g007 plus ext; if that exists, _2, _3 and so on
        /// are appended until a name is free. Indexes from 1000 get four digits.
        /// </summary>
        internal static string BatchOutputPath(string folder, string prefix, int index, string ext)
        {
            string baseName = prefix + "_batch_g" + index.ToString("D3");
            string path = Path.Combine(folder, baseName + ext);
            for (int suffix = 2; File.Exists(path); suffix++)
                path = Path.Combine(folder, baseName + "_" + suffix + ext);
            return path;
        }

        /// <summary>
        /// Collects photos from the chosen folder's top level, filtered like a stack load, and
        /// starts a batch of groups. Method, fast mode and format come from the dialog; auto-crop,
        /// device, thread count and sensor detection come from the main window. The dialog's
        /// controls are read after it closes, through references taken beforehand.
        /// </summary>
        private void ShowBatchDialog()
        {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            using (var dialog = new BatchDialog(_rbPmax.Checked, _fastCheck.Checked, _preferences.OutputFormat))
            {
                TextBox srcBox = dialog.Source, dstBox = dialog.Destination;
                NumericUpDown countBox = dialog.GroupSize;
                RadioButton pmaxRb = dialog.Pmax;
                CheckBox fastCb = dialog.Fast;
                ComboBox formatBox = dialog.Format;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                string folder = srcBox.Text.Trim();
                if (folder.Length == 0 || !Directory.Exists(folder))
                {
                    MessageBox.Show(this, Locales.Translate("batch_need_folder"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var photos = new List<string>();
                foreach (string path in Directory.EnumerateFiles(folder))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (Array.IndexOf(StackExtensions, ext) < 0 || IsGeneratedResult(path, folder) || IsBatchResult(path, folder))
                        continue;
                    photos.Add(path);
                }
                NaturalSort(photos);
                if (photos.Count < 2)
                {
                    MessageBox.Show(this, Locales.Translate("batch_too_few"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string outputFolder = dstBox.Text.Trim();
                if (outputFolder.Length == 0) outputFolder = folder;
                try
                {
                    if (!Directory.Exists(outputFolder)) { Directory.CreateDirectory(outputFolder); SetStatus(() => Locales.Translate("batch_output_created")); }
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // Options are filled in the same order as a single render, with SetQualityOptions
                // after Method and Reserved[1].
                var opts = Engine.RenderOptions.Create();
                opts.Reserved[0] = 1;
                opts.Method = pmaxRb.Checked ? Engine.MethodPmax3 : Engine.MethodDmap2;
                opts.Reserved[1] = fastCb.Checked ? 1 : 0;
                SetQualityOptions(ref opts);
                opts.Reserved[2] = _autoCropCheck.Checked ? 1 : -1;
                opts.UseGpu = _cbGpu.Checked ? 1 : 0;
                opts.ThreadCount = Math.Max(1, _threadCount);
                opts.SensorDustEnabled = _sensorCheck.Checked ? 1 : 0;

                // Format index 1 gives .jpg, 2 gives .tif, anything else .png.
                string outputExt = formatBox.SelectedIndex == 1 ? ".jpg" : formatBox.SelectedIndex == 2 ? ".tif" : ".png";
                string folderName = Path.GetFileNameWithoutExtension(folder.TrimEnd('\\', '/'));
                // A folder whose name comes out empty gets the prefix "batch".
                string prefix = string.IsNullOrEmpty(folderName) ? "batch" : folderName;
                var spec = new BatchSpec { Groups = BuildBatchGroups(photos, (int)countBox.Value), Options = opts, OutputFolder = outputFolder, Ext = outputExt, Prefix = prefix };
                StartBatch(spec);
            }
        }

        /// <summary>
        /// Everything a batch needs, built on the UI thread before the worker starts.
        /// </summary>
        private sealed class BatchSpec { public List<List<string>> Groups; public Engine.RenderOptions Options; public string OutputFolder; public string Ext, Prefix; }

        /// <summary>
        /// Counts groups saved, collects one message per failed group, and records cancellation.
        /// </summary>
        internal sealed class BatchRunResult
        {
            public int Ok;
            public bool Cancelled;
            public readonly List<string> Failures = new List<string>();
        }

        /// <summary>
        /// Runs the groups one after another on the calling thread, each as its own engine job.
        /// Cancellation is checked before each group and passed by ref into the job. A successful
        /// job is saved under the group's 1-based number; a cancelled job adds nothing; any other
        /// return code or exception adds a failure and the loop goes on. Path pins and the job are
        /// released in finally for every group.
        /// </summary>
        internal static BatchRunResult RunBatchGroups(List<List<string>> groups, Engine.RenderOptions template, string outputFolder, string ext, string prefix, string transform,
            Engine.ProgressFn tick, ref int cancelFlag, Action<int> groupStarted)
        {
            var result = new BatchRunResult();
            for (int g = 0; g < groups.Count; g++)
            {
                if (Volatile.Read(ref cancelFlag) != 0) { result.Cancelled = true; break; }
                // Lets the caller know which group the progress callback belongs to.
                if (groupStarted != null) groupStarted(g);
                var files = groups[g];
                var handles = new GCHandle[files.Count];
                IntPtr job = IntPtr.Zero;
                try
                {
                    job = Engine.lanvetia_job_create();
                    var ptrs = new IntPtr[files.Count];
                    for (int i = 0; i < files.Count; i++)
                    {
                        // Paths go to the engine as null-terminated UTF-8, pinned so their
                        // addresses stay fixed until the group's job is freed.
                        var bytes = Encoding.UTF8.GetBytes(files[i] + "\0");
                        handles[i] = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        ptrs[i] = handles[i].AddrOfPinnedObject();
                    }
                    if (Engine.lanvetia_job_set_stack(job, ptrs, ptrs.Length) != Engine.Ok) throw new Exception("set_stack failed");
                    // Each group gets its own copy of the options, because lanvetia_job_set_options
                    // takes them by ref.
                    var o = template;
                    Engine.lanvetia_job_set_options(job, ref o);
                    int rc = Engine.lanvetia_job_run(job, tick, IntPtr.Zero, ref cancelFlag);
                    if (rc == Engine.Ok)
                    {
                        using (var image = NativeImage.FromJob(job))
                            ResultFiles.Save(image, BatchOutputPath(outputFolder, prefix, g + 1, ext));
                        result.Ok++;
                    }
                    else if (rc != Engine.ErrCancelled)
                    {
                        Engine.JobResultInfo info;
                        Engine.lanvetia_job_get_result_info(job, out info);
                        result.Failures.Add(Locales.FormatTranslated("batch_failed_item", g + 1, info.Error ?? ("rc=" + rc)));
                    }
                }
                catch (Exception ex) { result.Failures.Add(Locales.FormatTranslated("batch_failed_item", g + 1, ex.Message)); }
                finally
                {
                    foreach (var h in handles) if (h.IsAllocated) h.Free();
                    if (job != IntPtr.Zero) Engine.lanvetia_job_free(job);
                }
            }
            // A flag set during the last group still marks the run as cancelled, even if that
            // group finished.
            if (Volatile.Read(ref cancelFlag) != 0) result.Cancelled = true;
            return result;
        }

        /// <summary>
        /// Runs a batch on the thread pool with a modeless progress box, publishing the task in
        /// _renderTask so other commands stay off; the main Cancel button and the box's Stop button
        /// both set the shared cancel flag. The UI is restored in finally, then a summary lists the
        /// groups done and any failures.
        /// </summary>
        private async void StartBatch(BatchSpec spec)
        {
            if (_renderTask != null && !_renderTask.IsCompleted) return;
            _cancelFlag = 0;
            _btnRender.Enabled = false; _btnCancel.Enabled = true;
            _progress.Visible = true; _progress.Value = 0;
            var box = new BatchProgressDialog();
            ProgressBar bar = box.Bar;
            Label line = box.Line;
            Button stop = box.Stop;
            stop.Click += (s, e) => { Volatile.Write(ref _cancelFlag, 1); stop.Enabled = false; };
            box.Show(this);
            // A captured local, written by the worker before each group and read by the progress
            // callback on the same worker.
            int groupIndex = 0;
            Engine.ProgressFn tick = (pct, msgPtr, user) =>
            {
                string msg = Engine.PtrToUtf8(msgPtr);
                // Overall percentage across all groups: group index 1 of 4 at 50% gives (1.5 ×
                // 100) / 4 = 37.
                int overall = (int)(((groupIndex + pct / 100.0) * 100.0) / spec.Groups.Count);
                // Posted to the progress box; once it is disposed the update is skipped, and a
                // failed post is ignored.
                try { box.BeginInvoke((Action)(() => { if (box.IsDisposed) return; bar.Value = Math.Max(0, Math.Min(100, overall)); line.Text = Locales.FormatTranslated("batch_progress_fmt", groupIndex + 1, spec.Groups.Count, ProgressText(msg)); })); }
                catch { }
            };
            int done = 0;
            var failures = new List<string>();
            bool cancelled = false;
            try
            {
                var runTask = Task.Run(() => RunBatchGroups(spec.Groups, spec.Options, spec.OutputFolder, spec.Ext, spec.Prefix, "",
                    tick, ref _cancelFlag, g => groupIndex = g));
                _renderTask = runTask;
                var result = await runTask;
                done = result.Ok; failures = result.Failures; cancelled = result.Cancelled;
            }
            catch (Exception ex) { failures.Add(ex.Message); }
            finally
            {
                _renderTask = null;
                _btnRender.Enabled = true; _btnCancel.Enabled = false;
                _progress.Visible = false;
                try { if (!box.IsDisposed) box.Close(); box.Dispose(); } catch { }
            }
            string text = cancelled ? Locales.Translate("batch_cancelled") : Locales.FormatTranslated("batch_done_fmt", done, spec.Groups.Count);
            if (failures.Count > 0) text += "\n" + string.Join("\n", failures);
            // The warning icon is used only for failures in a run that was not cancelled.
            MessageBox.Show(this, text, Locales.Translate("batch_title"), MessageBoxButtons.OK, failures.Count > 0 && !cancelled ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows engine version, device name and video memory in GiB: 8589934592 bytes give 8.0.
        /// </summary>
        private void ShowEnvInfo()
        {
            byte[] ver = new byte[64]; Engine.lanvetia_engine_version(ver, ver.Length);
            byte[] name = new byte[160]; Engine.lanvetia_device_name(name, name.Length);
            ulong vram = Engine.lanvetia_device_vram_bytes();
            double gb = vram / (1024.0 * 1024.0 * 1024.0);
            MessageBox.Show(this, Locales.FormatTranslated("env_fmt", Engine.GetString(ver), Engine.GetString(name), gb), Locales.Translate("action_env_info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// The three button texts plus 112 scaled pixels, plus the padding and margin of the
        /// buttons' parent.
        /// </summary>
        private int RenderButtonsMinimumWidth(float scale)
        {
            return TextRenderer.MeasureText(_btnReset.Text, _btnReset.Font).Width +
                TextRenderer.MeasureText(_btnCancel.Text, _btnCancel.Font).Width +
                TextRenderer.MeasureText(_btnRender.Text, _btnRender.Font).Width +
                (int)(112 * scale) + _buttonsPanel.Parent.Padding.Horizontal + _buttonsPanel.Parent.Margin.Horizontal;
        }
        /// <summary>
        /// Places Reset, Cancel and Render from the left with a 10-pixel margin and 8-pixel gaps,
        /// scaled, each as wide as its text plus 24; Render stretches to the right margin but never
        /// below its own text width. Returns early if called before the buttons exist.
        /// </summary>
        private void LayoutRenderButtons(float scale)
        {
            if (_btnCancel == null || _btnRender == null) return;
            int gap = (int)(8 * scale), margin = (int)(10 * scale), padding = (int)(24 * scale);
            _btnReset.Left = margin; _btnReset.Width = TextRenderer.MeasureText(_btnReset.Text, _btnReset.Font).Width + padding;
            _btnCancel.Left = _btnReset.Right + gap; _btnCancel.Width = TextRenderer.MeasureText(_btnCancel.Text, _btnCancel.Font).Width + padding;
            _btnRender.Left = _btnCancel.Right + gap;
            _btnRender.Width = Math.Max(TextRenderer.MeasureText(_btnRender.Text, _btnRender.Font).Width + padding,
                _buttonsPanel.ClientSize.Width - _btnRender.Left - margin);
        }

        /// <summary>
        /// Only raises the flag; the job stops when the engine checks it, and the task's own
        /// cleanup restores the buttons.
        /// </summary>
        private void CancelRender()
        {
            if (_renderTask == null || _renderTask.IsCompleted) return;
            Volatile.Write(ref _cancelFlag, 1);
            _btnCancel.Enabled = false;
            SetStatus(() => Locales.Translate("msg_cancelling"));
        }

        /// <summary>
        /// Starts a single render. Every input is captured on the UI thread before the worker
        /// starts: options, output format, stack version, manual dust and a copy of the paths, so
        /// later UI edits do not reach the job. The worker runs the job, auto-saves the result, and
        /// posts one callback that either installs the result or reports the failure, then another
        /// that re-enables the controls.
        /// </summary>
        private async Task StartRenderAsync()
        {
            if (_closing) return;
            // While a render runs, the Render button acts as Cancel.
            if (_renderTask != null && !_renderTask.IsCompleted) { CancelRender(); return; }
            if (_stackPaths.Count < 2) { MessageBox.Show(this, Locales.Translate("msg_need_images"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!FinishRetouchForChange()) return;
            var opts = Engine.RenderOptions.Create(); ClearSensorMarks();
            string outputFormat = _preferences.OutputFormat;
            int sourceVersion = _sourceStackVersion;
            // Manual spots are sent only with detection on; otherwise an empty array means no
            // spots.
            float[] manualDust = _sensorCheck.Checked ? _sourceView.ManualDustSnapshot() : new float[0];
            var renderClock = Stopwatch.StartNew();
            // Chooses between the combined and separate timing messages shown when the render
            // finishes.
            bool combinedCudaAlignment = (Engine.lanvetia_device_kind() == Engine.DeviceCuda) && _fastCheck.Checked && _rbPmax.Checked;
            opts.Reserved[0] = 1;
            opts.Method = _rbPmax.Checked ? Engine.MethodPmax3 : Engine.MethodDmap2;
            opts.Reserved[1] = _fastCheck.Checked ? 1 : 0;
            SetQualityOptions(ref opts);
            opts.Reserved[2] = _autoCropCheck.Checked ? 1 : -1;

            opts.UseGpu = _cbGpu.Checked ? 1 : 0;
            opts.ThreadCount = Math.Max(1, _threadCount); opts.SensorDustEnabled = _sensorCheck.Checked ? 1 : 0;
            _progress.Visible = true;
            _progress.Value = 0;
            SetStatus(() => Locales.Translate("status_aligning"));
            _btnRender.Enabled = false; _btnCancel.Enabled = true; _sourceView.Enabled = false; _manualDustButton.Enabled = false; _cancelFlag = 0;
            IntPtr job = IntPtr.Zero;
            // A copy, so edits to the stack during the run do not change what the job reads.
            var stackPaths = _stackPaths.ToList();
            // The cb delegate stays referenced by the task lambda until lanvetia_job_run returns, so it
            // cannot be collected while the engine may still call it. Once closing starts, it
            // drops updates.
            Engine.ProgressFn cb = (pct, msgPtr, user) =>
            {
                if (_closing) return;
                string msg = Engine.PtrToUtf8(msgPtr);
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (_closing) return;
                        // Progress is clamped to 0–100 for the bar; the status shows cancelling
                        // once the flag is set, otherwise the stage mapped by ProgressText.
                        _progress.Value = Math.Max(0, Math.Min(100, pct));
                        SetStatus(() => Volatile.Read(ref _cancelFlag) != 0 ? Locales.Translate("msg_cancelling") :
                            ProgressText(msg));
                    }));
                }
                catch { }
            };

            _renderTask = Task.Run(() =>
            {
                try
                {
                    job = Engine.lanvetia_job_create();
                    // Input identities are captured before the job runs and passed to
                    // ResultAlignment.FromJob with the finished job.
                    ResultAlignment.InputIdentity[] inputs = ResultAlignment.CaptureInputs(stackPaths.ToArray());
                    var arr = new IntPtr[stackPaths.Count];
                    var handles = new GCHandle[stackPaths.Count];
                    for (int i = 0; i < stackPaths.Count; i++)
                    {
                        var bytes = Encoding.UTF8.GetBytes(stackPaths[i] + "\0");
                        handles[i] = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        arr[i] = handles[i].AddrOfPinnedObject();
                    }
                    int stackResult = Engine.lanvetia_job_set_stack(job, arr, arr.Length);
                    // The path pins are released as soon as lanvetia_job_set_stack has returned.
                    foreach (var handle in handles) handle.Free();
                    if (stackResult != Engine.Ok) throw new Exception("set_stack failed");
                    Engine.lanvetia_job_set_options(job, ref opts);
                    // Three floats per spot, so the engine gets length / 3 spots; a refusal
                    // becomes an error message.
                    if (Engine.lanvetia_job_set_manual_dust(job, manualDust, manualDust.Length / 3) != Engine.Ok)
                        throw new Exception(Locales.Translate("manual_dust_invalid"));
                    // rc is checked later; result info, registration info, cache hit and output
                    // rectangle are read regardless, so a failure can still report the engine's
                    // error text.
                    int rc = Engine.lanvetia_job_run(job, cb, IntPtr.Zero, ref _cancelFlag);
                    Engine.JobResultInfo info;
                    Engine.lanvetia_job_get_result_info(job, out info);
                    Engine.RegistrationInfo registration;
                    Engine.lanvetia_job_get_registration_info(job, out registration);
                    bool registrationReused = Engine.lanvetia_job_registration_cache_hit(job) == 1;
                    var rect = new int[4];
                    // rect[0] and rect[1] become the result origin on the UI thread.
                    Engine.lanvetia_job_get_output_rect(job, rect);
                    float[] sensorMarks = null;
                    if (rc == Engine.Ok && opts.SensorDustEnabled != 0)
                    {
                        // Two-call pattern: the first call with no buffer returns the mark count,
                        // the second copies count × 5 floats; 12 marks need 60 floats, and the
                        // multiplication is checked for overflow.
                        int count = Engine.lanvetia_job_get_sensor_marks(job, null, 0);
                        if (count < 0) throw new Exception("Cannot read sensor detection results");
                        sensorMarks = new float[checked(count * 5)];
                        if (count > 0 && Engine.lanvetia_job_get_sensor_marks(job, sensorMarks, count) != count) throw new Exception("Cannot copy sensor detection results");
                    }
                    // Name built from fast mode, method and the current time, used for the
                    // auto-saved file and later save dialogs.
                    string resultName = ResultFiles.ResultName(opts.Reserved[1] == 1, opts.Method, DateTime.Now);
                    string errorText = info.Error ?? ("rc=" + rc);
                    Bitmap bitmap = null; string savedPath = null, saveError = null;
                    NativeImage originalResult = null;
                    ResultAlignment resultAlignment = null;
                    // Nothing is extracted once closing has begun. If building the preview fails,
                    // the native image is disposed before the error propagates.
                    if (rc == Engine.Ok && !_closing)
                    {
                        originalResult = NativeImage.FromJob(job);
                        resultAlignment = ResultAlignment.FromJob(job, inputs, registration.ReferenceIndex);
                        try { bitmap = originalResult.Preview(); }
                        catch { originalResult.Dispose(); throw; }
                    }
                    if (bitmap != null && !_closing)
                    {
                        try
                        {
                            // The auto-save goes to a LANVETIA-output folder next to the first frame. A
                            // save failure keeps the result in memory and is reported once the UI
                            // runs.
                            string output = Path.Combine(Path.GetDirectoryName(stackPaths[0]) ?? ".", "LANVETIA-output");
                            // A save error is kept in saveError for the UI callback; the result
                            // itself stays usable.
                            Directory.CreateDirectory(output);
                            savedPath = ResultFiles.OutputPath(output, resultName, outputFormat);
                            ResultFiles.Save(originalResult, savedPath);
                        }
                        catch (Exception ex) { savedPath = null; saveError = ex.Message; }
                    }
                    // One posted callback decides what happens to the bitmap and native image:
                    // when closing they are disposed; on success they become the shown result;
                    // otherwise they are disposed and the error is shown, or a cancelled message
                    // for cancellation.
                    try { BeginInvoke((Action)(() =>
                    {
                        if (_closing) { if (bitmap != null) bitmap.Dispose(); if (originalResult != null) originalResult.Dispose(); return; }
                        if (rc == Engine.Ok && bitmap != null)
                        {
                            // Marks are shown only if detection is still on and the stack has not
                            // been rebuilt since the render began.
                            if (opts.SensorDustEnabled != 0 && _sensorCheck.Checked && sourceVersion == _sourceStackVersion) { _sourceView.SetSensorMarks(sensorMarks); _detectedDust = info.DustSpots; _detectedHot = info.HotPixels; UpdateSensorLabel(); }
                            _outputList.ClearSelected();
                            _lastResultPath = savedPath; _resultName = resultName; var origin = new Point(rect[0], rect[1]);
                            ReplaceOriginalResult(originalResult);
                            _resultAlignment = resultAlignment;
                            _fusionBitmap = bitmap;
                            // The view receives the old and the new origin; _resultOrigin is
                            // updated only afterwards.
                            _resultView.SetComparisonImage(_fusionBitmap, _resultOrigin, origin);
                            _resultOrigin = origin;
                            _resultView.SetRoi(null);
                            // Status is built in three steps: done text with timings, registration
                            // summary and device; then the output size is appended; then the total
                            // time is put in front.
                            SetStatus(() => Locales.Translate("msg_render_done") +
                                Locales.FormatTranslated(combinedCudaAlignment ? "timing_combined" : "timing_separate",
                                    info.AlignSeconds, info.FuseSeconds) + "  " +
                                (registrationReused ? Locales.Translate("status_registration_reused") + "； " : "") +
                                RegistrationSummary(registration) + "  [" + info.Device + "]");
                            OutputResult resultItem = null;
                            if (savedPath != null)
                            {
                                var item = new OutputResult { Path = savedPath, Origin = origin, Alignment = resultAlignment };
                                resultItem = item;
                                _outputList.Items.Add(item);
                                _outputList.SelectedItem = item;
                                _outputLabel.Text = Locales.FormatTranslated("label_output", _outputList.Items.Count);
                            }
                            else if (saveError != null)
                                MessageBox.Show(this, Locales.Translate("msg_auto_save_failed") + "\n" + saveError,
                                    Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            int outputWidth = bitmap.Width, outputHeight = bitmap.Height;
                            AppendStatus(() => "  " + Locales.FormatTranslated("status_output_size", outputWidth, outputHeight));
                            double elapsed = renderClock.Elapsed.TotalSeconds;
                            Func<string> completedStatus = _statusTextFactory;
                            SetStatus(() => Locales.FormatTranslated("timing_total", elapsed) + "  " + completedStatus());
                            // The finished status is stored on the output item, so selecting it
                            // later shows the same text.
                            if (resultItem != null) resultItem.StatusText = _statusTextFactory;
                        }
                        else
                        {
                            if (bitmap != null) bitmap.Dispose();
                            if (originalResult != null) originalResult.Dispose();
                            SetStatus(() => "");
                            if (rc != Engine.ErrCancelled) MessageBox.Show(this, errorText, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            else SetStatus(() => Locales.Translate("msg_cancelled"));
                        }
                    })); }
                    catch { if (bitmap != null) bitmap.Dispose(); if (originalResult != null) originalResult.Dispose(); throw; }
                }
                catch (Exception ex)
                {
                    // Errors from any step are reported on the UI thread unless the window is
                    // closing; if posting fails, nothing is shown.
                    try { BeginInvoke((Action)(() => { if (!_closing) MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error); })); }
                    catch { }
                }
                finally
                {
                    // The job is freed on every path after all data has been read from it; the
                    // control reset is posted after the result callback and runs after it.
                    if (job != IntPtr.Zero) Engine.lanvetia_job_free(job);
                    try
                    {
                        BeginInvoke((Action)(() =>
                        {
                            if (_closing) return;
                            _progress.Visible = false; _btnRender.Enabled = true; _btnCancel.Enabled = false; _sourceView.Enabled = true; _manualDustButton.Enabled = _stackPaths.Count > 0;
                        }));
                    }
                    catch { }
                }
            });
            // Called before and after the await so the retouch toggle is disabled during the run
            // and enabled again once it ends.
            UpdateRetouchState();
            await _renderTask;
            UpdateRetouchState();
        }

        /// <summary>
        /// Kind values 1 to 5 each pick a message; any other value means registration was skipped.
        /// For kind 3 the scale is shown as a percentage and the reference as 1-based: ratio 1.025
        /// and index 0 give 2.5 and 1.
        /// </summary>
        private static string RegistrationSummary(Engine.RegistrationInfo info)
        {
            if (info.Kind == 5) return Locales.Translate("status_tracks_done");
            if (info.Kind == 4) return Locales.Translate("status_fast_done");
            if (info.Kind == 3) return Locales.FormatTranslated("status_breathing_done", (info.ScaleRatio - 1.0) * 100.0, info.ReferenceIndex + 1);
            if (info.Kind == 2) return Locales.Translate("status_similarity_done");
            if (info.Kind == 1) return Locales.Translate("status_grid_done");
            return Locales.Translate("status_registration_skipped");
        }
        /// <summary>
        /// Saves the shown native result into an output subfolder of sourceDirectory, named from
        /// _resultName and the preferred format, and adds it to the output list; failures only show
        /// a warning.
        /// </summary>
        private void TryAutoSave(string sourceDirectory)
        {
            try
            {
                string output = Path.Combine(sourceDirectory ?? ".", "LANVETIA-output");
                Directory.CreateDirectory(output);
                string path = ResultFiles.OutputPath(output, _resultName, _preferences.OutputFormat);
                ResultFiles.Save(_fusionImage, path);
                _lastResultPath = path;
                var item = new OutputResult { Path = path, Origin = _resultOrigin, Alignment = _resultAlignment };
                _outputList.Items.Add(item);
                _outputList.SelectedItem = item;
                _outputLabel.Text = Locales.FormatTranslated("label_output", _outputList.Items.Count);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Locales.Translate("msg_auto_save_failed") + "\n" + ex.Message, Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the selected output in the result view. Selecting the result already shown only
        /// updates the status and buttons. If pending retouch strokes cannot be saved, the
        /// selection goes back to the shown result's item and nothing loads. The chosen item is
        /// selected again under the guard, because saving a checkpoint selects its own item. A load
        /// failure clears the result view.
        /// </summary>
        private void ShowOutputResult()
        {
            if (_selectingRetouchOutput) return;
            UpdateOutputActions();
            var item = _outputList.SelectedItem as OutputResult;
            if (item == null) return;
            if (item.StatusText != null) SetStatus(item.StatusText);
            if (_fusionBitmap != null && item.Path == _lastResultPath) return;
            if (!FinishRetouchForChange())
            {
                _selectingRetouchOutput = true;
                try { _outputList.SelectedItem = _outputList.Items.Cast<OutputResult>().FirstOrDefault(x => x.Path == _lastResultPath); }
                finally { _selectingRetouchOutput = false; }
                return;
            }
            _selectingRetouchOutput = true;
            try { _outputList.SelectedItem = item; }
            finally { _selectingRetouchOutput = false; }
            try
            {
                NativeImage original = NativeImage.Open(item.Path);
                Bitmap bitmap;
                try { bitmap = original.Preview(); }
                catch { original.Dispose(); throw; }
                _resultView.SetComparisonImage(bitmap, _resultOrigin, item.Origin);
                _resultView.SetRoi(null);
                ReplaceOriginalResult(original);
                _resultAlignment = item.Alignment;
                _fusionBitmap = bitmap; _lastResultPath = item.Path; _resultName = Path.GetFileNameWithoutExtension(item.Path); _resultOrigin = item.Origin;
                UpdateRetouchState();
            }
            catch (Exception ex)
            {
                _resultView.ClearImage(); _fusionBitmap = null; ReplaceOriginalResult(null); _lastResultPath = null;
                MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Null when nothing is selected or the file no longer exists on disk, which also disables
        /// the output buttons.
        /// </summary>
        private string SelectedOutputPath()
        {
            var item = _outputList.SelectedItem as OutputResult;
            if (item == null || !File.Exists(item.Path)) return null;
            return Path.GetFullPath(item.Path);
        }

        /// <summary>
        /// Also runs on every timer tick, so the buttons follow files removed outside the program
        /// within about two seconds.
        /// </summary>
        private void UpdateOutputActions()
        {
            bool hasSelection = SelectedOutputPath() != null;
            _btnOpenOutputFolder.Enabled = hasSelection; _btnCalibrate.Enabled = hasSelection;
            UpdateRetouchState();
        }

        /// <summary>
        /// Opens Explorer with the file selected, the path quoted by ExplorerPath.Quote; a file
        /// that vanished just refreshes the buttons.
        /// </summary>
        private void OpenOutputFolder()
        {
            string path = SelectedOutputPath();
            if (path == null) { UpdateOutputActions(); return; }
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select," + ExplorerPath.Quote(path)) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Starts a helper program from a subfolder of the application directory, passing the
        /// quoted output path and the UI language; a missing helper is reported as
        /// FileNotFoundException with a translated message.
        /// </summary>
        private void CalibrateOutput()
        {
            string path = SelectedOutputPath();
            if (path == null) { UpdateOutputActions(); return; }
            try
            {
                string calibrator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScaleBar", "ScaleBarApp.exe");
                if (!File.Exists(calibrator)) throw new FileNotFoundException(Locales.Translate("msg_calibrator_missing"), calibrator);
                Process.Start(new ProcessStartInfo(calibrator, ExplorerPath.Quote(path) + " --language=" + Locales.Lang) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(calibrator) });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Deletes the selected file first, so a failed delete leaves the view and list unchanged.
        /// Then the item now at the same index, or the last one, is shown: deleting index 2 of 3
        /// selects index 1.
        /// </summary>
        private void DeleteOutputResult()
        {
            var item = _outputList.SelectedItem as OutputResult; int index = _outputList.SelectedIndex;
            if (!FinishRetouchForChange()) return;
            try
            {
                if (item != null) File.Delete(item.Path);
                _resultView.ClearImage(); _fusionBitmap = null; ReplaceOriginalResult(null); _lastResultPath = null; _resultName = null; _resultOrigin = Point.Empty;
                if (item != null) _outputList.Items.Remove(item);
                if (_outputList.Items.Count > 0) { _outputList.SelectedIndex = Math.Max(0, Math.Min(index, _outputList.Items.Count - 1)); ShowOutputResult(); }
                _outputLabel.Text = Locales.FormatTranslated("label_output", _outputList.Items.Count); UpdateOutputActions();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Saves whatever is shown: the current retouch state when a session is open, otherwise the
        /// original result. The open stroke is ended, not cancelled, first. The image is held by
        /// the using block until the dialog is done; FilterIndex is 1-based, hence the + 1.
        /// </summary>
        private void SaveResult()
        {
            _resultView.FinishRetouchStroke(false);
            if (_fusionImage == null) { MessageBox.Show(this, Locales.Translate("msg_no_result"), Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (NativeImage output = _retouch == null ? _fusionImage.Retain() : _retouch.Snapshot())
            {
            using (var dialog = new SaveFileDialog
            {
                Title   = Locales.Translate("save_title"), FileName = _resultName ?? "WS_result",
                InitialDirectory = string.IsNullOrEmpty(_lastResultPath) ? null : Path.GetDirectoryName(_lastResultPath),
                Filter = ResultFiles.Filter, FilterIndex = ResultFiles.FormatIndex(_retouch == null ? _preferences.OutputFormat : RetouchFormat) + 1,
                DefaultExt = _retouch == null ? ResultFiles.NormalizeFormat(_preferences.OutputFormat) : RetouchFormat, AddExtension = true, OverwritePrompt = true
            })
            {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { ResultFiles.Save(output, dialog.FileName); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }}
        }

        /// <summary>
        /// Shortcuts are checked in order: undo and Escape for retouch, Delete and Escape for
        /// manual dust in the source view, Ctrl+A and Delete in the file list, and last Escape to
        /// cancel a render. So Escape ends a stroke or leaves dust mode before it can cancel a
        /// render.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Z) && _retouch != null)
            {
                UndoRetouch();
                return true;
            }
            if (keyData == Keys.Escape && _retouch != null && _retouch.Drawing)
            {
                _resultView.FinishRetouchStroke(true);
                return true;
            }
            if (_sourceView.ContainsFocus && keyData == Keys.Delete && _sourceView.DeleteSelectedDust()) return true;
            if (_sourceView.ContainsFocus && keyData == Keys.Escape && _manualDustButton.Checked)
            {
                _manualDustButton.Checked = false;
                return true;
            }
            if (_fileList.ContainsFocus)
            {
                if (keyData == (Keys.Control | Keys.A))
                {
                    // Selecting all under the sync flag keeps each new selection from starting a
                    // preview.
                    _syncingSources = true;
                    _fileList.BeginUpdate();
                    try
                    {
                        for (int index = 0; index < _fileList.Items.Count; index++)
                            _fileList.SetSelected(index, true);
                    }
                    finally
                    {
                        _fileList.EndUpdate();
                        _syncingSources = false;
                    }
                    return true;
                }
                if (keyData == Keys.Delete)
                {
                    DeleteSourceImages(false);
                    return true;
                }
            }
            if (keyData == Keys.Escape && _renderTask != null && !_renderTask.IsCompleted) { CancelRender(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private bool RetouchMode { get { return _retouchButton != null && _retouchButton.Checked; } }
        /// <summary>
        /// Index 1 of the source-kind box means other results are the retouch sources; index 0
        /// means frames.
        /// </summary>
        private bool ResultAsSource { get { return RetouchMode && _retouchSourceKind.SelectedIndex == 1; } }
        private string RetouchFormat { get { return ResultFiles.FormatAt(_retouchFormat.SelectedIndex); } }

        /// <summary>
        /// Builds the header buttons and the retouch tool grid, places the grid in row 1 of the
        /// comparison panel and wires the view callbacks. It must run after both image panels
        /// exist, since it hooks _sourceView, _resultView and _viewSplit.
        /// </summary>
        private Control BuildRetouchHeader(TableLayoutPanel panel)
        {
            _imagePanel = panel;
            var header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
            _retouchHeader = header;
            _btnAutoRetouch = new Button { Text = Locales.Translate("auto_retouch"), AutoSize = true };
            DarkTheme.StyleButton(_btnAutoRetouch);
            _btnAutoRetouch.Click += (s, e) => ShowAutoRetouch();
            header.Controls.Add(_btnAutoRetouch);
            _retouchButton = new CheckBox { Text = Locales.Translate("retouch"), Appearance = Appearance.Button, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, Enabled = false };
            DarkTheme.StyleCheck(_retouchButton);
            // Shows strokes left; UpdateRetouchState sets it to 10 minus the session's count.
            _retouchCount = new Label { Text = "10", AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(4, 7, 8, 0) };
            _retouchUndo = new Button { Text = Locales.Translate("retouch_undo"), AutoSize = true, Visible = false, Enabled = false };
            _retouchRetry = new Button { Text = Locales.Translate("retouch_retry"), AutoSize = true, Visible = false };
            _retouchActualSize = new Button { Text = "100%", AutoSize = true, Visible = false };
            DarkTheme.StyleButton(_retouchUndo);
            DarkTheme.StyleButton(_retouchRetry);
            DarkTheme.StyleButton(_retouchActualSize);
            header.Controls.Add(_retouchButton); header.Controls.Add(_retouchCount);
            header.Controls.Add(_retouchUndo); header.Controls.Add(_retouchActualSize); header.Controls.Add(_retouchRetry);
            _retouchTools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 3, Visible = false, Margin = Padding.Empty };
            _retouchTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            _retouchTools.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _retouchTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            _retouchTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
            _retouchTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int row = 0; row < 3; row++) _retouchTools.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            // Radius 1–300 px, default 80; feather 0–50, default 50, passed to the session as
            // value / 100, so 50 becomes 0.5.
            _radiusSlider = new TrackBar { Minimum = 1, Maximum = 300, Value = 80, TickStyle = TickStyle.None, Dock = DockStyle.Fill, AutoSize = false };
            _featherSlider = new TrackBar { Minimum = 0, Maximum = 50, Value = 50, TickStyle = TickStyle.None, Dock = DockStyle.Fill, AutoSize = false };
            _radiusValue = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            _featherValue = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            _retouchTools.Controls.Add(new RetouchIcon(false) { Dock = DockStyle.Fill }, 0, 0);
            _retouchTools.Controls.Add(new RetouchIcon(true) { Dock = DockStyle.Fill }, 0, 1);
            _retouchTools.Controls.Add(new Label { Text = Locales.Translate("retouch_radius"), AutoSize = true, Anchor = AnchorStyles.Left }, 1, 0);
            _retouchTools.Controls.Add(new Label { Text = Locales.Translate("retouch_feather"), AutoSize = true, Anchor = AnchorStyles.Left }, 1, 1);
            _retouchTools.Controls.Add(_radiusSlider, 2, 0); _retouchTools.Controls.Add(_radiusValue, 3, 0);
            _retouchTools.Controls.Add(_featherSlider, 2, 1); _retouchTools.Controls.Add(_featherValue, 3, 1);
            _retouchTools.Controls.Add(new Label { Text = Locales.Translate("retouch_source"), AutoSize = true, Anchor = AnchorStyles.Left }, 1, 2);
            _retouchSourceKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _retouchSourceKind.Items.AddRange(new object[] { Locales.Translate("retouch_frames"), Locales.Translate("retouch_results") });
            _retouchSourceKind.SelectedIndex = 0;
            _retouchTools.Controls.Add(_retouchSourceKind, 2, 2); _retouchTools.SetColumnSpan(_retouchSourceKind, 2);
            _retouchSourceResult = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Visible = false,
                IntegralHeight = false, MaxDropDownItems = 12 };
            _retouchTools.Controls.Add(_retouchSourceResult, 4, 2);
            var formatPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            formatPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            formatPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            formatPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            formatPanel.Controls.Add(new Label { Text = Locales.Translate("retouch_format"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            _retouchFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            _retouchFormat.Items.AddRange(new object[] { Locales.Translate("retouch_png"), Locales.Translate("retouch_jpg"), Locales.Translate("image_tiff16") });
            // The third format is the default.
            _retouchFormat.SelectedIndex = 2;
            formatPanel.Controls.Add(_retouchFormat, 1, 0);
            _retouchTools.Controls.Add(formatPanel, 4, 0);
            panel.Controls.Add(_retouchTools, 0, 1);
            _retouchButton.CheckedChanged += (s, e) => ToggleRetouch();
            _radiusSlider.ValueChanged += (s, e) => UpdateRetouchBrush();
            _featherSlider.ValueChanged += (s, e) => UpdateRetouchBrush();
            _retouchSourceKind.SelectedIndexChanged += (s, e) => { if (!_changingRetouch) RefreshRetouchSources(); };
            _retouchSourceResult.SelectedIndexChanged += (s, e) =>
            {
                if (_syncingSources || _changingRetouch || !ResultAsSource || _retouchSourceResult.SelectedIndex < 0) return;
                int index = _retouchSourceResult.SelectedIndex;
                _syncingSources = true;
                try { _sourceSlider.Value = index; }
                finally { _syncingSources = false; }
                ShowRetouchSource(index);
            };
            _retouchUndo.Click += (s, e) => UndoRetouch();
            _retouchRetry.Click += (s, e) => SaveRetouchCheckpoint();
            _retouchActualSize.Click += (s, e) => { _resultView.FinishRetouchStroke(false); _retouchZoom = 1; ApplyRetouchViewport(); };
            _retouchTools.ClientSizeChanged += (s, e) => LayoutRetouchBrushControls();
            // The result view calls back here for hover, press, drag and release while painting.
            _resultView.RetouchHover = PreviewRetouch;
            _resultView.RetouchStart = StartRetouchStroke;
            _resultView.RetouchMove = MoveRetouchStroke;
            _resultView.RetouchEnd = EndRetouchStroke;
            _sourceView.ViewChanged += () => RetouchViewChanged(_sourceView);
            _resultView.ViewChanged += () => RetouchViewChanged(_resultView);
            _sourceView.ClientSizeChanged += (s, e) => ApplyRetouchViewport();
            _resultView.ClientSizeChanged += (s, e) => ApplyRetouchViewport();
            _viewSplit.SizeChanged += (s, e) => LayoutRetouchComparison();
            _viewSplit.SplitterMoved += (s, e) => LayoutRetouchComparison();
            UpdateRetouchBrush();
            return header;
        }
        /// <summary>
        /// Sizes the retouch header and tool row for the current scale. The tool row is 0 high
        /// outside retouch mode; in it, the larger of 108 scaled pixels and three combo heights
        /// plus 8 each: a 23-pixel combo at scale 1 gives 93, so 108 wins.
        /// </summary>
        private void LayoutRetouch()
        {
            if (_imagePanel == null) return;
            int buttonHeight = Math.Max(_retouchButton.GetPreferredSize(Size.Empty).Height,
                _retouchUndo.GetPreferredSize(Size.Empty).Height);
            _retouchHeader.MinimumSize = new Size(0, (int)Math.Ceiling(Math.Max(40 * _currentDpiScale,
                buttonHeight + 10)));
            _imagePanel.RowStyles[1].Height = RetouchMode ? Math.Max(108 * _currentDpiScale,
                (_retouchSourceKind.PreferredHeight + 8) * 3) : 0;
            _retouchTools.ColumnStyles[0].Width = 28 * _currentDpiScale;
            _retouchTools.ColumnStyles[3].Width = 76 * _currentDpiScale;
            _retouchSourceResult.DropDownWidth = Math.Max(_retouchSourceResult.Width, (int)(420 * _currentDpiScale));
            _retouchFormat.MaximumSize = new Size((int)(250 * _currentDpiScale), 0);
            LayoutRetouchBrushControls();
            LayoutRetouchComparison();
        }
        /// <summary>
        /// The slider column gets half of what remains after the fixed columns and the label
        /// column, between 36 and 180 scaled pixels: 600 pixels of width at scale 1 with a 60-pixel
        /// label column leave 424, halved to 212, capped at 180.
        /// </summary>
        private void LayoutRetouchBrushControls()
        {
            if (_retouchTools == null || _radiusSlider == null) return;
            int labelWidth = Math.Max(TextRenderer.MeasureText(Locales.Translate("retouch_radius"), Font).Width,
                TextRenderer.MeasureText(Locales.Translate("retouch_feather"), Font).Width) + 12;
            int available = _retouchTools.ClientSize.Width - (int)((28 + 76) * _currentDpiScale) - labelWidth - 12;
            _retouchTools.ColumnStyles[2].Width = Math.Max(36, Math.Min(180 * _currentDpiScale, available / 2f));
        }
        /// <summary>
        /// Links the two views at 100% on the result's centre and fixes the splitter at the middle,
        /// keeping the old splitter position for later. Needs a shown result bitmap.
        /// </summary>
        private void BeginRetouchComparison()
        {
            _retouchPreviousSplit = _viewSplit.SplitterDistance;
            _retouchViewsLinked = true;
            _retouchZoom = 1;
            _retouchCenter = new PointF(_resultOrigin.X + _fusionBitmap.Width / 2f,
                _resultOrigin.Y + _fusionBitmap.Height / 2f);
            _viewSplit.IsSplitterFixed = true;
            LayoutRetouchComparison();
        }
        /// <summary>
        /// Restores the saved splitter position, clamped between the panels' minimum sizes, and
        /// only when the split is wide enough for both.
        /// </summary>
        private void EndRetouchComparison()
        {
            if (!_retouchViewsLinked) return;
            _retouchViewsLinked = false;
            _viewSplit.IsSplitterFixed = false; _viewSplit.Panel2.Padding = Padding.Empty;
            int available = _viewSplit.ClientSize.Width - _viewSplit.SplitterWidth;
            if (available > _viewSplit.Panel1MinSize + _viewSplit.Panel2MinSize)
                _viewSplit.SplitterDistance = Math.Max(_viewSplit.Panel1MinSize,
                    Math.Min(_retouchPreviousSplit, available - _viewSplit.Panel2MinSize));
        }
        /// <summary>
        /// Splits the views into equal halves; an odd pixel becomes right padding of the second
        /// panel so both show the same width: 801 pixels give 400 and 401, with 1 pixel of padding.
        /// The guard stops the splitter's own events from re-entering.
        /// </summary>
        private void LayoutRetouchComparison()
        {
            if (!_retouchViewsLinked || _layingOutRetouchViews) return;
            _layingOutRetouchViews = true;
            try
            {
                int available = _viewSplit.ClientSize.Width - _viewSplit.SplitterWidth;
                if (available >= 2 * Math.Max(_viewSplit.Panel1MinSize, _viewSplit.Panel2MinSize))
                {
                    _viewSplit.SplitterDistance = available / 2;
                    _viewSplit.Panel2.Padding = new Padding(0, 0, available % 2, 0);
                }
            }
            finally { _layingOutRetouchViews = false; }
            ApplyRetouchViewport();
        }
        /// <summary>
        /// A pan or zoom made in either view becomes the shared viewport for both; changes caused
        /// by ApplyRetouchViewport are ignored.
        /// </summary>
        private void RetouchViewChanged(MagnifierView view)
        {
            if (!_retouchViewsLinked || _syncingRetouchViews || _layingOutRetouchViews ||
                !view.HasImage) return;
            _resultView.FinishRetouchStroke(false);
            _retouchZoom = view.Zoom;
            _retouchCenter = view.WorldCenter;
            ApplyRetouchViewport();
        }
        /// <summary>
        /// Applies the shared viewport to each view that has an image, under a guard so their
        /// change events do not feed back.
        /// </summary>
        private void ApplyRetouchViewport()
        {
            if (!_retouchViewsLinked || _syncingRetouchViews || _layingOutRetouchViews) return;
            _syncingRetouchViews = true;
            try
            {
                if (_sourceView.HasImage) _sourceView.SetViewport(_retouchZoom, _retouchCenter);
                if (_resultView.HasImage) _resultView.SetViewport(_retouchZoom, _retouchCenter);
            }
            finally { _syncingRetouchViews = false; }
            _resultView.RefreshRetouchHover();
        }
        /// <summary>
        /// Also renews tooltips and accessible names, so SetLanguage can call it to translate them
        /// again.
        /// </summary>
        private void UpdateRetouchBrush()
        {
            _radiusValue.Text = _radiusSlider.Value + " px";
            _featherValue.Text = _featherSlider.Value + "%";
            _resultView.RetouchRadius = _radiusSlider.Value;
            _helpTips.SetToolTip(_retouchButton, Locales.Translate("retouch_tip"));
            _helpTips.SetToolTip(_retouchCount, Locales.Translate("retouch_count_tip"));
            _helpTips.SetToolTip(_radiusSlider, Locales.Translate("retouch_radius_tip"));
            _helpTips.SetToolTip(_featherSlider, Locales.Translate("retouch_feather_tip"));
            _helpTips.SetToolTip(_retouchActualSize, Locales.Translate("retouch_actual_size"));
            _retouchSourceResult.AccessibleName = Locales.Translate("retouch_choose_result");
            _retouchFormat.AccessibleName = Locales.Translate("retouch_format");
            _helpTips.SetToolTip(_retouchFormat, Locales.Translate("retouch_format_tip"));
            _resultView.RefreshRetouchHover();
        }
        /// <summary>
        /// Derives every retouch control's state from the session and the busy flags. The Retry
        /// button appears only when the count reaches 10 and saves a checkpoint. Painting is
        /// allowed only in retouch mode, while idle, with a loaded source and fewer than 10
        /// strokes.
        /// </summary>
        private void UpdateRetouchState()
        {
            if (_retouchButton == null) return;
            bool busy = _closing || _savingRetouch || (_renderTask != null && !_renderTask.IsCompleted);
            _retouchButton.Enabled = !busy && _fusionImage != null;
            int count = _retouch == null ? 0 : _retouch.Count;
            _retouchCount.Text = (10 - count).ToString();
            _retouchCount.AccessibleName = Locales.FormatTranslated("retouch_remaining", 10 - count);
            _retouchUndo.Visible = RetouchMode;
            // count > 0 only when a session exists, so _retouch is not null here.
            _retouchUndo.Enabled = !busy && count > 0 && !_retouch.Drawing;
            _retouchRetry.Visible = count == 10;
            _retouchRetry.Enabled = !busy;
            _retouchActualSize.Visible = RetouchMode;
            _retouchActualSize.Enabled = !busy && (_retouch == null || !_retouch.Drawing);
            _retouchTools.Enabled = !busy && (_retouch == null || !_retouch.Drawing);
            _resultView.RetouchEnabled = RetouchMode && !busy && _retouchReady && count < 10;
        }
        /// <summary>
        /// Leaving retouch mode keeps the session and its strokes but drops the loaded source and
        /// returns the views to frame previews. Entering requires a result and its alignment,
        /// creates the session on first use, turns off dust and region modes and links the views. A
        /// failure unchecks the toggle, which re-enters this method along the leaving path.
        /// </summary>
        private void ToggleRetouch()
        {
            if (_changingRetouch) return;
            _resultView.FinishRetouchStroke(false);
            // Pending previews of either kind become stale when the mode changes.
            _sourcePreviewVersion++;
            if (!RetouchMode) EndRetouchComparison();
            _retouchTools.Visible = RetouchMode;
            LayoutRetouch();
            if (RetouchMode)
            {
                try
                {
                    if (_fusionImage == null) throw new InvalidOperationException(Locales.Translate("msg_no_result"));
                    if (_resultAlignment == null) throw new InvalidOperationException(Locales.Translate("retouch_alignment_missing"));
                    if (_retouch == null) _retouch = new RetouchSession(_fusionImage);
                    _manualDustButton.Checked = false;
                    _sourceView.RoiMode = false;
                    _resultView.RoiMode = false;
                    BeginRetouchComparison();
                    RefreshRetouchSources();
                    SetStatus(() => Locales.Translate("retouch_tip"));
                }
                catch (Exception ex) { RetouchError(ex); _retouchButton.Checked = false; }
            }
            else
            {
                ReleaseRetouchSource();
                RefreshFileList(Math.Min(_sourceSlider.Value, Math.Max(0, _stackPaths.Count - 1)));
            }
            UpdateRetouchState();
        }
        /// <summary>
        /// The session's source is detached only when no stroke is running; painting stays off
        /// until a new source loads.
        /// </summary>
        private void ReleaseRetouchSource()
        {
            _retouchReady = false;
            _resultView.RetouchEnabled = false;
            if (_retouch != null && !_retouch.Drawing) _retouch.SetSource(null, Point.Empty);
            if (_retouchSource != null) { _retouchSource.Dispose(); _retouchSource = null; }
        }
        /// <summary>
        /// Reloads retouch sources for the current kind: the slider range becomes the number of
        /// results or frames, and its position is kept within that range or taken from the chosen
        /// result.
        /// </summary>
        private void RefreshRetouchSources()
        {
            if (!RetouchMode) return;
            _resultView.FinishRetouchStroke(false);
            ReleaseRetouchSource();
            RefreshRetouchResultChoices();
            _retouchSourceResult.Visible = ResultAsSource;
            int count = ResultAsSource ? _outputList.Items.Count : _stackPaths.Count;
            _syncingSources = true;
            try
            {
                _sourceSlider.Maximum = Math.Max(0, count - 1);
                _sourceSlider.Value = ResultAsSource && _retouchSourceResult.SelectedIndex >= 0 ?
                    _retouchSourceResult.SelectedIndex : Math.Min(_sourceSlider.Value, _sourceSlider.Maximum);
                _sourceSlider.Enabled = count > 0;
            }
            finally { _syncingSources = false; }
            if (count > 0) ShowRetouchSource(_sourceSlider.Value);
            else
            {
                _sourcePreviewVersion++;
                _sourceView.ClearImage();
                _sourceInfo.Text = "0 / 0";
            }
            UpdateRetouchState();
        }
        /// <summary>
        /// Mirrors the output list into the result chooser, keeping the previous choice when it is
        /// still listed by reference; otherwise, when results are the source, the slider position
        /// picks an item, clamped to the list. The caller's sync flag is restored, not cleared.
        /// </summary>
        private void RefreshRetouchResultChoices()
        {
            OutputResult selected = _retouchSourceResult.SelectedItem as OutputResult;
            bool syncing = _syncingSources;
            _syncingSources = true;
            _retouchSourceResult.BeginUpdate();
            try
            {
                _retouchSourceResult.Items.Clear();
                foreach (OutputResult item in _outputList.Items) _retouchSourceResult.Items.Add(item);
                int index = selected == null ? -1 : _retouchSourceResult.Items.IndexOf(selected);
                if (index < 0 && ResultAsSource && _retouchSourceResult.Items.Count > 0)
                    index = Math.Min(_sourceSlider.Value, _retouchSourceResult.Items.Count - 1);
                _retouchSourceResult.SelectedIndex = index;
                _retouchSourceResult.Enabled = _retouchSourceResult.Items.Count > 0;
                if (ResultAsSource)
                    _sourceSlider.Maximum = Math.Max(0, _retouchSourceResult.Items.Count - 1);
            }
            finally { _retouchSourceResult.EndUpdate(); _syncingSources = syncing; }
        }
        /// <summary>
        /// Loads frame or result number index, aligned to the shown result's origin and size, off
        /// the UI thread after a 70 ms pause, and installs only the latest request by version. On
        /// success the native image passes to the session and _retouchSource and the bitmap to the
        /// source view; both locals are then set to null so the finally block disposes only what
        /// was not handed over.
        /// </summary>
        private async void ShowRetouchSource(int index)
        {
            if (!RetouchMode || _closing || _retouch == null) return;
            _resultView.FinishRetouchStroke(false);
            ReleaseRetouchSource();
            int version = ++_sourcePreviewVersion;
            int count = ResultAsSource ? _outputList.Items.Count : _stackPaths.Count;
            if (index < 0 || index >= count) return;
            OutputResult entry = ResultAsSource ? _outputList.Items[index] as OutputResult : null;
            if (ResultAsSource)
            {
                _syncingSources = true;
                try { _retouchSourceResult.SelectedIndex = index; }
                finally { _syncingSources = false; }
            }
            string path = entry == null ? _stackPaths[index] : entry.Path;
            ResultAlignment alignment = _resultAlignment;
            Point origin = _resultOrigin;
            // Captured on the UI thread; the worker uses these copies, not the fields.
            Size targetSize = _fusionBitmap.Size;
            _sourceInfo.Text = string.Format("{0} / {1}", index + 1, count);
            _helpTips.SetToolTip(_sourceInfo, Path.GetFileName(path));
            _helpTips.SetToolTip(_retouchSourceResult, entry == null ? Locales.Translate("retouch_choose_result") : entry.Path);
            _sourceView.ClearImage(); _sourceView.Hint = Locales.Translate("retouch_loading");
            NativeImage loaded = null; Bitmap bitmap = null;
            var task = Task.Run(async () =>
            {
                await Task.Delay(70);
                await _previewGate.WaitAsync();
                try
                {
                    if (_closing || version != Volatile.Read(ref _sourcePreviewVersion)) return;
                    if (alignment == null) throw new IOException(Locales.Translate("retouch_alignment_missing"));
                    loaded = entry == null ? alignment.LoadFrame(path, origin, targetSize) :
                        alignment.LoadResult(entry, origin, targetSize);
                    bitmap = loaded.Preview();
                }
                finally { _previewGate.Release(); }
            });
            _previewTasks.Add(task);
            try
            {
                await task;
                if (_closing || version != _sourcePreviewVersion || !RetouchMode || _retouch == null || loaded == null) return;
                _retouch.SetSource(loaded, Point.Empty);
                _retouchSource = loaded; loaded = null;
                _sourceView.SetRetouchImage(bitmap, origin, _retouchZoom, _retouchCenter); bitmap = null;
                _retouchReady = true; UpdateRetouchState(); _resultView.RefreshRetouchHover();
            }
            catch (Exception ex)
            {
                // Errors are shown only for the request that is still current.
                if (!_closing && version == _sourcePreviewVersion) { _sourceView.Hint = Locales.Translate("retouch_source_failed"); _sourceView.Invalidate(); RetouchError(ex); }
            }
            finally { if (loaded != null) loaded.Dispose(); if (bitmap != null) bitmap.Dispose(); _previewTasks.Remove(task); }
        }
        /// <summary>
        /// Hover preview of a stroke at the pointer. Any failure releases the source, which turns
        /// painting off, and reports the error.
        /// </summary>
        private void PreviewRetouch(PointF point)
        {
            if (!_retouchReady || _retouch == null || _retouch.Drawing) return;
            try
            {
                Rectangle rect;
                Bitmap preview = _retouch.Hover(point, _radiusSlider.Value, _featherSlider.Value / 100f, out rect);
                _resultView.SetRetouchPreview(preview, rect);
            }
            catch (Exception ex) { ReleaseRetouchSource(); RetouchError(ex); }
        }
        /// <summary>
        /// Refused once 10 strokes are made or no source is ready. The first Move at the start
        /// point paints the first dab; tools, undo and the slider stay locked until the stroke
        /// ends.
        /// </summary>
        private void StartRetouchStroke(PointF point)
        {
            if (!_retouchReady || _retouch == null || _retouch.Count >= 10) { _resultView.FinishRetouchStroke(true); return; }
            try
            {
                _retouch.Begin(point, _radiusSlider.Value, _featherSlider.Value / 100f);
                ApplyRetouchPatch(_retouch.Move(point));
                _retouchTools.Enabled = false; _retouchUndo.Enabled = false; _sourceSlider.Enabled = false;
            }
            catch (Exception ex) { CancelRetouchStroke(ex); }
        }
        private void MoveRetouchStroke(PointF point)
        {
            if (_retouch == null || !_retouch.Drawing) return;
            try { ApplyRetouchPatch(_retouch.Move(point)); }
            catch (Exception ex) { CancelRetouchStroke(ex); }
        }
        /// <summary>
        /// Copies the changed region from the session into the result view; the patch bitmap is
        /// disposed right after.
        /// </summary>
        private void ApplyRetouchPatch(Rectangle rect)
        {
            using (Bitmap patch = _retouch.Patch(rect)) { _resultView.UpdateImagePatch(patch, rect); }
        }
        private void CancelRetouchStroke(Exception error)
        {
            _resultView.FinishRetouchStroke(true);
            RetouchError(error);
        }
        /// <summary>
        /// A cancelled stroke repaints the whole result from the session. The tenth stroke saves a
        /// checkpoint at once. The slider is unlocked again when it has more than one position.
        /// </summary>
        private void EndRetouchStroke(bool cancel)
        {
            if (_retouch == null || !_retouch.Drawing) return;
            try
            {
                _retouch.End(cancel);
                if (cancel) ApplyRetouchPatch(new Rectangle(Point.Empty, _fusionBitmap.Size));
                UpdateRetouchState();
                if (_retouch.Count == 10) SaveRetouchCheckpoint();
            }
            catch (Exception error) { RetouchError(error); }
            finally { _sourceSlider.Enabled = _sourceSlider.Maximum > 0; UpdateRetouchState(); }
        }
        /// <summary>
        /// Does nothing while drawing or saving. The hover preview is cleared first so it does not
        /// cover the undone area.
        /// </summary>
        private void UndoRetouch()
        {
            if (_retouch == null || _retouch.Count == 0 || _retouch.Drawing || _savingRetouch) return;
            try
            {
                _resultView.SetRetouchPreview(null, Rectangle.Empty);
                ApplyRetouchPatch(_retouch.Undo());
                UpdateRetouchState();
            }
            catch (Exception error) { RetouchError(error); }
        }
        /// <summary>
        /// Errors go both to the status bar and to a message box.
        /// </summary>
        private void RetouchError(Exception ex)
        {
            SetStatus(() => ex.Message);
            MessageBox.Show(this, ex.Message, Locales.Translate("msg_error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Writes the current retouch state to disk and lists it as an output. Returns true when
        /// there is nothing to save, false when a save is running, a stroke is open or writing
        /// fails. The path is reused while the format matches its extension, otherwise a new
        /// timestamped name is made. After saving, the session is committed and the file becomes
        /// the shown result's path.
        /// </summary>
        private bool SaveRetouchCheckpoint()
        {
            if (_retouch == null || _retouch.Count == 0) return true;
            if (_savingRetouch || _retouch.Drawing) return false;
            _savingRetouch = true; UseWaitCursor = true; UpdateRetouchState(); _retouchCount.Refresh();
            try
            {
                // The target folder is the last result's folder. If there is none, it is
                // LANVETIA-output beside the first frame, or under Pictures when the stack is empty.
                string output = !string.IsNullOrEmpty(_lastResultPath) ? Path.GetDirectoryName(_lastResultPath) :
                    Path.Combine(_stackPaths.Count > 0 ? Path.GetDirectoryName(_stackPaths[0]) :
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LANVETIA-output");
                Directory.CreateDirectory(output);
                string format = RetouchFormat, path = _retouchPath;
                if (path == null || ResultFiles.NormalizeFormat(Path.GetExtension(path)) != format)
                    path = ResultFiles.OutputPath(output, "WS_Retouch_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), format);
                using (NativeImage snapshot = _retouch.Snapshot()) { ResultFiles.Save(snapshot, path); }
                _retouchPath = path;
                _retouch.Commit();
                _lastResultPath = path; _resultName = Path.GetFileNameWithoutExtension(path);
                _selectingRetouchOutput = true;
                try
                {
                    // An existing item with the same path is reused, so repeated checkpoints add
                    // no duplicates.
                    OutputResult item = _outputList.Items.Cast<OutputResult>().FirstOrDefault(x => x.Path == path);
                    if (item == null) { item = new OutputResult { Path = path, Origin = _resultOrigin }; _outputList.Items.Add(item); }
                    item.Alignment = _resultAlignment;
                    item.StatusText = () => Locales.FormatTranslated("retouch_saved", path);
                    _outputList.SelectedItem = item;
                    _outputLabel.Text = Locales.FormatTranslated("label_output", _outputList.Items.Count);
                    SetStatus(item.StatusText);
                }
                finally { _selectingRetouchOutput = false; }
                // The chooser is refreshed so the new file can be picked as a source.
                RefreshRetouchResultChoices();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Locales.Translate("retouch_save_failed") + "\n" + ex.Message, Locales.Translate("msg_warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally { _savingRetouch = false; UseWaitCursor = false; UpdateRetouchState(); }
        }
        /// <summary>
        /// Gate for every change of stack, order or shown result: it ends any stroke, saves a
        /// checkpoint, and on success replaces the original result with the retouched image before
        /// closing the session. A false return tells the caller to abandon its change.
        /// </summary>
        private bool FinishRetouchForChange()
        {
            _resultView.FinishRetouchStroke(false);
            if (!SaveRetouchCheckpoint()) return false;
            // The snapshot becomes the new original, so the edits stay in the shown result after
            // the session is gone.
            if (_retouch != null) ReplaceOriginalResult(_retouch.Snapshot());
            DisposeRetouch();
            return true;
        }
        /// <summary>
        /// Closes the session and the retouch UI. The toggle is unchecked under _changingRetouch so
        /// ToggleRetouch does not run; frame previews are rebuilt only if a session was open and
        /// the window is not closing.
        /// </summary>
        private void DisposeRetouch()
        {
            bool wasOpen = _retouch != null;
            _sourcePreviewVersion++;
            _changingRetouch = true;
            try { _retouchButton.Checked = false; }
            finally { _changingRetouch = false; }
            EndRetouchComparison();
            ReleaseRetouchSource();
            if (_retouch != null) { _retouch.Dispose(); _retouch = null; }
            _retouchPath = null; _retouchTools.Visible = false; LayoutRetouch(); UpdateRetouchState();
            if (wasOpen && !_closing) RefreshFileList(Math.Min(_sourceSlider.Value, Math.Max(0, _stackPaths.Count - 1)));
        }

    }
}
