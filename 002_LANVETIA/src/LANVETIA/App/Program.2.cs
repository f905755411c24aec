/*
 * Starts the application: any command-line argument switches to the console command path and exits
 * with its code; otherwise the engine is loaded and the main window runs.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using Timer = System.Windows.Forms.Timer;
using App.Appearance;

namespace LANVETIA.App
{
    static class Program
    {
    [STAThread] static void Main(string[] args)
    {
        // Environment.Exit ends the process with RunCommand's code, so no window or startup ad is
        // shown.
        if(args.Length>0){Environment.Exit(CommandLine.RunCommand(args));return;}
        // A failed engine load ends startup with exit code 1 before any window is created.
        try{NativeLoader.LoadEngine();}catch(Exception ex){MessageBox.Show(ex.Message,"JallaRex Stacker Free",MessageBoxButtons.OK,MessageBoxIcon.Error);Environment.ExitCode=1;return;}
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException+=(s,e)=>MessageBox.Show(e.Exception.Message,"JallaRex Stacker Free",MessageBoxButtons.OK,MessageBoxIcon.Error);
        AppDomain.CurrentDomain.UnhandledException+=(s,e)=>{Exception ex=e.ExceptionObject as Exception;if(ex!=null)MessageBox.Show(ex.Message,"JallaRex Stacker Free",MessageBoxButtons.OK,MessageBoxIcon.Error);};
        // Errors from startup ads are logged and do not stop the main window from opening.
        try{StartupAds.ShowDaily(AppearanceSettings.LoadDefault().Language);}catch(Exception ex){StartupAds.Log("Startup failed: "+ex.ToString());}
        var form=new MainWindow();
        form.Shown+=(s,e)=>StartupAds.Refresh(Locales.Lang);
        Application.Run(form);
    }
    }
}
