/*
 * Rescales a form from a 96-DPI design layout to a window's DPI, remembering per form the factor
 * already applied so repeated calls scale only by the ratio. It grows the client area to at least
 * the scaled design size, then clamps the form to the screen working area, and lets forms other
 * than MainForm scroll over lost space.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScaleBarCSharp.Forms;

internal static class DpiScale
{
    private sealed class LayoutState
    {
        internal float Scale = 1f;
    }

    /// <summary>
    /// Keys are held weakly, so a form's stored factor goes away with the form.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, LayoutState> States = new();

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hWnd);

    public static int GetDpi(Control c)
    {
        // Without a handle this uses 96, and values below 96 are raised to 96, so the factor is
        // never below 1.
        return c == null || !c.IsHandleCreated ? 96 : Math.Max(96, (int)GetDpiForWindow(c.Handle));
    }

    public static void Apply(Form form, Size designClientSize)
    {
        Apply(form, designClientSize, GetDpi(form), Screen.FromControl(form).WorkingArea);
    }

    internal static void Apply(Form form, Size designClientSize, int dpi, Rectangle area)
    {
        var k = dpi / 96f;
        var st = States.GetOrCreateValue(form);
        form.SuspendLayout();
        form.AutoScaleMode = AutoScaleMode.None;
        form.AutoScrollMinSize = Size.Empty;
        // A form at 1.5 moved to 192 DPI is scaled by 2 / 1.5 ≈ 1.333, ending at 2.
        form.Scale(new SizeF(k / st.Scale, k / st.Scale));
        st.Scale = k;
        var w = (int)Math.Round(designClientSize.Width * k);
        var h = (int)Math.Round(designClientSize.Height * k);
        form.ClientSize = new Size(Math.Max(form.ClientSize.Width, w), Math.Max(form.ClientSize.Height, h));
        // Records the wanted client size before the working-area clamps below can shrink it.
        var cs = form.ClientSize;
        form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width),
            Math.Min(form.MinimumSize.Height, area.Height));
        form.AutoScroll = true;
        form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
        // A smaller client area after clamping means content was cut off, so scrolling spans the
        // full wanted size.
        if (form is not MainForm && (cs.Width > form.ClientSize.Width || cs.Height > form.ClientSize.Height))
        {
            form.AutoScrollMinSize = cs;
        }

        form.ResumeLayout(true);
    }
}
