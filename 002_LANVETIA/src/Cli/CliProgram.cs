/*
 * Runs the program's command-line mode: Run attaches to the parent console, answers the
 * single-argument --version, --help and --list-devices requests, then parses and checks the
 * options and collects the input images from one directory. After that it picks a device and
 * drives one native rendering job, from setting the stack and options to saving the result.
 * Argument and input errors are raised as ArgumentException and give exit code 2, other failures
 * give 1, an unavailable device gives 3 and cancellation gives 130. The render is written to a
 * uniquely named temporary file beside the output and moved into place only on success. The outer
 * finally unhooks Ctrl+C, deletes any leftover temporary file and shuts the engine down if it was
 * loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LANVETIA.App;

namespace Cli
{
 static class CliProgram
 {
 const string HelpText=
  "JallaRex Stacker Free CLI\nUsage:\n  \"JallaRex Stacker Free.exe\" --input DIR --output FILE [options]\n"
  +"  \"JallaRex Stacker Free.exe\" --list-devices\n\n"
  +"--input DIR          Input directory (top level only; filename order).\n--output FILE        Output .png, .jpg, .jpeg, .tif or .tiff.\n"
  +"--algorithm NAME     pmax (default), dmap, pmax-fast, dmap-fast.\n--gpu DEVICE         auto (default), cpu, cuda, opencl, or device index.\n"
  +"--color-noise / --no-color-noise       Chroma reduction in normal dmap (default on).\n--edge-profiles / --no-edge-profiles   Edge correction in normal pmax (default on).\n"
  +"--overwrite          Replace an existing output only after successful rendering.\n--list-devices       List device indices and exit.\n--version            Print the product version and exit.\n--help               Print this help and exit.\n"
  +"Input: JPG/JPEG, PNG, BMP, TIF/TIFF; at least two images.\nNo arguments: open the normal graphical interface.\nCLI does not show windows or advertisements. Ctrl+C requests cancellation.\n"
  +"Exit codes: 0 success, 1 processing/runtime failure, 2 invalid arguments/input,\n            3 requested device unavailable, 130 cancelled.\n"
  +"PowerShell: use Start-Process -Wait -PassThru for reliable waiting/exit codes.\nCMD: use start /wait \"\" \"JallaRex Stacker Free.exe\" [options].";
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool AttachConsole(uint pid);
 [DllImport("kernel32.dll")]static extern IntPtr GetStdHandle(int id);
 [DllImport("kernel32.dll")]static extern bool SetStdHandle(int id,IntPtr handle);
 /// <summary>
 /// A handle counts as usable only if it is neither zero nor -1 (INVALID_HANDLE_VALUE).
 /// </summary>
 static bool valid(IntPtr p){return p!=IntPtr.Zero&&p!=new IntPtr(-1);}
 static void attach()
 {
  // Handles are captured before attaching so that ones already valid, such as redirected output,
  // are put back after AttachConsole and stay in effect.
  IntPtr o=GetStdHandle(-11),e=GetStdHandle(-12);
  // 0xffffffff is ATTACH_PARENT_PROCESS; the result is ignored, so a process without a parent
  // console still continues.
  AttachConsole(0xffffffffU);
  if(valid(o))SetStdHandle(-11,o);if(valid(e))SetStdHandle(-12,e);
  // UTF-8 without a byte-order mark, and AutoFlush so each line reaches the console or pipe at
  // once, even if the process ends early.
  Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new System.Text.UTF8Encoding(false)){AutoFlush=true});
  Console.SetError(new StreamWriter(Console.OpenStandardError(),new System.Text.UTF8Encoding(false)){AutoFlush=true});
 }
 static string description(int device){byte[]b=new byte[2048];Engine.lanvetia_device_description(device,b,b.Length);return Engine.GetString(b);}
 /// <summary>
 /// Maps the --gpu value to an engine device index and selects it, returning -1 when the value
 /// cannot be resolved or the engine refuses it. "auto" keeps the engine's current choice, "cpu" is
 /// index 0, and "cuda" or "opencl" take the first device whose description contains "cuda:" or
 /// "opencl:", ignoring case.
 /// </summary>
 static int selectDevice(string requested)
 {
  int count=Engine.lanvetia_device_count(),id;
  if(requested=="auto")id=Engine.lanvetia_selected_device();
  else if(requested=="cpu")id=0;
  else if(requested=="cuda"||requested=="opencl")
  {
   id=Enumerable.Range(0,count).FirstOrDefault(i=>description(i).IndexOf(requested+":",StringComparison.OrdinalIgnoreCase)>=0);
   // FirstOrDefault yields 0 when nothing matches, and 0 is the CPU index, so 0 is read as "not
   // found".
   if(id==0)return -1;
  }
  else if(!int.TryParse(requested,out id))return -1;
  // This range check also covers negative numbers from int.TryParse.
  if(id<0||id>=count||Engine.lanvetia_select_device(id)!=Engine.Ok)return -1;
  return id;
 }
 internal static int Run(string[] args)
 {
  // cancelled is an int so it can be set with Interlocked and passed by ref to the native job;
  // engineStarted decides whether shutdown runs; temp names the file the finally must delete.
  var cancelled=0;var engineStarted=false;string temp=null;
  // Setting e.Cancel keeps the process alive. The flag is passed by ref to lanvetia_job_run so the
  // engine can stop early.
  ConsoleCancelEventHandler cancel=delegate(object sender,ConsoleCancelEventArgs e)
  {e.Cancel=true;Interlocked.Exchange(ref cancelled,1);};
  try
  {
   attach();
   if(args.Length==1&&args[0]=="--version"){Console.WriteLine("1.1");return 0;}
   NativeLibraryLoader.EnableSecureLoading();
   if(args.Length==1&&(args[0]=="--help"||args[0]=="-h")){Console.WriteLine(HelpText);return 0;}
   if(args.Length==1&&args[0]=="--list-devices"){NativeLibraryLoader.LoadEngine();engineStarted=true;
    for(int i=0;i<Engine.lanvetia_device_count();i++)Console.WriteLine(i+"\t"+description(i));return 0;}
   var map=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);
   bool hasOverwrite=false;bool? colorOption=null,edgeOption=null;
   // Each flag is accepted once; a repeat falls through to the value-option check and fails as a
   // duplicate. A value option needs a following argument that does not start with "--", so
   // "--input --output x" fails with "Missing value: --input".
   for(int i=0;i<args.Length;i++)
   {
    string a=args[i];
    if((a=="--color-noise"||a=="--no-color-noise")&&!colorOption.HasValue){colorOption=a=="--color-noise";continue;}
    if((a=="--edge-profiles"||a=="--no-edge-profiles")&&!edgeOption.HasValue){edgeOption=a=="--edge-profiles";continue;}
    if(a=="--overwrite"&&!hasOverwrite){hasOverwrite=true;continue;}
    if(!new string[]{"--input","--output","--algorithm","--gpu"}.Contains(a)||map.ContainsKey(a))throw new ArgumentException("Unknown or duplicate option: "+a);
    if(++i>=args.Length||args[i].StartsWith("--",StringComparison.Ordinal))throw new ArgumentException("Missing value: "+a);
    map.Add(a,args[i]);
   }
   if(!map.ContainsKey("--input")||!map.ContainsKey("--output"))throw new ArgumentException("--input and --output are required. Use --help.");
   var input=Path.GetFullPath(map["--input"]);
   var output=Path.GetFullPath(map["--output"]);
   // Lowercasing makes "PMAX" and "Auto" valid.
   string algorithm=map.ContainsKey("--algorithm")?map["--algorithm"].ToLowerInvariant():"pmax";
   string gpu=map.ContainsKey("--gpu")?map["--gpu"].ToLowerInvariant():"auto";
   if(!new string[]{"pmax","dmap","pmax-fast","dmap-fast"}.Contains(algorithm))throw new ArgumentException("Invalid --algorithm.");
   // The two correction toggles apply only to the non-fast dmap and pmax variants.
   if(colorOption.HasValue && algorithm!="dmap")throw new ArgumentException("The color-noise option requires --algorithm dmap.");
   if(edgeOption.HasValue && algorithm!="pmax")throw new ArgumentException("The edge-profiles option requires --algorithm pmax.");
   // Here a numeric --gpu only has to be a non-negative integer; a too-large index is caught in
   // selectDevice and gives exit code 3, not 2.
   if(!new string[]{"auto","cpu","cuda","opencl"}.Contains(gpu)){int parsedIndex;if(!int.TryParse(gpu,out parsedIndex)||parsedIndex<0)throw new ArgumentException("Invalid --gpu.");}
   if(!Directory.Exists(input))throw new ArgumentException("Input directory does not exist: "+input);
   string extension=Path.GetExtension(output).ToLowerInvariant();
   if(!new string[]{".png",".jpg",".jpeg",".tif",".tiff"}.Contains(extension))throw new ArgumentException("Unsupported output extension.");
   if(Directory.Exists(output))throw new ArgumentException("Output is a directory.");
   // This is an early check; the existence of the output is tested again just before the move.
   if(File.Exists(output)&&!hasOverwrite)throw new ArgumentException("Output exists; use --overwrite to replace it.");
   string[] allowed={".jpg",".jpeg",".png",".bmp",".tif",".tiff"};
   // Only top-level files are taken, and the output path is excluded in case it lies inside the
   // input folder. Names are compared character by character, ignoring case, so "IMG_10.jpg" sorts
   // before "img_2.jpg".
   var files=Directory.GetFiles(input).Where(f=>allowed.Contains(Path.GetExtension(f).ToLowerInvariant())
    &&!string.Equals(f,output,StringComparison.OrdinalIgnoreCase)).OrderBy(f=>Path.GetFileName(f),StringComparer.OrdinalIgnoreCase).ToArray();
   if(files.Length<2)throw new ArgumentException("At least two supported input images are required.");
   // The engine is loaded only after every argument check has passed, so invalid arguments return
   // 2 without touching native code.
   NativeLibraryLoader.LoadEngine();engineStarted=true;
   int selected=selectDevice(gpu);
   if(selected<0){Console.Error.WriteLine("Requested device is unavailable: "+gpu);return 3;}
   Console.WriteLine("Device: "+selected+" "+description(selected));
   Console.WriteLine("Algorithm: "+algorithm+"; frames: "+files.Length);
   string outputDir=Path.GetDirectoryName(output);
   Directory.CreateDirectory(outputDir);
   // The temporary file sits in the output folder, so the final move stays within one directory,
   // and it keeps the output's extension.
   temp=Path.Combine(outputDir,".lanvetia-cli-"+Guid.NewGuid().ToString("N")+extension);
   // CreateNew reserves the name and fails if a file with it already exists.
   using(new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}
   // Ctrl+C is hooked only now, just before the job; the outer finally removes it.
   Console.CancelKeyPress+=cancel;
   IntPtr job=Engine.lanvetia_job_create();
   if(job==IntPtr.Zero)throw new InvalidOperationException("Cannot create rendering job.");
   try
   {
    var pins=new System.Collections.Generic.List<GCHandle>();
    // Paths stay pinned until lanvetia_job_set_stack returns, and are freed even if it fails.
    try{foreach(var f in files)pins.Add(GCHandle.Alloc(Engine.Utf8(f),GCHandleType.Pinned));
    if(Engine.lanvetia_job_set_stack(job,pins.Select(p=>p.AddrOfPinnedObject()).ToArray(),pins.Count)!=Engine.Ok)
     throw new InvalidOperationException("Cannot set input stack.");}
    finally{foreach(var pin in pins)pin.Free();}
    var o=Engine.RenderOptions.Create();
    // dmap and dmap-fast use MethodDmap2; pmax and pmax-fast use MethodPmax3.
    o.Method=algorithm.StartsWith("dmap",StringComparison.Ordinal)?Engine.MethodDmap2:Engine.MethodPmax3;
    // Index 0 is the CPU, so any higher index turns GPU use on.
    o.UseGpu=selected>0?1:0;
    o.Reserved[1]=algorithm.EndsWith("-fast",StringComparison.Ordinal)?1:0;
    // A toggle that is absent defaults to on, and fast variants always get 0: "--algorithm pmax
    // --no-edge-profiles" gives false, "dmap" alone gives true, "dmap-fast" gives false.
    bool diffusionCorrection=(algorithm=="dmap" && (colorOption ?? true)) || (algorithm=="pmax" && (edgeOption ?? true));
    o.Reserved[3]=diffusionCorrection?1:0;
    // OutputPath stays empty because the result is read back from the job and saved by this
    // method.
    o.Reserved[2]=-1;o.OutputPath="";
    if(Engine.lanvetia_job_set_options(job,ref o)!=Engine.Ok)throw new InvalidOperationException("Cannot set rendering options.");
    // Progress goes to stderr so stdout keeps only the device and result lines; an IOException
    // from a closed stream is ignored so it cannot stop the render.
    Engine.ProgressFn progress=delegate(int percent,IntPtr message,IntPtr arg)
    {try{Console.Error.WriteLine(percent+"% "+Engine.PtrToUtf8(message));}catch(IOException){}};
    int status=Engine.lanvetia_job_run(job,progress,IntPtr.Zero,ref cancelled);
    // Keeps the delegate alive until lanvetia_job_run returns, because native code holds only a
    // function pointer to it.
    GC.KeepAlive(progress);
    if(status==Engine.ErrCancelled||cancelled!=0){Console.Error.WriteLine("Cancelled.");return 130;}
    Engine.JobResultInfo info;
    // The result info is read before the status check so that its Error text can go into the
    // failure message.
    Engine.lanvetia_job_get_result_info(job,out info);
    if(status!=Engine.Ok)throw new InvalidOperationException("Render failed ("+status+"): "+info.Error);
    using(var bitmap=NativeImage.FromJob(job))bitmap.Save(temp);
    // A Ctrl+C during saving still ends with 130; the finally deletes the temporary file.
    if(cancelled!=0)return 130;
    // If a file appeared at the output path since the early check and --overwrite was not given,
    // it is left alone.
    if(File.Exists(output)){ if(!hasOverwrite)throw new IOException("Output was created by another process; refusing to replace it.");
      File.Replace(temp,output,null); } else File.Move(temp,output);
    // Clearing temp stops the finally from deleting the file that has just been moved into place.
    temp=null;
    Console.WriteLine("Saved: "+output);
    Console.WriteLine("Actual device: "+info.Device);
    return 0;
   }
   finally{Engine.lanvetia_job_free(job);}
  }
  catch(ArgumentException exception){Console.Error.WriteLine("Error: "+exception.Message);return 2;}
  catch(Exception exception){Console.Error.WriteLine("Error: "+exception.Message);return 1;}
  finally
  {
   Console.CancelKeyPress-=cancel;
   if(temp!=null)try{File.Delete(temp);}catch{}
   if(engineStarted)try{Engine.lanvetia_engine_shutdown();}catch{}
  }
 }
 }
}
