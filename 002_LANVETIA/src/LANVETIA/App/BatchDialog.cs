/*
 * Builds the modal dialog that gathers batch settings: source folder, group size, pmax or dmap
 * mode with a fast flag, output format and output folder. These controls are exposed as readonly
 * fields, so the caller reads them after ShowDialog returns. A three-column table holds a label, a
 * control and, for folder rows, a browse button per row. The folder text boxes are read-only, so
 * their values come only from the browse dialogs. The run and cancel buttons set the dialog result
 * and also answer to Enter and Escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LANVETIA.App
{
    internal sealed class BatchDialog : DpiDialog
    {
        internal readonly TextBox Source = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        internal readonly TextBox Destination = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Group size ranges from 2 to 1000 and starts at 5.
        /// </summary>
        internal readonly NumericUpDown GroupSize = new NumericUpDown { Minimum = 2, Maximum = 1000, Value = 5, Width = 100 };
        internal readonly RadioButton Pmax = new RadioButton { AutoSize = true };
        internal readonly RadioButton Dmap = new RadioButton { AutoSize = true };
        internal readonly CheckBox Fast = new CheckBox { AutoSize = true };
        internal readonly ComboBox Format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };

        /// <summary>
        /// pmax chooses which radio button starts checked. outputFormat becomes the combo box's
        /// starting index.
        /// </summary>
        internal BatchDialog(bool pmax, bool fast, string outputFormat = "png")
        {
            Text = Locales.Translate("batch_title");
            Font = DarkTheme.UiFont();
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = DarkTheme.PanelBg;
            ForeColor = DarkTheme.Text;
            // The width is fixed at 620 while the height of 1 is only a seed: AutoSize with
            // GrowOnly makes the form tall enough for the table and never shrinks it below that.
            ClientSize = new Size(620, 1);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowOnly;
            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, RowCount = 7, Padding = new Padding(16) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 7; i++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Puts a translated, left-anchored label in column 0 of the given row.
            Action<string,int> label=(key,row)=>table.Controls.Add(new Label{Text=Locales.Translate(key),AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(0,8,12,8)},0,row);
            Func<string,bool,Button> button=(key,accent)=>{var b=new Button{Text=Locales.Translate(key),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(12,6,12,6),MinimumSize=new Size(88,0),Margin=new Padding(8,4,0,4)};DarkTheme.StyleButton(b,accent);return b;};
            var browseSource=button("batch_browse",false);var browseOutput=button("batch_browse",false);
            label("batch_source_folder",0);table.Controls.Add(Source,1,0);table.Controls.Add(browseSource,2,0);
            label("batch_group_size",1);table.Controls.Add(GroupSize,1,1);
            label("batch_mode",2);Pmax.Text=Locales.Translate("radio_pmax");Dmap.Text=Locales.Translate("radio_dmap");Fast.Text=Locales.Translate("check_fast_pmax");
            Pmax.Checked=pmax;Dmap.Checked=!pmax;Fast.Checked=fast;DarkTheme.StyleRadio(Pmax);DarkTheme.StyleRadio(Dmap);DarkTheme.StyleCheck(Fast);
            var modes=new FlowLayoutPanel { AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, WrapContents=false, Margin=Padding.Empty }; modes.Controls.Add(Pmax);modes.Controls.Add(Dmap);
            // The mode block spans columns 1 and 2 because that row has no browse button.
            var mode=new FlowLayoutPanel { AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, FlowDirection=FlowDirection.TopDown, WrapContents=false, Dock=DockStyle.Fill, Margin=new Padding(0,4,0,4) }; mode.Controls.Add(modes);mode.Controls.Add(Fast);table.Controls.Add(mode,1,2);table.SetColumnSpan(mode,2);
            Format.Items.AddRange(new object[] { "PNG", "JPG", Locales.Translate("image_tiff16") });
            Format.Width = 170;
            // FormatIndex gives a combo position, so it depends on the item order PNG, JPG, TIFF
            // set just above.
            Format.SelectedIndex = Cli.ResultFiles.FormatIndex(outputFormat);
            label("batch_output_format", 3);table.Controls.Add(Format,1,3);label("batch_output_folder",4);table.Controls.Add(Destination,1,4);table.Controls.Add(browseOutput,2,4);
            // Only the text boxes stretch to both edges; the spin box and combo box stay at their
            // own width on the left.
            foreach (var c in new Control[] { Source, Destination, GroupSize, Format }) { c.Anchor=AnchorStyles.Left|(c is TextBox ? AnchorStyles.Right:0); c.Margin=new Padding(0,6,0,6); }
            var hint=new Label{Text=Locales.Translate("batch_hint"),AutoSize=true,ForeColor=DarkTheme.TextDim,Margin=new Padding(0,12,0,12)}; table.Controls.Add(hint,0,5); table.SetColumnSpan(hint,3);
            // Capping the auto-size hint label at the table's inner width makes it wrap instead of
            // widening the dialog: a client width of 620 with 16 padding on each side gives 588,
            // with a floor of 100. The inequality check avoids re-setting the size on every layout
            // pass.
            table.SizeChanged += (s,e)=>{int width=Math.Max(100, table.ClientSize.Width-table.Padding.Horizontal); if (hint.MaximumSize.Width!=width) hint.MaximumSize=new Size(width,0);}; var buttons=new FlowLayoutPanel{AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, FlowDirection=FlowDirection.RightToLeft, WrapContents=false, Dock=DockStyle.Fill, Margin=Padding.Empty};
            var ok=button("batch_run",true);var cancel=button("settings_cancel",false);ok.DialogResult=DialogResult.OK;cancel.DialogResult=DialogResult.Cancel;AcceptButton=ok;CancelButton=cancel;
            // A right-to-left flow puts the first control added at the right edge, so cancel sits
            // rightmost with run to its left.
            buttons.Controls.Add(cancel);buttons.Controls.Add(ok);table.Controls.Add(buttons,0,6);table.SetColumnSpan(buttons,3);
            Controls.Add(table);
            // The first source chosen also fills an empty output folder, so by default results go
            // next to the inputs.
            browseSource.Click+=(s,e)=>{using(var d=new FolderBrowserDialog{ShowNewFolderButton=false})if(d.ShowDialog(this)==DialogResult.OK){Source.Text=d.SelectedPath;if(Destination.Text.Length==0)Destination.Text=d.SelectedPath;}};
            browseOutput.Click+=(s,e)=>{using(var d=new FolderBrowserDialog{ShowNewFolderButton=true})if(d.ShowDialog(this)==DialogResult.OK)Destination.Text=d.SelectedPath;};
        }
    }
}
