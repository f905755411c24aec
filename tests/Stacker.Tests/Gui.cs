using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LANVETIA.App;
using Xunit;

// Drives the stacker's windows in the test process: opens them, reaches their private handlers by
// name, and pumps the message loop until the awaited work has landed. Windows are disposed, never
// closed: MainWindow ends the process once it is closed (MainWindowRulesTests runs it in its own process).
internal static class Gui
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static MainWindow OpenMain()
    {
        var window = new MainWindow();
        window.Show();
        Pump(() => window.IsHandleCreated, 5000);
        return window;
    }
    public static object Call(object target, string method, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        MethodInfo info = type.GetMethod(method, Any);
        Assert.True(info != null, type.Name + "." + method + " not found");
        return info.Invoke(target is Type ? null : target, args);
    }
    public static T Field<T>(object target, string name)
    {
        Type type = target as Type ?? target.GetType();
        for (; type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(name, Any);
            if (info != null) return (T)info.GetValue(target is Type ? null : target);
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }
    public static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, Any).SetValue(target, value);
    }
    // Answers the next file dialog as a user would: types into its file-name box and presses Open
    // or Save; proposed gets the name the dialog offered. Mono's file dialogs reopen in the folder
    // the last one ended in. They spin for ever when it has since been deleted (as every test's
    // folder is), and can hang when answered while still drawing thumbnails of its images: this
    // one opens in an empty folder instead.
    public static void AnswerFileDialog(string text, Action<string> proposed = null)
    {
        string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "empty-file-dialog-folder")).FullName;
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue", Any).Invoke(null, new object[] { "FileDialog", "LastFolder", empty });
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        int shown = 0;
        timer.Tick += (s, e) =>
        {
            // The answer waits a second after the dialog shows: Mono's save dialog, answered at
            // once, can wait for ever on close.
            foreach (Form form in Application.OpenForms)
                if (form.Modal && form.Visible && form.AcceptButton is Button open && ++shown > 10)
                {
                    timer.Dispose();
                    ComboBox name = form.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList);
                    proposed?.Invoke(name.Text); name.Text = text; open.PerformClick(); return;
                }
        };
        timer.Start();
    }
    // Runs the message loop until the condition holds; fails after the timeout.
    public static void Pump(Func<bool> until, int timeoutMs = 30000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Application.DoEvents();
    }
    // Modal message boxes and dialogs are answered by closing the first one that opens, after
    // letting the caller read or fill it.
    public static void DismissNextModal(DialogResult result = DialogResult.OK, Action<Form> answer = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms)
                if (form.Modal) { timer.Dispose(); answer?.Invoke(form); form.DialogResult = result; return; }
        };
        timer.Start();
    }
}
