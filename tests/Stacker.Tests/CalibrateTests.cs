/*
 * Renders a three-frame stack in the main window, switches the language to English and calls the
 * calibrate handler. It then searches /proc for the started process, checks its command line, and
 * restores the language and kills leftover processes whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANVETIA.App;
using Xunit;

// The Calibrate button: ScaleBarApp starts from the app folder on the selected result, in the
// stacker's language.
public class CalibrateTests
{
    [Fact]
    public void CalibrateStartsScaleBarAppOnTheSelectedResultInTheCurrentLanguage()
    {
        // The space in the folder name checks that the result path reaches the child as a single
        // argument.
        string root = Path.Combine(Path.GetTempPath(), "calibrate " + Guid.NewGuid().ToString("N"));
        CliTests.MakeFrames(root);
        // Locales.Lang is global state, so the previous language is saved and restored in finally
        // for the other tests.
        string language = Locales.Lang;
        MainWindow window = Gui.OpenMain();
        try
        {
            Gui.Call(window, "LoadStackFolder", root);
            var render = (Task)Gui.Call(window, "StartRenderAsync");
            var outputs = Gui.Field<ListBox>(window, "_outputList");
            // Both the render task and the new output entry must be present before the selected
            // result is read.
            Gui.Pump(() => render.IsCompleted && outputs.Items.Count == 1);
            string result = ((OutputResult)outputs.SelectedItem).Path;
            Locales.Lang = "en";
            Gui.Call(window, "CalibrateOutput");
            string[] command = null;
            // The child starts asynchronously, so /proc is polled for up to 10 seconds until a
            // matching command line appears.
            Gui.Pump(() => (command = ScaleBarCommand(result)) != null, 10000);
            // Skip(1) drops the command line's first entry, the program that runs the exe; what
            // remains is the exe beside the test binaries, the result path and the language flag.
            Assert.Equal(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScaleBar", "ScaleBarApp.exe"), result, "--language=en" }, command.Skip(1));
        }
        finally
        {
            Locales.Lang = language;
            window.Dispose();
            // Kills every process with an argument under the test folder, so the folder can then
            // be deleted.
            foreach (string process in Directory.GetDirectories("/proc"))
                if (Arguments(process)?.Any(a => a.StartsWith(root)) == true)
                    System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
            Directory.Delete(root, true);
        }
    }

    private static string[] Arguments(string process)
    {
        // /proc/<pid>/cmdline separates arguments with NUL and ends with one, which is trimmed so
        // no empty last entry remains. Entries that cannot be read return null.
        try { return File.ReadAllText(Path.Combine(process, "cmdline")).TrimEnd('\0').Split('\0'); }
        catch (Exception) { return null; }
    }
    private static string[] ScaleBarCommand(string image)
    {
        // Picks the first process whose arguments include the image path and whose arguments also
        // include one ending in the scale-bar exe name.
        return Directory.GetDirectories("/proc").Select(Arguments).FirstOrDefault(a => a != null && a.Contains(image) && a.Any(s => s.EndsWith("ScaleBarApp.exe")));
    }
}
