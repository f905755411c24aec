/*
 * Runs the command-line mode. It attaches to the parent console, parses and validates the options,
 * loads the native engine, and renders a folder of images into one output file, returning a
 * process exit code. NativeLoader sets the process DLL search path once and loads the engine DLL
 * from the application folder by full path; RunCommand calls it before any engine function.
 * RunCommand finishes all argument and path checks before loading the engine, then renders into a
 * temporary file next to the output and moves it into place only at the end. Its finally block
 * removes the cancel handler, deletes any leftover temporary file and shuts the engine down if it
 * was loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LANVETIA.App;

namespace App.Appearance
{
    static class NativeLoader
    {
        /// <summary>
        /// Win32 flag values for SetDefaultDllDirectories and LoadLibraryEx; DLL_LOAD_DIR lets a
        /// library's dependencies resolve from that library's own folder.
        /// </summary>
        const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR=0x00000100,
                   LOAD_LIBRARY_SEARCH_APPLICATION_DIR=0x00000200,
                   LOAD_LIBRARY_SEARCH_SYSTEM32=0x00000800;
        /// <summary>
        /// Read and written only under syncRoot, so once set, later calls return at once.
        /// </summary>
        static bool initialized;
        /// <summary>
        /// Engine module handle; it stays non-zero after the first successful load, which makes
        /// later LoadEngine calls no-ops.
        /// </summary>
        static IntPtr engine=IntPtr.Zero;
        static readonly object syncRoot=new object();
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetDefaultDllDirectories(uint flags);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern IntPtr LoadLibraryEx(string path,IntPtr reserved,uint flags);
        internal static void InitializeSecureLoading()
        {
            lock(syncRoot)
            {
                if(initialized)return;
                // 仅允许可执行文件目录、系统目录，以及通过绝对路径显式指定的目录。
                if(!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_APPLICATION_DIR|LOAD_LIBRARY_SEARCH_SYSTEM32))
                    throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot initialize secure library loading.");
                // Marked only after the call succeeds, so a failed call throws again on the next
                // attempt instead of being skipped.
                initialized=true;
            }
        }
        /// <summary>
        /// Loads a library by absolute path, from System32 when system is true and from the
        /// application base folder otherwise. Rejecting separators and ':' keeps name a bare file
        /// name, so a relative or drive-qualified name throws ArgumentException. On failure it
        /// returns IntPtr.Zero and leaves the reason in the last Win32 error for the caller to
        /// read.
        /// </summary>
        internal static IntPtr LoadNativeLibrary(string name,bool system=false)
        {
            InitializeSecureLoading();
            if(String.IsNullOrEmpty(name)||name.IndexOfAny(new[]{'\\','/',':'})>=0)throw new ArgumentException("Library name must be a file name.");
            // Non-system loads add DLL_LOAD_DIR so the library's dependencies resolve from its own
            // folder as well as from System32.
            return LoadLibraryEx(Path.Combine(system?Environment.SystemDirectory:AppDomain.CurrentDomain.BaseDirectory,name),IntPtr.Zero,LOAD_LIBRARY_SEARCH_SYSTEM32|(system?0:LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR));
        }
        internal static void LoadEngine()
        {
            lock(syncRoot)
            {
                if(engine!=IntPtr.Zero)return;
                engine=LoadNativeLibrary("LANVETIA.Engine.dll");
                // Thrown as Win32Exception, which RunCommand maps to exit code 1 and Main shows in
                // a message box.
                if(engine==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot load LANVETIA.Engine.dll and its dependencies. Please extract the complete application folder.");
            }
        }
    }
    static class CommandLine
    {
        /// <summary>
        /// Printed only when --help or -h is the sole argument.
        /// </summary>
        const string HelpText="JallaRex Stacker Free CLI\nUsage:\n  \"JallaRex Stacker Free.exe\" --input DIR --output FILE [options]\n  \"JallaRex Stacker Free.exe\" --list-devices\n\n--input DIR          Input directory (top level only; filename order).\n--output FILE        Output .png, .jpg, .jpeg, .tif or .tiff.\n--algorithm NAME     pmax (default), dmap, pmax-fast, dmap-fast.\n--gpu DEVICE         auto (default), cpu, cuda, opencl, or device index.\n--overwrite          Replace an existing output only after successful rendering.\n--list-devices       List device indices and exit.\n--help               Print this help and exit.\nInput: JPG/JPEG, PNG, BMP, TIF/TIFF; at least two images.\nNo arguments: open the normal graphical interface.\nCLI does not show windows or advertisements. Ctrl+C requests cancellation.\nExit codes: 0 success, 1 processing/runtime failure, 2 invalid arguments/input,\n            3 requested device unavailable, 130 cancelled.\nPowerShell: use Start-Process -Wait -PassThru for reliable waiting/exit codes.\nCMD: use start /wait \"\" \"JallaRex Stacker Free.exe\" [options].";
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool AttachConsole(uint pid);
        [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int id);
        [DllImport("kernel32.dll")] static extern bool SetStdHandle(int id,IntPtr h);
        /// <summary>
        /// Treats both NULL and INVALID_HANDLE_VALUE (-1) as no handle.
        /// </summary>
        static bool IsValidHandle(IntPtr handle){return handle!=IntPtr.Zero&&handle!=new IntPtr(-1);}
        /// <summary>
        /// Saves the stdout (-11) and stderr (-12) handles before attaching to the parent console
        /// (uint.MaxValue), then restores any that were valid. This keeps output that was
        /// redirected to a file or pipe going there. The AttachConsole result is ignored. The
        /// writers use UTF-8 without a byte-order mark and AutoFlush so each line appears at once.
        /// </summary>
        static void AttachParentConsole()
        {
            IntPtr o=GetStdHandle(-11),e=GetStdHandle(-12);
            AttachConsole(uint.MaxValue);
            if(IsValidHandle(o))SetStdHandle(-11,o);if(IsValidHandle(e))SetStdHandle(-12,e);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});
            Console.SetError(new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)){AutoFlush=true});
        }
        /// <summary>
        /// Fills a fixed 2048-byte buffer, which Engine.GetString decodes.
        /// </summary>
        static string GetDeviceDescription(int index)
        {
            var b=new byte[2048]; Engine.lanvetia_device_description(index,b,b.Length); return Engine.GetString(b);
        }
        /// <summary>
        /// Maps --gpu to a device index and selects it, or returns -1. auto takes the engine's
        /// current choice, cpu is index 0, cuda/opencl take the first description containing
        /// "cuda:" or "opencl:", and digits are read as an index. Every branch then requires 0
        /// &lt;= index &lt; count and an Ok selection; e.g. "5" with 3 devices gives -1.
        /// </summary>
        static int SelectDevice(string requested)
        {
            int count=Engine.lanvetia_device_count(),index;
            if(requested=="auto")index=Engine.lanvetia_selected_device();
            else if(requested=="cpu")index=0;
            else if(requested=="cuda"||requested=="opencl"){
                index=Enumerable.Range(0,count).FirstOrDefault(i=>GetDeviceDescription(i).IndexOf(requested+":",StringComparison.OrdinalIgnoreCase)>=0);
                // FirstOrDefault yields 0 when nothing matches, so a result of 0 is reported as
                // unavailable.
                if(index==0)return -1;
            }else if(!Int32.TryParse(requested,out index))return -1;
            if(index<0||index>=count||Engine.lanvetia_select_device(index)!=Engine.Ok)return -1;
            return index;
        }
        internal static int RunCommand(string[] args)
        {
            // cancelled is an int so Interlocked and the native run call can share it by
            // reference; engineStarted and temp drive the cleanup in the outer finally.
            int cancelled=0; bool engineStarted=false; string temp=null; int code;
            // Setting e.Cancel stops Ctrl+C from ending the process; the flag is passed by
            // reference to lanvetia_job_run and checked again afterward.
            ConsoleCancelEventHandler onCancel=(object sender,ConsoleCancelEventArgs e)=>{e.Cancel=true;Interlocked.Exchange(ref cancelled,1);};
            try
            {
                AttachParentConsole();NativeLoader.InitializeSecureLoading();
                // Help counts only as the sole argument; mixed with other options it is rejected
                // as an unknown option (exit 2).
                if(args.Length==1&&(args[0]=="--help"||args[0]=="-h")){Console.WriteLine(HelpText);return 0;}
                if(args.Length==1&&args[0]=="--list-devices")
                {
                    NativeLoader.LoadEngine();engineStarted=true;
                    for(int i=0;i<Engine.lanvetia_device_count();i++)Console.WriteLine(i+"\t"+GetDeviceDescription(i));return 0;
                }
                var options=new Dictionary<string,string>(StringComparer.Ordinal);bool overwrite=false;
                for(int i=0;i<args.Length;i++)
                {
                    string option=args[i];
                    // A second --overwrite falls through to the check below and is rejected as
                    // unknown or duplicate.
                    if(option=="--overwrite"&&!overwrite){overwrite=true;continue;}
                    if(!new[]{"--input","--output","--algorithm","--gpu"}.Contains(option)||options.ContainsKey(option))throw new ArgumentException("Unknown or duplicate option: "+option);
                    // Each value option needs a following argument that does not start with "--";
                    // e.g. "--input --output x.png" fails with Missing value: --input.
                    if(++i>=args.Length||args[i].StartsWith("--",StringComparison.Ordinal))throw new ArgumentException("Missing value: "+option);
                    options.Add(option,args[i]);
                }
                if(!options.ContainsKey("--input")||!options.ContainsKey("--output"))throw new ArgumentException("--input and --output are required. Use --help.");
                string input=Path.GetFullPath(options["--input"]),output=Path.GetFullPath(options["--output"]),method=options.ContainsKey("--algorithm")?options["--algorithm"].ToLowerInvariant():"pmax",requested=options.ContainsKey("--gpu")?options["--gpu"].ToLowerInvariant():"auto";
                if(!new[]{"pmax","dmap","pmax-fast","dmap-fast"}.Contains(method))throw new ArgumentException("Invalid --algorithm.");
                // A numeric --gpu is only checked for being non-negative here; SelectDevice checks
                // it against the device count.
                if(!new[]{"auto","cpu","cuda","opencl"}.Contains(requested)){int explicitGpu;if(!Int32.TryParse(requested,out explicitGpu)||explicitGpu<0)throw new ArgumentException("Invalid --gpu.");}
                if(!Directory.Exists(input))throw new ArgumentException("Input directory does not exist: "+input);
                string ext=Path.GetExtension(output).ToLowerInvariant();
                if(!new[]{".png",".jpg",".jpeg",".tif",".tiff"}.Contains(ext))throw new ArgumentException("Unsupported output extension.");
                if(Directory.Exists(output))throw new ArgumentException("Output is a directory.");
                if(File.Exists(output)&&!overwrite)throw new ArgumentException("Output exists; use --overwrite to replace it.");
                string[] supported={ ".jpg",".jpeg",".png",".bmp",".tif",".tiff" };
                // Lists only the top level of input and drops the output path by a
                // case-insensitive compare, so a run into the same folder skips its own result.
                // The ordinal sort puts IMG_10.jpg before IMG_9.jpg.
                string[] files=Directory.GetFiles(input).Where(f=>supported.Contains(Path.GetExtension(f).ToLowerInvariant())&&!String.Equals(f,output,StringComparison.OrdinalIgnoreCase)).OrderBy(Path.GetFileName,StringComparer.OrdinalIgnoreCase).ToArray();
                if(files.Length<2)throw new ArgumentException("At least two supported input images are required.");
                // Initialize only after all parsing/path validation can no longer exit.
                // No file/output mutation occurs before this point.
                NativeLoader.LoadEngine(); engineStarted=true;
                // Returns exit code 3 before any file is created; the engine is still shut down in
                // finally.
                int device=SelectDevice(requested);if(device<0){Console.Error.WriteLine("Requested device is unavailable: "+requested);return 3;}
                Console.WriteLine("Device: "+device+" "+GetDeviceDescription(device));Console.WriteLine("Algorithm: "+method+"; frames: "+files.Length);
                string dir=Path.GetDirectoryName(output);Directory.CreateDirectory(dir);
                // The temporary file sits in the output folder, so the final File.Move or
                // File.Replace stays within one volume.
                temp=Path.Combine(dir,".lanvetia-cli-"+Guid.NewGuid().ToString("N")+ext);
                using(new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}
                // Before this point Ctrl+C ends the process normally; from here on it only sets
                // the flag.
                Console.CancelKeyPress+=onCancel;
                // The inner finally frees the job before the outer finally shuts the engine down.
                IntPtr job=Engine.lanvetia_job_create();if(job==IntPtr.Zero)throw new InvalidOperationException("Cannot create rendering job.");
                try
                {
                    var pins=new List<GCHandle>();
                    // Each path is encoded as UTF-8 and pinned so its address stays fixed while
                    // lanvetia_job_set_stack reads the pointer array. Every pin is released once
                    // that call returns or throws.
                    try{foreach(var path in files)pins.Add(GCHandle.Alloc(Engine.Utf8(path),GCHandleType.Pinned));
                        if(Engine.lanvetia_job_set_stack(job,pins.Select(p=>p.AddrOfPinnedObject()).ToArray(),pins.Count)!=Engine.Ok)throw new InvalidOperationException("Cannot set input stack.");
                    }finally{foreach(var p in pins)p.Free();}
                    Engine.RenderOptions render=Engine.RenderOptions.Create();
                    // dmap variants pick MethodDmap2 and the rest MethodPmax3. Any non-zero device
                    // index turns UseGpu on, and Reserved[1] carries the -fast flag. OutputPath
                    // stays empty because the image is saved here from the job.
                    render.Method=method.StartsWith("dmap",StringComparison.Ordinal)?Engine.MethodDmap2:Engine.MethodPmax3;render.UseGpu=device!=0?1:0;render.Reserved[1]=method.EndsWith("-fast",StringComparison.Ordinal)?1:0;render.Reserved[2]=-1;render.OutputPath="";
                    if(Engine.lanvetia_job_set_options(job,ref render)!=Engine.Ok)throw new InvalidOperationException("Cannot set rendering options.");
                    // An IOException from a closed stderr is swallowed so progress output cannot
                    // abort the render.
                    Engine.ProgressFn progress=(p,msg,ud)=>{try{Console.Error.WriteLine(p+"% "+Engine.PtrToUtf8(msg));}catch(IOException){}};
                    // GC.KeepAlive keeps the delegate reachable until the native run returns, so
                    // the callback is not collected mid-render.
                    code=Engine.lanvetia_job_run(job,progress,IntPtr.Zero,ref cancelled);GC.KeepAlive(progress);
                    // Cancellation takes priority over any other result code, and finally deletes
                    // the temporary file.
                    if(code==Engine.ErrCancelled||cancelled!=0){Console.Error.WriteLine("Cancelled.");return 130;}
                    Engine.JobResultInfo result;Engine.lanvetia_job_get_result_info(job,out result);
                    if(code!=Engine.Ok)throw new InvalidOperationException("Render failed ("+code+"): "+result.Error);
                    using(var image=NativeImage.FromJob(job))image.Save(temp);
                    // A Ctrl+C during saving still discards the result.
                    if(cancelled!=0)return 130;
                    // If output appeared after validation, it is replaced only with --overwrite,
                    // using File.Replace with no backup. temp is cleared only after the move or
                    // replace succeeds, so any failure leaves the file for deletion.
                    if(File.Exists(output)){if(!overwrite)throw new IOException("Output was created by another process; refusing to replace it.");File.Replace(temp,output,null);}else File.Move(temp,output);temp=null;
                    Console.WriteLine("Saved: "+output);Console.WriteLine("Actual device: "+result.Device);return 0;
                }finally{Engine.lanvetia_job_free(job);}
            }catch(ArgumentException ex){Console.Error.WriteLine("Error: "+ex.Message);return 2;}
            catch(Exception ex){Console.Error.WriteLine("Error: "+ex.Message);return 1;}
            finally
            {
                // Removing a handler that was never added is a no-op, so early returns are fine
                // here.
                Console.CancelKeyPress-=onCancel;
                // Cleanup errors are ignored so they cannot change the exit code already chosen.
                if(temp!=null)try{File.Delete(temp);}catch{}
                if(engineStarted)try{Engine.lanvetia_engine_shutdown();}catch{}
            }
        }
    }
}
