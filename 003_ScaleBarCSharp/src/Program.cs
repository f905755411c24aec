using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ScaleBarCSharp.Forms;

namespace ScaleBarCSharp;

internal static class Program
{
    /// <summary>
    /// Started as <c>ScaleBarApp.exe ["image"] [--language=zh|en]</c>. The language is set before
    /// anything touches MainForm, whose static captions are built once from it.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        var imagePath = ApplyArguments(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => ShowError(e.Exception);
        // This only shows the message; the process still terminates afterwards.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) ShowError(ex);
        };
        Run(imagePath);
    }

    /// <summary>
    /// Applies --language=xx and returns the first argument that is not an option (the image), or
    /// null. Other options are ignored.
    /// </summary>
    internal static string ApplyArguments(string[] args)
    {
        string imagePath = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--language=", StringComparison.OrdinalIgnoreCase))
                UiText.SetLanguage(arg.Substring("--language=".Length));
            else if (!arg.StartsWith("--", StringComparison.Ordinal) && imagePath == null)
                imagePath = arg;
        }
        return imagePath;
    }

    /// <summary>
    /// Runs the main form, and again after it closed itself for a DPI change, rebuilt from its
    /// snapshot (which wins over the path). The snapshot is taken in FormClosed, before the closed
    /// form is disposed. Kept out of Main so MainForm's type is first loaded here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(string imagePath)
    {
        MainForm.Snapshot snapshot = null;
        while (true)
        {
            var form = new MainForm(snapshot, imagePath);
            MainForm.Snapshot next = null;
            form.FormClosed += (_, _) =>
            {
                if (form.RestartPending) next = form.CaptureSnapshot();
            };
            Application.Run(form);
            if (next == null) break;
            snapshot = next;
            imagePath = null;
        }
    }

    private static void ShowError(Exception ex) =>
        MessageBox.Show(ex.Message, UiText.T("叠叠乐定标尺", "JallaRex Scale Bar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
}
