/*
 * Checks that the application's native libraries load by relaunching its own executable once per
 * library in "--probe" mode, so each load happens in a fresh process and a crash or hang affects
 * only that child. The parent collects OS, registry and WMI hardware details, then each child's
 * output and exit code, into one report. It counts the failed checks and writes the report as a
 * text file beside the executable, or in the temp folder. In probe mode the child loads one
 * library through NativeLibraries and may query the engine's device status or the CUDA driver. It
 * also lists the C++ runtime modules it loaded and returns a code from 0 to 5.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using LANVETIA.App;
internal static class Diagnostic {
    /// <summary>
    /// These delegates mirror the native exports: the engine's status function uses Cdecl, while
    /// the CUDA driver entry points use StdCall.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeviceStatus(IntPtr buffer, int size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CuInit(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CuInt(out int value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CuAttribute(out int value, int attribute, int device);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CuName(IntPtr name, int size, int device);

    [DllImport("kernel32.dll", CharSet=CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);
    private static string Root { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    /// <summary>
    /// Resolves an export from a module that is already loaded and wraps it as a delegate of type
    /// T. A missing export throws, which in probe mode becomes exit code 5 through Main's catch.
    /// </summary>
    private static T Function<T>(IntPtr module, string name) where T : class {
        IntPtr address=GetProcAddress(module,name);
        if(address==IntPtr.Zero) throw new Exception("Missing export: "+name);
        return Marshal.GetDelegateForFunctionPointer(address,typeof(T)) as T;
    }
    /// <summary>
    /// Returns 0 on success, 2 if the file is absent, 3 if the load fails and 4 if cuInit returns
    /// nonzero. "--cuda" maps to nvcuda.dll in the system directory, "--device" to the engine DLL
    /// in the app folder, and any other name to that file in the app folder.
    /// </summary>
    private static int Probe(string name) {
        string expected=name=="--cuda"?Path.Combine(Environment.SystemDirectory,"nvcuda.dll"):Path.Combine(Root,name=="--device"?"LANVETIA.Engine.dll":name);
        // The file is checked before loading so a missing file is reported apart from a failure
        // among its dependencies.
        if(!File.Exists(expected)){Console.WriteLine("NOT FOUND: "+expected);return 2;}
        IntPtr module=NativeLibraries.Load(name=="--cuda"?"nvcuda.dll":(name=="--device"?"LANVETIA.Engine.dll":name),name=="--cuda");
        // LoadLibraryEx is declared with SetLastError in NativeLibraries, so this reads the error
        // from this failed load.
        if(module==IntPtr.Zero){int w=Marshal.GetLastWin32Error();Console.WriteLine("LOAD FAILED: "+name+" Win32="+w+" (0x"+w.ToString("X")+") "+new System.ComponentModel.Win32Exception(w).Message);return 3;}
        Console.WriteLine("LOAD OK: "+expected+" version="+FileVersionInfo.GetVersionInfo(expected).FileVersion);
        // The engine fills a 2048-byte buffer with ANSI text; the finally block frees it even when
        // the export is missing.
        if(name=="--device"){IntPtr b=Marshal.AllocHGlobal(2048);try{Function<DeviceStatus>(module,"lanvetia_device_status").Invoke(b,2048);Console.WriteLine("ENGINE DEVICE: "+Marshal.PtrToStringAnsi(b));}finally{Marshal.FreeHGlobal(b);}}
        if(name=="--cuda"){
            int driver;int rc=Function<CuInt>(module,"cuDriverGetVersion")(out driver);Console.WriteLine("CUDA driver API version="+driver+" rc="+rc);
            // The driver calls below need cuInit first, so a nonzero result stops the probe with
            // 4.
            rc=Function<CuInit>(module,"cuInit")(0);Console.WriteLine("cuInit rc="+rc);if(rc!=0)return 4;
            int count;rc=Function<CuInt>(module,"cuDeviceGetCount")(out count);Console.WriteLine("CUDA devices="+count+" rc="+rc);
            // The loop runs only if cuDeviceGetCount succeeded; attributes 75 and 76 are read into
            // major and minor and printed as compute=major.minor.
            for(int i=0;rc==0&&i<count;i++){IntPtr n=Marshal.AllocHGlobal(256);try{Function<CuName>(module,"cuDeviceGetName")(n,256,i);int major,minor;Function<CuAttribute>(module,"cuDeviceGetAttribute")(out major,75,i);Function<CuAttribute>(module,"cuDeviceGetAttribute")(out minor,76,i);Console.WriteLine("GPU "+i+": "+Marshal.PtrToStringAnsi(n)+" compute="+major+"."+minor);}finally{Marshal.FreeHGlobal(n);}}
        }
        // Lists loaded modules whose names start with msvcp, vcruntime or concrt, or equal
        // ucrtbase.dll, with their full paths, so the report shows which copy the process actually
        // picked up.
        foreach(ProcessModule m in Process.GetCurrentProcess().Modules){string p=m.ModuleName.ToLowerInvariant();if(p.StartsWith("msvcp")||p.StartsWith("vcruntime")||p.StartsWith("concrt")||p=="ucrtbase.dll")Console.WriteLine("RUNTIME: "+m.FileName+" "+m.FileVersionInfo.FileVersion);}
        return 0;
    }
    /// <summary>
    /// Runs a single probe when given "--probe &lt;name&gt;" and the full report otherwise; returns
    /// 5 if library loading cannot be configured.
    /// </summary>
    private static int Main(string[] args) {
        try{NativeLibraries.Configure();}catch(Exception ex){Console.Error.WriteLine(ex.Message);return 5;}
        SetErrorMode(0x8003);
        if(args.Length==2&&args[0]=="--probe"){try{return Probe(args[1]);}catch(Exception ex){Console.WriteLine(ex.ToString());return 5;}}
        StringBuilder report=new StringBuilder();
        report.AppendLine("WeMacro dependency diagnostic "+DateTime.Now.ToString("s"));
        report.AppendLine("OS="+Environment.OSVersion+" OS64="+Environment.Is64BitOperatingSystem+" Process64="+Environment.Is64BitProcess+" CLR="+Environment.Version);
        try{
            // Any exception here, such as a WMI failure, is caught below and recorded as one line,
            // so the DLL checks still run.
            using(RegistryKey k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))report.AppendLine("Windows: "+k.GetValue("ProductName")+" build="+k.GetValue("CurrentBuildNumber")+"."+k.GetValue("UBR")+" display="+k.GetValue("DisplayVersion"));
            foreach(string q in new[]{"SELECT Name FROM Win32_Processor","SELECT Name,DriverVersion FROM Win32_VideoController"})using(System.Management.ManagementObjectSearcher s=new System.Management.ManagementObjectSearcher(q))using(System.Management.ManagementObjectCollection records=s.Get())foreach(System.Management.ManagementObject item in records){using(item){foreach(System.Management.PropertyData p in item.Properties)report.Append(p.Name+"="+p.Value+" ");report.AppendLine();}}
        }catch(Exception ex){report.AppendLine("System details unavailable: "+ex.Message);}
        int failed=0;
        // Each entry is passed verbatim as the probe argument; "--cuda" and "--device" are the
        // pseudo-names that Probe maps to real files.
        foreach(string dll in new[]{"vcruntime140.dll","vcruntime140_1.dll","msvcp140.dll","concrt140.dll",
                "opencv_core4140.dll","opencv_imgproc4140.dll","opencv_imgcodecs4140.dll","opencv_flann4140.dll","opencv_features2d4140.dll","opencv_calib3d4140.dll","opencv_video4140.dll",
                "LANVETIA.Engine.dll","wfsreg.dll","pmax3gpu.dll","bounded_pass1_stream.dll",
                "nvjpeg64_12.dll","nvjpeg_dec.dll","--cuda","--device"}) {
            Console.WriteLine("Checking "+dll);
            report.AppendLine("\n--- "+dll+" ---");
            try{
                using(Process process=Process.Start(new ProcessStartInfo(typeof(Diagnostic).Assembly.Location,"--probe "+dll){
                    WorkingDirectory=Root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){
                    // Both streams are read asynchronously before waiting, so the child cannot
                    // block on a full pipe buffer.
                    var standardOutput=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
                    // Sets a 30-second limit; the WaitForExit call after Kill makes ExitCode
                    // readable below.
                    if(!process.WaitForExit(30000)){process.Kill();process.WaitForExit();report.AppendLine("TIMEOUT");failed++;}
                    // The exit code is also printed as 8-digit hex, so negative codes from a
                    // crashed or killed child show their full 32-bit value.
                    report.AppendLine(standardOutput.GetAwaiter().GetResult());report.AppendLine(error.GetAwaiter().GetResult());report.AppendLine("exit="+process.ExitCode+" (0x"+process.ExitCode.ToString("X8")+")");
                    if(process.ExitCode!=0)failed++;
                }
            }catch(Exception ex){report.AppendLine(ex.ToString());failed++;}
        }
        report.AppendLine("Failed checks="+failed+". DLL load success alone does not validate fusion kernels.");
        string name="WeMacro-diagnostic-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt";
        string output=Path.Combine(Root,name);
        // Writes UTF-8 with a byte-order mark; only an access-denied error falls back to the temp
        // folder.
        try{File.WriteAllText(output,report.ToString(),new System.Text.UTF8Encoding(true));}
        catch(UnauthorizedAccessException){output=Path.Combine(Path.GetTempPath(),name);File.WriteAllText(output,report.ToString(),new System.Text.UTF8Encoding(true));}
        Console.WriteLine("Report: "+output);
        // Pauses only when started with no arguments at all, since probe children return earlier.
        if(args.Length==0){Console.WriteLine("Press Enter to close.");Console.ReadLine();}
        // Returns 0 only when every check passed.
        return failed==0?0:1;
    }
}
