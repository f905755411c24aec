/*
 * Chooses among three modes at startup. Any arguments other than the single --auto-retouch flag go
 * to the command-line runner, and the process exits with its code. Otherwise it loads the native
 * engine, showing an error and exiting with 1 on failure, and installs error dialogs. It then runs
 * either the auto-retouch window or, after the daily startup notice, the main window.
 */
using System;
using System.Windows.Forms;

namespace LANVETIA.App
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Only that exact lone argument counts, so "--auto-retouch x" goes to the command
            // line.
            bool autoRetouch = args.Length == 1 && args[0] == "--auto-retouch";
            if (args.Length > 0 && !autoRetouch)
            {
                Environment.Exit(Cli.CliProgram.Run(args));
                return;
            }
            try
            {
                // Loading the engine before any window exists lets a missing library be reported
                // in a plain dialog.
                Cli.NativeLibraryLoader.LoadEngine();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Locales.Translate("app_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
                return;
            }
            // These must be set before the first form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, Locales.Translate("app_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null) MessageBox.Show(ex.Message, Locales.Translate("app_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // The saved language holds for every window, the startup notice included.
            Locales.Lang = Cli.AppearanceSettings.LoadDefault().Language;
            if (autoRetouch)
            {
                Application.Run(new AutoRetouchWindow());
                return;
            }
            try
            {
                // Failures of the startup notice are only logged, so the main window still opens.
                StartupAds.ShowDaily(Locales.Lang);
            }
            catch (Exception ex)
            {
                StartupAds.Log("Startup failed: " + ex);
            }
            MainWindow main = new MainWindow();
            // The notice is refreshed after the main window is first shown.
            main.Shown += (s, e) => StartupAds.Refresh(Locales.Lang);
            Application.Run(main);
        }
    }
}
