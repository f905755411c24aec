/*
 * Lets the user load one target image and several source images, run detection that aligns each
 * source to the target and lists candidate regions, mark each region as retouch, skip or pending,
 * then render, compare and save a retouched result. Button actions go through Run, which sets
 * busy, creates a cancellation source and refreshes control states, so two such actions never
 * overlap. The session, the review list, the cached preview bitmaps and flags such as
 * parametersChanged, changing and dirty decide which step is available, and UpdateState derives
 * every enabled state and the step hint from them. The right view is redrawn by RefreshRight,
 * mostly through a short timer, and the left view follows its zoom and centre.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LANVETIA.App
{
    // Review-based automatic retouching.
    internal sealed class AutoRetouchWindow : Form
    {
        /// <summary>
        /// Every detected region starts as Pending, and Selected passes only Retouch regions to
        /// rendering. DecisionStates casts these values to int, giving Pending 0, Retouch 1 and
        /// Skip 2.
        /// </summary>
        private enum ReviewState { Pending, Retouch, Skip }
        /// <summary>
        /// Names the comparison being held on the right view. None means the normal image shows;
        /// Current uses currentPreview and Confirmed uses controlPreview, as HeldBitmap picks them.
        /// </summary>
        private enum PreviewScope { None, Current, Confirmed }

        /// <summary>
        /// One chosen source file and its alignment result. Inverse stays null until detection
        /// accepts the source, and ShowSource then warps the file with it to the target size.
        /// Identity records the file as it was read, so a later view can refuse a file changed
        /// since detection.
        /// </summary>
        private sealed class Source
        {
            public string Path;
            public double[] Inverse;
            public ResultAlignment.InputIdentity Identity;
            /// <summary>
            /// Appended to the file name in the dropdown, for example "a.tif  [aligned]".
            /// </summary>
            public string Status = "";
            public override string ToString() => System.IO.Path.GetFileName(Path) + Status;
        }

        /// <summary>
        /// Pairs a detected region with the user's decision; ToString gives the row text that
        /// DrawRegion paints beside the coloured dot.
        /// </summary>
        private sealed class RegionReview
        {
            public AutoRetouchRegion Region;
            public ReviewState State;
            public override string ToString() => StateText(State) + "   " + Region;
        }

        private readonly Button detect, update, repair, save;
        private readonly Button cancel;
        private readonly Button approve, skip, reset, next;
        private readonly Button approveAll, batch, tryCurrent, tryConfirmed;
        private readonly Button removeSource;
        private readonly MagnifierView left = new MagnifierView { Dock = DockStyle.Fill };
        private readonly MagnifierView right = new MagnifierView { Dock = DockStyle.Fill };
        private readonly ComboBox sourceChoice = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ListBox regions = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, MinimumSize = new Size(0, 135) };
        private readonly NumericUpDown threshold = new NumericUpDown { Minimum = 1M, Maximum = 100M, Value = 25M, Width = 65 };
        private readonly NumericUpDown minimumArea = new NumericUpDown { Minimum = 1M, Maximum = 100000M, Value = 32M, Width = 80 };
        private readonly CheckBox marks = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox before = new CheckBox { AutoSize = true };
        private readonly CheckBox gpu = new CheckBox { AutoSize = true, Checked = true };
        private readonly Label backend = new Label { AutoSize = true, Padding = new Padding(0, 7, 0, 0) };
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label targetName = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label stepHint = new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 8) };
        private readonly Label currentRegion = new Label { Dock = DockStyle.Fill, AutoSize = true };
        private readonly FlowLayoutPanel reviewActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        private readonly FlowLayoutPanel previewActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        private readonly FlowLayoutPanel batchActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        private readonly ContextMenuStrip batchMenu = new ContextMenuStrip();
        private readonly Label pendingCount = new Label { AutoSize = true };
        private readonly Label approvedCount = new Label { AutoSize = true };
        private readonly Label skippedCount = new Label { AutoSize = true };
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        private readonly FlowLayoutPanel settings = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        /// <summary>
        /// Debounces right-view redraws: QueueRefresh starts it, and the tick runs one RefreshRight
        /// 180 ms later if no action is running.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 180 };
        /// <summary>
        /// Kept parallel to the sourceChoice items: RefreshSourceList rebuilds the dropdown from
        /// this list, so index i refers to the same source in both.
        /// </summary>
        private readonly List<Source> sources = new List<Source>();
        /// <summary>
        /// Holds the same objects as the regions list box, in the same order, so
        /// regions.SelectedIndex also indexes this list, which MoveToNextPending relies on.
        /// </summary>
        private readonly List<RegionReview> reviews = new List<RegionReview>();

        /// <summary>
        /// The form owns target and disposes it when replaced or in Dispose. preview holds the
        /// Repair result; while it is set, Save writes it and RefreshRight shows it unless Show
        /// original is checked.
        /// </summary>
        private NativeImage target, preview;
        /// <summary>
        /// Cached held-preview bitmaps: controlPreview for all green regions, currentPreview for
        /// the selected region. Changes to decisions, selection or thresholds drop them.
        /// </summary>
        private Bitmap controlPreview, currentPreview;
        private PreviewScope heldPreview;
        private AutoRetouchSession session;
        private CancellationTokenSource cancellation;
        private Size targetSize;
        private string targetPath;
        /// <summary>
        /// busy spans a Run call; analysing enables Cancel and blocks held previews during
        /// detection; syncing stops Link from echoing; changing marks programmatic updates so
        /// handlers ignore them; closeRequested defers a close; dirty marks an unsaved result;
        /// parametersChanged marks thresholds edited since the last detection.
        /// </summary>
        private bool busy, analysing, syncing, changing, closeRequested, dirty, parametersChanged;

        private const string Filter =
            "Images (*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp)|*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp";

        /// <summary>
        /// Returns the English text only when Locales.Lang is "en"; any other language gets the
        /// Chinese text.
        /// </summary>
        internal static string T(string zh, string en) => Locales.Lang == "en" ? en : zh;

        public AutoRetouchWindow()
        {
            Text = T("自动精修 · 试用版", "Auto retouch · Preview");
            Font = DarkTheme.UiFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;
            Size = new Size(1250, 820);
            MinimumSize = new Size(850, 600);
            // Scrolls the whole layout when the window is smaller than its contents.
            Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(viewport);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(8)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The image views take the remaining height; the status row is fixed at 30 px.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            viewport.Controls.Add(root);
            // The root table's minimum height tracks the viewport so the percent row stretches the
            // image views to fill the window; content taller than that still auto-sizes and the
            // viewport scrolls.
            viewport.ClientSizeChanged += delegate(object s, EventArgs e) { root.MinimumSize = new Size(0, viewport.ClientSize.Height); };
            // The viewport gets its first size before the handler above exists, so the height is
            // also applied once at load.
            Load += delegate { root.MinimumSize = new Size(0, viewport.ClientSize.Height); };

            root.Controls.Add(stepHint, 0, 0);
            // AddButton routes each click through Run, giving the busy guard and error reporting.
            AddButton(actions, T("加载素材（左）", "Load sources (left)"), LoadSources);
            AddButton(actions, T("加载底版（右）", "Load target (right)"), LoadTarget);
            detect = AddButton(actions, T("自动检测", "Auto detect"), Analyze);
            repair = AddButton(actions, T("精修绿色区域", "Retouch green"), Repair);
            save = AddButton(actions, T("另存精修结果", "Save result as"), Save);
            // AddButton calls this action directly rather than through Run, because Run returns at
            // once while an analysis holds busy. It only signals the token; Analyze checks it
            // between sources.
            cancel = AddButton(actions, T("取消处理", "Cancel"), delegate {
                if (cancellation != null) cancellation.Cancel();
                status.Text = T("正在取消，当前图像处理完成后停止…", "Cancelling after the current image…");
                return Task.FromResult(0);
            });
            root.Controls.Add(actions, 0, 1);

            gpu.Text = T("GPU 加速", "GPU acceleration");
            settings.Controls.Add(gpu);
            settings.Controls.Add(new Label { Text = T("检测阈值", "Threshold"), AutoSize = true, Padding = new Padding(0, 7, 0, 0) });
            settings.Controls.Add(threshold);
            settings.Controls.Add(new Label { Text = T("越高越严格   最小区域像素", "Higher is stricter   Minimum area (px)"), AutoSize = true, Padding = new Padding(0, 7, 0, 0) });
            settings.Controls.Add(minimumArea);
            update = AddButton(settings, T("更新标记", "Update regions"), UpdateRegions);
            marks.Text = T("显示标记", "Show marks"); before.Text = T("查看底版", "Show original");
            settings.Controls.Add(marks); settings.Controls.Add(before);
            // Sets 1:1 zoom around the current centre; the left view follows through Link.
            AddButton(settings, "100%", delegate { right.SetViewport(1.0, right.WorldCenter); return Task.FromResult(0); });
            AddButton(settings, T("适应窗口", "Fit"), delegate { right.Fit(); return Task.FromResult(0); });
            settings.Controls.Add(backend);
            root.Controls.Add(settings, 0, 2);

            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                MinimumSize = new Size(0, 230)
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            TableLayoutPanel leftHeader = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
            leftHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            leftHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            leftHeader.Controls.Add(sourceChoice, 0, 0);
            FlowLayoutPanel sourceActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty };
            removeSource = AddButton(sourceActions, T("移除素材", "Remove source"), RemoveSource);
            leftHeader.Controls.Add(sourceActions, 1, 0);
            content.Controls.Add(leftHeader, 0, 0);
            content.Controls.Add(targetName, 1, 0);
            content.Controls.Add(left, 0, 1);
            content.Controls.Add(right, 1, 1);
            root.Controls.Add(content, 0, 3);

            TableLayoutPanel review = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 2 };
            review.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
            review.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f));
            review.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            review.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            FlowLayoutPanel legend = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            AddLegend(legend, pendingCount, ReviewState.Pending);
            AddLegend(legend, approvedCount, ReviewState.Retouch);
            AddLegend(legend, skippedCount, ReviewState.Skip);
            // The legend spans both columns above the list and the review controls.
            review.Controls.Add(legend, 0, 0); review.SetColumnSpan(legend, 2);
            review.Controls.Add(regions, 0, 1);
            TableLayoutPanel reviewControls = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty
            };
            for (int i = 0; i < 4; i++) reviewControls.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            reviewControls.Controls.Add(currentRegion, 0, 0);
            // These two buttons act only while held: pressing shows a rendered comparison on the
            // right view, releasing restores it.
            tryCurrent = AddPreviewButton(previewActions, T("按住试看当前区域", "Hold to try region"), PreviewScope.Current);
            tryConfirmed = AddPreviewButton(previewActions, T("按住预览绿色区域（Ctrl）", "Hold for green (Ctrl)"), PreviewScope.Confirmed);
            reviewControls.Controls.Add(previewActions, 0, 1);
            // Each decision button goes through Run to SetDecision with its state.
            approve = AddButton(reviewActions, T("需要精修", "Retouch"), () => SetDecision(ReviewState.Retouch));
            skip = AddButton(reviewActions, T("无需精修", "Skip"), () => SetDecision(ReviewState.Skip));
            reset = AddButton(reviewActions, T("恢复待确认", "Reset to pending"), () => SetDecision(ReviewState.Pending));
            next = AddButton(reviewActions, T("下一待确认", "Next pending"), NextPending);
            reviewControls.Controls.Add(reviewActions, 0, 2);
            approveAll = AddButton(batchActions, T("全部需要精修", "All need retouch"), () => SetAllDecisions(ReviewState.Retouch));
            batch = new Button { AutoSize = true, Text = T("批量标记 ▾", "Bulk actions ▾"), Padding = new Padding(5, 3, 5, 3) };
            // A left click opens the menu under the button; it is also the button's
            // ContextMenuStrip, so a right click opens it too.
            batch.Click += delegate { batchMenu.Show(batch, new Point(0, batch.Height)); };
            batchActions.Controls.Add(batch);
            // Menu items are not made by AddButton, so they call Run themselves to get the busy
            // guard and error handling.
            batchMenu.Items.Add(T("全部无需精修", "Mark all as skip"), null, async delegate {
                await Run(delegate { return SetAllDecisions(ReviewState.Skip); });
            });
            batchMenu.Items.Add(T("全部恢复待确认", "Reset all to pending"), null, async delegate {
                await Run(delegate { return SetAllDecisions(ReviewState.Pending); });
            });
            batch.ContextMenuStrip = batchMenu;
            reviewControls.Controls.Add(batchActions, 0, 3);
            review.Controls.Add(reviewControls, 1, 1);
            root.Controls.Add(review, 0, 4);

            root.Controls.Add(status, 0, 5);
            left.Hint = T("加载原始照片或其他软件的合成结果\n支持多选 TIFF / PNG / JPG / BMP",
                         "Load source photos or outputs from other applications\nTIFF / PNG / JPG / BMP, multiple selection");
            right.Hint = T("加载需要精修的底版", "Load the image to retouch");
            status.Text = T("滚轮缩放，中键平移。确认后自动定位下一处黄色区域。",
                            "Wheel zooms, middle drag pans. A decision advances to the next yellow region.");

            // Each view copies its zoom and centre to the other when changed; Link's syncing flag
            // stops the second view's event from bouncing back.
            left.ViewChanged += delegate { Link(left, right); };
            right.ViewChanged += delegate { Link(right, left); };
            // Ignored while RefreshSourceList rebuilds the dropdown, and while any action runs.
            sourceChoice.SelectedIndexChanged += async delegate { if (!changing && !busy) await Run(ShowSource); };
            // Threshold edits only mark regions stale; new regions are computed only when Update
            // regions is pressed.
            threshold.ValueChanged += delegate { InvalidateParameters(); };
            minimumArea.ValueChanged += delegate { InvalidateParameters(); };
            // The GPU choice is read at the start of Analyze, so toggling it shows a note instead
            // of changing the running session.
            gpu.CheckedChanged += delegate { backend.Text = T("下次检测生效", "Applies on next detection"); };
            marks.CheckedChanged += delegate { QueueRefresh(); };
            before.CheckedChanged += delegate { QueueRefresh(); };
            regions.DrawItem += DrawRegion;
            // Row height depends on font and DPI, so it is measured again once a handle exists and
            // whenever the font changes.
            regions.HandleCreated += delegate { UpdateRegionRowHeight(); };
            regions.FontChanged += delegate { UpdateRegionRowHeight(); };
            regions.SelectedIndexChanged += delegate { FocusRegion(); };
            // Also refocuses when the already selected row is clicked, where SelectedIndexChanged
            // does not fire, so the view recentres on it.
            regions.MouseClick += delegate(object s, MouseEventArgs e) {
                if (!busy && regions.IndexFromPoint(e.Location) >= 0) FocusRegion();
            };
            // Selects the region under a click on the right image. A hit id n maps to list row
            // n-1, so ids count from 1 in list order; 0 or less means no region. Returns whether a
            // region was selected.
            right.ImagePointClick = delegate(Point p) {
                if (busy || heldPreview != PreviewScope.None || session == null || parametersChanged) return false;
                int id = session.Hit(p.X, p.Y);
                if (id <= 0) return false;
                regions.SelectedIndex = id - 1;
                FocusRegion();
                return true;
            };

            // Stops itself first, so each Start yields a single refresh.
            refreshTimer.Tick += async delegate {
                refreshTimer.Stop();
                if (!busy) await Run(RefreshRight);
            };
            // Closing while busy cancels the action, refuses this close and sets closeRequested so
            // Run's finally closes the form once the action ends. With an unsaved result the user
            // must confirm.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (busy) {
                    closeRequested = true;
                    if (cancellation != null) cancellation.Cancel();
                    e.Cancel = true;
                } else if (dirty && MessageBox.Show(this, T("精修预览尚未保存，确定关闭？", "The retouch preview has not been saved. Close?"),
                    Text, MessageBoxButtons.YesNo) != DialogResult.Yes) {
                    e.Cancel = true;
                }
            };
            DarkTheme.Apply(this); UpdateRegionRowHeight();
            // The legend squares get their state colours after DarkTheme.Apply; each legend item's
            // first child is the square AddLegend tagged with its state.
            foreach (object o in legend.Controls) {
                Control indicator = ((Control)o).Controls[0];
                indicator.BackColor = StateColor((ReviewState)indicator.Tag);
            }
            UpdateState();
        }

        private Button AddButton(FlowLayoutPanel panel, string text, Func<Task> action)
        {
            Button button = new Button { Text = text, AutoSize = true, Padding = new Padding(5, 3, 5, 3) };
            button.Click += async delegate {
                // cancel is compared at click time; the field is assigned after AddButton returns,
                // so the comparison holds for the cancel button itself.
                if (button == cancel) await action(); else await Run(action);
            };
            panel.Controls.Add(button);
            return button;
        }

        private void AddLegend(FlowLayoutPanel panel, Label label, ReviewState state)
        {
            FlowLayoutPanel item = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(3, 3, 16, 3) };
            // Tag carries the state that the constructor reads back to colour this square.
            item.Controls.Add(new Panel { Size = new Size(12, 12), Margin = new Padding(0, 3, 4, 0), Tag = state });
            item.Controls.Add(label);
            panel.Controls.Add(item);
        }

        private Button AddPreviewButton(FlowLayoutPanel panel, string text, PreviewScope scope)
        {
            Button button = new Button { Text = text, AutoSize = true, Padding = new Padding(5, 3, 5, 3) };
            // MouseUp ends the preview only if this button's scope is still the held one.
            button.MouseDown += async delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) await BeginPreview(scope);
            };
            button.MouseUp += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left && heldPreview == scope) EndControlPreview();
            };
            // If the button loses mouse capture without a MouseUp, the preview still ends.
            button.MouseCaptureChanged += delegate {
                if (!button.Capture && heldPreview == scope) EndControlPreview();
            };
            button.KeyDown += async delegate(object s, KeyEventArgs e) {
                // Holding Space repeats KeyDown, but BeginPreview returns when this scope is
                // already held, so the preview is not rebuilt.
                if (e.KeyCode == Keys.Space) { e.Handled = true; await BeginPreview(scope); }
            };
            button.KeyUp += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Space && heldPreview == scope) EndControlPreview();
            };
            panel.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Any value other than Retouch or Skip reads as pending.
        /// </summary>
        private static string StateText(ReviewState state)
        {
            switch (state)
            {
                case ReviewState.Retouch: return T("需要精修", "Retouch");
                case ReviewState.Skip: return T("无需精修", "Skip");
                default: return T("待确认", "Pending");
            }
        }

        /// <summary>
        /// Green retouch, red skip, yellow pending; shared by the list dots, the legend and the
        /// count labels.
        /// </summary>
        private static Color StateColor(ReviewState state)
        {
            switch (state)
            {
                case ReviewState.Retouch: return Color.FromArgb(45, 190, 95);
                case ReviewState.Skip: return Color.FromArgb(235, 70, 70);
                default: return Color.FromArgb(245, 200, 35);
            }
        }

        private void DrawRegion(object sender, DrawItemEventArgs e)
        {
            // The list raises DrawItem with index -1 when it has no items.
            if (e.Index < 0 || e.Index >= regions.Items.Count) return;
            RegionReview review = (RegionReview)regions.Items[e.Index];
            e.DrawBackground();
            // The dot shrinks with the row but never below 8 px: a 26 px row gives a 16 px dot 5
            // px from the top, and text starts diameter + 10 px from the left.
            int diameter = Math.Max(8, e.Bounds.Height - 10);
            using (SolidBrush brush = new SolidBrush(StateColor(review.State)))
                e.Graphics.FillEllipse(brush, e.Bounds.X + 4, e.Bounds.Y + 5, diameter, diameter);
            Rectangle textBounds = new Rectangle(e.Bounds.X + diameter + 10, e.Bounds.Y, e.Bounds.Width - diameter - 12, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, review.ToString(), e.Font, textBounds, e.ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        private void UpdateRegionRowHeight()
        {
            // Before the handle exists there is no Graphics to ask for DPI, so a fixed 8 px
            // padding is added.
            if (!regions.IsHandleCreated) {
                regions.ItemHeight = TextRenderer.MeasureText("Ag", regions.Font).Height + 8;
                return;
            }
            using (Graphics graphics = regions.CreateGraphics()) {
                // Padding scales with DPI: at 144 dpi, ceil(8 × 144 / 96) = 12 px.
                int padding = (int)Math.Ceiling(8.0 * graphics.DpiY / 96.0);
                regions.ItemHeight = TextRenderer.MeasureText(graphics, "Ag", regions.Font).Height + padding;
            }
        }

        private async Task Run(Func<Task> action)
        {
            // A second action started while one runs is dropped, not queued.
            if (busy) return;
            // A queued redraw is stopped so it cannot run during the action, and is restarted
            // afterwards.
            bool pendingRefresh = refreshTimer.Enabled;
            busy = true; refreshTimer.Stop();
            // Each action gets a fresh token source; Analyze reads its token and the Cancel button
            // cancels it.
            cancellation = new CancellationTokenSource();
            UpdateState();
            // Cancellation only shows a note; any other exception is shown in the status line and
            // a dialog, so a background failure ends the action without closing the form.
            try { await action(); }
            catch (OperationCanceledException) { status.Text = T("已取消，可以重新检测。", "Cancelled. You can run detection again."); }
            catch (Exception ex) { status.Text = ex.Message; MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally {
                // Clears busy and analysing whatever the action's outcome, then refreshes control
                // states.
                cancellation.Dispose(); cancellation = null; busy = false; analysing = false; UpdateState();
                if (pendingRefresh) refreshTimer.Start();
                // A close deferred by FormClosing happens here. Otherwise, if a held preview began
                // while busy, BeginPreview could not build it, so it is built now.
                if (closeRequested) { closeRequested = false; Close(); }
                else if (heldPreview != PreviewScope.None && HeldBitmap == null)
                    await Run(BuildControlPreview);
            }
        }

        /// <summary>
        /// Recomputes every control's enabled state, the legend counts, the region label and the
        /// step hint from the current fields.
        /// </summary>
        private void UpdateState()
        {
            int retouched = reviews.Count(x => x.State == ReviewState.Retouch);
            int pending = reviews.Count(x => x.State == ReviewState.Pending);
            // Review actions need a session, regions that still match the thresholds, and at least
            // one region.
            bool current = session != null && !parametersChanged && reviews.Count > 0;
            bool selected = current && regions.SelectedIndex >= 0;
            foreach (Control c in actions.Controls) c.Enabled = !busy;
            // Cancel is enabled only during detection, the only action that checks the token.
            cancel.Enabled = busy && analysing;
            settings.Enabled = !busy; sourceChoice.Enabled = !busy; regions.Enabled = !busy && !parametersChanged;
            detect.Enabled = !busy && target != null && sources.Count > 0;
            update.Enabled = !busy && session != null;
            repair.Enabled = !busy && current && retouched > 0;
            save.Enabled = !busy && preview != null;
            removeSource.Enabled = !busy && sourceChoice.SelectedIndex >= 0;
            approve.Enabled = skip.Enabled = reset.Enabled = !busy && selected;
            next.Enabled = !busy && current && pending > 0;
            approveAll.Enabled = batch.Enabled = !busy && current;
            // While busy, a try button stays enabled only if its own scope is the one being held.
            tryCurrent.Enabled = selected && !analysing && (!busy || heldPreview == PreviewScope.Current);
            tryConfirmed.Enabled = current && retouched > 0 && !analysing && (!busy || heldPreview == PreviewScope.Confirmed);
            pendingCount.Text = T("黄色 · 待确认 ", "Yellow · Pending ") + pending;
            approvedCount.Text = T("绿色 · 需要精修 ", "Green · Retouch ") + retouched;
            // Skip count is derived: 10 regions with 3 pending and 4 retouch gives 3 red.
            skippedCount.Text = T("红色 · 无需精修 ", "Red · Skip ") + (reviews.Count - pending - retouched);
            currentRegion.Text = selected
                ? T("当前区域 #", "Current region #") + Current.Region.Id + " · " + StateText(Current.State)
                : T("点击图中标记或列表定位区域", "Click a mark or list row to locate a region");

            // The first matching case wins: held preview, missing inputs, no valid detection,
            // existing result, no regions, all decided, otherwise reviewing.
            if (heldPreview == PreviewScope.Current)
                stepHint.Text = T("正在试看当前区域的精修效果，松开恢复。确认后会自动定位下一处待确认区域。",
                                  "Trying the current region. Release to restore. A decision advances to the next pending region.");
            else if (heldPreview == PreviewScope.Confirmed)
                stepHint.Text = T("正在预览全部绿色区域的精修效果，松开 Ctrl 或预览按钮恢复。",
                                  "Previewing all green regions. Release Ctrl or the preview button to restore.");
            else if (target == null || sources.Count == 0)
                stepHint.Text = T("第 1 步  加载右侧精修底版和左侧素材，素材可以是原始照片或其他合成结果。",
                                  "Step 1  Load the target on the right and source photos or other composites on the left.");
            else if (session == null || parametersChanged)
                stepHint.Text = parametersChanged
                    ? T("第 2 步  阈值已改变，点击“更新标记”重新生成黄色待确认区域。", "Step 2  Threshold changed. Update regions to generate new yellow candidates.")
                    : T("第 2 步  点击“自动检测”，自动对齐素材并标出黄色待确认区域。", "Step 2  Click Auto detect to align sources and mark yellow candidates.");
            else if (preview != null)
                stepHint.Text = T("第 4 步  绿色区域的精修结果已生成。可勾选“查看底版”比较，然后另存结果。",
                                  "Step 4  Green regions are retouched. Toggle Show original to compare, then save the result.");
            else if (reviews.Count == 0)
                stepHint.Text = T("没有检测到候选区域。可降低检测阈值后更新标记，或加载更清晰的素材重新检测。",
                                  "No candidates found. Lower the threshold and update regions, or add sharper sources and detect again.");
            else if (pending == 0)
                stepHint.Text = retouched > 0
                    ? T("第 4 步  区域已全部确认。按住 Ctrl 预览绿色区域，点击“精修绿色区域”生成结果并另存。",
                        "Step 4  Review complete. Hold Ctrl to preview green regions, then retouch green regions and save.")
                    : T("区域已全部确认为无需精修。可点选区域修改判断，或重新检测。",
                        "All regions are marked as skip. Select a region to revise its decision, or detect again.");
            else
                stepHint.Text = T("第 3 步  点选黄色区域 → 按住“试看当前区域”对比 → 确认需要或无需精修。确认后自动定位下一处。",
                                  "Step 3  Select a yellow region, hold Try region to compare, then choose Retouch or Skip. Advance is automatic.");
        }

        /// <summary>
        /// Null when no row is selected.
        /// </summary>
        private RegionReview Current { get { return regions.SelectedItem as RegionReview; } }
        /// <summary>
        /// Picks the cache of the held scope; callers check heldPreview first, since None also
        /// returns controlPreview.
        /// </summary>
        private Bitmap HeldBitmap
        {
            get { return heldPreview == PreviewScope.Current ? currentPreview : controlPreview; }
        }

        private void Link(MagnifierView from, MagnifierView to)
        {
            // Syncing is skipped while either view has no image.
            if (syncing || !from.HasImage || !to.HasImage) return;
            syncing = true;
            try { to.SetViewport(from.Zoom, from.WorldCenter); }
            finally { syncing = false; }
        }

        /// <summary>
        /// Ends any held comparison, disposes both cached bitmaps and the rendered result, and
        /// clears dirty; callers that care ask DiscardPreview first.
        /// </summary>
        private void ClearPreview()
        {
            EndControlPreview();
            if (controlPreview != null) controlPreview.Dispose();
            controlPreview = null;
            if (currentPreview != null) currentPreview.Dispose();
            currentPreview = null;
            if (preview != null) preview.Dispose();
            preview = null; dirty = false;
        }

        /// <summary>
        /// KeyPreview makes Ctrl anywhere in the form hold the green-region preview; key repeat is
        /// absorbed by BeginPreview's guard.
        /// </summary>
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey || e.KeyCode == Keys.RControlKey) {
                e.Handled = true;
                await BeginPreview(PreviewScope.Confirmed);
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey || e.KeyCode == Keys.RControlKey)
                EndControlPreview();
        }

        /// <summary>
        /// An inactive form gets no KeyUp or MouseUp, so the held preview ends on deactivation.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            EndControlPreview(); base.OnDeactivate(e);
        }

        // WM_DPICHANGED (0x02E0) remeasures the region rows; Mono's Forms has no DpiChanged event.
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x02E0) UpdateRegionRowHeight();
        }

        /// <summary>
        /// Removes the comparison overlay and resets the scope; UpdateState is skipped during
        /// disposal and before the buttons exist.
        /// </summary>
        private void EndControlPreview()
        {
            heldPreview = PreviewScope.None; right.SetComparisonPreview(null);
            if (!Disposing && !IsDisposed && tryCurrent != null) UpdateState();
        }

        /// <summary>
        /// Nothing happens if this scope is already held, detection runs, no session exists or
        /// regions are stale. Current needs a selected row; Confirmed needs at least one green
        /// region.
        /// </summary>
        private async Task BeginPreview(PreviewScope scope)
        {
            if (heldPreview == scope || analysing || session == null || parametersChanged) return;
            if (scope == PreviewScope.Current ? Current == null : Selected().Length == 0) return;
            heldPreview = scope;
            // A cached bitmap shows at once; otherwise it is built through Run when idle, or by
            // Run's finally once the running action ends.
            if (HeldBitmap != null) right.SetComparisonPreview(HeldBitmap);
            else if (!busy) await Run(BuildControlPreview);
            UpdateState();
        }

        private async Task BuildControlPreview()
        {
            // The scope is captured up front; if the user releases before rendering ends, the
            // bitmap is still cached but shown only if that scope is held again.
            PreviewScope scope = heldPreview;
            int[] selected = scope == PreviewScope.Current
                ? new int[] { Current.Region.Id } : Selected();
            string previousStatus = status.Text;
            status.Text = scope == PreviewScope.Current
                ? T("正在生成当前区域的试看效果…", "Building the current-region trial…")
                : T("正在生成绿色区域的精修预览…", "Building the green-region preview…");
            try {
                Bitmap image = await Task.Run(delegate {
                    // Renders the chosen region ids off the UI thread and disposes the native
                    // render once converted to a bitmap.
                    using (NativeImage render = session.Render(selected, true, false)) return render.Preview();
                });
                if (scope == PreviewScope.Current) currentPreview = image;
                else controlPreview = image;
                if (heldPreview == scope) right.SetComparisonPreview(image);
                // On success the earlier status text returns; on failure the preview ends and the
                // exception goes on to Run for reporting.
                status.Text = previousStatus;
            } catch { EndControlPreview(); throw; }
        }

        /// <summary>
        /// True when nothing is unsaved or the user accepts discarding it.
        /// </summary>
        private bool DiscardPreview()
        {
            return !dirty || MessageBox.Show(this, T("当前精修预览尚未保存，继续将重新计算预览。", "The preview is unsaved. Continue and recalculate it?"),
                Text, MessageBoxButtons.OKCancel) == DialogResult.OK;
        }

        /// <summary>
        /// Drops the session, all regions and every source's alignment, so each source must be
        /// detected again.
        /// </summary>
        private void ResetAnalysis()
        {
            ClearPreview();
            if (session != null) session.Dispose();
            session = null;
            changing = true; regions.Items.Clear(); reviews.Clear(); changing = false;
            foreach (Source source in sources) { source.Inverse = null; source.Identity = null; source.Status = ""; }
            parametersChanged = false; backend.Text = "";
        }

        /// <summary>
        /// The file is opened and converted off the UI thread; the analysis is reset and the old
        /// target replaced only after both succeed.
        /// </summary>
        private async Task LoadTarget()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = Filter }) {
                if (dialog.ShowDialog(this) != DialogResult.OK || !DiscardPreview()) return;
                NativeImage loaded = null; Bitmap bitmap = null;
                try {
                    await Task.Run(delegate { loaded = NativeImage.Open(dialog.FileName); bitmap = loaded.Preview(); });
                    ResetAnalysis();
                    if (target != null) target.Dispose();
                    // Locals are nulled once ownership passes to the form or view, so finally
                    // disposes only what was not handed over, such as loaded when Preview fails.
                    target = loaded; loaded = null; targetPath = dialog.FileName; targetSize = bitmap.Size;
                    targetName.Text = Path.GetFileName(targetPath);
                    right.SetImage(bitmap); bitmap = null;
                    // The source is shown after the target so the left view adopts the right
                    // view's zoom and centre.
                    RefreshSourceList(); await ShowSource();
                } finally { if (loaded != null) loaded.Dispose(); if (bitmap != null) bitmap.Dispose(); }
            }
        }

        private async Task LoadSources()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = Filter, Multiselect = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK || !DiscardPreview()) return;
                ResetAnalysis();
                // Paths already listed are skipped, compared without case.
                foreach (string path in dialog.FileNames)
                    if (!sources.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)))
                        sources.Add(new Source { Path = path });
                // The reset removed region marks, so the right view is redrawn too.
                RefreshSourceList(); await ShowSource(); await RefreshRight();
            }
        }

        /// <summary>
        /// Keeps the selection, clamped to the new list: index 3 with 2 sources becomes 1, and -1
        /// becomes 0. changing stops the dropdown handler from reloading during the rebuild.
        /// </summary>
        private void RefreshSourceList()
        {
            int index = sourceChoice.SelectedIndex;
            changing = true; sourceChoice.Items.Clear(); sourceChoice.Items.AddRange(sources.Cast<object>().ToArray());
            if (sources.Count > 0) sourceChoice.SelectedIndex = Math.Max(0, Math.Min(index, sources.Count - 1));
            changing = false;
        }

        private async Task RemoveSource()
        {
            // Runs inside Run, where busy is set; the guard returns if nothing is selected or the
            // user keeps an unsaved result.
            if (!busy || sourceChoice.SelectedIndex < 0 || !DiscardPreview()) return;
            int index = sourceChoice.SelectedIndex;
            ResetAnalysis(); sources.RemoveAt(index); RefreshSourceList(); await ShowSource(); await RefreshRight();
        }

        /// <summary>
        /// An aligned source is warped by its Inverse to the target size; an unaligned one is shown
        /// as stored.
        /// </summary>
        private async Task ShowSource()
        {
            int index = sourceChoice.SelectedIndex;
            if (index < 0) { left.ClearImage(); return; }
            Source source = sources[index];
            Bitmap bitmap = await Task.Run(delegate {
                // A source with an alignment must still match the Identity recorded at detection;
                // otherwise it throws and Run reports it.
                if (source.Inverse != null && (source.Identity == null || !source.Identity.Unchanged()))
                    throw new IOException(T("素材已更改，请重新检测。", "Source changed. Run detection again."));
                using (NativeImage image = NativeImage.Open(source.Path)) {
                    if (source.Inverse == null) return image.Preview();
                    using (NativeImage aligned = image.Transform(source.Inverse, targetSize))
                        return aligned.Preview();
                }
            });
            // With a target loaded, the left view takes the right view's zoom and centre so both
            // show the same area.
            if (target != null) left.SetRetouchImage(bitmap, Point.Empty, right.Zoom, right.WorldCenter);
            else left.SetImage(bitmap);
        }

        /// <summary>
        /// Builds a fresh session from the target, adds each source in turn, then detects regions;
        /// analysing enables Cancel meanwhile.
        /// </summary>
        private async Task Analyze()
        {
            if (!DiscardPreview()) return;
            analysing = true; UpdateState();
            ResetAnalysis(); await RefreshRight();
            CancellationToken token = cancellation.Token;
            AutoRetouchSession analysis = null; int accepted = 0;
            try {
                bool useGpu = gpu.Checked;
                // The GPU choice is read on the UI thread and the session is built off it; Backend
                // reports what it ended up using.
                analysis = await Task.Run(delegate { return new AutoRetouchSession(target, useGpu); });
                backend.Text = analysis.Backend;
                for (int index = 0; index < sources.Count; index++) {
                    // Cancellation is checked between sources, so a source already being read
                    // finishes first.
                    token.ThrowIfCancellationRequested();
                    int sourceIndex = index; Source source = sources[index];
                    // Six-value buffer that Add fills; kept only if the source is accepted.
                    double[] inverse = new double[6];
                    status.Text = T("正在对齐并分析素材 ", "Aligning and analysing source ") + (index + 1) + " / " + sources.Count +
                                  "   " + Path.GetFileName(source.Path);
                    try {
                        int quality = await Task.Run(delegate {
                            // Identity is taken before opening and checked after reading, so a
                            // file changing during the read fails only that source.
                            source.Identity = new ResultAlignment.InputIdentity(source.Path);
                            using (NativeImage loaded = NativeImage.Open(source.Path)) {
                                if (!source.Identity.Unchanged())
                                    throw new IOException(T("素材读取时发生更改", "Source changed while reading"));
                                return analysis.Add(loaded, sourceIndex, inverse);
                            }
                        });
                        backend.Text = analysis.Backend;
                        // A quality of 0 accepts the source and keeps its Inverse; any other value
                        // marks it unreliable and leaves Inverse null.
                        source.Status = quality == 0 ? T("  [已对齐]", "  [aligned]")
                            : T("  [特征不足或对齐不可靠]", "  [insufficient features or uncertain alignment]");
                        if (quality == 0) {
                            source.Inverse = inverse;
                            accepted++;
                        }
                    } catch (IOException ex) {
                        // An IOException fails only this source; any other exception ends the
                        // whole analysis through Run.
                        source.Status = T("  [读取或分析失败] ", "  [failed] ") + ex.Message;
                    }
                }
                token.ThrowIfCancellationRequested();
                // Ownership passes to session; nulling analysis stops finally from disposing it.
                session = analysis; analysis = null;
                await UpdateRegions();
                // If Cancel was pressed during detection, everything is discarded and the
                // cancellation is rethrown.
                if (token.IsCancellationRequested) {
                    ResetAnalysis(); await RefreshRight(); token.ThrowIfCancellationRequested();
                }
                await ShowSource();
                status.Text = T("已对齐 ", "Aligned ") + accepted + " / " + sources.Count + T(" 张，检测到 ", " sources. Found ") + regions.Items.Count + T(" 个黄色待确认区域。", " yellow pending regions.");
            } finally {
                // analysis is still set only if the loop threw or was cancelled before handover:
                // the partial session is disposed and partial alignments cleared.
                if (analysis != null) {
                    analysis.Dispose();
                    foreach (Source source in sources) { source.Inverse = null; source.Status = ""; }
                }
                // Rebuilds the dropdown so the new status suffixes show.
                RefreshSourceList();
            }
        }

        private void InvalidateParameters()
        {
            // Before any detection the edit needs no action.
            if (session == null) return;
            parametersChanged = true; ClearPreview();
            status.Text = T("阈值已调整，请点击“更新标记”。更新后所有区域恢复为黄色待确认。", "Threshold changed. Update regions to reset all regions to yellow pending.");
            QueueRefresh();
        }

        private async Task UpdateRegions()
        {
            // Detects with the current threshold and minimum area; every region starts Pending and
            // the first is selected.
            if (session == null || !DiscardPreview()) return;
            float cutoff = (float)threshold.Value; int area = (int)minimumArea.Value;
            AutoRetouchRegion[] found = await Task.Run(delegate { return session.Detect(cutoff, area); });
            ClearPreview();
            changing = true; regions.BeginUpdate(); regions.Items.Clear(); reviews.Clear();
            reviews.AddRange(found.Select(x => new RegionReview { Region = x, State = ReviewState.Pending }));
            regions.Items.AddRange(reviews.Cast<object>().ToArray());
            if (reviews.Count > 0) regions.SelectedIndex = 0;
            // The stale flag clears only after the list is rebuilt, so FocusRegion below can act
            // on the first region.
            regions.EndUpdate(); changing = false; parametersChanged = false;
            FocusRegion(); right.Fit();
            await RefreshRight();
            status.Text = found.Length + T(" 个黄色待确认区域。可逐个试看并确认，也可批量标记。", " yellow pending regions. Review individually or use bulk actions.");
        }

        private int[] Selected()
        {
            // Ids of green regions, in list order.
            return reviews.Where(x => x.State == ReviewState.Retouch).Select(x => x.Region.Id).ToArray();
        }

        private int[] DecisionStates() { return reviews.Select(x => (int)x.State).ToArray(); }

        private void QueueRefresh()
        {
            // The timer starts only when idle and outside programmatic updates; control states
            // refresh either way.
            if (!busy && !changing) refreshTimer.Start();
            UpdateState();
        }

        /// <summary>
        /// Shows the rendered result unless Show original is checked; the plain target when there
        /// is no session, the original is asked for or regions are stale; otherwise a review render
        /// of decisions, the active region and marks.
        /// </summary>
        private async Task RefreshRight()
        {
            if (target == null) return;
            int[] states = DecisionStates();
            // 0 stands for no active region.
            int active = Current == null ? 0 : Current.Region.Id;
            bool showMarks = marks.Checked && !parametersChanged, showOriginal = before.Checked;
            Bitmap bitmap = await Task.Run(delegate {
                if (preview != null && !showOriginal) return preview.Preview();
                if (session == null || showOriginal || parametersChanged) return target.Preview();
                using (NativeImage render = session.RenderReview(states, active, false, showMarks))
                    return render.Preview();
            });
            right.SetRetouchImage(bitmap, Point.Empty, right.Zoom, right.WorldCenter);
        }

        private async Task Repair()
        {
            // Needs a current session and at least one green region.
            if (session == null || parametersChanged || Selected().Length == 0) return;
            int[] states = DecisionStates();
            status.Text = T("正在精修绿色区域…", "Retouching green regions…");
            NativeImage render = await Task.Run(delegate { return session.RenderReview(states, 0, true, false); });
            // The new render replaces any previous result and is marked unsaved.
            ClearPreview(); preview = render; dirty = true;
            // Show original is unchecked so the result shows; changing keeps its handler from
            // starting the timer, since RefreshRight follows.
            changing = true; before.Checked = false; changing = false;
            await RefreshRight();
            status.Text = T("精修预览已生成。可勾选“查看底版”比较，再另存结果。", "Preview ready. Toggle Show original to compare, then save the result.");
        }

        private async Task Save()
        {
            if (preview == null) return;
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "TIFF 16-bit|*.tif|PNG 8-bit|*.png|JPEG 8-bit|*.jpg",
                DefaultExt = "tif",
                FileName = Path.GetFileNameWithoutExtension(targetPath) + "_retouched",
                OverwritePrompt = true
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string path = Path.GetFullPath(dialog.FileName);
                // Refuses to write over the target or any source, comparing full paths without
                // case.
                if (string.Equals(path, Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase) ||
                    sources.Any(x => string.Equals(path, Path.GetFullPath(x.Path), StringComparison.OrdinalIgnoreCase)))
                    throw new IOException(T("请选择新的文件名保存精修结果。", "Choose a new filename for the retouched result."));
                await Task.Run(delegate { Cli.ResultFiles.Save(preview, path); });
                dirty = false; status.Text = T("已保存 ", "Saved ") + path;
            }
        }

        private async Task SetDecision(ReviewState state)
        {
            // Ignored while regions are stale or nothing is selected.
            if (parametersChanged || Current == null || !DiscardPreview()) return;
            ClearPreview(); int id = Current.Region.Id; Current.State = state;
            // Reassigning the same object to its row makes the list redraw its dot; changing keeps
            // FocusRegion from running on that change.
            changing = true; regions.Items[regions.SelectedIndex] = Current; changing = false;
            // Retouch or Skip moves on to the next pending region; Pending stays on the current
            // one.
            if (state != ReviewState.Pending) MoveToNextPending();
            await RefreshRight();
            status.Text = T("区域 #", "Region #") + id + T(" 已标为", " marked as ") + StateText(state) + T("。可点选该区域重新确认。", ". Select it again to revise the decision.");
        }

        private Task SetAllDecisions(ReviewState state)
        {
            if (parametersChanged || session == null || !DiscardPreview()) return Task.FromResult(0);
            ClearPreview();
            int selectedIndex = regions.SelectedIndex, topIndex = regions.TopIndex;
            foreach (RegionReview review in reviews) review.State = state;
            changing = true;
            // Items are rebuilt so every dot redraws, then the selection and scroll position are
            // restored, the top row clamped to the last item.
            regions.BeginUpdate(); regions.Items.Clear(); regions.Items.AddRange(reviews.Cast<object>().ToArray());
            regions.SelectedIndex = selectedIndex;
            if (reviews.Count > 0) regions.TopIndex = Math.Max(0, Math.Min(topIndex, reviews.Count - 1));
            regions.EndUpdate(); changing = false;
            // Resetting to Pending restarts review at the first region.
            if (state == ReviewState.Pending && reviews.Count > 0) {
                regions.SelectedIndex = 0; FocusRegion(); right.Fit();
            }
            status.Text = T("全部区域已标为", "All regions marked as ") + StateText(state) + T("。", ".");
            return RefreshRight();
        }

        private void MoveToNextPending()
        {
            // Searches forward with wraparound: 5 regions with row 3 selected checks 4, 0, 1, 2,
            // 3; with no selection it starts at 0. If nothing is pending the selection stays.
            for (int step = 1; step <= reviews.Count; step++) {
                int next = (regions.SelectedIndex + step) % reviews.Count;
                if (reviews[next].State == ReviewState.Pending) { regions.SelectedIndex = next; FocusRegion(); return; }
            }
        }

        private Task NextPending()
        {
            // Stale regions block navigation until Update regions runs.
            if (parametersChanged) return Task.FromResult(0);
            MoveToNextPending();
            return RefreshRight();
        }

        private void FocusRegion()
        {
            if (changing || parametersChanged || Current == null) return;
            // The held trial and its cached bitmap belong to the previous region, so both are
            // dropped.
            if (heldPreview == PreviewScope.Current) EndControlPreview();
            if (currentPreview != null) currentPreview.Dispose();
            currentPreview = null;
            AutoRetouchRegion r = Current.Region;
            // Zoom fits the region plus 40 px, capped at 2: an 800×600 view and 160×60 region give
            // min(4, 6) = 4, capped to 2; a 760×260 region gives 1.
            right.SetViewport(Math.Min(2.0, Math.Min(right.Width / (r.Width + 40.0), right.Height / (r.Height + 40.0))),
                new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f));
            QueueRefresh();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the timer, menu, preview caches, session and target, and clears both views
            // before base disposal.
            if (disposing) {
                refreshTimer.Dispose();
                batchMenu.Dispose();
                ClearPreview();
                if (session != null) session.Dispose();
                if (target != null) target.Dispose();
                left.ClearImage(); right.ClearImage();
            }
            base.Dispose(disposing);
        }
    }
}
