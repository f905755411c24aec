/*
 * Builds a fixed-size modal dialog with a prompt, one text box and OK and Cancel buttons, and
 * returns through Ask whether OK was chosen together with the entered text. Controls are placed in
 * raw pixels with automatic scaling off, and DpiScale adjusts them when the form loads.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// A small modal prompt for one line of text, with OK and Cancel.
/// </summary>
public sealed class NamePromptForm : Form
{
    private readonly TextBox _entry;

    private NamePromptForm(string title, string prompt, string initial)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        // Layout coordinates assume this 360×120 client area; OnLoad passes the same size to
        // DpiScale.
        ClientSize = new Size(360, 120);

        var label = new Label { Text = prompt, Location = new Point(12, 12), Size = new Size(336, 20) };
        _entry = new TextBox { Text = initial ?? "", Location = new Point(12, 38), Width = 336 };
        var okBtn = new Button { Text = UiText.T("确定", "OK"), DialogResult = DialogResult.OK, Location = new Point(180, 80), Width = 80 };
        var cancelBtn = new Button { Text = UiText.T("取消", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(268, 80), Width = 80 };
        Controls.AddRange(new Control[] { label, _entry, okBtn, cancelBtn });
        // Enter presses OK and Escape presses Cancel; each button's DialogResult closes the form
        // with that result.
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
    }

    protected override void OnLoad(System.EventArgs e)
    {
        // Scaling runs before base.OnLoad raises the Load event.
        DpiScale.Apply(this, new Size(360, 120));
        base.OnLoad(e);
    }

    /// <summary>Shows the prompt over owner; ok is false when it was cancelled or closed.</summary>
    public static (bool ok, string name) Ask(IWin32Window owner, string title, string prompt, string initial)
    {
        using var form = new NamePromptForm(title, prompt, initial);
        bool ok = form.ShowDialog(owner) == DialogResult.OK;
        // The text is returned even after Cancel, so callers must check ok; it is read before the
        // using block disposes the form.
        return (ok, form._entry.Text);
    }
}
