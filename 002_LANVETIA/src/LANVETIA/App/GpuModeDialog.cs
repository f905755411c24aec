/*
 * Builds the app's small modal windows: GPU mode, image format, cache folder, device choice,
 * thread count and batch progress. Each of the six derives from DpiDialog. On load, DpiDialog
 * scales the controls from a 96-dpi logical layout to the window's DPI, and it repeats this after
 * a DPI-change message. It then fits the window into the screen's working area, adding scrolling
 * when the content is taller. DialogLayout stacks the later dialogs' content into a one-column
 * table with auto-sized rows, wrapping notes and a right-to-left button row. Chosen values come
 * back through members such as GpuFriendly, SelectedFormat, SelectedDirectory, Choices and Count.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Appearance;namespace LANVETIA.App{
/// <summary>
/// Both radio buttons sit in the same table, so checking one clears the other. GpuFriendly reads
/// only the first button, and the constructor flag decides which button starts checked.
/// </summary>
internal sealed
class GpuModeDialog:DpiDialog{private readonly RadioButton _friendly;public
bool GpuFriendly{get{return _friendly.Checked;}}internal GpuModeDialog(bool
friendly){Text=Locales.Translate("gpu_mode_settings");Font=DarkTheme.UiFont();
// A client height of 1 with GrowOnly auto-size fixes the width at 780 and lets the height grow to
// fit the table. Scaling is left to DpiDialog.
AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.
FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=
FormStartPosition.CenterParent;ClientSize=new Size(780,1);AutoSize=true;
// The radio buttons are not auto-sized, so on each table resize their height is found by measuring
// word-wrapped text at the inner width minus 40 pixels, plus 16. For example, a 780-wide table
// minus 40 of padding gives a width of 740, with text wrapped at 700. The hint label gets a
// MaximumSize so that it wraps instead.
AutoSizeMode=AutoSizeMode.GrowOnly;TableLayoutPanel table=new
TableLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=
AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=4,Padding=new Padding(20)
};table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(var i=0
;i<4;i++)table.RowStyles.Add(new RowStyle(SizeType.AutoSize));_friendly=new
RadioButton(){Text=Locales.Translate("gpu_mode_friendly_description"),
AutoSize=false
,Checked=friendly,TabIndex=0,Margin=new Padding(0,0,0,18)};var full=new
RadioButton(){Text=Locales.Translate("gpu_mode_full_description"),AutoSize=
false,
Checked=!friendly,TabIndex=1,Margin=new Padding(0,0,0,18)};var note=new
Label(){Text=Locales.Translate("gpu_mode_hint"),AutoSize=true,Margin=new
Padding(0,0
,0,18)};table.Controls.Add(_friendly,0,0);table.Controls.Add(full,0,1);table
.Controls.Add(note,0,2);table.SizeChanged+=(s,e)=>{int width=Math.Max(100,
table.ClientSize.Width-table.Padding.Horizontal);foreach(var control in new
Control[]{_friendly,full,note}){if(control is RadioButton){control.Width=width
;control.Height=TextRenderer.MeasureText(control.Text,control.Font,new Size(
Math.Max(1,width-40),0),TextFormatFlags.WordBreak).Height+16;}else if(control
.MaximumSize.Width!=width)control.MaximumSize=new Size(width,0);}};var
actions=new FlowLayoutPanel(){Dock=DockStyle.Fill,AutoSize=true,
AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.
RightToLeft,WrapContents=false,Margin=Padding.Empty};var apply=new Button()
{Text=Locales.Translate("settings_apply"),AutoSize=true,MinimumSize=new Size(
95,30),
Padding=new Padding(12,6,12,6),DialogResult=DialogResult.OK};var cancel=new
Button(){Text=Locales.Translate("settings_cancel"),AutoSize=true,MinimumSize=
new Size
(95,30),Padding=new Padding(12,6,12,6),DialogResult=DialogResult.Cancel};
// The flow runs right to left, so Cancel, added first, is rightmost and Apply sits to its left.
// The buttons' DialogResult values close the dialog without click handlers.
actions.Controls.Add(cancel);actions.Controls.Add(apply);table.Controls.Add(
actions,0,3);Controls.Add(table);AcceptButton=apply;CancelButton=cancel;
// ImageSettingsDialog, declared next, turns the current format name into a combo index on entry
// and turns the selected index back into a name in SelectedFormat.
DarkTheme.Apply(this);}}internal sealed class ImageSettingsDialog:
DpiDialog{internal readonly ComboBox Format=new ComboBox(){DropDownStyle=
ComboBoxStyle.DropDownList,Width=220};public string SelectedFormat{get{return
Cli.ResultFiles.FormatAt(Format.SelectedIndex);}}public ImageSettingsDialog(string
current){
// Format index order PNG, JPG, TIFF must match the index mapping used by ResultFiles.
Text=Locales.Translate("image_settings");Font=DarkTheme.UiFont();
AutoScaleMode=
AutoScaleMode.None;StartPosition=FormStartPosition.CenterParent;
FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;
ClientSize=new Size(580,1);AutoSize=true;AutoSizeMode=AutoSizeMode.GrowOnly;
var table=new TableLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,
AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=3,Padding=new
Padding(18)};table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
// The label column takes its natural width, and the combo takes the remaining width.
table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
for(var i=0;i<3;i++)table.RowStyles.Add(new RowStyle(SizeType.AutoSize));var
label=new Label(){Text=Locales.Translate("image_output_format"),AutoSize=true,
Anchor=
AnchorStyles.Left,Margin=new Padding(0,8,20,8)};Format.Items.AddRange(new
object[]{"PNG","JPG",Locales.Translate("image_tiff16")});Format.SelectedIndex=
Cli.ResultFiles.FormatIndex(
current);Format.Anchor=AnchorStyles.Left;Format.Margin=new Padding(0,6,0,6);
// The hint spans both columns, and its MaximumSize follows the table's inner width so the
// auto-sized label wraps instead of widening the dialog.
table.Controls.Add(label,0,0);table.Controls.Add(Format,1,0);var hint=new
Label(){Text=Locales.Translate("image_settings_hint"),AutoSize=true,Margin=new
Padding(0,14,0,20)};table.Controls.Add(hint,0,1);table.SetColumnSpan(hint,2)
;table.SizeChanged+=(s,e)=>{int width=Math.Max(100,table.ClientSize.Width-
table.Padding.Horizontal);if(hint.MaximumSize.Width!=width)hint.
MaximumSize=new Size(width,0);};var actions=new FlowLayoutPanel(){Dock=
DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,
FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Margin=Padding.
Empty};var apply=new Button(){Text=Locales.Translate("settings_apply"),
AutoSize=true
,MinimumSize=new Size(95,30),Padding=new Padding(12,6,12,6),DialogResult=
DialogResult.OK};var cancel=new Button(){Text=Locales.Translate(
"settings_cancel"),
AutoSize=true,MinimumSize=new Size(95,30),Padding=new Padding(12,6,12,6),
DialogResult=DialogResult.Cancel};actions.Controls.Add(cancel);actions.
Controls.Add(apply);table.Controls.Add(actions,0,2);table.SetColumnSpan(
actions,2);Controls.Add(table);AcceptButton=apply;CancelButton=cancel;
// The path box is read-only, so the folder changes only through Browse or the default button.
// SelectedDirectory stays null until Apply passes validation.
DarkTheme.Apply(this);}}internal sealed class CacheSettingsDialog:
DpiDialog{private readonly TextBox _path;private readonly Label _free;public
string SelectedDirectory{get;private set;}public CacheSettingsDialog(string
current){Text=Locales.Translate("cache_settings");Font=DarkTheme.UiFont();
// Each DialogLayout call appends the next row, so the call order here is the on-screen order from
// top to bottom.
StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle
.FixedDialog;MaximizeBox=MinimizeBox=false;var
table=DialogLayout.Table(this,760);DialogLayout.Note(table,Locales.Translate(
"cache_location"));var pathRow=new TableLayoutPanel(){AutoSize=true,Dock=
DockStyle.Top,ColumnCount=2};pathRow.ColumnStyles.Add(new ColumnStyle(
SizeType.Percent,100));pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.
AutoSize));_path=new TextBox(){Text=current,ReadOnly=true,Dock=DockStyle.Fill
,Margin=new Padding(0,8,8,8)};var browse=DialogLayout.Button(
Locales.Translate(
"cache_browse"));pathRow.Controls.Add(_path,0,0);pathRow.Controls.Add(browse
,1,0);DialogLayout.Row(table,pathRow);_free=DialogLayout.Note(table,"");
// The picker opens at the current path, and a cancelled picker leaves the path unchanged.
browse.Click+=(s,e)=>{using(var dlg=new FolderBrowserDialog(){SelectedPath=
_path.Text,Description=Locales.Translate("cache_location"),
ShowNewFolderButton=true}
)if(dlg.ShowDialog(this)==DialogResult.OK)_path.Text=dlg.SelectedPath;};
// Apply has no DialogResult, so it closes the dialog only after ValidateCacheDirectory returns the
// full path. A validation exception is shown as a warning and the dialog stays open. Free space is
// refreshed whenever the path text changes and whenever the dialog is activated again.
DialogLayout.Note(table,Locales.Translate("cache_hint"));var defaultDirectory=
DialogLayout.Button(Locales.Translate("cache_default"));defaultDirectory.
Click+=(s,e
)=>_path.Text=Path.GetTempPath();var apply=DialogLayout.Button(
Locales.Translate(
"settings_apply"));var cancel=DialogLayout.Button(Locales.Translate(
"settings_cancel"
),DialogResult.Cancel);DialogLayout.Actions(table,cancel,apply,
defaultDirectory);apply.Click+=(s,e)=>{try{SelectedDirectory=
AppearanceSettings.ValidateCacheDirectory(_path.
Text);DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(this,
ex.Message,Locales.Translate("msg_error"),MessageBoxButtons.OK,MessageBoxIcon.
Warning);}};_path.TextChanged+=(s,e)=>RefreshFreeSpace();Activated+=(s,e)=>
RefreshFreeSpace();AcceptButton=apply;CancelButton=cancel;DarkTheme.Apply(
this);RefreshFreeSpace();}private void RefreshFreeSpace(){_free.Text=
AppearanceSettings.GetFreeSpaceText(
_path.Text);}}internal class DpiDialog:Form{private bool _layoutBusy;private
bool? _contentSized;private int _dpiRevision;private Rectangle _workingArea;
/// <summary>
/// _logicalClient is the client size in 96-dpi units, and _layoutScale is the factor already
/// applied. Each rescale therefore multiplies by the new factor divided by the old one. _layoutBusy
/// blocks re-entry while sizes change. _contentSized stays null until the first layout records
/// whether the dialog was auto-sized.
/// </summary>
private SizeF _logicalClient;private float _layoutScale=1f;public DpiDialog(){
// Layout waits for OnLoad so that the window handle exists for the DPI query. After that, a size
// change in any direct child re-fits the height through ResizeToContent.
Font=DarkTheme.UiFont();AutoScaleMode=AutoScaleMode.None;}protected override
void OnLoad(EventArgs e){ApplyLayout(Native.WindowDpi(Handle),Screen.
FromControl(this).WorkingArea);foreach(Control control in Controls)control.
SizeChanged+=(s,args)=>ResizeToContent();base.OnLoad(e);}protected override
void WndProc(ref Message m){bool dpiChanged=m.Msg==0x02E0;var
previousClient=new Size(Math.Max(ClientSize.Width,AutoScrollMinSize.Width),
Math.Max(ClientSize.Height,AutoScrollMinSize.Height));base.WndProc(ref m);if(
dpiChanged&&IsHandleCreated){int revision=++_dpiRevision;BeginInvoke(new
Action(()=>{if(IsDisposed||revision!=_dpiRevision)return;_logicalClient=new
SizeF(previousClient.Width/_layoutScale,previousClient.Height/_layoutScale);
// This runs after the message the code treats as a DPI change has been handled. The revision
// counter drops all but the latest of several quick messages. The client size captured before that
// handling is converted to logical units with the old scale and then restored, so ApplyLayout
// rescales from the size before the change.
ClientSize=previousClient;ApplyLayout(Native.WindowDpi(Handle),Screen.
FromControl(this).WorkingArea);}));}}private void ResizeToContent(){if(
_layoutBusy||_contentSized!=true)return;_layoutBusy=true;try{int bottom=0;
// Only top-docked children count. Subtracting AutoScrollPosition.Y, which is zero or negative,
// undoes the scroll offset. The height is capped at the working area minus 16 scaled pixels and
// the frame. For example, content 900, area 1040, scale 1 and frame 40 give min(900, 984) = 900.
// Taller content turns on scrolling through AutoScrollMinSize.
foreach(Control child in Controls)if(child.Dock==DockStyle.Top)bottom=Math.
Max(bottom,child.Bottom-AutoScrollPosition.Y+child.Margin.Bottom);if(bottom==0
)return;int contentHeight=bottom+Padding.Bottom;int chrome=Height-ClientSize
.Height;int availableHeight=Math.Max(100,_workingArea.Height-(int)(16*
_layoutScale)-chrome);ClientSize=new Size(ClientSize.Width,Math.Min(
contentHeight,availableHeight));AutoScrollMinSize=new Size(AutoScrollMinSize.
Width,contentHeight>ClientSize.Height?contentHeight:0);}finally{_layoutBusy=
false;}}private static void SizeButtons(Control parent){foreach(Control child
in parent.Controls){if(child is Button button&&button.AutoSize)button.
AutoSizeMode=AutoSizeMode.GrowAndShrink;SizeButtons(child);}}internal void
ApplyLayout(int dpi,Rectangle area){if(_layoutBusy)return;_layoutBusy=true;
// ratio is the DPI relative to 96, so 144 dpi gives 1.5. Scale gets ratio divided by the previous
// factor, so moving back from 144 to 96 dpi scales by 1/1.5.
try{_workingArea=area;float ratio=dpi/96f;if(!_contentSized.HasValue){
// The first call records the AutoSize flag and the starting client size as logical. AutoSize is
// then switched off so this method controls the size. Auto-sized buttons switch to GrowAndShrink
// so they can also shrink.
_contentSized=AutoSize;_logicalClient=new SizeF(ClientSize.Width,ClientSize.
Height);}bool contentSized=_contentSized.Value;AutoSize=false;SizeButtons(
this);AutoScrollMinSize=Size.Empty;SuspendLayout();Scale(new SizeF(ratio/
_layoutScale,ratio/_layoutScale));_layoutScale=ratio;ClientSize=new Size(
(int)Math.Round(_logicalClient.Width*ratio),(int)Math.Round(_logicalClient.
Height*ratio));ResumeLayout(true);PerformLayout();if(contentSized){int bottom
=0;foreach(Control child in Controls)bottom=Math.Max(bottom,child.Bottom+
child.Margin.Bottom);ClientSize=new Size(ClientSize.Width,bottom+Padding.
Bottom);}AutoScroll=true;Size contentClient=ClientSize;int margin=Math.Max(4,
(int)(8*ratio));Size available=new Size(Math.Max(100,area.Width-margin*2),Math
.Max(100,area.Height-margin*2));MinimumSize=new Size(Math.Min(MinimumSize.
Width,available.Width),Math.Min(MinimumSize.Height,available.Height));Size=new
Size(Math.Min(Width,available.Width),Math.Min(Height,available.Height));
// contentClient is the size the content needs. If the window was shrunk to fit the area, minus a
// margin of at least 4 (8 at 96 dpi, 12 at 144), that size becomes scrollable. MinimumSize is
// lowered first so the shrink can take effect, and the location is clamped inside the area.
AutoScrollMinSize=contentClient.Width>ClientSize.Width||contentClient.Height>
ClientSize.Height?contentClient:Size.Empty;Location=new Point(Math.Max(area.
Left,Math.Min(Left,area.Right-Width)),Math.Max(area.Top,Math.Min(Top,area.
Bottom-Height)));}finally{_layoutBusy=false;}}}internal static class
DialogLayout{internal static TableLayoutPanel Table(Form form,int width){
// Only the width is fixed, and the form grows to the table's height. Row uses the old RowCount as
// the new row's index, so the first row lands at 0.
form.ClientSize=new Size(width,1);form.AutoSize=true;form.AutoSizeMode=
AutoSizeMode.GrowOnly;var table=new TableLayoutPanel(){Dock=DockStyle.Top,
AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,Padding=
new Padding(18)};table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,
100));form.Controls.Add(table);return table;}internal static void Row(
TableLayoutPanel table,Control child){int row=table.RowCount++;table.
RowStyles.Add(new RowStyle(SizeType.AutoSize));table.Controls.Add(child,0,row
);}internal static Label Note(TableLayoutPanel table,string text){var note=new
Label(){Text=text,AutoSize=true,Margin=new Padding(0,8,0,16)};Row(table,note)
;table.SizeChanged+=(s,e)=>{int width=Math.Max(80,table.ClientSize.Width-
table.Padding.Horizontal);if(note.MaximumSize.Width!=width)note.MaximumSize=
new Size(width,0);};return note;}internal static Button Button(string text,
DialogResult result=DialogResult.None){return new Button(){Text=text,
DialogResult=result,AutoSize=true,MinimumSize=new Size(95,32),Padding=new
Padding(12,6,12,6),Margin=new Padding(6)};}internal static FlowLayoutPanel
Actions(TableLayoutPanel table,params Button[] buttons){var actions=new
FlowLayoutPanel(){AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=
DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};
// In the right-to-left flow, the first button passed ends up rightmost, and wrapping moves extra
// buttons to a new line in narrow dialogs. AcceptCancel passes Cancel first and maps Enter and
// Escape to the two buttons.
actions.Controls.AddRange(buttons);Row(table,actions);return actions;}internal
static void AcceptCancel(Form form,TableLayoutPanel table){var ok=Button(
Locales.Translate("settings_apply"),DialogResult.OK);var cancel=Button(
Locales.Translate(
"settings_cancel"),DialogResult.Cancel);Actions(table,cancel,ok);form.
AcceptButton=ok;form.CancelButton=cancel;}}internal sealed class
DeviceSettingsDialog:DpiDialog{internal readonly ComboBox Choices=new ComboBox
(){Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList};internal
DeviceSettingsDialog(string[] devices,int selected){Text=Locales.Translate(
"action_gpu_settings");StartPosition=FormStartPosition.CenterParent;
FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;
var table=DialogLayout.Table(this,680);Choices.Items.AddRange(devices);
DialogLayout.Row(table,Choices);var description=DialogLayout.Note(table,"");
// The handler is attached before SelectedIndex is set, so the note shows the starting device's
// full text at once. selected must be -1 or a valid item index.
Choices.SelectedIndexChanged+=(s,e)=>description.Text=Choices.Text;Choices.
SelectedIndex=selected;Choices.DropDown+=(s,e)=>{int width=Choices.Width;
// On each open, the drop-down widens to the longest item text plus the scrollbar width and 12
// pixels. It is never narrower than the box and is capped at the working-area width minus 32.
foreach(object item in Choices.Items)width=Math.Max(width,TextRenderer.
MeasureText(Choices.GetItemText(item),Choices.Font).Width+SystemInformation.
VerticalScrollBarWidth+12);Choices.DropDownWidth=Math.Min(width,Screen.
FromControl(this).WorkingArea.Width-32);};DialogLayout.Note(table,
Locales.Translate(
"device_backend_hint"));DialogLayout.AcceptCancel(this,table);DarkTheme.Apply
(this);}}internal sealed class
ThreadSettingsDialog:DpiDialog{internal readonly NumericUpDown Count;internal
ThreadSettingsDialog(int value){Text=Locales.Translate(
"action_thread_settings");
// The upper bound is the processor count, with a floor of 1. Only the upper end of the start value
// is clamped, so 12 becomes 8 on an 8-thread machine. Callers must pass at least 1, because
// NumericUpDown rejects values under Minimum.
StartPosition=FormStartPosition.CenterParent;FormBorderStyle=
FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;var
table=DialogLayout.Table(this,360);var row=new FlowLayoutPanel(){AutoSize=
true,Dock=DockStyle.Fill,WrapContents=true};row.Controls.Add(new Label(){Text
=Locales.Translate("thread_count"),AutoSize=true,Margin=new Padding(0,8,12,8)}
);Count
=new NumericUpDown(){Minimum=1,Maximum=Math.Max(1,Environment.ProcessorCount)
,Value=Math.Min(value,Math.Max(1,Environment.ProcessorCount)),Width=100};row.
Controls.Add(Count);DialogLayout.Row(table,row);DialogLayout.AcceptCancel(this
,table);DarkTheme.Apply(this);}}internal sealed class BatchProgressDialog:
DpiDialog{internal readonly Label Line;internal readonly Button
Stop;internal readonly ProgressBar Bar=new ProgressBar(){Dock=DockStyle.Top,
Height=20};internal BatchProgressDialog(){Text=Locales.Translate(
"batch_title");
// There is no control box, and Stop has no DialogResult or handler here, so the caller drives Bar,
// Line and Stop.
StartPosition=FormStartPosition.CenterParent;FormBorderStyle=
FormBorderStyle.FixedDialog;ControlBox=false;var table=DialogLayout.Table(
this,500);DialogLayout.Row(table,Bar);Line=DialogLayout.Note(table," ");Stop=
DialogLayout.Button(Locales.Translate("settings_cancel"));DialogLayout.Actions(
table,
Stop);DarkTheme.Apply(this);}}}
