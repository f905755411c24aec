/*
 * Builds three modal settings dialogs: a choice between two GPU modes, an output image format, and
 * a cache folder. Each uses a fixed-border layout centered on its parent, applies DarkTheme last,
 * and exposes its result through a property the caller reads after the dialog returns OK. The GPU
 * and image dialogs close through their buttons' DialogResult. The cache dialog's apply button has
 * none, so that dialog closes only after the chosen folder passes
 * AppearanceSettings.ValidateCacheDirectory. Its free-space line is refreshed whenever the path
 * text changes or the window is activated.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace LANVETIA.App {
    sealed class GpuModeDialog : DpiDialog {
        readonly RadioButton _friendly;
        /// <summary>
        /// Reads the radio state directly, so it gives the choice at close; the full-speed button
        /// is its mutually exclusive partner in the same container.
        /// </summary>
        public bool GpuFriendly { get { return _friendly.Checked; } }
        internal GpuModeDialog(bool friendly) {
            Text = Locales.Translate("gpu_mode_settings"); Font = DarkTheme.UiFont();
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            // Width is fixed at 780 and height starts at 1, and AutoSize with GrowOnly then grows
            // the form to fit the table's height.
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(780, 1);
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowOnly;
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 4, Padding = new Padding(20) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 4; i++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // AutoSize is off so the long description can wrap; its width and height are set in
            // the SizeChanged handler below.
            _friendly = new RadioButton { Text = Locales.Translate("gpu_mode_friendly_description"), AutoSize = false, Checked = friendly, TabIndex = 0, Margin = new Padding(0, 0, 0, 18) };
            RadioButton full = new RadioButton { Text = Locales.Translate("gpu_mode_full_description"), AutoSize = false, Checked = !friendly, TabIndex = 1, Margin = new Padding(0, 0, 0, 18) };
            Label note = new Label { Text = Locales.Translate("gpu_mode_hint"), AutoSize = true, Margin = new Padding(0, 0, 0, 18) };
            table.Controls.Add(_friendly, 0, 0); table.Controls.Add(full, 0, 1); table.Controls.Add(note, 0, 2);
            // Recomputes wrapping whenever the table resizes, using the client width minus
            // padding, with a floor of 100. Radio buttons get that width and a height equal to the
            // word-wrapped text measured 40 pixels narrower, plus 16; a usable width of 740
            // measures at 700. The label gets only a MaximumSize width, which makes its AutoSize
            // wrap, and it is updated only when the width differs.
            table.SizeChanged += delegate { int width = Math.Max(100, table.ClientSize.Width - table.Padding.Horizontal); foreach (Control c in new Control[]{_friendly, full, note}) { if (c is RadioButton) { c.Width = width; c.Height = TextRenderer.MeasureText(c.Text, c.Font, new Size(Math.Max(1, width - 40), 0), TextFormatFlags.WordBreak).Height + 16; } else if (c.MaximumSize.Width != width) c.MaximumSize = new Size(width, 0); } };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
            Button apply = new Button { Text = Locales.Translate("settings_apply"), AutoSize = true, MinimumSize = new Size(95, 30), Padding = new Padding(12, 6, 12, 6), DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = Locales.Translate("settings_cancel"), AutoSize = true, MinimumSize = new Size(95, 30), Padding = new Padding(12, 6, 12, 6), DialogResult = DialogResult.Cancel };
            // With right-to-left flow, the first control added sits at the far right, so Cancel
            // ends up to the right of Apply.
            actions.Controls.Add(cancel); actions.Controls.Add(apply); table.Controls.Add(actions, 0, 3);
            // Enter and Escape map to Apply and Cancel, and DarkTheme.Apply runs last, after all
            // controls are added.
            Controls.Add(table); AcceptButton = apply; CancelButton = cancel; DarkTheme.Apply(this);
        }
    }

    sealed class ImageSettingsDialog : DpiDialog {
        internal readonly ComboBox Format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        /// <summary>
        /// Maps the selected list index back to a format name, so the item order added below must
        /// match the indices that ImageFormat converts.
        /// </summary>
        public string SelectedFormat { get { return Cli.AppearanceSettings.ImageFormat.FromIndex(Format.SelectedIndex); } }

        public ImageSettingsDialog(string current) {
            Text=Locales.Translate("image_settings"); Font=DarkTheme.UiFont(); AutoScaleMode = AutoScaleMode.None;
            StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog;
            MaximizeBox=MinimizeBox=false; ClientSize=new Size(580,1); AutoSize=true; AutoSizeMode = AutoSizeMode.GrowOnly;
            TableLayoutPanel table=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=3,Padding=new Padding(18)};
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int i=0;i<3;i++)table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label=new Label{Text=Locales.Translate("image_output_format"),AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(0,8,20,8)};
            // Item positions 0, 1 and 2 are what IndexOf and FromIndex convert to and from.
            Format.Items.AddRange(new object[]{"PNG","JPG",Locales.Translate("image_tiff16")});
            Format.SelectedIndex = Cli.AppearanceSettings.ImageFormat.IndexOf(current);
            Format.Anchor=AnchorStyles.Left;Format.Margin=new Padding(0,6,0,6);
            table.Controls.Add(label,0,0); table.Controls.Add(Format,1,0);
            Label hint=new Label{Text=Locales.Translate("image_settings_hint"),AutoSize=true,Margin=new Padding(0,14,0,20)};
            // The hint spans both columns and wraps through the MaximumSize width set in the
            // SizeChanged handler.
            table.Controls.Add(hint,0,1); table.SetColumnSpan(hint,2);
            // Uses the same width rule as the GPU dialog: the table's client width less padding,
            // at least 100.
            table.SizeChanged += delegate { int width = Math.Max(100, table.ClientSize.Width - table.Padding.Horizontal); if (hint.MaximumSize.Width != width) hint.MaximumSize = new Size(width,0); };
            FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Margin=Padding.Empty};
            Button ok=new Button{Text=Locales.Translate("settings_apply"),AutoSize=true,MinimumSize=new Size(95,30),Padding=new Padding(12,6,12,6),DialogResult=DialogResult.OK};
            Button cancel=new Button{Text=Locales.Translate("settings_cancel"),AutoSize=true,MinimumSize=new Size(95,30),Padding=new Padding(12,6,12,6),DialogResult=DialogResult.Cancel};
            actions.Controls.Add(cancel);actions.Controls.Add(ok);
            table.Controls.Add(actions,0,2); table.SetColumnSpan(actions,2);
            Controls.Add(table);AcceptButton=ok;CancelButton=cancel;DarkTheme.Apply(this);
        }
    }

    sealed class CacheSettingsDialog : DpiDialog {
        readonly TextBox _path;
        readonly Label _free;
        /// <summary>
        /// Stays null until Apply succeeds, and then holds the full path returned by validation.
        /// </summary>
        public string SelectedDirectory { get; private set; }

        public CacheSettingsDialog(string current) {
            Text=Locales.Translate("cache_settings");
            Font=DarkTheme.UiFont(); StartPosition=FormStartPosition.CenterParent;
            FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false;
            TableLayoutPanel table=DialogLayout.Table(this, 760);
            DialogLayout.Note(table, Locales.Translate("cache_location"));
            TableLayoutPanel path=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Top,ColumnCount=2};
            path.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); path.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Read-only, so the folder can change only through Browse or the default button.
            _path=new TextBox{Text=current,ReadOnly=true,Dock=DockStyle.Fill,Margin=new Padding(0,8,8,8)};
            Button browse=DialogLayout.Button(Locales.Translate("cache_browse"),DialogResult.None);
            path.Controls.Add(_path,0,0); path.Controls.Add(browse,1,0);
            DialogLayout.Row(table,path);
            _free=DialogLayout.Note(table,"");
            // The folder browser opens at the current path, and the text is replaced only when the
            // user confirms.
            browse.Click+=delegate{ using(FolderBrowserDialog dialog=new FolderBrowserDialog{SelectedPath=_path.Text,Description=Locales.Translate("cache_location"),ShowNewFolderButton=true}) if(dialog.ShowDialog(this)==DialogResult.OK)_path.Text=dialog.SelectedPath; };
            DialogLayout.Note(table,Locales.Translate("cache_hint"));
            Button reset=DialogLayout.Button(Locales.Translate("cache_default"),DialogResult.None);
            // The default is the system temp folder, the same fallback EffectiveCacheDirectory
            // uses for a blank setting.
            reset.Click+=delegate{_path.Text=Path.GetTempPath();};
            // Apply has no DialogResult, so clicking it does not close the dialog; the Click
            // handler below decides.
            Button apply=DialogLayout.Button(Locales.Translate("settings_apply"),DialogResult.None);
            Button cancel=DialogLayout.Button(Locales.Translate("settings_cancel"),DialogResult.Cancel);
            DialogLayout.Actions(table,cancel,apply,reset);
            // Validation normalizes the path and checks its length, existence and writability. On
            // success the result is stored, and setting DialogResult closes the dialog. Any
            // exception, including one for an invalid path string, is shown as a warning and the
            // dialog stays open.
            apply.Click+=delegate{try{SelectedDirectory=Cli.AppearanceSettings.ValidateCacheDirectory(_path.Text);DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(this,ex.Message,Locales.Translate("msg_error"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
            // Free space is refreshed when the path changes and on every activation, such as
            // returning from the folder browser. It is also refreshed once at construction, so the
            // note is filled before the dialog shows.
            _path.TextChanged+=delegate{RefreshFreeSpace();};
            Activated+=delegate{RefreshFreeSpace();};
            AcceptButton=apply;CancelButton=cancel;
            DarkTheme.Apply(this);
            RefreshFreeSpace();
        }

        /// <summary>
        /// Shows the available space on the volume holding the path, or the unavailable message
        /// when the query fails.
        /// </summary>
        void RefreshFreeSpace() {
            _free.Text = Cli.AppearanceSettings.DescribeFreeSpace(_path.Text);
        }
    }
}
