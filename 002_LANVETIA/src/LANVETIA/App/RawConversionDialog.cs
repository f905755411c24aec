/*
 * Runs a folder conversion of RAW files in a modal window and shows its progress. The window
 * collects the converter path, source and output folders, output format, what to do with existing
 * files, and an optional profile. Settings are loaded when the dialog is built, checked and saved
 * before each run, and saved again when it closes. StartConversion owns each run: it locks the
 * inputs, creates a cancellation source, and sends worker progress to the UI thread through
 * WindowProgress. Its finally block restores the controls. If the user closes the window during a
 * run, the close is cancelled, the run is stopped, and the dialog closes itself once the run ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Appearance;

namespace LANVETIA.App
{
    /// <summary>
    /// Controls are kept as fields because StartConversion and the progress callback enable,
    /// disable and rewrite them over the course of a run.
    /// </summary>
    internal sealed class RawConversionDialog : DpiDialog
    {
        private readonly TextBox program = PathBox(),
            source = PathBox(), destination = PathBox(), profile = PathBox();
        /// <summary>
        /// The item order defines the saved values, and both the constructor and Settings depend on
        /// it. Format index 0 is tif, 1 is png and 2 is jpg. Conflict index 1 means rename. Preset
        /// index 1 means custom profile.
        /// </summary>
        private readonly ComboBox format = Choice(), conflict = Choice(), preset = Choice();
        private readonly CheckBox recursive = new CheckBox { AutoSize = true },
            autoOpen = new CheckBox { AutoSize = true };
        private readonly Label found = Caption(), status = Caption(), current = Caption(), counts = Caption();
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Fill, Height = 16 };
        private readonly Button run, stop, open, details;
        private readonly TableLayoutPanel fields, advanced;
        private readonly Panel profileRow;
        /// <summary>
        /// Non-null only while a run is in progress. Stop treats null as nothing to cancel, and
        /// StartConversion's finally block disposes it and clears it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Blocks a second run from starting and tells ClosingDialog to defer the close.
        /// </summary>
        private bool running;
        /// <summary>
        /// resultDirectory is the destination of the latest run and is used by the open button.
        /// errors holds that run's error text, which the details button shows.
        /// </summary>
        private string resultDirectory = "", errors = "";
        /// <summary>
        /// Set when the user closes the window during a run. It suppresses warning boxes and makes
        /// StartConversion call Close once the run has finished.
        /// </summary>
        private bool closeAfterStop;

        /// <summary>
        /// The first argument is the Chinese text and the second is the English text.
        /// RawTherapeeConverter.T picks between them.
        /// </summary>
        private static string T(string zh, string en) { return RawTherapeeConverter.T(zh, en); }

        public RawConversionDialog()
        {
            Text = T("RAW格式转换", "RAW conversion"); Font = DarkTheme.UiFont(); AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
            ClientSize = new Size(760, 700); MinimumSize = new Size(540, 480);
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20) };
            fields = Table(1); scroll.Controls.Add(fields);
            var programLink = new LinkLabel { Text = T("RawTherapee 程序", "RawTherapee program"), AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 6), LinkColor = DarkTheme.IsLight ? DarkTheme.PrimaryBlue : Color.FromArgb(102, 178, 255), ActiveLinkColor = DarkTheme.IsLight ? DarkTheme.PrimaryBlue : Color.FromArgb(102, 178, 255) };
            // Only the first word of the caption is clickable. Both language variants start with
            // that same word, so a length of 11 underlines it in either language. The link data
            // holds the target that the click handler opens.
            programLink.Links.Clear(); programLink.Links.Add(0, "RawTherapee".Length, "https://rawtherapee.com/");
            // Uses shell execution so the system handler opens the link. A failure shows a warning
            // instead of throwing.
            programLink.LinkClicked += (s, e) => { try { Process.Start(new ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); } catch (Exception x) { Error(x); } };
            // The program row is the only path row that gets an auto-detect button.
            Row(fields, programLink); Row(fields, PathRow(program, BrowseProgram, true)); Row(fields, found);
            Row(fields, Label(T("RAW 文件目录", "RAW folder"))); Row(fields, PathRow(source, () => BrowseFolder(source))); recursive.Text = T("包含子文件夹", "Include subfolders"); recursive.Margin = new Padding(0, 5, 0, 14); Row(fields, recursive);
            Row(fields, Label(T("输出目录", "Output folder"))); Row(fields, PathRow(destination, () => BrowseFolder(destination)));
            var options = Table(2); options.Margin = new Padding(0, 14, 0, 12);
            options.Controls.Add(Label(T("输出格式", "Output format")), 0, 0); options.Controls.Add(Label(T("遇到同名文件", "Existing files")), 1, 0);
            format.Items.AddRange(new object[] { T("TIFF（16位）", "TIFF (16-bit)"), T("PNG（8位）", "PNG (8-bit)"), T("JPG（8位）", "JPG (8-bit)") });
            conflict.Items.AddRange(new object[] { T("跳过已有文件", "Skip existing"), T("自动重命名", "Rename automatically") });
            format.Margin = new Padding(0, 3, 12, 8); conflict.Margin = new Padding(0, 3, 0, 8);
            options.Controls.Add(format, 0, 1); options.Controls.Add(conflict, 1, 1); Row(fields, options);

            var check = new CheckBox { Text = T("更多设置", "More settings"), AutoSize = true, Margin = new Padding(0, 6, 0, 10) };
            Row(fields, check);
            advanced = Table(1); Row(advanced, Label(T("处理预设", "Processing profile")));
            preset.Items.AddRange(new object[] { T("RawTherapee 默认设置", "RawTherapee defaults"), T("使用指定预设（.pp3）", "Use a custom profile (.pp3)") });
            Row(advanced, preset); profileRow = PathRow(profile, BrowseProfile); Row(advanced, profileRow);
            autoOpen.Text = T("转换完成后自动打开输出目录", "Open output folder when finished"); autoOpen.Margin = new Padding(0, 10, 0, 12); Row(advanced, autoOpen);
            // Starts hidden to match the unchecked "More settings" box.
            Row(fields, advanced); advanced.Visible = false;
            check.CheckedChanged += (s, e) => advanced.Visible = check.Checked;
            // Setting SelectedIndex in the constructor changes it from -1 and raises this event.
            // That means the profile row's starting visibility already follows the saved setting.
            preset.SelectedIndexChanged += (s, e) => profileRow.Visible = preset.SelectedIndex == 1;
            Row(fields, Label(T("逐张转换，原始 RAW 文件保持不变。子文件夹结构保留到输出目录。", "Processes one image at a time. Original RAW files and subfolder structure are preserved.")));

            var bottom = Table(1); bottom.Dock = DockStyle.Bottom; bottom.Padding = new Padding(20, 8, 20, 14);
            Row(bottom, status); Row(bottom, progress); Row(bottom, current); Row(bottom, counts); current.AutoSize = false; current.AutoEllipsis = true; current.Height = 26;
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
            open = Button(T("打开输出目录", "Open output folder")); stop = Button(T("停止", "Stop"));
            run = Button(T("开始转换", "Start conversion")); details = Button(T("查看错误", "View errors"));
            var close = Button(T("关闭", "Close")); close.Click += (s, e) => Close();
            buttons.Controls.AddRange(new Control[] { open, details, stop, run, close }); Row(bottom, buttons);
            Controls.Add(scroll); Controls.Add(bottom);
            open.Enabled = stop.Enabled = false; details.Visible = false;
            open.Click += (s, e) => OpenOutput(); stop.Click += (s, e) => Stop();
            // Any exception inside StartConversion is caught there, so this async handler does not
            // let one escape.
            run.Click += async (s, e) => await StartConversion();
            // Every edit to the path re-resolves the converter and updates the found caption.
            details.Click += (s, e) => ShowErrors(); program.TextChanged += (s, e) => RefreshProgram();

            var remembered = ConversionSettings.Load(null);
            program.Text = remembered.Program; source.Text = remembered.Source; destination.Text = remembered.Destination; profile.Text = remembered.Profile;
            recursive.Checked = remembered.Recursive; autoOpen.Checked = remembered.OpenWhenDone;
            // A format string that is not recognised falls back to index 0, which is TIFF.
            format.SelectedIndex = remembered.Format == "png" ? 1 : remembered.Format == "jpg" ? 2 : 0;
            conflict.SelectedIndex = remembered.Rename ? 1 : 0; preset.SelectedIndex = remembered.CustomProfile ? 1 : 0;
            // Auto-detect runs only when no path was saved. Detect treats an empty result from
            // FindConverter as not found.
            if (string.IsNullOrWhiteSpace(program.Text)) program.Text = RawTherapeeConverter.FindConverter();
            status.Text = T("就绪", "Ready");
            current.Text = T("选择目录后点击“开始转换”。", "Choose folders, then start conversion.");
            // RefreshProgram is called directly because TextChanged does not fire if the text
            // never changed, for example when it stays empty.
            FormClosing += ClosingDialog; DarkTheme.Apply(this); DarkTheme.StyleButton(run, true); RefreshProgram();
            scroll.SizeChanged += (s, e) => {
                // Width is the client width minus the padding and the scroll bar width, with a
                // floor of 100. For example, a 760-pixel client with 20 pixels of padding on each
                // side and a 17-pixel scroll bar gives 760 − 40 − 17 = 703.
                int labelWidth = Math.Max(100, scroll.ClientSize.Width - scroll.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                // Only Label controls placed directly in fields are capped, LinkLabel included, so
                // long captions wrap instead of widening the layout. A height of 0 means no height
                // limit. Labels inside the options and advanced tables are not affected.
                foreach (Control control in fields.Controls) if (control is Label) control.MaximumSize = new Size(labelWidth, 0);
            };
        }

        private ConversionSettings Settings()
        {
            // Inverse of the mapping in the constructor. Path text is trimmed here, so stray
            // spaces in the boxes are never saved or used.
            return new ConversionSettings { Program = program.Text.Trim(), Source = source.Text.Trim(), Destination = destination.Text.Trim(), Format = format.SelectedIndex == 1 ? "png" : format.SelectedIndex == 2 ? "jpg" : "tif", Recursive = recursive.Checked, Rename = conflict.SelectedIndex == 1, CustomProfile = preset.SelectedIndex == 1, Profile = profile.Text.Trim(), OpenWhenDone = autoOpen.Checked };
        }
        private void RefreshProgram()
        {
            // Only success or failure matters here, and the resolved path is discarded. Any
            // exception shows the prompt caption.
            try { RawTherapeeConverter.ResolveConverter(program.Text); found.Text = T("已找到转换程序 · 设置自动记住", "Converter found · settings are remembered"); }
            catch (Exception) { found.Text = T("请选择 RawTherapee 安装位置，或点击自动查找。", "Select the RawTherapee installation or use Auto-detect."); }
        }
        private void Detect()
        {
            string path = RawTherapeeConverter.FindConverter();
            if (path.Length > 0) program.Text = path; else MessageBox.Show(this, T("未在常用目录找到 RawTherapee，请手动浏览定位。", "RawTherapee was not found in common locations. Please browse to it."), Text);
        }
        private void BrowseProgram()
        {
            // The text box receives whatever ResolveConverter returns rather than the raw file the
            // user picked. A resolve failure shows a warning and leaves the text unchanged.
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "RawTherapee|rawtherapee-cli.exe;rawtherapee.exe", CheckFileExists = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) try { program.Text = RawTherapeeConverter.ResolveConverter(dialog.FileName); } catch (Exception x) { Error(x); }
        }
        private void BrowseProfile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "RawTherapee (*.pp3)|*.pp3", CheckFileExists = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) profile.Text = dialog.FileName;
        }
        private void BrowseFolder(TextBox box)
        {
            // The browser opens at the box's current text so the user can adjust an existing
            // choice.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = box.Text, ShowNewFolderButton = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
        }
        private void Error(Exception e) { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        /// <summary>
        /// Does nothing until the destination folder exists. The path is quoted so that spaces
        /// survive as a single argument.
        /// </summary>
        private void OpenOutput() { try { if (Directory.Exists(resultDirectory)) Process.Start(new ProcessStartInfo("explorer.exe", RawTherapeeConverter.QuoteArgument(resultDirectory)) { UseShellExecute = true }); } catch (Exception x) { Error(x); } }
        private void Stop()
        {
            // Outside a run there is nothing to cancel. Inside a run, Stop only requests
            // cancellation, and StartConversion's finally block restores the buttons.
            if (cancellation == null) return;
            cancellation.Cancel(); stop.Enabled = false; status.Text = T("正在停止…", "Stopping…");
        }
        private async Task StartConversion()
        {
            if (running) return;
            ConversionSettings settings = Settings();
            // Validation and saving happen before any control changes, so a rejected setting
            // leaves the dialog idle. Assigning the trimmed program path raises TextChanged and
            // refreshes the found caption.
            try { RawTherapeeConverter.Validate(settings); settings.Save(null); program.Text = settings.Program; }
            catch (Exception e) { Error(e); return; }
            // Disabling fields also locks every nested option, including the advanced table.
            running = true; fields.Enabled = run.Enabled = false; stop.Enabled = true; open.Enabled = false;
            details.Visible = false; resultDirectory = settings.Destination; errors = ""; counts.Text = ""; current.Text = ""; progress.Value = 0;
            // Marquee style stays until the first progress report supplies a total.
            progress.Style = ProgressBarStyle.Marquee; status.Text = T("正在扫描 RAW 文件…", "Scanning RAW files…");
            cancellation = new CancellationTokenSource();
            // Capture the active run so late progress from an earlier run cannot update the
            // newly reset dialog state.
            CancellationTokenSource activeCancellation = cancellation;
            var updates = new WindowProgress(this, value => {
                if (!running || cancellation != activeCancellation) return;
                // Maximum is at least 1 and Value is clamped to it. A report with Total 0 and Done
                // 0 gives Maximum 1 and Value 0, which avoids an out-of-range assignment.
                progress.Style = ProgressBarStyle.Continuous; progress.Maximum = Math.Max(1, value.Total); progress.Value = Math.Min(value.Done, progress.Maximum);
                // Once cancellation has been requested, the "Stopping…" text is kept instead of
                // being overwritten.
                if (!activeCancellation.IsCancellationRequested) status.Text = T("正在转换", "Converting") + " · " + value.Done + " / " + value.Total;
                if (value.CurrentFile.Length > 0) current.Text = Path.GetFileName(value.CurrentFile);
                // Open becomes available as soon as the converter has created the destination
                // folder.
                counts.Text = Summary(value.Converted, value.Failed, value.Skipped); open.Enabled = Directory.Exists(resultDirectory);
            });
            try
            {
                // The worker runs on the thread pool. Reading cancellation.Token inside the lambda
                // still gets this run's source, because the field is cleared only in finally after
                // the await returns.
                ConversionResult result = await Task.Run(() => RawTherapeeConverter.ConvertFolder(settings, updates, cancellation.Token));
                // Stopped takes precedence over failures when choosing the final status.
                status.Text = result.Stopped ? T("已停止", "Stopped") : result.Failed > 0 ? T("转换结束，部分文件失败", "Finished with errors") : T("转换完成", "Conversion complete");
                progress.Style = ProgressBarStyle.Continuous; progress.Maximum = Math.Max(1, result.Total); progress.Value = Math.Min(result.Done, progress.Maximum);
                counts.Text = Summary(result.Converted, result.Failed, result.Skipped); current.Text = "";
                // Each error is separated from the next by a blank line.
                errors = string.Join(Environment.NewLine + Environment.NewLine, result.Errors); details.Visible = errors.Length > 0;
                // The folder opens automatically only after a run that was not stopped and
                // converted at least one file.
                if (!result.Stopped && result.Converted > 0 && settings.OpenWhenDone) OpenOutput();
            }
            catch (Exception e) { status.Text = T("转换未完成", "Conversion did not finish"); errors = e.ToString(); details.Visible = true; if (!closeAfterStop) Error(e); }
            finally { running = false; cancellation.Dispose(); cancellation = null; fields.Enabled = run.Enabled = true; stop.Enabled = false; progress.Style = ProgressBarStyle.Continuous; open.Enabled = Directory.Exists(resultDirectory); if (closeAfterStop) Close(); }
        }
        private static string Summary(int good, int bad, int skipped)
        {
            return string.Format(T("成功 {0} · 失败 {1} · 跳过 {2}", "Succeeded {0} · Failed {1} · Skipped {2}"), good, bad, skipped);
        }
        private void ClosingDialog(object sender, FormClosingEventArgs e)
        {
            // The first close request during a run is cancelled and turned into a stop.
            // StartConversion's finally block calls Close again once the worker returns.
            if (running) { e.Cancel = true; closeAfterStop = true; Stop(); return; }
            // During a deferred close, closeAfterStop is true, so a failed save closes the window
            // without a warning.
            try { Settings().Save(null); } catch (Exception x) { if (!closeAfterStop) Error(x); }
        }
        /// <summary>
        /// The caller owns the returned form and must dispose it, as ShowErrors does.
        /// </summary>
        internal static Form CreateErrorDialog(string errors)
        {
            DpiDialog dialog = new DpiDialog { Text = T("转换错误详情", "Conversion errors"), Size = new Size(700, 420), StartPosition = FormStartPosition.CenterParent };
            dialog.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = errors });
            DarkTheme.Apply(dialog);
            return dialog;
        }

        private void ShowErrors() { using (Form dialog = CreateErrorDialog(errors)) dialog.ShowDialog(this); }

        private static TextBox PathBox() { return new TextBox { Dock = DockStyle.Fill }; }
        private static ComboBox Choice() { return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; }
        private static Label Caption() { return new Label { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 6) }; }
        private static Button Button(string text) { return new Button { Text = text, AutoSize = true, MinimumSize = new Size(92, 32), Padding = new Padding(8, 3, 8, 3) }; }
        private static TableLayoutPanel Table(int columns)
        {
            TableLayoutPanel table = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = columns, Margin = Padding.Empty };
            // Columns share the width equally. For example, 2 columns get 50 percent each.
            for (int column = 0; column < columns; column++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            return table;
        }
        private static void Row(TableLayoutPanel table, Control control)
        {
            // RowCount++ returns the old count, which is the new row's index. Each row sizes to
            // its content, and the control spans all columns.
            int row = table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, 0, row); table.SetColumnSpan(control, table.ColumnCount);
        }
        private static Label Label(string text) { Label label = Caption(); label.Text = text; return label; }
        private Panel PathRow(TextBox box, Action browse, bool detect = false)
        {
            // The equal-percentage styles added by Table are replaced. The text box takes the
            // remaining width, and each button sizes to its text.
            TableLayoutPanel row = Table(detect ? 3 : 2); row.ColumnStyles.Clear();
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            if (detect) row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right; box.Margin = new Padding(0, 5, 8, 5); row.Controls.Add(box, 0, 0);
            Button button = Button(T("浏览…", "Browse…")); button.Click += (s, e) => browse(); row.Controls.Add(button, 1, 0);
            if (detect) { Button find = Button(T("自动查找", "Auto-detect")); find.Click += (s, e) => Detect(); row.Controls.Add(find, 2, 0); }
            return new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Controls = { row } };
        }
        /// <summary>
        /// Passes progress reports to the dialog's UI thread with BeginInvoke, so the worker never
        /// waits on the UI.
        /// </summary>
        private sealed class WindowProgress : IProgress<ConversionProgress>
        {
            private readonly Control owner; private readonly Action<ConversionProgress> update;
            public WindowProgress(Control control, Action<ConversionProgress> action) { owner = control; update = action; }
            public void Report(ConversionProgress value)
            {
                // BeginInvoke needs a live window handle, so reports that arrive before the handle
                // exists or after disposal are dropped.
                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                // Disposal is checked again inside the callback because the dialog can close
                // between posting a report and running it.
                try { owner.BeginInvoke((Action)(() => { if (!owner.IsDisposed) update(value); })); }
                // A dialog may close while a background conversion is finishing. Only rethrow
                // when the dialog still exists to handle a real progress problem.
                catch (InvalidOperationException) { if (!owner.IsDisposed && owner.IsHandleCreated) throw; }
            }
        }
    }
}
