/*
 * Declares the Cdecl entry points of the native engine library and the structs they exchange, and
 * adds helpers that move NUL-terminated UTF-8 text between managed strings and native buffers or
 * pointers. Most entry points return an int status from the constants below. The job functions
 * take the IntPtr handle returned by lanvetia_job_create. lanvetia_job_free takes that handle
 * back. Callers build options with RenderOptions.Create, pass paths through Utf8, and read text
 * from byte buffers with GetString or from native pointers with PtrToUtf8.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace LANVETIA.App {
static class Engine {
const string Dll="LANVETIA.Engine.dll";
/// <summary>
/// Limits where Windows searches for the library and its dependencies to the assembly folder,
/// System32, and, for dependencies, the folder the library was loaded from.
/// </summary>
const DllImportSearchPath SearchPaths=DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.AssemblyDirectory;
/// <summary>
/// Status codes: Ok is zero and every error code is negative.
/// </summary>
public const int Ok=0,ErrGeneric=-1,ErrArg=-2,ErrIo=-3,ErrCancelled=-4,ErrDevice=-5,ErrNotImplemented=-6,ErrMemory=-7;
public const int DeviceCpu=0,DeviceCuda=1,DeviceOpencl=2;
public const int MethodPmax3=0,MethodDmap2=1;
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
public struct RenderOptions{
/// <summary>
/// Flags are plain ints used as 0 or 1; Create sets UseGpu to 1.
/// </summary>
public int Method,UseGpu,ThreadCount;
public int HasRoi,RoiX,RoiY,RoiW,RoiH,RoiMode,RoiBaseIndex;
public int SensorDustEnabled;
/// <summary>
/// Marshalled inline as a fixed buffer of 1024 ANSI characters inside the struct, so a longer path
/// cannot be carried whole.
/// </summary>
[MarshalAs(UnmanagedType.ByValTStr,SizeConst=1024)]public string OutputPath;
/// <summary>
/// SizeConst fixes this at 16 ints; Create allocates a matching 16-element array.
/// </summary>
[MarshalAs(UnmanagedType.ByValArray,SizeConst=16)]public int[] Reserved;
/// <summary>
/// Thread count is the processor count minus two, clamped to 1..16: 8 processors give 6, 2
/// processors give 0 and so 1, and 32 give 16.
/// </summary>
public static RenderOptions Create(){return new RenderOptions{
Method=MethodPmax3,UseGpu=1,ThreadCount=Math.Max(1,Math.Min(16,Environment.ProcessorCount-2)),
OutputPath="",Reserved=new int[16]};}
}
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
public struct JobResultInfo{
public int Ok,FrameCount,AlignedCount,Route;
public double AlignSeconds,FuseSeconds;
/// <summary>
/// Device and Error come back as fixed-size ANSI buffers that the marshaller turns into strings.
/// </summary>
[MarshalAs(UnmanagedType.ByValTStr,SizeConst=160)]public string Device;
[MarshalAs(UnmanagedType.ByValTStr,SizeConst=512)]public string Error;
public int DustSpots,HotPixels;
public double DustSeconds;
}
[StructLayout(LayoutKind.Sequential)]
public struct RegistrationInfo{public int Kind;public int ReferenceIndex;public double ScaleRatio;}
/// <summary>
/// The message pointer can be read with PtrToUtf8. If native code keeps the callback past the call,
/// the caller must hold a reference to the delegate, or the garbage collector may free it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ProgressFn(int percent,IntPtr utf8Message,IntPtr user);
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern int lanvetia_job_get_registration_info(IntPtr job,out RegistrationInfo info);
		/// <summary>
		/// The caller allocates the rect array, and the native side fills it.
		/// </summary>
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern int lanvetia_job_get_output_rect(IntPtr job,[Out]int[] rect);
		/// <summary>
		/// The caller allocates the marks array and passes its size as capacity.
		/// </summary>
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern int lanvetia_job_get_sensor_marks(IntPtr job,[Out]float[] marks,int capacity);
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern int lanvetia_job_set_manual_dust(IntPtr job,float[] marks,int count);
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern int lanvetia_job_registration_cache_hit(IntPtr job);
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern void lanvetia_clear_registration_cache();
		[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)] public static extern void lanvetia_engine_shutdown();
	/// <summary>
	/// Writes into a caller buffer of cap bytes; GetString reads it back up to the first zero byte.
	/// </summary>
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_engine_version(byte[] buf,int cap);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_device_kind();
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_device_count();
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_device_description(int index,byte[] buf,int cap);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_device_legacy_description(int index,byte[] buf,int cap);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_selected_device();
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_select_device(int index);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_device_name(byte[] buf,int cap);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern ulong lanvetia_device_vram_bytes();
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern int lanvetia_device_status(byte[] buf,int cap);
	[DllImport(Dll,CharSet=CharSet.Ansi,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	public static extern int lanvetia_decode_preview(byte[] utf8Path,int maxEdge,out IntPtr bgr,out int w,out int h);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern void lanvetia_free_buffer(IntPtr p);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern IntPtr lanvetia_job_create();
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	public static extern int lanvetia_job_set_stack(IntPtr job,IntPtr[] utf8Paths,int count);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	public static extern int lanvetia_job_set_options(IntPtr job,ref RenderOptions options);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	public static extern int lanvetia_job_run(IntPtr job,ProgressFn progress,IntPtr user,ref int cancelFlag);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	public static extern int lanvetia_job_get_result_info(IntPtr job,out JobResultInfo info);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	public static extern int lanvetia_job_result_pixels(IntPtr job,out IntPtr bgr,out int w,out int h);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]public static extern void lanvetia_job_free(IntPtr job);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_job_acquire_image(IntPtr job,out IntPtr image);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_image_open(byte[] path,out IntPtr image);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_image_retain(NativeImage image,out IntPtr retained);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]internal static extern void lanvetia_image_free(IntPtr image);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_image_info(NativeImage image,out int width,out int height,out int bits);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_image_preview(NativeImage image,out IntPtr bgr,out int width,out int height);
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_image_save(NativeImage image,byte[] path);
	/// <summary>
	/// Produces a new image of the given width and height into result, using the inverse array.
	/// </summary>
	[DllImport(Dll,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(SearchPaths)]
	internal static extern int lanvetia_image_transform(NativeImage image,double[] inverse,int width,int height,out IntPtr result);
	/// <summary>
	/// Appends the terminator before encoding, so "a" becomes {0x61, 0}. Null becomes a single zero
	/// byte, which is an empty C string.
	/// </summary>
	public static byte[] Utf8(string s){return s==null?new byte[1]:Encoding.UTF8.GetBytes(s+"\0");}
	/// <summary>
	/// Decodes only up to the first zero byte, so {0x41, 0x42, 0, 0x43} gives "AB". With no zero
	/// byte, the whole buffer is decoded.
	/// </summary>
	public static string GetString(byte[] buf){int n=Array.IndexOf(buf,(byte)0);if(n<0)n=buf.Length;return Encoding.UTF8.GetString(buf,0,n);}
	public static byte[] NewBuf(int cap){return new byte[cap];}
	/// <summary>
	/// Counts bytes up to the terminator, copies them out and decodes them as UTF-8. The pointer
	/// must reference NUL-terminated text, because the scan stops only at a zero byte.
	/// </summary>
	public static string PtrToUtf8(IntPtr p){
		if(p==IntPtr.Zero) return "";
		int n=0; while(Marshal.ReadByte(p,n)!=0)n++;
		byte[] buf=new byte[n]; Marshal.Copy(p,buf,0,n);
		return Encoding.UTF8.GetString(buf);
	}
}
}
